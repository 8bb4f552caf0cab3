using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class Product
{
    /// <summary>
    /// Starts as an empty string, so a new instance, or JSON without "id", never leaves Id null.
    /// </summary>
    public string Id { get; set; } = "";
    // Per-shop code ({tenant}_{seq}) — assigned by the server, unique per tenant.
    public string Sku { get; set; }
    /// <summary>
    /// Sku and Barcode have no default, so they stay null when the server omits them.
    /// </summary>
    public string Barcode { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; }
    [JsonPropertyName("image_url")]
    public string ImageUrl { get; set; }
    [JsonPropertyName("category_id")]
    public string CategoryId { get; set; }
    // Populated by the server's include on the catalog endpoints — products
    // carry only the id, but the menu builder needs the category's NAME to
    // group the grid and feed the category filter.
    public CategoryRef Category { get; set; }
    // Tenant tax rate id — the effective rate is resolved server-side from this
    // when set, else from the legacy string `tax_class` below.
    [JsonPropertyName("tax_rate_id")]
    public string TaxRateId { get; set; }
    /// <summary>
    /// Holds only the rate's display name. Any rate value used for tax maths is resolved
    /// server-side from TaxRateId.
    /// </summary>
    [JsonPropertyName("tax_rate")]
    public TaxRateRef TaxRate { get; set; }
    [JsonPropertyName("tax_class")]
    public string TaxClass { get; set; }
    /// <summary>
    /// Nullable so that an unknown cost is kept apart from a real zero cost. SellingPrice below is
    /// not nullable, so a missing "selling_price" binds as 0.
    /// </summary>
    [JsonPropertyName("cost_price")]
    public decimal? CostPrice { get; set; }
    [JsonPropertyName("selling_price")]
    public decimal SellingPrice { get; set; }
    public decimal? Mrp { get; set; }
    [JsonPropertyName("base_unit")]
    public string BaseUnit { get; set; }
    [JsonPropertyName("purchase_pack_unit")]
    public string PurchasePackUnit { get; set; }
    /// <summary>
    /// Nullable because not every product has a purchase pack. Code that converts packs to base
    /// units has to handle null first.
    /// </summary>
    [JsonPropertyName("purchase_pack_size")]
    public decimal? PurchasePackSize { get; set; }
    // The server sends `"type": "physical"` as a plain string. Kept as a plain
    // string with a "physical" default so it never fails to bind, and
    // IsPhysical below compares it back case-insensitively.
    public string Type { get; set; } = "physical";
    // Derived server-side, not typed by the user — the server normalizes
    // (bundle wins, drop tracking off when track_batches is off) before
    // these ever hit this client.
    [JsonPropertyName("is_trackable")]
    public bool IsTrackable { get; set; }
    [JsonPropertyName("track_batches")]
    public bool TrackBatches { get; set; }
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    // Nested relations — present on shows/updates, created inline on create.
    // Each item type has its own typed model with its real fields.
    public List<ProductVariant> Variants { get; set; } = new();
    public List<ProductInventoryRow> Inventory { get; set; } = new();
    public List<ProductBatchRow> Batches { get; set; } = new();

    // Per-price-level overrides — sent inline (`price_levels_data`) on
    // create/update, so the standalone /product-price-levels endpoint never
    // needs hitting for this path.
    [JsonPropertyName("price_levels_data")]
    public List<ProductPriceLevelData> PriceLevelsData { get; set; } = new();

    // Server-computed on the browse endpoints. Nullable so it stays harmless
    // against backends/tests that don't send it.
    [JsonPropertyName("total_stock")]
    public decimal? TotalStock { get; set; }

    // ProductsPage tooltip only — NOT a storefront/commercial price, and never
    // shown as one (every actual selling/invoice/movement view still binds
    // SellingPrice).
    [JsonPropertyName("effective_price")]
    public decimal? EffectivePrice { get; set; }

    // Report/display helpers — shared by the browse grid and the row-action
    // panel so a "physical"/"vat_inclusive" wire token never renders raw.
    [JsonIgnore]
    public bool IsPhysical => string.Equals(Type, "physical", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The switch compares exactly, unlike IsPhysical. "physical" gives "Physical". Any other
    /// non-empty token only has its first letter raised, so "kit" gives "Kit" and "PHYSICAL" stays
    /// "PHYSICAL". Null or "" gives "—".
    /// </summary>
    [JsonIgnore]
    public string TypeLabel => Type switch
    {
        "physical" => "Physical",
        "service" => "Service",
        "digital" => "Digital",
        "bundle" => "Bundle",
        _ when !string.IsNullOrEmpty(Type)
            => char.ToUpperInvariant(Type[0]) + Type[1..],
        _ => "—",
    };

    /// <summary>
    /// Null, empty and unknown tokens all fall through to "VAT Inclusive", so a missing tax class
    /// is labelled the same as "vatable".
    /// </summary>
    [JsonIgnore]
    public string TaxClassLabel => TaxClass switch
    {
        "vatable" => "VAT Inclusive",
        "zero_rated" => "Zero-Rated",
        "vat_exempt" => "VAT-Exempt",
        _ => "VAT Inclusive",
    };

    /// <summary>
    /// StatusToken is a lowercase value for logic and styling. StatusLabel below is the capitalised
    /// text shown to the user.
    /// </summary>
    [JsonIgnore]
    public string StatusToken => IsActive ? "active" : "inactive";

    [JsonIgnore]
    public string StatusLabel => IsActive ? "Active" : "Inactive";
}

public class TaxRateRef
{
    public string Name { get; set; }
}

public class ProductVariant
{
    public string Id { get; set; } = "";
    public string Name { get; set; }
    public string Sku { get; set; }
    public string Barcode { get; set; }
    [JsonPropertyName("cost_price")]
    public decimal? CostPrice { get; set; }
    [JsonPropertyName("selling_price")]
    public decimal SellingPrice { get; set; }
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }
}

public class ProductInventoryRow
{
    public string Id { get; set; } = "";
    public WarehouseRef Warehouse { get; set; }
    [JsonPropertyName("qty_on_hand")]
    public decimal QtyOnHand { get; set; }
    [JsonPropertyName("qty_reserved")]
    public decimal QtyReserved { get; set; }
    [JsonPropertyName("reorder_point")]
    public decimal? ReorderPoint { get; set; }
    [JsonPropertyName("avg_cost")]
    public decimal? AvgCost { get; set; }
}

public class BranchSummary
{
    public string Name { get; set; }
}

public class ProductBatchRow
{
    public string Id { get; set; } = "";
    [JsonPropertyName("batch_no")]
    public string BatchNo { get; set; }
    [JsonPropertyName("lot_number")]
    public string LotNumber { get; set; }
    public BranchSummary Branch { get; set; }
    [JsonPropertyName("expiry_date")]
    public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("received_date")]
    public DateTime? ReceivedDate { get; set; }
    [JsonPropertyName("received_quantity")]
    public decimal ReceivedQuantity { get; set; }
    /// <summary>
    /// RemainingQuantity counts down from ReceivedQuantity. Reserved amounts are carried in the
    /// fields below and are not subtracted here.
    /// </summary>
    [JsonPropertyName("remaining_quantity")]
    public decimal RemainingQuantity { get; set; }
    [JsonPropertyName("cost_per_unit")]
    public decimal? CostPerUnit { get; set; }
    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }
    [JsonPropertyName("is_reserved")]
    public bool IsReserved { get; set; }
    /// <summary>
    /// The two reserved totals are kept separate. ReservedOrders lists the orders behind
    /// ReservedOrdersQty.
    /// </summary>
    [JsonPropertyName("reserved_orders_qty")]
    public decimal ReservedOrdersQty { get; set; }
    [JsonPropertyName("reserved_disposal_qty")]
    public decimal ReservedDisposalQty { get; set; }
    [JsonPropertyName("reserved_orders")]
    public List<ReservedOrder> ReservedOrders { get; set; } = new();
}

public class ReservedOrder
{
    [JsonPropertyName("order_id")]
    public string OrderId { get; set; }
    [JsonPropertyName("order_no")]
    public string OrderNo { get; set; }
    public string Status { get; set; }
    public string Customer { get; set; }
    [JsonPropertyName("reserved_qty")]
    public decimal ReservedQty { get; set; }
}

// Editing a batch's lot/expiry after the fact. Sent as `yyyy-MM-dd` strings
// rather than DateTime so the value round-trips untouched — a DateTime would drag
// its time-of-day and offset through JsonSerializer, which would risk a one-day
// drift on a date column's date portion. Null clears the field.
public class UpdateBatchDetailsRequest
{
    [JsonPropertyName("lot_number")]
    public string LotNumber { get; set; }
    [JsonPropertyName("expiry_date")]
    public string ExpiryDate { get; set; }
}

public class ProductPriceLevelData
{
    // The price level's id, NOT this row's own id.
    [JsonPropertyName("price_level_id")]
    public string PriceLevelId { get; set; }
    [JsonPropertyName("price_level_name")]
    public string PriceLevelName { get; set; }
    [JsonPropertyName("price_level_code")]
    public string PriceLevelCode { get; set; }
    [JsonPropertyName("price_level_description")]
    public string PriceLevelDescription { get; set; }
    [JsonPropertyName("is_default")]
    public bool IsDefault { get; set; }

    // Only meaningful for variant-level rows — null for base-product rows.
    [JsonPropertyName("variant_id")]
    public string VariantId { get; set; }
    /// <summary>
    /// Price is not nullable, so a missing "price" binds as 0.
    /// </summary>
    public decimal Price { get; set; }
}
