/*
 * Inventory DTOs that are deserialized through ApiJson.Options. InventoryRow and StockAdjustment
 * share the product, warehouse and branch reference types, and StockAdjustment reuses
 * AdjustmentBatchRow for its batch. AdjustBatchInput is the only type here built on the client and
 * sent. Decimal fields go through the flexible converters, so "12.5" and 12.5 read the same, while
 * booleans also accept 1 or "true".
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

// Inventory DTOs (snake_case via the shared ApiJson SnakeCaseLower policy;
// numbers may arrive as strings — decimals use FlexibleDecimal).

/// <summary>One row of GET /inventory.</summary>
public class InventoryRow
{
    public string Id { get; set; } = "";
    public InventoryProductRef? Product { get; set; }
    public InventoryWarehouseRef? Warehouse { get; set; }
    public BranchSummary? Branch { get; set; }
    /// <summary>
    /// Not nullable, so a JSON null, an unparsable string or a missing property all read as 0, and
    /// stock that was never reported looks the same as zero stock.
    /// </summary>
    [JsonPropertyName("qty_on_hand")] public decimal QtyOnHand { get; set; }
    [JsonPropertyName("qty_reserved")] public decimal QtyReserved { get; set; }
    /// <summary>
    /// Nullable, so null stays null and an unset reorder point stays distinct from 0; an unparsable
    /// string also gives null.
    /// </summary>
    [JsonPropertyName("reorder_point")] public decimal? ReorderPoint { get; set; }
    // Per-type adjustment totals, keyed by adjustment type.
    public Dictionary<string, ActivityTotal>? Activity { get; set; }
}

/// <summary>Per-type adjustment totals: summed quantity and row count.</summary>
public class ActivityTotal
{
    public decimal Qty { get; set; }
    /// <summary>
    /// Int with no custom converter; AllowReadingFromString in the shared options still lets "3"
    /// read as 3.
    /// </summary>
    public int Count { get; set; }
}

public class InventoryProductRef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
}

public class InventoryWarehouseRef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Code { get; set; }
}

/// <summary>GET /inventory/low-stock.</summary>
public class LowStockResponse
{
    public int Count { get; set; }
    /// <summary>
    /// The snake_case policy maps this to out_of_stock_count without an attribute.
    /// </summary>
    public int OutOfStockCount { get; set; }
}

/// <summary>GET /inventory/batches-for-adjustment envelope.</summary>
public class BatchesForAdjustmentResponse
{
    public List<AdjustmentBatchRow> Data { get; set; } = new();
    [JsonPropertyName("inventory_total")] public decimal InventoryTotal { get; set; }
    /// <summary>
    /// Read by FlexibleBoolConverter: 1, "1" and "TRUE" give true, and null gives false.
    /// </summary>
    [JsonPropertyName("has_batches")] public bool HasBatches { get; set; }
}

public class AdjustmentBatchRow
{
    public string Id { get; set; } = "";
    [JsonPropertyName("batch_no")] public string? BatchNo { get; set; }
    [JsonPropertyName("lot_number")] public string? LotNumber { get; set; }
    /// <summary>
    /// Null or an empty string gives null. With RoundtripKind, a value ending in Z reads as Utc,
    /// one with an offset is converted to local time, and one without either stays Unspecified.
    /// </summary>
    [JsonPropertyName("expiry_date")] public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("remaining_quantity")] public decimal RemainingQuantity { get; set; }
}

/// <summary>One leg of a multi-batch adjust: which batch and its
/// post-adjustment count.</summary>
public class AdjustBatchInput
{
    [JsonPropertyName("batch_id")] public string BatchId { get; set; } = "";
    [JsonPropertyName("physical_count")] public decimal PhysicalCount { get; set; }
}

/// <summary>A stock adjustment row — the unified activity feed item.</summary>
public class StockAdjustment
{
    public string Id { get; set; } = "";
    [JsonPropertyName("adjustment_no")] public string? AdjustmentNo { get; set; }
    /// <summary>
    /// This default only applies when the property is absent from the payload.
    /// </summary>
    [JsonPropertyName("adjustment_type")] public string AdjustmentType { get; set; } = "count_correction";
    public decimal Quantity { get; set; }
    [JsonPropertyName("physical_count")] public decimal? PhysicalCount { get; set; }
    [JsonPropertyName("qty_before")] public decimal? QtyBefore { get; set; }
    [JsonPropertyName("qty_after")] public decimal? QtyAfter { get; set; }
    /// <summary>
    /// When the status is absent, this default makes IsPending true.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string? Reason { get; set; }
    [JsonPropertyName("requested_at")] public DateTime? RequestedAt { get; set; }
    [JsonPropertyName("reviewed_at")] public DateTime? ReviewedAt { get; set; }
    [JsonPropertyName("review_notes")] public string? ReviewNotes { get; set; }
    public InventoryProductRef? Product { get; set; }
    public AdjustmentVariantRef? Variant { get; set; }
    public InventoryWarehouseRef? Warehouse { get; set; }
    public BranchSummary? Branch { get; set; }
    public AdjustmentBatchRow? Batch { get; set; }
    [JsonPropertyName("requested_by")] public UserRef? RequestedBy { get; set; }
    [JsonPropertyName("reviewed_by")] public UserRef? ReviewedBy { get; set; }

    /// <summary>
    /// The comparison ignores case, so "Pending" also counts, and JsonIgnore keeps the flag out of
    /// serialized output.
    /// </summary>
    [JsonIgnore]
    public bool IsPending => string.Equals(Status, "pending",
        StringComparison.OrdinalIgnoreCase);
}

public class AdjustmentVariantRef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
}
