namespace Seldarix.Terminal.Core.Documents;

/// <summary>
/// One printable line item; nullable members are optional lines a template should skip when null.
/// </summary>
public class DeliveryReceiptItem
{
    public string ProductName { get; init; } = "";

    /// <summary>
    /// SKU/variant name, e.g., Milk Chocolate 250g
    /// </summary>
    public string? VariantName { get; init; }

    /// <summary>
    /// Thin sub line under the product (gross amount, discount, break down).
    /// </summary>
    public string? SubLine { get; init; }

    public string QtyText { get; init; } = "";
    public string PriceText { get; init; } = "";
    /// <summary>
    /// Defaults to an em dash so the discount column is never blank.
    /// </summary>
    public string DiscText { get; init; } = "—";

    /// <summary>
    /// Optional. We usually pass the per-line total after line discounts.
    /// </summary>
    public string TotalText { get; init; } = "";

    /// <summary>
    /// Separate from SubLine; either may carry a gross amount.
    /// </summary>
    public string? GrossText { get; init; }
}
