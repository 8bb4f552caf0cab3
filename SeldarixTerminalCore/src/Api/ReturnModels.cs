/*
 * Models returns against orders. It covers the lines an order can still return, the return request
 * with per-item condition and restock flags, the result with an optional credit note, and lists of
 * past returns both for one order and across sources. Request types give defaults to their string
 * codes and flags, so a caller that sets only ids and quantities still sends complete items.
 * Optional request fields are left out of the JSON when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// ReturnableQuantity is a separate field from the original Quantity. ProductBatchId uses the same
/// product_batch_id key that ProcessReturnItem writes, while Batch carries only a lot number.
/// </summary>
public class ReturnableItem
{
    public string Id { get; set; } = "";
    public InvoiceItemProduct? Product { get; set; }
    public InvoiceItemVariant? Variant { get; set; }
    public ReturnableItemBatch? Batch { get; set; }
    [JsonPropertyName("product_batch_id")] public string? ProductBatchId { get; set; }
    public decimal Quantity { get; set; }
    [JsonPropertyName("returnable_quantity")] public decimal ReturnableQuantity { get; set; }
    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
    public string? Unit { get; set; }
}

public class ReturnableItemBatch
{
    [JsonPropertyName("lot_number")] public string? LotNumber { get; set; }
}

public class ProcessReturnRequest
{
    public string Reason { get; set; } = "";
    /// <summary>
    /// Defaults to "none", so a request built without choosing a credit action still sends that
    /// value.
    /// </summary>
    [JsonPropertyName("credit_action")] public string CreditAction { get; set; } = "none";
    /// <summary>
    /// Notes is left out of the body when null, unlike Reason, which is always written and defaults
    /// to an empty string.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Notes { get; set; }
    public List<ProcessReturnItem> Items { get; set; } = new();
}

public class ProcessReturnItem
{
    [JsonPropertyName("order_item_id")] public string OrderItemId { get; set; } = "";
    /// <summary>
    /// Omitted when null, so a line without a batch sends no product_batch_id key at all.
    /// </summary>
    [JsonPropertyName("product_batch_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProductBatchId { get; set; }
    [JsonPropertyName("quantity_returned")] public decimal QuantityReturned { get; set; }
    /// <summary>
    /// Condition "good" and IsRestockable true are written for every item whose caller does not
    /// change them.
    /// </summary>
    public string Condition { get; set; } = "good";
    [JsonPropertyName("is_restockable")] public bool IsRestockable { get; set; } = true;
}

public class ProcessReturnResult
{
    [JsonPropertyName("return_no")] public string? ReturnNo { get; set; }
    [JsonPropertyName("approval_status")] public string? ApprovalStatus { get; set; }
    /// <summary>
    /// The result may carry both a credit note id and a nested note with its number. Either stays
    /// null when its key is absent.
    /// </summary>
    [JsonPropertyName("credit_note_id")] public string? CreditNoteId { get; set; }
    [JsonPropertyName("credit_note")] public ReturnCreditNote? CreditNote { get; set; }
    [JsonPropertyName("total_return_value")] public decimal TotalReturnValue { get; set; }
}

public class ReturnCreditNote
{
    [JsonPropertyName("credit_note_no")] public string? CreditNoteNo { get; set; }
}

/// <summary>
/// Summary is null when its key is missing, and Data defaults to an empty list.
/// </summary>
public class OrderReturnListResponse
{
    public OrderReturnSummary? Summary { get; set; }
    public List<OrderReturnRecord> Data { get; set; } = new();
}

/// <summary>
/// The totals for one order's returns, including whether any return is still pending.
/// </summary>
public class OrderReturnSummary
{
    [JsonPropertyName("total_returned_value")] public decimal TotalReturnedValue { get; set; }
    [JsonPropertyName("return_count")] public int ReturnCount { get; set; }
    [JsonPropertyName("has_pending")] public bool HasPending { get; set; }
}

public class OrderReturnRecord
{
    public string Id { get; set; } = "";
    [JsonPropertyName("return_no")] public string? ReturnNo { get; set; }
    public string? Status { get; set; }
    [JsonPropertyName("approval_status")] public string? ApprovalStatus { get; set; }
    public string? Reason { get; set; }
    [JsonPropertyName("credit_action")] public string? CreditAction { get; set; }
    [JsonPropertyName("total_return_value")] public decimal TotalReturnValue { get; set; }
    [JsonPropertyName("requested_at")] public DateTime? RequestedAt { get; set; }
    [JsonPropertyName("processed_at")] public DateTime? ProcessedAt { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    public List<ReturnRecordItem> Items { get; set; } = new();
}

/// <summary>
/// Every field is nullable or a value type, Id included, so a row missing any key still
/// deserializes. Strings come back as null, and TotalReturnValue comes back as 0.
/// </summary>
public class ReturnListRow
{
    public string? Id { get; set; }
    public string? Source { get; set; }
    [JsonPropertyName("return_no")] public string? ReturnNo { get; set; }
    [JsonPropertyName("reference_no")] public string? ReferenceNo { get; set; }
    [JsonPropertyName("reference_id")] public string? ReferenceId { get; set; }
    [JsonPropertyName("customer_name")] public string? CustomerName { get; set; }
    public string? Reason { get; set; }
    [JsonPropertyName("credit_action")] public string? CreditAction { get; set; }
    [JsonPropertyName("total_return_value")] public decimal TotalReturnValue { get; set; }
    public string? Status { get; set; }
    [JsonPropertyName("approval_status")] public string? ApprovalStatus { get; set; }
    [JsonPropertyName("requested_at")] public DateTime? RequestedAt { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
}
