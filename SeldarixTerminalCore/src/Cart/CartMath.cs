namespace Seldarix.Terminal.Core.Cart;

/// <summary>Arithmetic shared by every screen that mutates the cart.</summary>
public static class CartMath
{
    /// <summary>
    /// Sum of discounted line totals; no sale-level discount is applied here.
    /// </summary>
    public static decimal Subtotal(IEnumerable<CartLine> lines) => lines.Sum(l => l.LineTotal);

    /// <summary>Clamps a requested quantity into [0, maxQty]; no ceiling passes it through.
    /// 0 is a legal value: a line the cashier stepped to zero stays for them to remove deliberately.</summary>
    public static decimal CapQty(decimal qty, decimal? maxQty)
        => maxQty is { } cap ? Math.Max(0m, Math.Min(qty, cap)) : qty;

    /// <summary>Whole packs that fit in a base-unit ceiling; a non-positive pack size leaves the
    /// ceiling as it is, and no ceiling stays none.</summary>
    public static decimal? PackCeiling(decimal? baseMax, decimal packSize)
    {
        if (baseMax is not { } max)
        {
            return null;
        }
        // Floored so only whole packs count, e.g. 25 base units with pack size 12 gives 2 packs.
        return packSize <= 0 ? max : Math.Floor(max / packSize);
    }

    /// <summary>
    /// Lines differing in batch or selling unit stay separate even for the same product and
    /// variant.
    /// </summary>
    public static bool IsSameLine(CartLine line, string productId, string? variantId,
        string? batchId, string sellUom)
        => line.ProductId == productId && line.VariantId == variantId
           && line.BatchId == batchId && line.SellUom == sellUom;

    /// <summary>Scales a discount in proportion to a changed gross, never above the new gross.</summary>
    public static decimal RescaleDiscount(decimal discount, decimal oldGross, decimal newGross)
    {
        // A non-positive discount becomes zero rather than scaling negatively.
        if (discount <= 0)
        {
            return 0;
        }
        // With no old gross to scale from, the discount is kept as is and only capped. Example: 10
        // off 100 rescaled to 150 gives 15.00.
        var scaled = oldGross > 0
            ? Math.Round(discount / oldGross * newGross, 2, MidpointRounding.AwayFromZero)
            : discount;
        return Math.Min(scaled, newGross);
    }
}
