using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

/// <summary>One line of an in-progress sale. Mirrors apps/web's CartItem — same fields, same
/// arithmetic — so a transaction rung up here is indistinguishable from one rung up in the web POS.</summary>
public class CartLine
{
    /// <summary>
    /// Together with VariantId, BatchId and SellUom this identifies the line for merging (see
    /// CartMath.IsSameLine).
    /// </summary>
    public string ProductId { get; set; } = "";
    public string? VariantId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The unit being sold: "base" or "pack". Quantities and prices are per the active UOM.</summary>
    public string SellUom { get; set; } = "base";
    /// <summary>
    /// Base units per pack; only read when SellUom is "pack".
    /// </summary>
    public decimal PackSize { get; set; } = 1;
    public decimal Qty { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public bool IsVatInclusive { get; set; } = true;
    /// <summary>Batch/lot this line is drawn from. Null keeps the old branch-aggregate behaviour — the
    /// backend then picks the lot FEFO itself.</summary>
    public string? BatchId { get; set; }
    public string? Unit { get; set; }
    /// <summary>Lot identity carried for the receipt's traceability lines. Null = no traceable lot
    /// known on this line.</summary>
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }

    /// <summary>Named price level this line was rung at, or null for the base rate.</summary>
    public string? PriceLevelId { get; set; }
    public string? PriceLevelName { get; set; }

    /// <summary>True once the cashier typed the price.</summary>
    public bool IsPriceOverride { get; set; }

    /// <summary>Fixed peso discount on the line. Sent as-is; the API resolves the type and
    /// recomputes the amount.</summary>
    public decimal DiscountAmount { get; set; }
    public string? DiscountTypeId { get; set; }
    /// <summary>Labels only — the engine keys on DiscountTypeId. Lets the line say "SC 100.00"
    /// without a type lookup.</summary>
    public string? DiscountCode { get; set; }
    public string? DiscountName { get; set; }
    /// <summary>Customer's PWD/Senior ID.</summary>
    public string? DiscountIdNumber { get; set; }
    public decimal? DiscountPercent { get; set; }

    /// <summary>The rung price times quantity, before any discount.</summary>
    public decimal Gross => Qty * UnitPrice;

    public void ClearDiscount()
    {
        DiscountAmount = 0;
        // Clears every discount field together, so no stale code or ID survives on an undiscounted
        // line.
        DiscountTypeId = DiscountCode = DiscountName = DiscountIdNumber = null;
        DiscountPercent = null;
    }

    /// <summary>Quantity in the batch's base unit. A pack line draws qty x packSize base units.</summary>
    public decimal BaseQuantity => SellUom == "pack" ? Qty * PackSize : Qty;

    /// <summary>Upper bound for Qty. Null when there is no ceiling, in which case the line falls
    /// back to the backend's check.</summary>
    public decimal? MaxQty { get; set; }

    /// <summary>
    /// Floored at zero, so a discount larger than gross gives 0.00 rather than a negative line.
    /// </summary>
    public decimal LineTotal => Math.Max(0m, Qty * UnitPrice - DiscountAmount);
}
