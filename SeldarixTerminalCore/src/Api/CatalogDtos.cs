using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>A unit of measure from the global /products/measurement-units
/// catalog (snake_case via the shared ApiJson policy).</summary>
public class MeasurementUnit
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    [JsonPropertyName("default_content_unit")] public string? DefaultContentUnit { get; set; }
    /// <summary>
    /// Defaults to true, so units from payloads without is_active show as active.
    /// </summary>
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
    [JsonPropertyName("is_system")] public bool IsSystem { get; set; }
    [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
}

/// <summary>PATCH /products/measurement-units/{id}/active body.</summary>
public class SetMeasurementUnitActiveRequest
{
    /// <summary>
    /// Named explicitly so the body is always {"is_active": ...} whatever the naming policy.
    /// </summary>
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
}
