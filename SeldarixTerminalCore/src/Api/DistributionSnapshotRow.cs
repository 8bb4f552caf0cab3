using System;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

// One outgoing stock row as recorded by the distribution report — the
// report's own snapshot of the sale/dispense outflow, rather than a
// cross-ref back to the source order's own lines.
// Read-only by contract, so this model has no write path.
// ProductBatchId is nullable: a row whose batch was deleted records NULL here.
public class DistributionSnapshotRow
{
    public string Id { get; set; } = "";
    [JsonPropertyName("recipient_name")]
    public string RecipientName { get; set; }
    [JsonPropertyName("recipient_license_no")]
    public string RecipientLicenseNo { get; set; }
    [JsonPropertyName("reference_no")]
    public string ReferenceNo { get; set; }
    [JsonPropertyName("lot_number")]
    public string LotNumber { get; set; }
    /// <summary>
    /// Nullable because not every dispensed lot carries an expiry date.
    /// </summary>
    [JsonPropertyName("expiry_date")]
    public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("is_recalled")]
    public bool IsRecalled { get; set; }
    /// <summary>
    /// Quantity is expressed in Unit, so rows with different units must not be summed together.
    /// </summary>
    public decimal Quantity { get; set; }
    public string Unit { get; set; }
    public string Channel { get; set; }
    [JsonPropertyName("distributed_at")]
    public DateTime? DistributedAt { get; set; }
    [JsonPropertyName("warehouse_name")]
    public string WarehouseName { get; set; }
    /// <summary>
    /// A null value can mean the batch was deleted. Lookups through this id must allow for that.
    /// </summary>
    [JsonPropertyName("product_batch_id")]
    public string ProductBatchId { get; set; }
}
