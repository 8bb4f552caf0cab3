/*
 * Turns a finished POS transaction into the shared Delivery Receipt model. Build maps each item
 * through BuildItem and assembles the totals rows in a fixed order: gross and discount rows when
 * any discount exists, then TOTAL, one row per payment, and change. Customer name and discount IDs
 * come from EscPosReceiptBuilder helpers. Peso formatting and the disclaimer text come from
 * DeliveryReceiptBuilder.
 */
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.EscPos;

namespace Seldarix.Terminal.Core.Documents;

/// <summary>Maps a POS sale into the shared Delivery Receipt model.</summary>
public static class SalesReceiptBuilder
{
    /// <summary>
    /// Used both as the model's Title and as the argument to the disclaimer, so the two always name
    /// the same document.
    /// </summary>
    public const string Title = "Delivery Receipt";

    public static DeliveryReceiptModel Build(PosTransaction txn, string? cashier,
        DeliveryReceiptHeader header, string? footerText)
    {
        var items = txn.Items.Select(BuildItem).ToList();
        // Gross is computed before any discount; a line of 3 x 50.00 adds 150.00 here even if it
        // carries a discount.
        var gross = txn.Items.Sum(i => i.Quantity * i.UnitPrice);
        var itemDiscounts = txn.Items.Sum(i => i.DiscountAmount);
        var hasItemDiscounts = itemDiscounts > 0;
        var hasTxnDiscount = txn.DiscountAmount > 0;
        // With no item or transaction discount, the Items, Item discounts, Subtotal and discount
        // rows are all skipped, and TOTAL comes first.
        var showSubtotals = hasItemDiscounts || hasTxnDiscount;
        var totals = new List<DeliveryReceiptTotal>();
        if (showSubtotals)
        {
            totals.Add(Row("Items", gross));
        }
        if (hasItemDiscounts)
        {
            // The value is negated, so the row carries a negative amount, read as a deduction from
            // the Items row above it.
            totals.Add(Row("Item discounts", -itemDiscounts));
        }
        if (hasTxnDiscount)
        {
            // The discount is disclosed beside the subtotal it was taken from.
            totals.Add(Row("Subtotal", txn.Subtotal));
            totals.Add(Row(DiscountLabel(txn.DiscountType?.Code), -txn.DiscountAmount));
        }
        totals.Add(Row("TOTAL", txn.TotalAmount, DeliveryReceiptTotalStyle.Grand));
        // A sale is paid at the point of sale: one row per tender (cash + gcash gets a line each).
        foreach (var payment in txn.Payments)
        {
            totals.Add(Row(payment.PaymentMethod?.Name ?? "Payment", payment.Amount,
                DeliveryReceiptTotalStyle.Paid));
        }
        // A zero change amount adds no row, so exact-tender sales end at the payment rows.
        if (txn.ChangeGiven > 0)
        {
            totals.Add(Row("Change", txn.ChangeGiven));
        }

        // The first payment with a non-blank method name wins. Payments named null and then
        // "GCash" give "GCash", and no named payment gives "—".
        var paymentStatus = txn.Payments.Select(p => p.PaymentMethod?.Name)
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "—";
        return new DeliveryReceiptModel
        {
            ShowHeader = header.ShowHeader,
            HeaderName = header.Name,
            HeaderContact = string.IsNullOrWhiteSpace(header.Contact) ? null : header.Contact,
            Title = Title,
            OrderNoLabel = "Receipt No",
            OrderNo = string.IsNullOrWhiteSpace(txn.TransactionNo) ? "—" : txn.TransactionNo!,
            OrderDateLabel = "Date",
            OrderDate = (txn.TransactedAt?.ToLocalTime() ?? DateTime.Now).ToString("MM/dd/yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture),
            CustomerLabel = "Customer",
            CustomerName = EscPosReceiptBuilder.CustomerName(txn) is { Length: > 0 } n
                ? n : "Walk-in",
            CustomerIdNumber = EscPosReceiptBuilder.DiscountIds(txn) is { Count: > 0 } ids
                ? string.Join(", ", ids) : null,
            ReceivedBy = string.IsNullOrWhiteSpace(cashier) ? null : cashier,
            PaymentLabel = "Payment",
            PaymentStatus = paymentStatus,
            Items = items,
            Totals = totals,
            ShowBirNotice = true,
            DisclaimerTitle = "IMPORTANT — NOT AN OFFICIAL RECEIPT",
            DisclaimerBody = DeliveryReceiptBuilder.Disclaimer(Title),
            FooterText = string.IsNullOrWhiteSpace(footerText) ? null : footerText
        };
    }

    private static DeliveryReceiptItem BuildItem(PosTransactionItem it)
    {
        var hasDiscount = it.DiscountAmount > 0;
        var gross = it.Quantity * it.UnitPrice;
        // Null parts are filtered out before joining, so a lot "A12" with no expiry gives "Lot
        // A12". When both are absent, the empty string becomes a null SubLine.
        var traceability = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(it.LotNumber) ? null : $"Lot {it.LotNumber}",
            it.ExpiryDate is { } d ? $"Exp {d:MM/dd/yyyy}" : null
        }.Where(s => s is not null));
        // GrossText is set only on discounted lines, so the receipt shows the before-discount
        // amount just where it differs from the total.
        return new DeliveryReceiptItem
        {
            ProductName = string.IsNullOrWhiteSpace(it.ProductName) ? "Item" : it.ProductName,
            VariantName = string.IsNullOrWhiteSpace(it.VariantName) ? null : it.VariantName,
            SubLine = traceability.Length > 0 ? traceability : null,
            QtyText = it.Quantity.ToString("0.00",
                          System.Globalization.CultureInfo.InvariantCulture)
                      + (string.IsNullOrWhiteSpace(it.Unit) ? "" : $" {it.Unit}"),
            PriceText = Peso(it.UnitPrice),
            DiscText = hasDiscount ? $"-{Peso(it.DiscountAmount)}" : "—",
            GrossText = hasDiscount ? Peso(gross) : null,
            TotalText = Peso(it.LineTotal)
        };
    }

    /// <summary>"Discount (SC)" when the sale's discount type has a code, else plain "Discount".</summary>
    private static string DiscountLabel(string? code)
        => string.IsNullOrWhiteSpace(code) ? "Discount" : "Discount (" + code + ")";

    /// <summary>
    /// Every total, including negated discounts, goes through Peso, so all amounts share one
    /// format.
    /// </summary>
    private static DeliveryReceiptTotal Row(string label, decimal value,
            DeliveryReceiptTotalStyle style = DeliveryReceiptTotalStyle.Normal)
        => new() { Label = label, Value = Peso(value), Style = style };

    private static string Peso(decimal v) => DeliveryReceiptBuilder.Peso(v);
}
