/*
 * Carries distribution data read from the API: dispensing records with recipient and drug-register
 * fields, per-category totals for filtering, a report list, and a batch trace. The trace bundles
 * one batch's details with a list of distribution records and optional recall data. Product,
 * variant and warehouse appear as flattened names on records but as nested objects in
 * DistributionBatchInfo.
 */
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class DistributionRecord
{
    public string Id { get; set; } = "";

    [JsonPropertyName("product_name")]        public string? ProductName { get; set; }
    [JsonPropertyName("variant_name")]        public string? VariantName { get; set; }
    [JsonPropertyName("product_generic_name")]public string? ProductGenericName { get; set; }
    [JsonPropertyName("category_id")]         public string? CategoryId { get; set; }
    [JsonPropertyName("category_name")]       public string? CategoryName { get; set; }
    [JsonPropertyName("lot_number")]          public string? LotNumber { get; set; }
    [JsonPropertyName("expiry_date")]         public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Quantity is a non-nullable decimal, so a missing key yields 0 rather than null; Unit is the
    /// separate label for it.
    /// </summary>
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    public string? Channel { get; set; }
    [JsonPropertyName("reference_no")]        public string? ReferenceNo { get; set; }
    [JsonPropertyName("recipient_name")]      public string? RecipientName { get; set; }
    [JsonPropertyName("recipient_contact")]   public string? RecipientContact { get; set; }
    [JsonPropertyName("recipient_license_no")]public string? RecipientLicenseNo { get; set; }
    [JsonPropertyName("recipient_address")]   public string? RecipientAddress { get; set; }
    [JsonPropertyName("distributed_at")]      public DateTime? DistributedAt { get; set; }

    [JsonPropertyName("branch_name")]         public string? BranchName { get; set; }
    [JsonPropertyName("warehouse_name")]      public string? WarehouseName { get; set; }

    // Drug register fields
    [JsonPropertyName("product_batch_id")]    public string? ProductBatchId { get; set; }
    [JsonPropertyName("customer_id")]         public string? CustomerId { get; set; }
    /// <summary>
    /// Defaults to false when the key is absent, so an unflagged record cannot be told apart from
    /// one where the flag was omitted.
    /// </summary>
    [JsonPropertyName("is_recalled")]         public bool IsRecalled { get; set; }
    [JsonPropertyName("abc_incident_no")]     public string? AbcIncidentNo { get; set; }
    [JsonPropertyName("bite_category")]       public string? BiteCategory { get; set; }
    /// <summary>
    /// Nullable, unlike the other numeric fields here, so null and 0 stay distinct.
    /// </summary>
    [JsonPropertyName("session_day")]         public int? SessionDay { get; set; }
}

public class DistributionCategoryOption
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    /// <summary>
    /// The count and quantity sum are taken as sent; nothing in this type recalculates them from
    /// records.
    /// </summary>
    [JsonPropertyName("record_count")]
    public int RecordCount { get; set; }
    [JsonPropertyName("total_qty")]
    public decimal TotalQty { get; set; }
}

public class DistributionCategoriesResponse
{
    /// <summary>
    /// Initialised to an empty list so a response without a data key can be iterated without a null
    /// check; an explicit JSON null still replaces it with null.
    /// </summary>
    public List<DistributionCategoryOption> Data { get; set; } = [];
}

public class DistributionReport
{
    public List<DistributionRecord> Records { get; set; } = [];
}

public class DistributionBatchTrace
{
    /// <summary>
    /// Batch and Recall are nullable and have no default, so callers must check both; Distributions
    /// starts empty like the other lists.
    /// </summary>
    public DistributionBatchInfo? Batch { get; set; }
    public List<DistributionRecord> Distributions { get; set; } = [];
    public DistributionRecallInfo? Recall { get; set; }
}

public class DistributionBatchInfo
{
    public string Id { get; set; } = "";
    [JsonPropertyName("batch_no")]           public string? BatchNo { get; set; }
    [JsonPropertyName("lot_number")]         public string? LotNumber { get; set; }
    [JsonPropertyName("expiry_date")]        public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("received_quantity")]  public decimal ReceivedQuantity { get; set; }
    [JsonPropertyName("remaining_quantity")] public decimal RemainingQuantity { get; set; }
    public DistributionNamed? Product { get; set; }
    [JsonPropertyName("category_name")]      public string? CategoryName { get; set; }
    public DistributionNamed? Variant { get; set; }
    public DistributionNamed? Warehouse { get; set; }
    [JsonPropertyName("received_date")]      public DateTime? ReceivedDate { get; set; }
    public string? Supplier { get; set; }
    /// <summary>
    /// Defaults to true, so a batch whose JSON lacks is_active is treated as active.
    /// </summary>
    [JsonPropertyName("is_active")]          public bool IsActive { get; set; } = true;
}

public class DistributionNamed
{
    public string? Name { get; set; }
    [JsonPropertyName("generic_name")] public string? GenericName { get; set; }
}

public class DistributionRecallInfo
{
    [JsonPropertyName("recalled_at")] public DateTime? RecalledAt { get; set; }
    [JsonPropertyName("recall_notes")]public string? RecallNotes { get; set; }
}
