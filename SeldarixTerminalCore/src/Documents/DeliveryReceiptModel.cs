/*
 * Holds everything a delivery receipt shows as ready-formatted text, along with a few display
 * flags, grouped into header, order details, customer, payment, items, totals, returns, notices
 * and footer. Every property is init-only on a record, so a receipt is fixed at construction and
 * varied through `with` copies. Lists default to empty arrays, and HasReturns is recomputed from
 * Returns on each read.
 */
using System.Collections.Generic;

namespace Seldarix.Terminal.Core.Documents;

public record DeliveryReceiptModel
{
    // Header
    public bool ShowHeader { get; init; } = true;
    public string HeaderName { get; init; } = "";
    public string HeaderContact { get; init; } = "";

    // Doc meta
    public string Title { get; init; } = "Delivery Receipt";

    public string OrderNoLabel { get; init; } = "Order No";
    /// <summary>
    /// Defaults to an em dash, while InvoiceNo and OrderDate default to empty.
    /// </summary>
    public string OrderNo { get; init; } = "—";

    public string InvoiceNoLabel { get; init; } = "Invoice No";
    public string InvoiceNo { get; init; } = "";

    public string OrderDateLabel { get; init; } = "Order Date";
    public string OrderDate { get; init; } = "";

    // Customer & Delivery
    public string CustomerLabel { get; init; } = "Customer";
    public string CustomerName { get; init; } = "—";
    public string CustomerIdNumber { get; init; } = "";
    public string DeliveryAddress { get; init; } = "";
    public string ContactPerson { get; init; } = "";
    public string Email { get; init; } = "";

    // Payment
    public string PaymentLabel { get; init; } = "Payment";
    /// <summary>
    /// Status defaults to an em dash; method name and reference start empty.
    /// </summary>
    public string PaymentStatus { get; init; } = "—";
    public string PaymentMethodName { get; init; } = "";
    public string PaymentReferenceLabel { get; init; } = "Ref No";
    public string PaymentReference { get; init; } = "";

    // Items & totals
    public IReadOnlyList<DeliveryReceiptItem> Items { get; init; } = System.Array.Empty<DeliveryReceiptItem>();
    public IReadOnlyList<DeliveryReceiptTotal> Totals { get; init; } = System.Array.Empty<DeliveryReceiptTotal>();

    // Returns (optional)
    public IReadOnlyList<DeliveryReceiptReturn> Returns { get; init; } = System.Array.Empty<DeliveryReceiptReturn>();

    /// <summary>
    /// Convenience flag for templates to show a section when there are returns.
    /// </summary>
    public bool HasReturns => Returns.Count > 0;

    // Returns summary (optional; display-only)
    // Prepare as formatted strings in your presenter to keep culture consistent.
    public string ReturnsTotalText { get; init; } = "";
    /// <summary>
    /// Neither summary text is derived from Returns; both stay empty unless set.
    /// </summary>
    public string NetAfterReturnsText { get; init; } = "";

    public string ReceivedBy { get; init; } = "";

    // Disclaimers / notices
    public bool ShowBirNotice { get; init; } = false;
    /// <summary>
    /// Title and body start empty and are independent of ShowBirNotice.
    /// </summary>
    public string DisclaimerTitle { get; init; } = "";
    public string DisclaimerBody { get; init; } = "";

    // Footer
    public string FooterText { get; init; } = "";
}
