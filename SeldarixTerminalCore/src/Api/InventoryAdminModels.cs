using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// POST /inventory/adjustments body. A count correction carries Batches (one physical count per
/// batch); a batch correction carries ProductBatchId and a signed Quantity. The unused side is null
/// and left out of the body.
/// </summary>
public class StockAdjustRequest
{
    [JsonPropertyName("product_id")]      public string ProductId { get; set; } = "";
    [JsonPropertyName("warehouse_id")]    public string WarehouseId { get; set; } = "";
    [JsonPropertyName("adjustment_type")] public string AdjustmentType { get; set; } = "count_correction";
    public string Reason { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AdjustBatchInput>? Batches { get; set; }

    [JsonPropertyName("product_batch_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProductBatchId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? Quantity { get; set; }
}

/// <summary>Body for PATCH /inventory/adjustments/{id}/approve and /reject.</summary>
public class AdjustmentReviewRequest
{
    [JsonPropertyName("review_notes")] public string? ReviewNotes { get; set; }
}

/// <summary>POST /inventory/batches/{id}/dispose body — a disposal request awaiting approval.</summary>
public class DisposeBatchRequest
{
    [JsonPropertyName("disposed_quantity")] public decimal DisposedQuantity { get; set; }
    public string Reason { get; set; } = "";
    [JsonPropertyName("warehouse_id")]      public string? WarehouseId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Body for PATCH /inventory/batches/{batchId}/disposals/{id}/approve.</summary>
public class DisposalReviewRequest
{
    [JsonPropertyName("review_notes")] public string? ReviewNotes { get; set; }
}

/// <summary>One row of GET /inventory/warehouses — the same id/name/code warehouse shape as
/// <see cref="InventoryWarehouseRef"/>.</summary>
public class WarehouseRow : InventoryWarehouseRef
{
}

/// <summary>Summary cards of GET /inventory/expiry; counts cover every batch, not just the page.</summary>
public class ExpirySummary
{
    public int Expired { get; set; }
    public int Critical { get; set; }
    public int Warning { get; set; }
    [JsonPropertyName("pending_approval")] public int PendingApproval { get; set; }
}

/// <summary>
/// Create/update body for a draft goods receipt. ReceivedDate is a yyyy-MM-dd string so the date
/// is sent as picked, with no time or offset.
/// </summary>
public class UpsertGoodsReceiptRequest
{
    [JsonPropertyName("supplier_id")]   public string? SupplierId { get; set; }
    [JsonPropertyName("supplier_name")] public string? SupplierName { get; set; }
    [JsonPropertyName("reference_no")]  public string? ReferenceNo { get; set; }
    [JsonPropertyName("received_date")] public string ReceivedDate { get; set; } = "";
    [JsonPropertyName("warehouse_id")]  public string WarehouseId { get; set; } = "";
    public string? Notes { get; set; }
    public List<GoodsReceiptItemRequest> Items { get; set; } = [];
}

/// <summary>One line of <see cref="UpsertGoodsReceiptRequest"/>; ExpiryDate is yyyy-MM-dd or null.</summary>
public class GoodsReceiptItemRequest
{
    [JsonPropertyName("product_id")]  public string ProductId { get; set; } = "";
    public decimal Quantity { get; set; }
    [JsonPropertyName("unit_cost")]   public decimal UnitCost { get; set; }
    public string? Unit { get; set; }
    [JsonPropertyName("receipt_uom")] public string? ReceiptUom { get; set; }
    /// <summary>
    /// Set only for pack lines; null otherwise.
    /// </summary>
    [JsonPropertyName("pack_size")]   public decimal? PackSize { get; set; }
    [JsonPropertyName("lot_number")]  public string? LotNumber { get; set; }
    [JsonPropertyName("expiry_date")] public string? ExpiryDate { get; set; }
    public string? Barcode { get; set; }
}
