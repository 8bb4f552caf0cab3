/*
 * Describes the JSON shape of the approval queue: one page of ApprovalItem rows together with
 * paging fields and an ApprovalCounts summary of pending work per type. Rows and counts share the
 * snake_case type keys, which ApprovalCounts.ForType uses to pick a counter. The defaults on these
 * classes stay in place whenever the response leaves a field out.
 */
namespace Seldarix.Terminal.Core.Api;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One row of the cross-module approval queue: stock adjustments, disposals, POS voids,
/// purchase orders, expenses, expense voids, invoice voids and order returns.
/// <see cref="Meta"/> carries the per-type payload as the raw JSON values, parsed on
/// demand so every shape reaches the client intact.
/// </summary>
public class ApprovalItem
{
    public string Type { get; set; } = "";
    public string Id { get; set; } = "";
    [JsonPropertyName("type_label")] public string? TypeLabel { get; set; }
    [JsonPropertyName("reference_no")] public string? ReferenceNo { get; set; }
    public string? Description { get; set; }
    public string? Detail { get; set; }
    public decimal? Amount { get; set; }
    /// <summary>
    /// When a row omits status, the default "pending" stays, so IsPending reports true for it.
    /// </summary>
    public string Status { get; set; } = "pending";
    [JsonPropertyName("branch_name")] public string? BranchName { get; set; }
    [JsonPropertyName("warehouse_name")] public string? WarehouseName { get; set; }
    [JsonPropertyName("requested_by")] public string? RequestedBy { get; set; }
    [JsonPropertyName("reviewed_by")] public string? ReviewedBy { get; set; }
    [JsonPropertyName("requested_at")] public DateTime? RequestedAt { get; set; }
    [JsonPropertyName("reviewed_at")] public DateTime? ReviewedAt { get; set; }
    [JsonPropertyName("review_notes")] public string? ReviewNotes { get; set; }
    [JsonPropertyName("approve_url")] public string? ApproveUrl { get; set; }
    [JsonPropertyName("reject_url")] public string? RejectUrl { get; set; }
    /// <summary>
    /// Each value stays a JsonElement, so the shape of every type's meta payload is left to whoever
    /// reads it; null when the row has no meta.
    /// </summary>
    public Dictionary<string, JsonElement>? Meta { get; set; }

    /// <summary>
    /// The comparison ignores case, so "Pending" or "PENDING" also counts as pending; JsonIgnore
    /// keeps this computed flag out of serialized output.
    /// </summary>
    [JsonIgnore]
    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
}

public class ApprovalListResponse
{
    public List<ApprovalItem> Data { get; set; } = new();
    public int Total { get; set; }
    /// <summary>
    /// Paging defaults to page 1 of 1 with 20 per page when the response leaves these fields out.
    /// </summary>
    [JsonPropertyName("current_page")] public int CurrentPage { get; set; } = 1;
    [JsonPropertyName("per_page")] public int PerPage { get; set; } = 20;
    [JsonPropertyName("last_page")] public int LastPage { get; set; } = 1;
    /// <summary>
    /// Summary starts as an empty ApprovalCounts, so it is never null, and every count is zero
    /// unless the response supplies it.
    /// </summary>
    public ApprovalCounts Summary { get; set; } = new();
}

public class ApprovalCounts
{
    public int Total { get; set; }
    [JsonPropertyName("stock_adjustments")] public int StockAdjustments { get; set; }
    public int Disposals { get; set; }
    [JsonPropertyName("pos_voids")] public int PosVoids { get; set; }
    [JsonPropertyName("purchase_orders")] public int PurchaseOrders { get; set; }
    public int Expenses { get; set; }
    [JsonPropertyName("expense_voids")] public int ExpenseVoids { get; set; }
    [JsonPropertyName("invoice_voids")] public int InvoiceVoids { get; set; }
    [JsonPropertyName("order_returns")] public int OrderReturns { get; set; }

    /// <summary>
    /// Matching is exact and case-sensitive: "disposal" returns Disposals, but "Disposal" or any
    /// unlisted key falls to the default arm and returns 0.
    /// </summary>
    public int ForType(string type) => type switch
    {
        "stock_adjustment" => StockAdjustments,
        "disposal" => Disposals,
        "pos_void" => PosVoids,
        "purchase_order" => PurchaseOrders,
        "expense" => Expenses,
        "expense_void" => ExpenseVoids,
        "invoice_void" => InvoiceVoids,
        "order_return" => OrderReturns,
        _ => 0,
    };
}
