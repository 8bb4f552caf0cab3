/*
 * Defines the JSON shapes the terminal exchanges with the backend API. These cover sales report
 * and print payloads, transaction and receipt listings, roles, global search, stock movements,
 * support chat, tenant settings, subscription plans and the request body for a new sale. Many
 * properties pin snake_case wire names with JsonPropertyName; the rest follow whatever naming
 * policy the serializer is given. Lists and nested objects start as new instances, so a key
 * missing from a response reads as empty rather than null. TerminalContext is the only type
 * holding session state and raising an event; the rest are plain data apart from two small
 * helpers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Total is deserialized alongside Methods and is not recomputed from the rows here, so the two can
/// disagree if the server sends them that way.
/// </summary>
public class SalesPaymentMethodsResponse
{
    public decimal Total { get; set; }
    public List<SalesPaymentMethod> Methods { get; set; } = new();
}

/// <summary>
/// Every section of the print payload defaults to an empty instance, so a print handler can walk
/// Transactions, Returns, Methods and the rest without null checks even when a key is absent.
/// </summary>
public class SalesPrintData
{
    // True when the server returned client-prepared report data (the
    // tenant's plan includes transaction reporting), false when the
    // payload is empty by design and the client should build its own
    // receipt. Distinguishes "success but empty" from "failed", which
    // both deserialize to an empty SalesPrintData and otherwise look
    // identical to the print handler.
    [JsonPropertyName("has_advanced_reports")]
    public bool HasAdvancedReports { get; set; }

    // Display strings for the printed header — UTC for now since the
    // terminal has no per-branch tz resolution.
    public string From { get; set; }
    /// <summary>
    /// From and To have no default, so they are null when the server omits them.
    /// </summary>
    public string To { get; set; }
    public SalesPrintSummary Summary { get; set; } = new();
    public List<SalesPrintTxn> Transactions { get; set; } = new();
    public List<SalesPrintReturn> Returns { get; set; } = new();

    /// <summary>
    /// This key is camelCase while its neighbours are snake_case; the attribute must match the
    /// server exactly or the list silently stays empty. Returns and OrderReturns share the
    /// SalesPrintReturn row shape.
    /// </summary>
    [JsonPropertyName("orderReturns")]
    public List<SalesPrintReturn> OrderReturns { get; set; } = new();

    [JsonPropertyName("ar_payments")]
    public List<SalesPrintArPayment> ArPayments { get; set; } = new();
    public List<SalesPrintMethod> Methods { get; set; } = new();
    public SalesPrintModules Modules { get; set; } = new();
}

public class SalesPrintSummary
{
    // All-inclusive totals (banner + cards).
    [JsonPropertyName("total_revenue")] public decimal TotalRevenue { get; set; }
    [JsonPropertyName("total_expenses")] public decimal TotalExpenses { get; set; }
    [JsonPropertyName("net_profit")] public decimal NetProfit { get; set; }

    /// <summary>
    /// Counts are ints and money values are decimals throughout, so a fractional count from the
    /// server would fail to deserialize.
    /// </summary>
    [JsonPropertyName("total_invoiced")] public decimal TotalInvoiced { get; set; }
    [JsonPropertyName("outstanding_ar")] public decimal OutstandingAr { get; set; }
    [JsonPropertyName("no_of_invoices")] public int NoOfInvoices { get; set; }

    [JsonPropertyName("no_of_pos")] public int NoOfPos { get; set; }
    [JsonPropertyName("pos_gross")] public decimal PosGross { get; set; }
    [JsonPropertyName("pos_returns")] public decimal PosReturns { get; set; }
    [JsonPropertyName("pos_credit_notes")] public decimal PosCreditNotes { get; set; }
    [JsonPropertyName("credit_notes_redeemed")] public decimal CreditNotesRedeemed { get; set; }
    [JsonPropertyName("loyalty_points_redeemed")] public decimal LoyaltyPointsRedeemed { get; set; }
    [JsonPropertyName("no_of_pos_returns")] public int NoOfPosReturns { get; set; }

    [JsonPropertyName("ar_gross")] public decimal ArGross { get; set; }
    [JsonPropertyName("order_returns")] public decimal OrderReturns { get; set; }
    [JsonPropertyName("no_of_order_returns")] public int NoOfOrderReturns { get; set; }

    [JsonPropertyName("no_of_dispensing")] public int NoOfDispensing { get; set; }
    [JsonPropertyName("no_of_abc")] public int NoOfAbc { get; set; }

    /// <summary>
    /// Breakdown defaults to a new instance, so a summary without it still yields a non-null
    /// object.
    /// </summary>
    public SalesReportBreakdown Breakdown { get; set; } = new();
}

/// <summary>
/// Datetime is kept as a string, so whatever format the server sends is printed as-is, with no
/// parsing or time-zone conversion on the client.
/// </summary>
public class SalesPrintTxn
{
    public string Reference { get; set; }
    public string Datetime { get; set; }
    public string Customer { get; set; }

    [JsonPropertyName("user_name")] public string UserName { get; set; }
    [JsonPropertyName("source_type")] public string SourceType { get; set; }
    public string Source { get; set; }

    public decimal Amount { get; set; }
    public decimal Paid { get; set; }

    /// <summary>
    /// Credit note and loyalty point amounts are carried as decimals per transaction, separate from
    /// Amount and Paid.
    /// </summary>
    [JsonPropertyName("credit_note")] public decimal CreditNote { get; set; }
    [JsonPropertyName("loyalty_points")] public decimal LoyaltyPoints { get; set; }

    [JsonPropertyName("payment_status")] public string PaymentStatus { get; set; }
    public string Status { get; set; }
}

public class SalesPrintReturn
{
    public string Reference { get; set; }
    public string Datetime { get; set; }

    [JsonPropertyName("sale_reference")] public string SaleReference { get; set; }
    public string Customer { get; set; }

    [JsonPropertyName("user_name")] public string UserName { get; set; }

    public string Reason { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Percentage is taken as sent and is not derived here from Amount and the other rows.
/// </summary>
public class SalesPrintMethod
{
    public string Label { get; set; }
    public decimal Amount { get; set; }
    public decimal Percentage { get; set; }
}

/// <summary>
/// Each flag defaults to false, so a module key missing from the payload reads as disabled.
/// </summary>
public class SalesPrintModules
{
    public bool Invoices { get; set; }
    public bool Pos { get; set; }
    public bool Pharmacy { get; set; }
    public bool Abc { get; set; }
}

/// <summary>
/// Current, Days31, Days61 and Over90 are aging buckets as the server reports them; Total is
/// deserialized on its own and is never summed from the buckets here.
/// </summary>
public class CustomerBalanceRow
{
    [JsonPropertyName("customer_no")] public string CustomerNo { get; set; }
    [JsonPropertyName("customer_name")] public string CustomerName { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
    public decimal Current { get; set; }

    [JsonPropertyName("days_31")] public decimal Days31 { get; set; }
    [JsonPropertyName("days_61")] public decimal Days61 { get; set; }
    [JsonPropertyName("over_90")] public decimal Over90 { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// Id and Name default to empty strings, while Slug has no default and can be null.
/// </summary>
public class AdminRole
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; }

    [JsonPropertyName("is_system")] public bool IsSystem { get; set; }
    [JsonPropertyName("is_owner")] public bool IsOwner { get; set; }
    [JsonPropertyName("users_count")] public int UsersCount { get; set; }

    public List<PermissionDef> Permissions { get; set; } = new();
}

/// <summary>
/// PermissionIds defaults to an empty list, so an unset request serializes an empty array rather
/// than null.
/// </summary>
public class CreateRoleRequest
{
    public string Name { get; set; } = "";

    [JsonPropertyName("permission_ids")] public List<string> PermissionIds { get; set; } = new();
}

public class UpdateRolePermissionsRequest
{
    [JsonPropertyName("permission_ids")] public List<string> PermissionIds { get; set; } = new();
}

// /sales/transactions — one row in the list response.
public class SalesTransaction
{
    public string Id { get; set; }
    [JsonPropertyName("reference_no")] public string ReferenceNo { get; set; }
    /// <summary>
    /// Nullable, so a missing or null timestamp gives null instead of the DateTime default.
    /// </summary>
    [JsonPropertyName("transacted_at")] public DateTime? TransactedAt { get; set; }
    [JsonPropertyName("customer_name")] public string CustomerName { get; set; }
    [JsonPropertyName("branch_name")] public string BranchName { get; set; }
    [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
    public string Status { get; set; }
    [JsonPropertyName("payment_status")] public string PaymentStatus { get; set; }
    [JsonPropertyName("void_status")] public string VoidStatus { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// ItemCount is nullable, so "unknown" stays distinct from zero items.
    /// </summary>
    [JsonPropertyName("item_count")] public int? ItemCount { get; set; }
}

public class SalesTransactionListResponse
{
    public List<SalesTransaction> Data { get; set; } = new();
    /// <summary>
    /// Meta defaults to a new instance, so paging code can read it even when the response omits it.
    /// </summary>
    public SalesTransactionMeta Meta { get; set; } = new();
}

// AR receipts ledger row.
public class SalesArPayment
{
    public string Id { get; set; }
    /// <summary>
    /// PaymentIds is a single string, separate from Id, and is passed through without parsing.
    /// </summary>
    [JsonPropertyName("payment_ids")] public string PaymentIds { get; set; }
    public string Reference { get; set; }
    public DateTime? Datetime { get; set; }
    public string Customer { get; set; }
    [JsonPropertyName("applied_to")] public string AppliedTo { get; set; }
    public string Method { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// The nullable amounts keep "not sent" distinct from zero; Amount itself is non-nullable and
    /// reads as 0 when absent.
    /// </summary>
    [JsonPropertyName("check_amount")] public decimal? CheckAmount { get; set; }
    [JsonPropertyName("cash_tendered")] public decimal? CashTendered { get; set; }
    [JsonPropertyName("change_amount")] public decimal? ChangeAmount { get; set; }
    public string Status { get; set; }
}

public class SalesArPaymentListResponse
{
    public List<SalesArPayment> Data { get; set; } = new();
    public SalesTransactionMeta Meta { get; set; } = new();
}

public class GlobalSearchResponse
{
    public string Q { get; set; } = "";
    public List<SearchGroup> Groups { get; set; } = new();
}

/// <summary>
/// Count is deserialized independently and is not derived from Rows.Count, so the two are not
/// guaranteed to match.
/// </summary>
public class SearchGroup
{
    public string Type { get; set; } = "";
    public int Count { get; set; }
    public List<SearchRow> Rows { get; set; } = new();
}

public class SearchRow
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; }
    /// <summary>
    /// Value is nullable so a row without a figure stays distinct from one worth zero.
    /// </summary>
    public decimal? Value { get; set; }
    public string Status { get; set; }
    public string Date { get; set; }
    public string Kind { get; set; }
    public string Target { get; set; }
}

public class StockMovement
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Qty { get; set; }

    /// <summary>
    /// The before and after quantities and the costs are nullable, so a movement that lacks them
    /// reads as null rather than 0.
    /// </summary>
    [JsonPropertyName("qty_before")] public decimal? QtyBefore { get; set; }
    [JsonPropertyName("qty_after")] public decimal? QtyAfter { get; set; }
    [JsonPropertyName("unit_cost")] public decimal? UnitCost { get; set; }
    [JsonPropertyName("total_cost")] public decimal? TotalCost { get; set; }
    public string Notes { get; set; }
    [JsonPropertyName("reference_type")] public string ReferenceType { get; set; }
    [JsonPropertyName("reference_id")] public string ReferenceId { get; set; }
    [JsonPropertyName("lot_number")] public string LotNumber { get; set; }

    [JsonPropertyName("expiry_date")] public DateTime? ExpiryDate { get; set; }
    [JsonPropertyName("transacted_at")] public DateTime? TransactedAt { get; set; }

    /// <summary>
    /// The nested references have no default and are null when the server omits them, unlike the
    /// list properties elsewhere in this file.
    /// </summary>
    public InventoryProductRef Product { get; set; }
    public AdjustmentVariantRef Variant { get; set; }
    public InventoryWarehouseRef Warehouse { get; set; }
    public AdjustmentBatchRow Batch { get; set; }
    [JsonPropertyName("created_by")] public UserRef CreatedBy { get; set; }
}

public class SupportChat
{
    public SupportChatConversation Conversation { get; set; }
    public List<SupportChatMessage> Messages { get; set; } = new();
    /// <summary>
    /// Unread is a plain count from the server and is not computed from Messages.
    /// </summary>
    public int Unread { get; set; }
}

public class SupportChatConversation
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A conversation sent without a status is treated as open.
    /// </summary>
    public string Status { get; set; } = "open";
}

public class SupportChatMessage
{
    public string Id { get; set; } = "";

    // "user" when the tenant sent it, "staff" when an admin replied.
    public string SenderType { get; set; } = "user";

    public string SenderName { get; set; }
    public string Body { get; set; }

    public string ImageUrl { get; set; }

    /// <summary>
    /// Non-nullable, so a message without a timestamp gets DateTime.MinValue rather than null.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// String == is an ordinal, case-sensitive comparison, so only the exact value "staff" counts;
    /// "Staff" or null gives false. The "user" default means a message missing the key is shown as
    /// sent by the tenant.
    /// </summary>
    public bool IsStaff => SenderType == "staff";
}

public class SupportChatSendResponse
{
    public SupportChatMessage Message { get; set; } = new();
}

public class TenantSettings
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    public string Tagline { get; set; }

    public string LogoUrl { get; set; }

    /// <summary>
    /// Values are kept as raw JsonElement so preferences of any type survive without a fixed
    /// schema; callers must inspect ValueKind before reading one.
    /// </summary>
    public Dictionary<string, JsonElement> Preferences { get; set; } = new();

    // `Email` is the public contact email, NOT the login email (that's
    // `OwnerEmail`).
    public string Email { get; set; }
    public string Phone { get; set; }
    public string Website { get; set; }
    public string Address { get; set; }
    public string City { get; set; }
    public string Province { get; set; }

    public string PostalCode { get; set; }

    public string Country { get; set; }
    public string Tin { get; set; }

    public string FdaLicenseNo { get; set; }

    public string BusinessPermitNo { get; set; }
    public bool HasPreprintedInvoice { get; set; }

    // Plan section of the response.
    public string Plan { get; set; }

    public string PlanId { get; set; }
    public string Status { get; set; }

    public DateTime? TrialEndsAt { get; set; }

    public DateTime? SubscriptionEndsAt { get; set; }

    public PendingPlanInfo PendingPlan { get; set; }

    // Billing contact (login email) — editing it is locked to the account's
    // owner via the change-OTP flow.
    public string OwnerEmail { get; set; }

    // First payment of a self-serve plan change, pre-fee (VAT-exclusive).
    // Null when the plan carries no fee.
    public decimal? RenewalAmount { get; set; }
    public decimal? RenewalFee { get; set; }
    public decimal? RenewalTotal { get; set; }

    /// <summary>
    /// Defaults to true, so a response that omits the flag allows plan changes.
    /// </summary>
    public bool CanChangePlan { get; set; } = true;

    /// <summary>
    /// Copies only identity, branding, address, phone and preferences; email, website, tax and
    /// licence numbers and every plan or billing field are left behind. Preferences is assigned by
    /// reference, so the new object shares the same dictionary instance with this one.
    /// </summary>
    public ApiTenant ToApiTenant() => new()
    {
        Id = Id,
        Name = Name,
        Tagline = Tagline,
        LogoUrl = LogoUrl,
        Address = Address,
        City = City,
        Province = Province,
        PostalCode = PostalCode,
        Phone = Phone,
        Preferences = Preferences,
    };
}

// GET /tenant/modules — feature switches + plan badge.
public class TenantModulesResponse
{
    public List<TenantModuleInfo> Data { get; set; } = new();
    /// <summary>
    /// Plan has no default and is null when the response carries no plan.
    /// </summary>
    public TenantPlanRef Plan { get; set; }

    public bool IsTrial { get; set; }
}

public class TenantPlanRef
{
    public string Name { get; set; } = "";
    public string Slug { get; set; }
}

// GET /tenant/scan-usage.
public class ScanUsage
{
    // null = unlimited for the plan.
    public int? Limit { get; set; }
    /// <summary>
    /// Used is non-nullable and reads 0 when absent. Remaining is taken as sent, not computed from
    /// Limit minus Used here.
    /// </summary>
    public int Used { get; set; }
    public int? Remaining { get; set; }

    public string PeriodLabel { get; set; }
    public string ResetsIn { get; set; }

    public List<ScanUsageHistory> History { get; set; } = new();
}

public class ScanUsageHistory
{
    public string Period { get; set; } = "";

    public string PeriodLabel { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// The initializers apply only when a key is missing from the JSON. MaximumRedeemPerTransaction and
/// PointsExpiryMonths have no initializer and fall back to 0.
/// </summary>
public class LoyaltyConfig
{
    public bool IsEnabled { get; set; } = true;

    // PHP per point on redemption (default 1:1).
    public decimal EarnRate { get; set; } = 1m;

    public int PointsPerPeso { get; set; } = 100;
    public int MinimumRedeemPoints { get; set; } = 500;
    public int MaximumRedeemPerTransaction { get; set; }
    public int PointsExpiryMonths { get; set; }

    public bool EarnFromPos { get; set; } = true;
    public bool EarnFromOrders { get; set; } = true;
}

public class SubscriptionPayment
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal Amount { get; set; }

    /// <summary>
    /// Amount and FeeAmount are non-nullable, while TotalAmount is nullable, so a payment without a
    /// total reads as null rather than 0.
    /// </summary>
    public decimal FeeAmount { get; set; }

    public decimal? TotalAmount { get; set; }

    public string PaymentMethod { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? CreatedAt { get; set; }

    public DateTime? PeriodEnd { get; set; }

    public TenantPlanRef Plan { get; set; }
}

public class PendingPlanInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class SubscriptionPlanOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>
    /// Drives RenewalAmount below: the default 30 selects PriceMonthly, 365 or more selects
    /// PriceYearly, and anything in between, such as 180, still selects PriceMonthly.
    /// </summary>
    public int PlanDurationDays { get; set; } = 30;

    public int MaxUsers { get; set; }

    public int MaxBranches { get; set; }

    /// <summary>
    /// Nullable caps, unlike MaxUsers and MaxBranches, so a plan can omit a product or customer
    /// limit without it reading as zero.
    /// </summary>
    public int? MaxProducts { get; set; }

    public int? MaxCustomers { get; set; }

    public decimal PriceMonthly { get; set; }

    public decimal PriceYearly { get; set; }

    public string PricingBadge { get; set; }

    public string PricingTagline { get; set; }

    // Renewal price for this plan's cycle — same rule as backend
    // Plan::renewalAmountFor().
    public decimal RenewalAmount => PlanDurationDays >= 365 ? PriceYearly : PriceMonthly;

    /// <summary>
    /// CheckoutFee and CheckoutTotal come from the server and are not derived from RenewalAmount on
    /// the client.
    /// </summary>
    public decimal CheckoutFee { get; set; }
    public decimal CheckoutTotal { get; set; }

    public List<string> Modules { get; set; } = new();

    // Populated only by /plan-changes/preview when this plan CANNOT be
    // activated yet — machine-readable limit keys: users, branches,
    // products, customers. Empty means the plan is selectable.
    public List<string> Blockers { get; set; } = new();

    public bool IsCurrent { get; set; }
}

// POST /tenant/subscription-payments/renew-current.
public class RenewalCheckout
{
    /// <summary>
    /// PaymentId and CheckoutUrl default to empty strings, so callers check for an empty value
    /// rather than null.
    /// </summary>
    public string PaymentId { get; set; } = "";

    [JsonPropertyName("checkout_url")] public string CheckoutUrl { get; set; } = "";
}

// Response to setPassword / acceptInvitation — both endpoints acknowledge with
// just a message (no token, no user).
public class ApiMessage
{
    public string Message { get; set; } = "";
}

public class ProfileOtpResult
{
    public string Message { get; set; } = "";

    /// <summary>
    /// SentTo is the destination as the server reports it, used to tell the user where the code
    /// went.
    /// </summary>
    [JsonPropertyName("sent_to")] public string SentTo { get; set; } = "";
}

public class TerminalContext
{
    public string BaseUrl { get; set; } = "http://localhost:8000/api/v1";
    public string TenantSlug { get; set; } = "";
    public string BranchId { get; set; }

    /// <summary>
    /// Token is cleared by RaiseSessionRevoked.
    /// </summary>
    public string Token { get; set; }

    // Plain header value sent as X-Terminal-Token — proves a registered
    // physical terminal is using the PIN session.
    public string TerminalToken { get; set; }

    // True when the last login succeeded via /auth/pin-login (as opposed to
    // /auth/login). Drives the client-side 30s session-idle timer.
    public bool IsPinSession { get; set; }

    // Root AppShell subscribes once and routes to PIN / Login on any
    // 401 that isn't part of the auth flow itself.
    public event Action SessionRevoked;

    /// <summary>
    /// The private setter means RaiseSessionRevoked is the only way to set it from outside.
    /// </summary>
    public string RevokeReason { get; private set; }

    /// <summary>
    /// The token is cleared and the reason stored before handlers run, so a handler sees Token as
    /// null and can read RevokeReason. With no subscribers, the null-conditional call does nothing.
    /// Calling without a reason overwrites any earlier one with null. TerminalToken, IsPinSession
    /// and BranchId are left unchanged.
    /// </summary>
    public void RaiseSessionRevoked(string reason = null)
    {
        Token = null;
        RevokeReason = reason;
        SessionRevoked?.Invoke();
    }
}

public class CreateTransactionRequest
{
    // Snapshot from POST /sales/prices — sent with `offline=true` when the
    // sale was continued past the force-return window (see SalesScreen).
    [JsonPropertyName("price_snapshot_id")] public string PriceSnapshotId { get; set; }
    [JsonPropertyName("offline")] public bool Offline { get; set; }
    /// <summary>
    /// A string rather than a DateTime, so the caller controls the exact timestamp format sent to
    /// the server.
    /// </summary>
    [JsonPropertyName("transacted_at")] public string TransactedAt { get; set; }

    /// <summary>
    /// SessionId defaults to an empty string and so is always sent as a string. Unset nullable
    /// fields go out as JSON null unless the serializer is set to skip nulls.
    /// </summary>
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("customer_id")] public string CustomerId { get; set; }
    [JsonPropertyName("customer_name")] public string CustomerName { get; set; }
    public string Notes { get; set; }
    [JsonPropertyName("discount_type_id")] public string DiscountTypeId { get; set; }
    [JsonPropertyName("discount_id_number")] public string DiscountIdNumber { get; set; }
    [JsonPropertyName("discount_approved_by")] public string DiscountApprovedBy { get; set; }

    public List<TransactionItemPayload> Items { get; set; } = new();
    public List<TransactionPaymentPayload> Payments { get; set; } = new();
}

public class TransactionItemPayload
{
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    [JsonPropertyName("variant_id")] public string VariantId { get; set; }
    [JsonPropertyName("product_batch_id")] public string ProductBatchId { get; set; }

    /// <summary>
    /// Lines default to the "base" unit of measure when the caller does not set one.
    /// </summary>
    [JsonPropertyName("sell_uom")] public string SellUom { get; set; } = "base";

    public decimal Quantity { get; set; }

    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }

    [JsonPropertyName("price_level_id")] public string PriceLevelId { get; set; }

    /// <summary>
    /// PriceOverride and IsVatInclusive are nullable so that "not stated" can be sent as null,
    /// distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("price_override")] public bool? PriceOverride { get; set; }

    [JsonPropertyName("discount_amount")] public decimal? DiscountAmount { get; set; }

    [JsonPropertyName("discount_type_id")] public string DiscountTypeId { get; set; }

    [JsonPropertyName("discount_id_number")] public string DiscountIdNumber { get; set; }

    [JsonPropertyName("is_vat_inclusive")] public bool? IsVatInclusive { get; set; }
}

public class TransactionPaymentPayload
{
    /// <summary>
    /// PaymentMethodId defaults to an empty string, so an unset method is sent as "" rather than
    /// null.
    /// </summary>
    [JsonPropertyName("payment_method_id")] public string PaymentMethodId { get; set; } = "";
    public decimal Amount { get; set; }
    [JsonPropertyName("reference_no")] public string ReferenceNo { get; set; }
}
