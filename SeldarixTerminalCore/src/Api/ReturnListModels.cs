using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>One returned line of a return record, with its value.</summary>
public class ReturnRecordItem
{
    [JsonPropertyName("product_name")] public string? ProductName { get; set; }
    [JsonPropertyName("variant_name")] public string? VariantName { get; set; }
    [JsonPropertyName("quantity_returned")] public decimal QuantityReturned { get; set; }
    [JsonPropertyName("return_value")] public decimal ReturnValue { get; set; }
}

/// <summary>GET /returns: one page of <see cref="ReturnListRow"/>s with the paging trio at the root.</summary>
public class ReturnListResponse : Paginated<ReturnListRow>
{
}
