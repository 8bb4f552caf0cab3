using System.Globalization;
using System.Windows;
using Seldarix.Terminal.App.ViewModels;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.Services;

/// <summary>
/// Prints a customer's credit statement as a <see cref="ReportPrinter"/> document: the balances as
/// the summary and the ledger entries as the table.
/// </summary>
public static class StatementPrinter
{
    /// <summary>Opens the Windows print dialog and prints the statement. Returns a user-facing status line.</summary>
    public static string Print(CreditStatement statement, string customerName, string companyName,
        string branchName, string generatedBy)
    {
        var s = statement.Summary;
        var report = new PrintableReport
        {
            ReportTitle = "STATEMENT OF ACCOUNT",
            PeriodText = PeriodText(statement),
            TableTitle = "TRANSACTIONS",
            Summary = new List<PrintKv>
            {
                new("Customer", customerName, Emphasize: true),
                new("Opening Balance", Money(statement.OpeningBalance)),
                new("Total Charges", Money(s.TotalCharges)),
                new("Total Payments", Money(s.TotalPayments)),
                new("Total Interest", Money(s.TotalInterest)),
                new("Total Credits", Money(s.TotalCredits)),
                new("Closing Balance", Money(statement.ClosingBalance), Emphasize: true),
            },
            Columns = new List<PrintColumn>
            {
                new("Date", 1.0),
                new("Entry No.", 1.1),
                new("Type", 0.9),
                new("Description", 2.4),
                new("Debit", 1.0, TextAlignment.Right),
                new("Credit", 1.0, TextAlignment.Right),
                new("Balance", 1.1, TextAlignment.Right),
            },
            // Void entries stay listed, marked with a badge, as the ledger shows them.
            Rows = statement.Entries.Select(e => new LedgerRow(e)).Select(r => new[]
            {
                r.Date, r.EntryNo, r.EntryTypeLabel,
                r.IsVoid ? "[[VOID]] " + r.DescriptionWithRef : r.DescriptionWithRef,
                r.Debit, r.Credit, r.Balance,
            }).ToList(),
            TotalRow = new[] { "CLOSING BALANCE", "", "", "", "", "", Money(statement.ClosingBalance) },
        };
        return ReportPrinter.Print(report, companyName, branchName, generatedBy);
    }

    /// <summary>
    /// A missing From or To falls back to the first or last entry's date, like the statement tab.
    /// </summary>
    private static string PeriodText(CreditStatement statement)
    {
        var from = ParseDate(statement.From) ?? statement.Entries.FirstOrDefault()?.TransactionDate;
        var to = ParseDate(statement.To) ?? statement.Entries.LastOrDefault()?.TransactionDate;
        return DateFmt.Date(from) + " — " + DateFmt.Date(to);
    }

    private static DateTime? ParseDate(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static string Money(decimal v) => "₱" + v.ToString("N2", CultureInfo.InvariantCulture);
}
