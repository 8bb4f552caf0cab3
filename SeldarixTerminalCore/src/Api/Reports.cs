using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class SalesReportResponse
{
    /// <summary>
    /// Starts as an empty summary, so a response without "summary" reads as all zeros rather than
    /// null.
    /// </summary>
    public SalesReportSummary Summary { get; set; } = new();
}

// Note `total_pos` is a separate aggregate over the same rows, NOT
// `breakdown.pos` — breakdown.pos is the source_type='pos' split, a
// different number entirely.
public class SalesReportSummary
{
    [JsonPropertyName("gross_revenue")]
    public decimal GrossRevenue { get; set; }
    public decimal Collected { get; set; }
    public decimal Outstanding { get; set; }
    /// <summary>
    /// TotalInvoices, TotalPos, NoOfDispensing and NoOfAbc are counts of records. The matching
    /// Breakdown fields are money amounts, so the two must not be mixed.
    /// </summary>
    [JsonPropertyName("total_invoices")]
    public int TotalInvoices { get; set; }
    [JsonPropertyName("total_pos")]
    public int TotalPos { get; set; }
    [JsonPropertyName("no_of_dispensing")]
    public int NoOfDispensing { get; set; }
    [JsonPropertyName("no_of_abc")]
    public int NoOfAbc { get; set; }
    // Cumulative points spent towards orders dated within the period —
    // deliberately separate from `credit_notes_redeemed` below, which is an
    // orthogonal (possibly overlapping) payment-method tag.
    [JsonPropertyName("loyalty_points_redeemed")]
    public decimal LoyaltyPointsRedeemed { get; set; }
    /// <summary>
    /// Initialised so that both nested objects read as zeros when they are absent from the payload.
    /// </summary>
    public SalesReportBreakdown Breakdown { get; set; } = new();
    [JsonPropertyName("credit_notes_redeemed")]
    public CreditNotesRedeemed CreditNotesRedeemed { get; set; } = new();
}

// Credit notes redeemed in payment (mixed-method partial payments) towards
// orders dated within the period. This is a payment COMPONENT of whatever
// primary method was used, so it overlaps with those columns rather than
// adding to them, and must never be summed into them (or vice versa).
public class CreditNotesRedeemed
{
    /// <summary>
    /// Total, Invoices and Pos are kept as given. Nothing here checks that Invoices plus Pos equals
    /// Total.
    /// </summary>
    public decimal Total { get; set; }
    public decimal Invoices { get; set; }
    public decimal Pos { get; set; }
}

public class SalesReportBreakdown
{
    // All AR collections received during the period, regardless of which
    // payment method was used.
    [JsonPropertyName("ar_collections")]
    public decimal ArCollections { get; set; }
    public decimal Pos { get; set; }
    public decimal Dispensing { get; set; }
    public decimal Abc { get; set; }
}

public class ExpenseReportSummary
{
    [JsonPropertyName("total_amount")]
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Nullable so that a missing comparison is kept apart from a real 0 change.
    /// </summary>
    [JsonPropertyName("vs_previous_period")]
    public decimal? VsPreviousPeriod { get; set; }
    [JsonPropertyName("pending_amount")]
    public decimal PendingAmount { get; set; }
    [JsonPropertyName("approved_count")]
    public int ApprovedCount { get; set; }
    /// <summary>
    /// This is a server-computed figure. It is not recalculated here from TotalAmount.
    /// </summary>
    [JsonPropertyName("avg_per_day")]
    public decimal AvgPerDay { get; set; }
}

public class ExpenseReportTransactionListResponse
{
    public List<ExpenseReportTransaction> Data { get; set; } = new();
    /// <summary>
    /// Every list response pairs its rows with ReportPageMeta. Both default to empty so an
    /// incomplete response still binds.
    /// </summary>
    public ReportPageMeta Meta { get; set; } = new();
}

public class ExpenseReportTransaction
{
    public string Id { get; set; }
    [JsonPropertyName("expense_no")]
    public string ExpenseNo { get; set; }
    [JsonPropertyName("expense_date")]
    public DateTime? ExpenseDate { get; set; }
    public string Description { get; set; }
    [JsonPropertyName("category_name")]
    public string CategoryName { get; set; }
    [JsonPropertyName("branch_name")]
    public string BranchName { get; set; }
    [JsonPropertyName("total_amount")]
    public decimal TotalAmount { get; set; }
    public string Status { get; set; }
    [JsonPropertyName("submitted_by")]
    public string SubmittedBy { get; set; }
}

// A per-row list of discounted line items plus a summary computed across
// the full filtered set, not just the current page.
public class DiscountReportResponse
{
    public List<DiscountReportRowDto> Data { get; set; } = new();
    public ReportPageMeta Meta { get; set; } = new();
    /// <summary>
    /// Summary covers the whole filtered set. Summing DiscountAmount over Data gives only the
    /// current page.
    /// </summary>
    public DiscountReportSummary Summary { get; set; } = new();
}

public class DiscountReportSummary
{
    [JsonPropertyName("total_discount")]
    public decimal TotalDiscount { get; set; }

    /// <summary>Total number of redemptions recorded (i.e. total transactions).</summary>
    public int Uses { get; set; }

    [JsonPropertyName("by_type")]
    public List<DiscountTypeUsage> ByType { get; set; } = new();
}

// One discount type's own usage breakdown across the filtered set.
public class DiscountTypeUsage
{
    /// <summary>The discount type's display name.</summary>
    public string Name { get; set; } = "";

    /// <summary>UUID of the discount_types master row — null for custom (non-UUID) entry keys.</summary>
    [JsonPropertyName("discount_type_id")]
    public string DiscountTypeId { get; set; }

    /// <summary>Number of redemptions of this type across the filtered set.</summary>
    public int Uses { get; set; }

    /// <summary>Sum of DiscountAmount across those redemptions.</summary>
    public decimal Amount { get; set; }
}

public class DiscountReportRowDto
{
    [JsonPropertyName("transacted_at")]
    public DateTime? TransactedAt { get; set; }
    [JsonPropertyName("reference_no")]
    public string ReferenceNo { get; set; }
    public string Source { get; set; }
    public string Level { get; set; }
    [JsonPropertyName("customer_name")]
    public string CustomerName { get; set; }
    [JsonPropertyName("item_name")]
    public string ItemName { get; set; }
    [JsonPropertyName("discount_type_name")]
    public string DiscountTypeName { get; set; }
    [JsonPropertyName("id_number")]
    public string IdNumber { get; set; }
    [JsonPropertyName("branch_name")]
    public string BranchName { get; set; }
    [JsonPropertyName("discount_amount")]
    public decimal DiscountAmount { get; set; }
}

// Inventory report summary — keyed off the same branch/warehouse filters
// the flat stock list applies.
public class InventoryReportSummary
{
    [JsonPropertyName("total_products")]
    public int TotalProducts { get; set; }
    [JsonPropertyName("total_skus")]
    public int TotalSkus { get; set; }
    [JsonPropertyName("low_stock_count")]
    public int LowStockCount { get; set; }
    [JsonPropertyName("out_of_stock_count")]
    public int OutOfStockCount { get; set; }
    [JsonPropertyName("near_expiry_count")]
    public int NearExpiryCount { get; set; }
    [JsonPropertyName("total_stock_value")]
    public decimal TotalStockValue { get; set; }
}

// Per-stock-row listing — one warehouse stock row, already joined/aggregated
// server-side.
public class InventoryStockListResponse
{
    public List<InventoryStockRow> Data { get; set; } = new();
    public ReportPageMeta Meta { get; set; } = new();
}

public class InventoryStockRow
{
    [JsonPropertyName("product_name")]
    public string ProductName { get; set; }
    [JsonPropertyName("variant_name")]
    public string VariantName { get; set; }
    public string Sku { get; set; }
    [JsonPropertyName("branch_name")]
    public string BranchName { get; set; }
    [JsonPropertyName("warehouse_name")]
    public string WarehouseName { get; set; }
    [JsonPropertyName("qty_on_hand")]
    public decimal QtyOnHand { get; set; }
    [JsonPropertyName("qty_reserved")]
    public decimal QtyReserved { get; set; }
    [JsonPropertyName("qty_available")]
    public decimal QtyAvailable { get; set; }
    [JsonPropertyName("reorder_point")]
    public decimal? ReorderPoint { get; set; }
    /// <summary>
    /// AvgCost is not nullable here, unlike on ProductInventoryRow, so a missing "avg_cost" reads
    /// as 0.
    /// </summary>
    [JsonPropertyName("avg_cost")]
    public decimal AvgCost { get; set; }
    [JsonPropertyName("stock_value")]
    public decimal StockValue { get; set; }
    /// <summary>Server-computed, synthetic label (OUT / LOW / EXPIRY / OK) - not a raw column value.</summary>
    public string Status { get; set; }
}

// Per-batch listing — one product batch row.
public class InventoryExpiryListResponse
{
    public List<InventoryExpiryRow> Data { get; set; } = new();
    public ReportPageMeta Meta { get; set; } = new();
}

public class InventoryExpiryRow
{
    public string Id { get; set; }
    [JsonPropertyName("product_name")]
    public string ProductName { get; set; }
    [JsonPropertyName("variant_name")]
    public string VariantName { get; set; }
    [JsonPropertyName("lot_number")]
    public string LotNumber { get; set; }
    [JsonPropertyName("expiry_date")]
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// A plain int sent by the server. This class does not recompute it from ExpiryDate.
    /// </summary>
    [JsonPropertyName("days_until_expiry")]
    public int DaysUntilExpiry { get; set; }
    [JsonPropertyName("remaining_quantity")]
    public decimal RemainingQuantity { get; set; }
    [JsonPropertyName("warehouse_name")]
    public string WarehouseName { get; set; }
}

// AR aging summary — summed across the whole filtered set (not this page's
// rows), with an amount and an invoice count per bucket.
public class AgingReportSummary
{
    public AgingBucket Current { get; set; } = new();
    [JsonPropertyName("days_31")]
    public AgingBucket Days31 { get; set; } = new();
    [JsonPropertyName("days_61")]
    public AgingBucket Days61 { get; set; } = new();
    [JsonPropertyName("over_90")]
    public AgingBucket Over90 { get; set; } = new();
    /// <summary>
    /// Total is sent by the server as its own bucket and is not summed here from the other four.
    /// </summary>
    public AgingBucket Total { get; set; } = new();
}

public class AgingBucket
{
    public decimal Amount { get; set; }
    /// <summary>
    /// Count is a number of invoices, while Amount is money. Averages need both.
    /// </summary>
    public int Count { get; set; }
}

// Per-invoice listing for the aging report.
public class AgingInvoiceListResponse
{
    public List<AgingInvoiceRow> Data { get; set; } = new();
    public ReportPageMeta Meta { get; set; } = new();
}

public class AgingInvoiceRow
{
    public string Id { get; set; }
    [JsonPropertyName("invoice_no")]
    public string InvoiceNo { get; set; }
    [JsonPropertyName("issue_date")]
    public DateTime? IssueDate { get; set; }
    [JsonPropertyName("due_date")]
    public DateTime? DueDate { get; set; }
    [JsonPropertyName("customer_name")]
    public string CustomerName { get; set; }
    [JsonPropertyName("branch_name")]
    public string BranchName { get; set; }
    public decimal Total { get; set; }
    [JsonPropertyName("amount_paid")]
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// Outstanding is a server value. It is not recomputed here as Total minus AmountPaid.
    /// </summary>
    public decimal Outstanding { get; set; }
    [JsonPropertyName("days_overdue")]
    public int DaysOverdue { get; set; }
    /// <summary>
    /// Bucket is a server token that names one of the aging groups.
    /// </summary>
    public string Bucket { get; set; }
}

// Customer balances summary — same age buckets as the AR Aging report.
public class CustomerBalancesSummary
{
    /// <summary>
    /// These buckets carry amounts only, with no invoice counts, unlike AgingBucket.
    /// </summary>
    public CustomerBalancesBuckets Buckets { get; set; } = new();
    [JsonPropertyName("total_outstanding")]
    public decimal TotalOutstanding { get; set; }
    /// <summary>
    /// The number of customers behind TotalOutstanding.
    /// </summary>
    [JsonPropertyName("customer_count")]
    public int CustomerCount { get; set; }
}

public class CustomerBalancesBuckets
{
    public decimal Current { get; set; }
    [JsonPropertyName("days_31")]
    public decimal Days31 { get; set; }
    [JsonPropertyName("days_61")]
    public decimal Days61 { get; set; }
    [JsonPropertyName("over_90")]
    public decimal Over90 { get; set; }
}

// Flat-list export of customer balances.
public class CustomerBalanceListResponse
{
    public List<CustomerBalanceRow> Data { get; set; } = new();
    public ReportPageMeta Meta { get; set; } = new();
}

// Daily sales series for the Sales report's trend chart — one point per
// calendar day spanning the filter range.
public class SalesChartPoint
{
    /// <summary>
    /// Period is kept as a string exactly as sent. Parse it before doing any date maths or date
    /// ordering.
    /// </summary>
    public string Period { get; set; }
    [JsonPropertyName("orders_revenue")]
    public decimal OrdersRevenue { get; set; }
    [JsonPropertyName("pos_revenue")]
    public decimal PosRevenue { get; set; }
    /// <summary>
    /// A server-sent total per point. It is not added up here from OrdersRevenue and PosRevenue.
    /// </summary>
    [JsonPropertyName("total_revenue")]
    public decimal TotalRevenue { get; set; }
}
