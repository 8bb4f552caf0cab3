using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// One batch slip on an invoice item (print option <c>batch_details = true</c> — batched
/// products on a pharmacy-style invoice). Mirrors the tenant invoice UI's batch tuple:
/// batch no + lot number + expiry date.
/// </summary>
public class InvoiceItemBatch
{
    /// <summary>
    /// Batch number and lot number are separate fields, so a slip can print a lot without a batch
    /// number, or the reverse.
    /// </summary>
    [JsonPropertyName("batch_no")]
    public string? BatchNo { get; set; }

    [JsonPropertyName("lot_number")]
    public string? LotNumber { get; set; }

    /// <summary>
    /// Nullable, so a batch with no expiry arrives as null rather than a default date and the slip
    /// can leave the date out.
    /// </summary>
    [JsonPropertyName("expiry_date")]
    public DateTime? ExpiryDate { get; set; }
}

/// <summary>
/// The catalog product on an invoice line — only the fields our receipt preview needs.
/// Mirrors the tenant invoice UI's record-type filter: the slip prints for products only
/// (<c>item_type == "stock"</c>), never for invoice-charge lines (shipping, discounts,
/// labour), which have no product.
/// </summary>
public class InvoiceItemProduct
{
    /// <summary>
    /// The product's offline-receipt tax class (<c>none</c> / <c>inclusive</c> /
    /// <c>exclusive</c> / <c>zero_rated</c>), if the server knows it — the widened product
    /// select additively exposes <c>tax_class</c>. Missing/null = <c>inclusive</c>.
    /// </summary>
    [JsonPropertyName("tax_class")]
    public string? TaxClass { get; set; }

    /// <summary>
    /// No JsonPropertyName attribute, so this binds through the serializer's naming policy instead
    /// of a fixed wire name.
    /// </summary>
    public string? Name { get; set; }
}

/// <summary>
/// The invoice line's variant, present on variant (size/colour) sales. Carries the
/// variant's own display name only — name precedence is decided server-side by
/// <c>InvoiceItemResource</c> (batch → product → variant).
/// </summary>
public class InvoiceItemVariant
{
    /// <summary>
    /// Only the variant's own name is carried here; choosing between the batch, product and variant
    /// names is not done on this side.
    /// </summary>
    public string? Name { get; set; }
}

/// <summary>
/// One invoice line: the order line's fields plus the invoice's own free-text description, the
/// batch's lot and expiry flattened for printing, and the line's tax.
/// </summary>
public class InvoiceItem : OrderItem
{
    public string? Description { get; set; }

    [JsonPropertyName("lot_number")]
    public string? LotNumber { get; set; }

    [JsonPropertyName("expiry_date")]
    public DateTime? ExpiryDate { get; set; }

    [JsonPropertyName("tax_amount")]
    public decimal TaxAmount { get; set; }
}
