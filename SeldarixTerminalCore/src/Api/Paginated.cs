using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>One page of a list endpoint: the rows plus the paging trio at the root.</summary>
public class Paginated<T>
{
    public List<T> Data { get; set; } = [];
    public int Total { get; set; }
    [JsonPropertyName("current_page")] public int CurrentPage { get; set; }
    [JsonPropertyName("last_page")] public int LastPage { get; set; }
}

/// <summary>Paging trio of the report list endpoints (<c>meta</c> beside <c>data</c>).</summary>
public class ReportPageMeta : PaginationMeta
{
}

/// <summary>Paging trio of the sales transaction and AR payment lists.</summary>
public class SalesTransactionMeta : PaginationMeta
{
}
