using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One sellable unit (variant or single-SKU product) shown in the POS product tile.
/// Flattened out of the server's PosProduct so the UI is a dumb renderer: tiles never
/// show the underlying product, and one always maps to exactly one batch (new in v6 —
/// the API guarantees a non-null, active-with-stock batch per entry).
/// </summary>
public class ProductRow
{
    /// <summary>What the tile shows: "Product / Variant" for variants, bare name otherwise.</summary>
    public string Display { get; init; } = "";

    /// <summary>Secondary line under the name: generic name · SKU · stock.</summary>
    public string Detail { get; init; } = "";

    public string Sku { get; init; }

    /// <summary>
    /// The price to actually charge — the server's SELECTED price-levels price for
    /// this product (already resolved against the customer/terminal's assigned
    /// price level, with a fallback to a "base" system level if none applies), so
    /// this is always non-null by the time it reaches the UI. The cart freezes it
    /// per line at add-time (see CartLine.ProductPrice).
    /// </summary>
    public decimal Price { get; init; }

    /// <summary>
    /// Invariant culture with two decimals, e.g. 1234.5 shows as "1,234.50" on any machine locale.
    /// </summary>
    public string PriceText => Price.ToString("N2", CultureInfo.InvariantCulture);

    public string ProductId { get; init; } = "";

    /// <summary>Null for a single-SKU product; the chosen variant for variant products.</summary>
    public string? VariantId { get; init; }

    /// <summary>The variant's actual, active, quantity-bearing batch (FEFO per variant, server-side).</summary>
    public string BatchId { get; init; }
    public string Unit { get; init; }
    public string LotNumber { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public decimal? MaxQty { get; init; }
    public bool TrackBatches { get; init; }

    /// <summary>The product's price-computation tiers (cumulative discounts), empty when none.</summary>
    public IReadOnlyList<PosPriceTier> Tiers { get; init; } = [];

    /// <summary>
    /// Whether this product's price already includes VAT. When false, the price shown
    /// (and handed to the cart/receipt) is the net base — 12% VAT is taken on the net
    /// and the total is shown as net + VAT. Defaults to true (gross).
    /// </summary>
    public bool IsVatInclusive { get; init; } = true;

    /// <summary>"Add batch" dialog padding — the positive stock remaining across this product's active in-stock batches.</summary>
    public decimal AvailableStock { get; init; }

    /// <summary>The resolved batches selectable in the "Add batch" dialog (active, positive stock remaining), FEFO order.</summary>
    public IReadOnlyList<PosBatch> Batches { get; init; } = [];

    /// <summary>Low-stock badge shown on the tile — by current stock ("OUT OF STOCK" / "OVERSOLD") and nothing else.</summary>
    public bool IsLowStock => AvailableStock <= 0;

    /// <summary>
    /// Below zero is "OVERSOLD", exactly zero is "OUT OF STOCK", and any positive stock shows no
    /// badge.
    /// </summary>
    public string StockBadge => AvailableStock < 0 ? "OVERSOLD" : AvailableStock == 0 ? "OUT OF STOCK" : "";

    /// <summary>Pack unit name (e.g. "Box") for the per-tile Pieces/Packs toggle.</summary>
    public string PackUnit { get; init; }

    /// <summary>Units per pack for the tile's Packs mode. 1 (the default) hides the toggle.</summary>
    public decimal PackSize { get; init; } = 1m;

    /// <summary>True when the tile has a real pack conversion to toggle.</summary>
    public bool HasPack => !string.IsNullOrWhiteSpace(PackUnit) && PackSize > 1m;
}
