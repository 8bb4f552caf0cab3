/*
 * Turns an order, its invoice snapshot, line items and optional return records into a
 * delivery-receipt model whose fields are preformatted strings. Build is the entry point. It maps
 * each item through BuildItem and assembles the totals rows in print order through Row. It also
 * keeps only effective returns before BuildReturn formats them, and merges tenders with
 * DescribeTenders. Money values go through Peso, and blank optional texts become null or a dash so
 * the template can skip or fill them. The helpers share no state, and Disclaimer, DescribeTenders,
 * Peso and TrustNotice stay reusable inside the assembly.
 */
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Documents;

/// <summary>
/// Builds the delivery-receipt model. Every field is formatted here so the
/// renderer template never formats a value. Pure: no I/O, no clock.
/// </summary>
public static class DeliveryReceiptBuilder
{
    public const string Title = "Delivery Receipt";
    public const string DisclaimerHeading = "IMPORTANT — NOT AN OFFICIAL RECEIPT";
    /// <summary>
    /// Build prints this heading as the model's DisclaimerTitle, paired with the TrustNotice body;
    /// DisclaimerHeading is not used by Build.
    /// </summary>
    public const string TrustNoticeHeading = "DELIVERY RECEIPT — SUPPLEMENTARY DOCUMENT";

    /// <summary>
    /// Optional arguments default to zero or null, so a caller with no tender, contact or return
    /// data gets a receipt without those rows and texts.
    /// </summary>
    public static DeliveryReceiptModel Build(
        Order order,
        Invoice invoice,
        IReadOnlyList<InvoiceItem> items,
        string customerName,
        DateTime orderDate,
        DeliveryReceiptHeader header,
        bool showBirNotice,
        string? footerText,
        decimal amountTendered = 0m,
        decimal changeGiven = 0m,
        string? paymentMethodName = null,
        string? paymentReference = null,
        string? receivedBy = null,
        string? deliveryAddress = null,
        string? contactPerson = null,
        string? email = null,
        IReadOnlyList<OrderReturnRecord>? returns = null)
    {
        // Item rows keep the order of the items list.
        var rows = items.Select(BuildItem).ToList();

        // Discount-aware totals block. The Invoice snapshot holds the
        // authoritative money values; the per-item discounts give the
        // drill-down. The Subtotal row adds the line discounts back onto the
        // invoice subtotal, and the deduction lines (Additional Discount,
        // Total Discounts) print as negatives.
        decimal grossSubtotal = items.Sum(i => i.DiscountAmount);
        // The Subtotal row is the invoice subtotal with the summed line discounts added back; for
        // example, an invoice subtotal of ₱900 with line discounts of ₱60 and ₱40 prints
        // ₱1,000.00.
        decimal netSubtotal = invoice.Subtotal + grossSubtotal;
        decimal additionalDiscount = invoice.DiscountAmount;
        // The line discounts and the invoice-level discount both count here, so ₱100 of line
        // discounts plus ₱50 additional prints Total Discounts as -₱150.00.
        decimal totalDiscounts = grossSubtotal + additionalDiscount;

        // Rows are added in print order; Subtotal and Total always appear, and the others only
        // when their amount is positive.
        var totals = new List<DeliveryReceiptTotal>
        {
            Row("Subtotal", netSubtotal),
        };
        if (additionalDiscount > 0) totals.Add(Row("Additional Discount", -additionalDiscount));
        if (totalDiscounts > 0) totals.Add(Row("Total Discounts", -totalDiscounts));
        if (order.ShippingAmount > 0) totals.Add(Row("Shipping", order.ShippingAmount));
        if (invoice.TaxAmount > 0) totals.Add(Row("Tax", invoice.TaxAmount));
        totals.Add(Row("Total", invoice.Total, DeliveryReceiptTotalStyle.Grand));
        if (invoice.AmountPaid > 0) totals.Add(Row("Paid", invoice.AmountPaid, DeliveryReceiptTotalStyle.Paid));
        if (invoice.AmountDue > 0) totals.Add(Row("Balance Due", invoice.AmountDue, DeliveryReceiptTotalStyle.Balance));
        // Tendered and Change appear only together and only when change was given; amountTendered
        // is printed as passed, not checked against the total.
        if (changeGiven > 0)
        {
            totals.Add(Row("Tendered", amountTendered));
            totals.Add(Row("Change", changeGiven));
        }

        // Effective returns only — a rejected/cancelled return row wasn't
        // processed and must not print as a deduction.
        var effectiveReturns = (returns ?? Array.Empty<OrderReturnRecord>())
            .Where(IsEffectiveReturn)
            .ToList();
        var returnRows = effectiveReturns.Select(BuildReturn).ToList();
        // The returns total sums each record's TotalReturnValue, not its per-item values, so the
        // net line follows the record totals.
        decimal returnsValue = effectiveReturns.Sum(r => r.TotalReturnValue);

        var (methodText, referenceText) = DescribeTenders(
            paymentMethodName, paymentReference, invoice.CreditNoteApplications);

        // OrderDate is formatted as given, with no conversion to local time, unlike return dates.
        // With effective returns, the net line is the invoice total minus their value, so a total
        // of ₱1,000 with ₱250 returned gives ₱750.00; with none, both return texts stay null. The
        // notice treats the invoice as paid in full under the same AmountDue <= 0 test that
        // PaymentStatus uses.
        return new DeliveryReceiptModel
        {
            ShowHeader = header.ShowHeader,
            HeaderName = header.Name,
            HeaderContact = string.IsNullOrWhiteSpace(header.Contact) ? null : header.Contact,
            Title = Title,
            OrderNo = string.IsNullOrWhiteSpace(order.OrderNo) ? "—" : order.OrderNo!,
            InvoiceNo = string.IsNullOrWhiteSpace(invoice.InvoiceNo) ? null : invoice.InvoiceNo,
            OrderDate = orderDate.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture),
            CustomerName = string.IsNullOrWhiteSpace(customerName) ? "—" : customerName,
            DeliveryAddress = string.IsNullOrWhiteSpace(deliveryAddress) ? null : deliveryAddress,
            ContactPerson = string.IsNullOrWhiteSpace(contactPerson) ? null : contactPerson,
            Email = string.IsNullOrWhiteSpace(email) ? null : email,
            PaymentStatus = PaymentStatus(invoice),
            PaymentMethodName = methodText,
            PaymentReference = referenceText,
            ReceivedBy = string.IsNullOrWhiteSpace(receivedBy) ? null : receivedBy,
            Items = rows,
            Totals = totals,
            Returns = returnRows,
            ReturnsTotalText = returnRows.Count > 0 ? Peso(-returnsValue) : null,
            NetAfterReturnsText = returnRows.Count > 0 ? Peso(invoice.Total - returnsValue) : null,
            ShowBirNotice = showBirNotice,
            DisclaimerTitle = TrustNoticeHeading,
            DisclaimerBody = TrustNotice(header.Name, invoice.AmountDue <= 0),
            FooterText = string.IsNullOrWhiteSpace(footerText) ? null : footerText,
        };
    }

    /// <summary>
    /// GrossText is shown only for discounted lines so the pre-discount amount sits beside the
    /// discount. For 3 at ₱50 with ₱15 off it is ₱150.00 and DiscText is -₱15.00. TotalText comes
    /// from LineTotal and is not recomputed.
    /// </summary>
    private static DeliveryReceiptItem BuildItem(InvoiceItem it)
    {
        bool hasDiscount = it.DiscountAmount > 0;
        decimal gross = it.Quantity * it.UnitPrice;
        const string sepDelimiter = " · ";
        string[] subParts =
        {
            string.IsNullOrWhiteSpace(it.Batch?.BatchNo) ? null! : $"#{it.Batch!.BatchNo}",
            string.IsNullOrWhiteSpace(it.LotNumber) ? null! : $"Lot {it.LotNumber}",
            it.ExpiryDate is { } d ? $"Exp {d:MM/dd/yyyy}" : null!,
        };
        // Missing parts are dropped before the join, so a line with batch B1 and lot L7 reads "#B1
        // · Lot L7", and a line with none of the three yields a null sub-line.
        string sub = string.Join(sepDelimiter, subParts.Where(s => s is not null));

        // The name falls back from product to description to "Item"; quantity always shows two
        // decimals, such as "2.00 pcs".
        return new DeliveryReceiptItem
        {
            ProductName = it.Product?.Name ?? it.Description ?? "Item",
            VariantName = string.IsNullOrWhiteSpace(it.Variant?.Name) ? null : it.Variant!.Name,
            SubLine = sub.Length > 0 ? sub : null,
            QtyText = it.Quantity.ToString("0.00", CultureInfo.InvariantCulture) +
                      (string.IsNullOrWhiteSpace(it.Unit) ? string.Empty : " " + it.Unit),
            PriceText = Peso(it.UnitPrice),
            DiscText = hasDiscount ? "-" + Peso(it.DiscountAmount) : "—",
            GrossText = hasDiscount ? Peso(gross) : null,
            TotalText = Peso(it.LineTotal),
        };
    }

    /// <summary>
    /// Values go through Peso, so the negative deduction rows print with a leading minus.
    /// </summary>
    private static DeliveryReceiptTotal Row(string label, decimal value,
        DeliveryReceiptTotalStyle style = DeliveryReceiptTotalStyle.Normal) =>
        new() { Label = label, Value = Peso(value), Style = style };

    // The stored instants are UTC; the receipt prints them in local time.
    private static DeliveryReceiptReturn BuildReturn(OrderReturnRecord r)
    {
        // The first non-null of processed, requested and created time is used; when all three are
        // null the date text is empty.
        var occurredAt = (r.ProcessedAt ?? r.RequestedAt ?? r.CreatedAt)?.ToLocalTime();

        return new DeliveryReceiptReturn
        {
            ReturnNo = string.IsNullOrWhiteSpace(r.ReturnNo) ? "—" : r.ReturnNo,
            DateText = occurredAt?.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture) ?? "",
            ReasonText = Humanize(r.Reason),
            CreditActionText = CreditActionText(r.CreditAction),
            ValueText = Peso(-r.TotalReturnValue),
            Items = r.Items
                .Select(i => new DeliveryReceiptReturnItem
                {
                    QtyProductText = i.QuantityReturned.ToString("0.00", CultureInfo.InvariantCulture)
                        + " × " + ReturnLineName(i),
                    ValueText = Peso(-i.ReturnValue),
                })
                .ToList(),
        };
    }

    // A return row counts as a deduction once it is completed, approved,
    // processed or needs no approval; anything else must not print here.
    private static bool IsEffectiveReturn(OrderReturnRecord r)
    {
        // Status is used unless it is blank, in which case ApprovalStatus is read instead.
        // Trimming and lowercasing let " Approved " match. A null result becomes empty and is
        // rejected.
        string status = (string.IsNullOrWhiteSpace(r.Status) ? r.ApprovalStatus : r.Status)
            ?.Trim().ToLowerInvariant() ?? "";
        return status is "completed" or "approved" or "processed" or "not_required";
    }

    private static string ReturnLineName(ReturnRecordItem i)
    {
        // A blank product name reads "Item", and the variant joins with the same dot separator
        // used in item sub-lines.
        var name = string.IsNullOrWhiteSpace(i.ProductName) ? "Item" : i.ProductName!.Trim();
        return string.IsNullOrWhiteSpace(i.VariantName)
            ? name
            : $"{name} · {i.VariantName!.Trim()}";
    }

    // "damaged_unsaleable" → "Damaged Unsaleable"
    private static string? Humanize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Empty segments from repeated or edge underscores are dropped, so "__refund_" becomes
        // "Refund"; only each word's first letter changes case.
        var parts = value.Trim().Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; unknown or null actions give null.
    /// </summary>
    private static string? CreditActionText(string? action) => action?.Trim().ToLowerInvariant() switch
    {
        "credit_note" => "Credit Note",
        "refund" or "cash_refund" => "Cash Refund",
        "replacement" => "Replacement",
        "account_credit" => "Account Credit",
        "adjust_invoice" => "Invoice Adjusted",
        _ => null,
    };

    // Tender wording from rendered values only: "Cash + Credit Note" reads
    // like the invoice it explains; no recorded tender gives null.
    internal static (string? PaymentMethodName, string? PaymentReference) DescribeTenders(
        string? paymentMethodName, string? paymentReference,
        IReadOnlyList<InvoiceCreditApplication>? creditApplications)
    {
        // For example, method " Cash ", reference "R-1" and two applications on credit note CN-7
        // give ("Cash + Credit Note", "R-1, CN-7"). Repeated credit-note numbers print once.
        // "Credit Note" joins the method once whenever any application exists, even one without a
        // number.
        var apps = creditApplications ?? Array.Empty<InvoiceCreditApplication>();

        var methodLabels = new List<string>();
        if (!string.IsNullOrWhiteSpace(paymentMethodName)) methodLabels.Add(paymentMethodName!.Trim());
        if (apps.Count > 0) methodLabels.Add("Credit Note");

        var refs = new List<string>();
        if (!string.IsNullOrWhiteSpace(paymentReference)) refs.Add(paymentReference!.Trim());
        refs.AddRange(apps
            .Select(c => c.CreditNote?.CreditNoteNo)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .Distinct());
        return (methodLabels.Count > 0 ? string.Join(" + ", methodLabels) : null,
            refs.Count > 0 ? string.Join(", ", refs) : null);
    }

    /// <summary>
    /// A zero or negative amount due counts as Paid even when nothing was paid; otherwise any
    /// payment makes it Partial.
    /// </summary>
    private static string PaymentStatus(Invoice invoice)
    {
        if (invoice.AmountDue <= 0) return "Paid";
        return invoice.AmountPaid > 0 ? "Partial" : "Unpaid";
    }

    /// <summary>
    /// The sign goes before the currency symbol and grouping is culture-independent, so -1234.5
    /// gives "-₱1,234.50".
    /// </summary>
    internal static string Peso(decimal v) =>
        (v < 0 ? "-" : "") + "₱" + Math.Abs(v).ToString("#,##0.00", CultureInfo.InvariantCulture);

    internal static string Disclaimer(string title)
    {
        // "an" before a vowel, "a" otherwise — keeps the body grammatical for
        // any title ("an Order Confirmation", "a Billing Statement").
        string article = "aeiouAEIOU".Contains(title[0]) ? "an" : "a";
        return $"This document is {article} {title} only and does NOT constitute a BIR-registered "
            + "Official Receipt (OR) or Sales Invoice. It is not valid for claiming input VAT credit or "
            + "as proof of expense for tax purposes. If you need an Official Receipt for BIR compliance, "
            + "please request one from our office within three (3) days; unrequested ORs do not exempt "
            + "either party from BIR reportorial obligations under Revenue Regulations No. 18-2012.";
    }

    // Ownership wording depends on whether the invoice is settled; the
    // compliance and returns wording is the same either way.
    internal static string TrustNotice(string? company, bool paidInFull)
    {
        // The company name appears only in the unpaid wording, as the party keeping title; a blank
        // name reads "the company".
        string holder = string.IsNullOrWhiteSpace(company) ? "the company" : company.Trim();
        string ownership = paidInFull
            ? "Ownership of the goods transfers to the customer upon delivery, full payment having been received."
            : "The goods listed above are sold to the customer on credit terms. Ownership of the goods transfers "
              + "upon full payment of the invoice; until then, " + holder
              + " retains title as security for the unpaid balance.";
        return ownership
            + " This Delivery Receipt is not a BIR-registered Official Receipt or Sales Invoice and cannot be used to "
            + "claim input VAT or as proof of expense for tax purposes. For BIR compliance, request an Official Receipt "
            + "within three (3) days of delivery. Returns are accepted within three (3) days of delivery, provided items "
            + "are unopened and in original, saleable condition — no receipt, no return.";
    }
}
