using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>A supplier row from /inventory/suppliers.</summary>
public class Supplier
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    [JsonPropertyName("contact_person")] public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Tin { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
    /// <summary>
    /// How many goods receipts name this supplier, as counted by the server.
    /// </summary>
    [JsonPropertyName("goods_receipts_count")] public int GoodsReceiptsCount { get; set; }
}

/// <summary>GET /inventory/suppliers — one page of suppliers.</summary>
public class SupplierListResponse : Paginated<Supplier>
{
}

/// <summary>Create/update body for a supplier.</summary>
public class UpsertSupplierRequest
{
    public string Name { get; set; } = "";
    [JsonPropertyName("contact_person")] public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Tin { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
}
