using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

/// <summary>Compares cart lines against a fresh catalog so the POS can warn before checkout.
/// Each line is checked against the price of its own rung, or the default rung when it has none.</summary>
public static class PriceDriftCheck
{
    /// <summary>Lines whose unit price no longer matches the catalog.</summary>
    public static IReadOnlyList<CartLine> StaleLines(
        IEnumerable<CartLine> lines, IReadOnlyList<PosProduct> catalog)
    {
        // ToDictionary throws on duplicate product ids, so the catalog must hold each id once.
        var byId = catalog.ToDictionary(p => p.Id);
        return lines.Where(line => !Matches(line, byId)).ToList();
    }

    private static bool Matches(CartLine line, Dictionary<string, PosProduct> byId)
    {
        // Overridden prices are never flagged as stale.
        if (line.IsPriceOverride) return true; // cashier-set, never compared
        // Not in the catalog any more is drift, and no honest price is derivable.
        if (!byId.TryGetValue(line.ProductId, out var p)) return false;
        if (CatalogPrice(line, p) is not decimal basePriceNotNull) return false;
        // Exact decimal equality; a one-centavo difference counts as drift.
        return Unit(basePriceNotNull, line) == line.UnitPrice;
    }

    /// <summary>The catalog base price for the line: its variant's or product's tier for the
    /// line's price level, else the default (or first) tier, else the plain price. Null when the
    /// variant or the named level is gone.</summary>
    private static decimal? CatalogPrice(CartLine line, PosProduct product)
    {
        List<PosPriceTier> tiers;
        decimal fallback;
        if (line.VariantId is { Length: > 0 } variantId)
        {
            var variant = product.Variants.FirstOrDefault(v => v.Id == variantId);
            // A vanished variant counts as drift rather than falling back to the product price.
            if (variant is null) return null;
            tiers = variant.PriceTiers;
            fallback = variant.Price;
        }
        else
        {
            tiers = product.PriceTiers;
            fallback = product.Price;
        }
        if (line.PriceLevelId is { Length: > 0 } levelId)
            return tiers.FirstOrDefault(t => t.PriceLevelId == levelId)?.Price;
        var tier = tiers.FirstOrDefault(t => t.IsDefault) ?? tiers.FirstOrDefault();
        // The plain price is used only when the item has no tiers at all.
        return tier?.Price ?? fallback;
    }

    /// <summary>Expected unit price for the line: the base price, times the pack size on a pack line.</summary>
    private static decimal Unit(decimal basePrice, CartLine line)
    {
        // A pack line with a non-positive pack size is compared at the base price.
        if (line.SellUom == "pack" && line.PackSize > 0)
            return Math.Round(basePrice * line.PackSize, 2, MidpointRounding.AwayFromZero);
        return basePrice;
    }
}
