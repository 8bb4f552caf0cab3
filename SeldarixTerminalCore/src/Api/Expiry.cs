/*
 * Shapes the expiry listing: a paginated page of stock batches with their expiry dates and
 * urgency, together with a summary. Each batch nests a product reference carrying optional drug
 * details and a warehouse reference.
 */
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class ExpiryListResponse
{
    /// <summary>
    /// Both members start as new instances, so a response missing either key still gives non-null
    /// objects.
    /// </summary>
    public Paginated<ExpiryBatch> Data { get; set; } = new();
    public ExpirySummary Summary { get; set; } = new();
}

public class ExpiryBatch
{
    public string Id { get; set; } = "";
    [JsonPropertyName("product_id")]          public string? ProductId { get; set; }
    [JsonPropertyName("batch_no")]            public string? BatchNo { get; set; }
    [JsonPropertyName("lot_number")]          public string? LotNumber { get; set; }
    [JsonPropertyName("expiry_date")]         public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("remaining_quantity")]  public decimal RemainingQuantity { get; set; }
    /// <summary>
    /// Nullable, unlike RemainingQuantity, so an unknown cost stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("cost_per_unit")]       public decimal? CostPerUnit { get; set; }
    /// <summary>
    /// Both days and urgency are taken as sent; nothing here derives either one from ExpiryDate.
    /// </summary>
    [JsonPropertyName("days_until_expiry")]   public int? DaysUntilExpiry { get; set; }
    [JsonPropertyName("urgency_level")]       public string? UrgencyLevel { get; set; }
    [JsonPropertyName("has_pending_disposal")]public bool HasPendingDisposal { get; set; }
    public ExpiryProductRef? Product { get; set; }
    public InventoryWarehouseRef? Warehouse { get; set; }
}

public class ExpiryProductRef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    [JsonPropertyName("drug_detail")] public DrugDetailRef? DrugDetail { get; set; }
}

public class DrugDetailRef
{
    [JsonPropertyName("generic_name")] public string? GenericName { get; set; }
    [JsonPropertyName("dosage_form")]  public string? DosageForm { get; set; }
    public string? Strength { get; set; }
}
