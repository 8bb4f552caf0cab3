/*
 * Deserializes one page of the distribution report: its rows plus paging metadata, which stays
 * null when the response has no meta object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>One page of the monthly distribution report.</summary>
public class DistributionResponse
{
	public List<DistributionRow> Data { get; set; } = [];
	public PaginationMeta? Meta { get; set; }
}

public class PaginationMeta
{
	public int Total { get; set; }
	[JsonPropertyName("current_page")] public int CurrentPage { get; set; }
	[JsonPropertyName("last_page")] public int LastPage { get; set; }
}
