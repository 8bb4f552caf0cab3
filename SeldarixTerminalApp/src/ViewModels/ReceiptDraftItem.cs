using System.Collections.Generic;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One draft line of a goods receipt: the product identity plus the resolved cost,
/// quantity, lot/expiry and line total.
/// </summary>
public sealed class ReceiptDraftItem
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    public string Sku { get; set; } = "";

    /// <summary>base | pack | custom — how Qty/Cost is expressed for this line.</summary>
    public string UnitMode { get; set; } = "base";
    public string BaseUnit { get; set; } = "";
    public string PackLabel { get; set; } = "";
    public decimal PackSize { get; set; } = 1m;

    /// <summary>The display label of the expressed unit.</summary>
    public string UnitLabel { get; set; } = "";

    // ---- resolved, per UnitMode normalization ------------------------------

    /// <summary>Unit cost in the expressed unit.</summary>
    public decimal Cost { get; set; }

    public decimal Qty { get; set; }

    public string Lot { get; set; } = "";

    /// <summary>ISO date string (yyyy-MM-dd), or null when unset.</summary>
    public string? Expiry { get; set; }

    /// <summary>
    /// Quantity in base units.
    /// </summary>
    public decimal BaseQty { get; set; }
    /// <summary>
    /// Line cost total.
    /// </summary>
    public decimal LineTotal { get; set; }

    // ---- tier pricing (per line) -------------------------------------------

    /// <summary>
    /// The per-price-level sell prices set for this line, keyed by price-level id.
    /// </summary>
    public Dictionary<string, decimal> TierPrices { get; set; } = new();

    /// <summary>When true, receiving this line re-prices the price levels in <see cref="TierPrices"/>.</summary>
    public bool PushTiers { get; set; }

    /// <summary>The effective base sell price for this line.</summary>
    public decimal BaseTierPrice { get; set; }

    /// <summary>Current base sell price of the product, for display. "—" when unknown.</summary>
    public string RetailPriceText { get; set; } = "—";

    /// <summary>Informational tier count text.</summary>
    public string TierCountText { get; set; } = "";
}
