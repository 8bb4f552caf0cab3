using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>One feature switch of GET /tenant/modules.</summary>
public class TenantModuleInfo
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    [JsonPropertyName("is_enabled")] public bool IsEnabled { get; set; }
    /// <summary>Switched on or off for this workspace against what the plan gives.</summary>
    [JsonPropertyName("has_override")] public bool HasOverride { get; set; }
    [JsonPropertyName("in_plan")] public bool InPlan { get; set; }
}
