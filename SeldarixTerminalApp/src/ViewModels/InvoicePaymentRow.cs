/*
 * Turns one InvoicePayment into display strings, all built once in the constructor. The title
 * joins the payment number and method name, the meta line joins date, creator and reference, and
 * the amount is shown in pesos.
 */
using System.Globalization;
using System.Linq;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One row of an invoice's payment history: payment number and method (title),
/// date · actor · reference meta, and the amount.
/// </summary>
public sealed class InvoicePaymentRow {
    public InvoicePaymentRow(InvoicePayment p) {
        Title = string.Join(" · ", new[] { p.PaymentNo, p.PaymentMethod?.Name }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // When both the number and the method are blank, Where drops them and Join returns an
        // empty string, so the title falls back to a fixed word.
        if (Title.Length == 0) Title = "Payment";

        Meta = string.Join(" · ", new[] { p.PaymentDate is { } pd ? DateFmt.Date(pd) : null,
                                          p.CreatedBy is { FullName.Length: > 0 } c ? "by " + c.FullName : null,
                                          string.IsNullOrWhiteSpace(p.ReferenceNo) ? null : "Ref " + p.ReferenceNo }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        AmountText = "₱" + p.Amount.ToString("N2", CultureInfo.InvariantCulture);
    }

    public string Title { get; }
    public string Meta { get; }
    public bool HasMeta => Meta.Length > 0;
    public string AmountText { get; }
}
