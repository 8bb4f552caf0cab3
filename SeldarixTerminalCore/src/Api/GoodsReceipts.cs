/*
 * Models a goods receipt as read from the API: a header with supplier, warehouse, branch, totals
 * and audit users, plus its line items with cost, tax, lot, expiry and pack details. Status drives
 * two computed flags that are excluded from serialisation. Items keep the order of the incoming
 * list, with SortOrder carried alongside.
 */
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class GoodsReceipt
{
    public string Id { get; set; } = "";
    [JsonPropertyName("receipt_no")]          public string? ReceiptNo { get; set; }
    [JsonPropertyName("supplier_id")]         public string? SupplierId { get; set; }
    [JsonPropertyName("supplier_name")]       public string? SupplierName { get; set; }
    [JsonPropertyName("supplier_contact")]    public string? SupplierContact { get; set; }
    [JsonPropertyName("reference_no")]        public string? ReferenceNo { get; set; }
    [JsonPropertyName("received_date")]       public DateTime? ReceivedDate { get; set; }
    [JsonPropertyName("warehouse_id")]        public string? WarehouseId { get; set; }
    public InventoryWarehouseRef? Warehouse { get; set; }
    public BranchSummary? Branch { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Defaults to "draft", so a receipt whose JSON lacks a status reads as a draft.
    /// </summary>
    public string Status { get; set; } = "draft";
    public decimal Subtotal { get; set; }
    [JsonPropertyName("tax_amount")]          public decimal TaxAmount { get; set; }
    [JsonPropertyName("total_amount")]        public decimal TotalAmount { get; set; }
    [JsonPropertyName("confirmed_at")]        public DateTime? ConfirmedAt { get; set; }
    [JsonPropertyName("created_at")]          public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("created_by")]          public UserRef? CreatedBy { get; set; }
    [JsonPropertyName("confirmed_by")]        public UserRef? ConfirmedBy { get; set; }
    public List<GoodsReceiptItem> Items { get; set; } = [];

    /// <summary>
    /// Both checks ignore case and match only their exact word. Any other status, including null
    /// from an explicit JSON null, makes both false, and they can never both be true.
    /// </summary>
    [JsonIgnore]
    public bool IsDraft => string.Equals(Status, "draft", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool IsConfirmed => string.Equals(Status, "confirmed", StringComparison.OrdinalIgnoreCase);
}

public class GoodsReceiptItem
{
    public string Id { get; set; } = "";
    [JsonPropertyName("product_id")]          public string? ProductId { get; set; }
    /// <summary>
    /// Product and Variant reuse the same reference shape; either can be null independently of its
    /// id field.
    /// </summary>
    public InventoryProductRef? Product { get; set; }
    [JsonPropertyName("variant_id")]          public string? VariantId { get; set; }
    public InventoryProductRef? Variant { get; set; }
    public string? Description { get; set; }

    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    [JsonPropertyName("unit_cost")]           public decimal UnitCost { get; set; }
    [JsonPropertyName("tax_amount")]          public decimal TaxAmount { get; set; }
    [JsonPropertyName("line_total")]          public decimal LineTotal { get; set; }

    [JsonPropertyName("lot_number")]          public string? LotNumber { get; set; }
    [JsonPropertyName("expiry_date")]         public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("manufactured_date")]   public DateTime? ManufacturedDate { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    [JsonPropertyName("receipt_uom")]         public string? ReceiptUom { get; set; }
    /// <summary>
    /// Nullable, so a missing pack size stays distinct from 0, unlike the non-nullable quantity and
    /// cost fields.
    /// </summary>
    [JsonPropertyName("pack_size")]           public decimal? PackSize { get; set; }
    [JsonPropertyName("sort_order")]          public int SortOrder { get; set; }
}
