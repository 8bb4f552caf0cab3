using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

// One row of the product editor's per-price-level set — sent to both the
// base-product create/update endpoints (inline `price_levels_data`) and the
// standalone /product-price-levels upsert endpoint, which shares the exact
// same two-field shape.
public class PriceLevelInput
{
    /// <summary>
    /// Defaults to an empty string, so the field is always serialised as a string and never as JSON
    /// null.
    /// </summary>
    [JsonPropertyName("price_level_id")]
    public string PriceLevelId { get; set; } = "";

    /// <summary>
    /// The price set for the level named by PriceLevelId.
    /// </summary>
    public decimal Price { get; set; }
}
