/*
 * Models a stock disposal as returned by the API, plus the body sent when declining one.
 * Snake_case keys are mapped explicitly, and the product, batch, warehouse and users appear as
 * nested objects.
 */
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class DisposalRecord
{
    public string Id { get; set; } = "";
    [JsonPropertyName("product_batch_id")] public string? ProductBatchId { get; set; }
    [JsonPropertyName("product_id")]       public string? ProductId { get; set; }
    public string? Reason { get; set; }
    public string Status { get; set; } = "pending";
    [JsonPropertyName("disposed_quantity")]public decimal DisposedQuantity { get; set; }
    [JsonPropertyName("disposed_at")]      public DateTime? DisposedAt { get; set; }
    [JsonPropertyName("approved_at")]      public DateTime? ApprovedAt { get; set; }
    public string? Notes { get; set; }
    [JsonPropertyName("review_notes")]     public string? ReviewNotes { get; set; }
    [JsonPropertyName("decline_reason")]   public string? DeclineReason { get; set; }

    // Embedded refs
    public InventoryProductRef? Product { get; set; }
    public AdjustmentBatchRow? Batch { get; set; }
    public InventoryWarehouseRef? Warehouse { get; set; }
    [JsonPropertyName("disposed_by")] public UserRef? DisposedBy { get; set; }
    [JsonPropertyName("approved_by")] public UserRef? ApprovedBy { get; set; }

    /// <summary>
    /// Computed from Status and kept out of JSON. The comparison ignores case, so "Pending" counts,
    /// while a null Status from an explicit JSON null gives false. The "pending" default means a
    /// record without a status key reads as pending.
    /// </summary>
    [JsonIgnore]
    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
}

public class DisposalDeclineRequest
{
    [JsonPropertyName("decline_reason")] public string DeclineReason { get; set; } = "";
}
