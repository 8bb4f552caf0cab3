/*
 * Defines the data shapes that carry distribution rows, account-change requests and the dashboard
 * payload to and from the API as JSON. Properties with a JsonPropertyName attribute map to that
 * exact key. All other properties are matched by whatever naming policy the serializer options
 * supply. Nested objects and lists are initialized with new(), so a response that omits a section
 * still gives non-null objects and empty lists. DashboardResponse is the root, and every other
 * dashboard class hangs beneath it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Mixes explicit snake_case keys with unattributed properties such as Quantity and Channel, so
/// renaming an unattributed property changes the JSON key it binds to.
/// </summary>
public class DistributionRow
{
    [JsonPropertyName("product_name")] public string ProductName { get; set; }
    [JsonPropertyName("variant_name")] public string VariantName { get; set; }
    [JsonPropertyName("lot_number")] public string LotNumber { get; set; }
    [JsonPropertyName("expiry_date")] public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("is_recalled")] public bool IsRecalled { get; set; }

    /// <summary>
    /// Starts as an empty string, so Id is not null when the key is absent, unlike the other string
    /// properties, which stay null.
    /// </summary>
    public string Id { get; set; } = "";
    public decimal Quantity { get; set; }
    public string Unit { get; set; }
    public string Channel { get; set; }
    [JsonPropertyName("reference_no")] public string ReferenceNo { get; set; }
    [JsonPropertyName("distributed_at")] public DateTime? DistributedAt { get; set; }
    [JsonPropertyName("product_batch_id")] public string ProductBatchId { get; set; }
}

public class UpdateCreditRequest
{
    /// <summary>
    /// These three values are non-nullable. An omitted key therefore serializes as 0, not as
    /// absent.
    /// </summary>
    [JsonPropertyName("credit_limit")] public decimal CreditLimit { get; set; }
    [JsonPropertyName("interest_rate")] public decimal InterestRate { get; set; }
    [JsonPropertyName("grace_period_days")] public int GracePeriodDays { get; set; }
    /// <summary>
    /// When the caller does not set PaymentTerms, the request still sends "cod".
    /// </summary>
    [JsonPropertyName("payment_terms")] public string PaymentTerms { get; set; } = "cod";
    public string Reason { get; set; } = "";
}

public class HoldRequest
{
    /// <summary>
    /// One bool carries both directions, so this single request type both sets and clears a hold.
    /// </summary>
    public bool Hold { get; set; }
    public string Reason { get; set; } = "";
}

public class ReverseRequest
{
    public string Description { get; set; } = "";
}

public class LoyaltyAdjustRequest
{
    public int Points { get; set; }
    public string Reason { get; set; } = "";
}

// --------- Dashboard DTOs ---------

public class DashboardResponse
{
    /// <summary>
    /// Every section defaults to a fresh instance, so code can read, for example,
    /// Summary.Revenue.Current without null checks when the section is missing. An explicit JSON
    /// null would still replace the instance with null.
    /// </summary>
    public DashboardSummary Summary { get; set; } = new();
    public DashboardRevenueChart RevenueChart { get; set; } = new();
    public DashboardListEnvelope<DashboardTopProduct> TopProducts { get; set; } = new();
    public DashboardOutstandingAr OutstandingAr { get; set; } = new();
    public DashboardInventoryAlerts InventoryAlerts { get; set; } = new();
    public DashboardListEnvelope<DashboardActivity> RecentActivity { get; set; } = new();
    public DashboardListEnvelope<DashboardCollection> RecentCollections { get; set; } = new();
}

public class DashboardSummary
{
    public DashboardRevenue Revenue { get; set; } = new();
    public DashboardOrders Orders { get; set; } = new();
    public DashboardPos Pos { get; set; } = new();
    public DashboardSales Sales { get; set; } = new();
    public decimal Invoiced { get; set; }
    public decimal Expenses { get; set; }
    public decimal Profit { get; set; }
    /// <summary>
    /// This is a plain decimal total, while DashboardResponse.OutstandingAr with the same name is
    /// the detailed object with aging and top-unpaid lists.
    /// </summary>
    public decimal OutstandingAr { get; set; }
    public DashboardInventoryCounts InventoryAlerts { get; set; } = new();
}

public class DashboardRevenue
{
    public decimal Current { get; set; }
    public decimal Previous { get; set; }
    /// <summary>
    /// Nullable, so a missing or null change percentage stays null instead of becoming 0, and
    /// display code must check HasValue.
    /// </summary>
    public decimal? ChangePercent { get; set; }
    /// <summary>
    /// Defaults to "flat" when the server sends no trend.
    /// </summary>
    public string Trend { get; set; } = "flat";
}

public class DashboardOrders
{
    public int Total { get; set; }
    public int Pending { get; set; }
}

public class DashboardPos
{
    public decimal Total { get; set; }
    public int TotalTxns { get; set; }
}

public class DashboardSales
{
    public decimal Total { get; set; }
    public int TotalTxns { get; set; }
    public List<DashboardSalesSource> Breakdown { get; set; } = new();
}

public class DashboardRevenueChart
{
    /// <summary>
    /// Defaults to "daily" when the server sends no grouping.
    /// </summary>
    public string GroupBy { get; set; } = "daily";
    public List<DashboardChartPoint> Data { get; set; } = new();
}

public class DashboardChartPoint
{
    public string Period { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Expenses { get; set; }
}

public class DashboardTopProduct
{
    public string ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductSku { get; set; }
    public decimal TotalQty { get; set; }
    public decimal TotalRevenue { get; set; }
}

public class DashboardOutstandingAr
{
    public decimal TotalOutstanding { get; set; }
    /// <summary>
    /// Only the flag is carried here. Its meaning comes from the server.
    /// </summary>
    public bool AdvancedCustomers { get; set; }
    public List<DashboardAgingBucket> Aging { get; set; } = new();
    public List<DashboardTopUnpaid> TopUnpaid { get; set; } = new();
}

public class DashboardAgingBucket
{
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
    public int Count { get; set; }
}

public class DashboardTopUnpaid
{
    public string CustomerId { get; set; }
    public string CustomerName { get; set; }
    public int InvoiceCount { get; set; }
    public decimal Outstanding { get; set; }
}

public class DashboardInventoryAlerts
{
    /// <summary>
    /// One item type is shared by all three lists, so fields that one list does not use are left
    /// null or at their defaults.
    /// </summary>
    public List<DashboardInventoryItem> LowStock { get; set; } = new();
    public List<DashboardInventoryItem> OutOfStock { get; set; } = new();
    public List<DashboardInventoryItem> NearExpiry { get; set; } = new();
}

public class DashboardInventoryItem
{
    public string ProductName { get; set; }
    public string VariantName { get; set; }
    public string WarehouseName { get; set; }
    public decimal QtyOnHand { get; set; }
    /// <summary>
    /// Nullable, together with the expiry fields below, because an item in one list may lack values
    /// that matter only to another list.
    /// </summary>
    public decimal? ReorderPoint { get; set; }
    public string LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int? DaysUntilExpiry { get; set; }
    public decimal? RemainingQuantity { get; set; }
    public string Type { get; set; } = "";
    public string Sku { get; set; }
}

public class DashboardActivity
{
    public string Type { get; set; } = "";
    public string Icon { get; set; }
    public string Color { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public decimal? Amount { get; set; }
    public string Status { get; set; }
    public DateTime? OccurredAt { get; set; }
    public string Reference { get; set; }
    /// <summary>
    /// Both activity and collection entries carry these two strings, giving a shared pair that
    /// consumers can read from either list.
    /// </summary>
    public string DrawerSource { get; set; }
    public string DrawerId { get; set; }
}

public class DashboardCollection
{
    public string Type { get; set; } = "";
    public string Reference { get; set; }
    public string Label { get; set; }
    public decimal Amount { get; set; }
    public string Status { get; set; }
    public string StatusColor { get; set; }
    public DateTime? Date { get; set; }
    public string DrawerSource { get; set; }
    public string DrawerId { get; set; }
}
