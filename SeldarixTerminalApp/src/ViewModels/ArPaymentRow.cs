/*
 * Turns one A/R payment record into display-ready values for a table row. Blank fields become
 * placeholders, amounts get a peso sign and two decimals, and the amount paid and change are
 * worked out from the check or cash tendered. The applied-to text becomes invoice chips, and the
 * status maps to a label and a colour token. Everything is computed once in the constructor; only
 * IsSelected changes afterwards, and it raises change notification.
 */
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One row of the A/R Payments table, built from a <see cref="SalesArPayment"/> —
/// formats the raw strings once (date, invoice breakdown, status pill) so the tab's
/// DataTemplate binds display-ready values.
/// </summary>
public class ArPaymentRow : ViewModelBase
{
    private readonly decimal _change;
    private bool _isSelected;

    public ArPaymentRow(SalesArPayment payment)
    {
        Amount = payment.Amount;
        // Prefers the comma-separated PaymentIds, trimmed with empty entries dropped ("12, 15,"
        // gives 12 and 15). When that is blank it falls back to the single Id, and to an empty
        // list when both are blank.
        PaymentIds = string.IsNullOrWhiteSpace(payment.PaymentIds)
            ? (string.IsNullOrWhiteSpace(payment.Id) ? new() : new() { payment.Id })
            : payment.PaymentIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        Reference = string.IsNullOrWhiteSpace(payment.Reference) ? "—" : payment.Reference!;
        DateText = Core.Formatting.DateFmt.Date(payment.Datetime, "—");
        Customer = string.IsNullOrWhiteSpace(payment.Customer) ? "—" : payment.Customer!;
        AppliedTo = string.IsNullOrWhiteSpace(payment.AppliedTo) ? "On account" : payment.AppliedTo!;
        Method = string.IsNullOrWhiteSpace(payment.Method) ? "—" : payment.Method!;
        AmountText = "₱" + payment.Amount.ToString("N2", CultureInfo.InvariantCulture);

        // Amount paid and change from the tendered fields: a check's excess over the applied
        // amount, otherwise the cash tendered with its recorded (or computed) change.
        decimal applied = payment.Amount;

        var check = payment.CheckAmount;
        // A null check amount fails the > 0 pattern, so only a positive check takes this branch,
        // and a check wins over cash when both are set.
        if (check is > 0)
        {
            // Applied 1,000 with a check of 1,200 gives paid 1,200 and change 200; a check of 800
            // gives paid 1,000 and change 0.
            AmountPaid = check.Value > applied ? check.Value : applied;
            _change = check.Value > applied ? check.Value - applied : 0;
        }
        else
        {
            var cash = payment.CashTendered;
            if (cash is > 0)
            {
                AmountPaid = cash.Value;
                // A recorded change is used as given; otherwise it is computed and floored at
                // zero, so cash 500 against 420 applied gives 80.
                _change = payment.ChangeAmount ?? Math.Max(0, cash.Value - applied);
            }
            else
            {
                AmountPaid = applied;
                _change = 0;
            }
        }
        // Reads Change, so _change must already be set by the branches above.
        HasChange = Change > 0;
        AmountPaidText = "₱" + AmountPaid.ToString("N2", CultureInfo.InvariantCulture);
        ChangeText = "₱" + Change.ToString("N2", CultureInfo.InvariantCulture);

        // "INV-123, INV-456" → invoice chips; a payment with none applied reads "On account".
        Invoices = AppliedTo.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(inv => !inv.Equals("On account", StringComparison.OrdinalIgnoreCase)).ToList();
        // A blank AppliedTo was defaulted to "On account", which the filter above removes, so it
        // also counts as on account.
        IsOnAccount = Invoices.Count == 0;
        InvoiceSummaryText = IsOnAccount ? "On account" : $"Settled {Invoices.Count:N0} {(Invoices.Count == 1 ? "invoice" : "invoices")}";

        StatusLabel = ReportSalesRow.StatusText(payment.Status);
        // Null, blank or unknown statuses fall to green, while the label is capitalised on its
        // own, so an unknown status shows its own text on a green pill.
        StatusToken = (payment.Status?.Trim().ToLowerInvariant()) switch
        {
            "voided" or "cancelled" or "failed" => "red",
            "partial" or "pending"              => "amber",
            _                                    => "green",
        };
    }

    public decimal Amount { get; }

    public IReadOnlyList<string> PaymentIds { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string Reference { get; }
    public string DateText { get; }
    public string Customer { get; }
    public string AppliedTo { get; }
    public string Method { get; }
    public string AmountText { get; }

    public decimal AmountPaid { get; }
    public string AmountPaidText { get; }
    public decimal Change { get => _change; }
    public string ChangeText { get; }
    public bool HasChange { get; }
    public IReadOnlyList<string> Invoices { get; }
    public bool IsOnAccount { get; }
    public string InvoiceSummaryText { get; }

    public string StatusLabel { get; }
    public string StatusToken { get; }
}
