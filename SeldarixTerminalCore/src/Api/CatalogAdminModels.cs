using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>GET /products — one page of the product browse.</summary>
public class ProductListResponse : Paginated<Product>
{
}

/// <summary>
/// Create/full-update body for a product. A null PurchasePackUnit or PriceLevels is left out of
/// the body, so an update that leaves them unset keeps the server's values; a blank pack unit
/// clears the pack.
/// </summary>
public class UpsertProductRequest
{
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public string Type { get; set; } = "physical";
    [JsonPropertyName("category_id")]   public string? CategoryId { get; set; }
    [JsonPropertyName("tax_class")]     public string? TaxClass { get; set; }
    public string? Description { get; set; }
    [JsonPropertyName("image_url")]     public string? ImageUrl { get; set; }
    [JsonPropertyName("cost_price")]    public decimal CostPrice { get; set; }
    [JsonPropertyName("selling_price")] public decimal SellingPrice { get; set; }
    public decimal? Mrp { get; set; }
    [JsonPropertyName("base_unit")]     public string BaseUnit { get; set; } = "";

    [JsonPropertyName("purchase_pack_unit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PurchasePackUnit { get; set; }

    [JsonPropertyName("purchase_pack_size")] public decimal PurchasePackSize { get; set; } = 1m;
    [JsonPropertyName("is_trackable")]       public bool IsTrackable { get; set; }
    [JsonPropertyName("track_batches")]      public bool TrackBatches { get; set; }
    [JsonPropertyName("is_active")]          public bool IsActive { get; set; } = true;

    /// <summary>Per-level prices, sent inline as price_levels_data (see <see cref="PriceLevelInput"/>).</summary>
    [JsonPropertyName("price_levels_data"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PriceLevelInput>? PriceLevels { get; set; }
}

/// <summary>A product category row of the management table — the full form of
/// <see cref="CategoryRef"/> from the same /products/categories endpoint.</summary>
public class ProductCategory : CategoryRef
{
    public string? Description { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
}

/// <summary>GET /products/categories — one page of categories.</summary>
public class ProductCategoryListResponse : Paginated<ProductCategory>
{
}

/// <summary>Create/update body for a product category.</summary>
public class UpsertProductCategoryRequest
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
}

/// <summary>A full price-level row of the management screen; <see cref="PriceLevelRef"/> plus the
/// description and active flag.</summary>
public class PriceLevel : PriceLevelRef
{
    public string? Description { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
}

/// <summary>Create/full-update body for a price level. A null MarkupPercent means no markup is set.</summary>
public class UpsertPriceLevelRequest
{
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public string? Description { get; set; }
    [JsonPropertyName("markup_percent")] public decimal? MarkupPercent { get; set; }
    [JsonPropertyName("is_default")]     public bool IsDefault { get; set; }
    [JsonPropertyName("is_active")]      public bool IsActive { get; set; } = true;
}

/// <summary>A unit from GET /units as the pickers read it — the same row as
/// <see cref="MeasurementUnit"/>.</summary>
public class UnitRef : MeasurementUnit
{
}

/// <summary>Create/update body for a unit of measure; a null DefaultContentUnit clears it.</summary>
public class UpsertMeasurementUnitRequest
{
    public string Name { get; set; } = "";
    [JsonPropertyName("default_content_unit")] public string? DefaultContentUnit { get; set; }
    [JsonPropertyName("is_active")]            public bool IsActive { get; set; } = true;
}

/// <summary>Create/update body for a payment method.</summary>
public class UpsertPaymentMethodRequest
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "cash";
    [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
    [JsonPropertyName("is_active")]  public bool IsActive { get; set; } = true;
}

/// <summary>
/// The discount-type fields every save sends. Sent alone it is the partial update of a locked
/// (PhilHealth) type; <see cref="UpsertDiscountTypeRequest"/> adds the rest for a full save.
/// </summary>
public class UpsertDiscountTypeCommonRequest
{
    public string Name { get; set; } = "";
    public decimal Value { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}
