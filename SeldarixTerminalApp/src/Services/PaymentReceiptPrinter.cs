/*
 * Turns a PaymentReceiptDocument into a WPF FlowDocument and passes it to
 * DeliveryReceiptPrinter.Send. It reuses that class's rules, cells, section heads and two-column
 * lines, so both slips look alike. The builder gets the page width and height through the callback
 * given to Send. From top to bottom it lays out the company header, the receipt details, the
 * amount received, the invoices the payment was applied to, the account balances before and after,
 * any open invoices, and notes. Print returns false when the profile names no Windows printer or
 * when any exception is thrown, and true otherwise.
 */
namespace Seldarix.Terminal.App.Services;

using System.Globalization;
using System.Windows;
using System.Windows.Documents;

using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.Core.Printing;


/// <summary>
/// Prints a payment acknowledgement slip on the profile's Windows printer, laid out with the
/// delivery receipt's document parts.
/// </summary>
public class PaymentReceiptPrinter : IPaymentReceiptPrinter
{
    public bool Print(PaymentReceiptDocument model, PrinterProfile profile)
    {
        // A blank printer name returns false before any document is built, the same result a
        // failed print gives.
        if (string.IsNullOrWhiteSpace(profile.WindowsPrinter)) return false;
        try
        {
            DeliveryReceiptPrinter.Send(profile, "Payment Acknowledgement " + model.Receipt.Number,
                (width, height) => BuildDocument(model, width, height));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static FlowDocument BuildDocument(PaymentReceiptDocument m, double pageWidth, double pageHeight)
    {
        // An infinite ColumnWidth keeps the document in one column across the full page instead of
        // letting the flow document split it into columns.
        FlowDocument doc = new()
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(40, 40, 30, 30),
            ColumnWidth = double.PositiveInfinity,
            FontSize = 11.5
        };

        var c = m.Company;
        doc.Blocks.Add(new Paragraph(new Run(c.Name ?? "")) { FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        // Join returns null for a blank value, so a missing phone or TIN drops the whole line
        // instead of printing a bare "Tel. " or "TIN ".
        foreach (var line in new[] { c.Address, Join("Tel. ", c.Phone), c.Email, Join("TIN ", c.Tin) })
            if (!string.IsNullOrWhiteSpace(line)) doc.Blocks.Add(Small(line));
        doc.Blocks.Add(new Paragraph(new Run(DeliveryReceiptPrinter.Tracked("PAYMENT ACKNOWLEDGEMENT")))
        {
            FontSize = 16, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 16, 0, 0)
        });
        doc.Blocks.Add(DeliveryReceiptPrinter.ThickRule());

        var r = m.Receipt;
        var cu = m.Customer;
        doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("Receipt no.", r.Number ?? "", 11.5, FontWeights.SemiBold, 10));
        // The time is appended after a space only when present, so a PaidAtTime of "14:05" gives
        // the formatted date followed by " 14:05".
        doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("Date paid", DateFmt.Date(r.PaidAt) + (string.IsNullOrEmpty(r.PaidAtTime) ? "" : " " + r.PaidAtTime), 11.5, FontWeights.Normal, 2));
        doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("Received from", cu.Name ?? "", 11.5, FontWeights.Normal, 2));
        foreach (var (label, value) in new[] { ("Address", cu.Address), ("Phone", cu.Phone), ("TIN", cu.Tin),
                     ("Method", r.Method), ("Reference", r.Reference), ("Received by", r.ReceivedBy) })
            if (!string.IsNullOrWhiteSpace(value)) doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine(label, value, 11.5, FontWeights.Normal, 2));
        // A zero cash amount is skipped, so a payment settled wholly by credit notes shows only
        // the credit-note lines.
        if (r.CashAmount != 0) doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("Cash", Money(r.CashAmount), 11.5, FontWeights.Normal, 2));
        foreach (var cn in r.CreditNotes)
            doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("Credit note " + cn.Number, Money(cn.Amount), 11.5, FontWeights.Normal, 2));
        doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("AMOUNT RECEIVED", Money(r.Amount), 14, FontWeights.Bold, 8));
        // CashInWords is used whenever it isn't null; AmountInWords is the fallback.
        var words = r.CashInWords ?? r.AmountInWords;
        if (!string.IsNullOrWhiteSpace(words)) doc.Blocks.Add(Small(words));

        if (m.Allocations.Count > 0)
        {
            // An empty paragraph with a 14-unit top margin serves as a spacer before the section
            // head.
            doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 14, 0, 0) });
            doc.Blocks.Add(DeliveryReceiptPrinter.SectionHead("APPLIED TO", DeliveryReceiptPrinter.Micro));
            doc.Blocks.Add(Grid(new[] { "Invoice", "Issued", "Due", "Invoice total", "Paid before", "Applied", "Balance" },
                m.Allocations.Select(a => new[]
                {
                    a.InvoiceNumber ?? "", DateFmt.Date(a.IssuedAt), DateFmt.Date(a.DueAt), Money(a.InvoiceTotal),
                    Money(a.PaidBefore), Money(a.AmountApplied), Money(a.BalanceAfter)
                })));
        }

        doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("Account balance before", Money(m.Account.BalanceBefore), 11.5, FontWeights.Normal, 14));
        doc.Blocks.Add(DeliveryReceiptPrinter.TwoColLine("Account balance after", Money(m.Account.BalanceAfter), 11.5, FontWeights.SemiBold, 2));

        if (m.OpenInvoices.Count > 0)
        {
            doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 14, 0, 0) });
            doc.Blocks.Add(DeliveryReceiptPrinter.SectionHead("OPEN INVOICES", DeliveryReceiptPrinter.Micro));
            doc.Blocks.Add(Grid(new[] { "Invoice", "Due", "Balance" },
                m.OpenInvoices.Select(o => new[] { o.InvoiceNumber ?? "", DateFmt.Date(o.DueAt), Money(o.Balance) })));
        }

        if (!string.IsNullOrWhiteSpace(r.Notes)) doc.Blocks.Add(Small("Notes: " + r.Notes));
        // GeneratedAt is optional, and the footer line appears only when it has a value.
        if (m.GeneratedAt is { } at) doc.Blocks.Add(Small("Generated " + DateFmt.DateTime(at)));
        return doc;
    }

    // First column left, the rest right-aligned figures.
    private static Table Grid(string[] heads, IEnumerable<string[]> rows)
    {
        Table table = new() { CellSpacing = 0 };
        foreach (var _ in heads) table.Columns.Add(new TableColumn());
        TableRowGroup group = new();
        TableRow head = new();
        for (int i = 0; i < heads.Length; i++) head.Cells.Add(DeliveryReceiptPrinter.HeadCell(heads[i], i > 0));
        group.Rows.Add(head);
        foreach (var cells in rows)
        {
            TableRow row = new();
            for (int i = 0; i < cells.Length; i++) row.Cells.Add(DeliveryReceiptPrinter.BodyCell(cells[i], i > 0));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }

    private static Paragraph Small(string text) => new(new Run(text)) { FontSize = 9.5, Margin = new Thickness(0, 2, 0, 0) };

    private static string? Join(string prefix, string? value) => string.IsNullOrWhiteSpace(value) ? null : prefix + value;

    /// <summary>
    /// Null amounts print as an em dash. Others use invariant N2 formatting, so 1234.5 becomes
    /// "1,234.50" whatever the machine's regional settings.
    /// </summary>
    private static string Money(decimal? value) =>
        value is { } v ? v.ToString("N2", CultureInfo.InvariantCulture) : "—";
}
