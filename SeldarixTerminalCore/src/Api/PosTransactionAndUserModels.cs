/*
 * Data-transfer models for the terminal's API, deserialized and serialized with System.Text.Json
 * and mapped to snake_case JSON keys through JsonPropertyName attributes. A PosTransaction gathers
 * its line items, payments, credit-note applications, customer and cashier into one receipt-sized
 * object graph. The tenant-user models cover a paged user list that carries a seat meter, pending
 * invitations, and the request bodies for updating a user, inviting one and setting a POS PIN. No
 * logic runs here beyond three computed helpers on TenantUser, so parsing behaviour depends on the
 * serializer options in use.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

// ---- transaction detail ------------------------------------------------------
// Only the fields a receipt / transaction browser actually needs.

public class PosTransaction
{
    /// <summary>
    /// Defaults to an empty string so a missing id reads as "" rather than null, while strings
    /// without an initializer, such as TransactionNo, stay null when the key is absent.
    /// </summary>
    public string Id { get; set; } = "";
    [JsonPropertyName("transaction_no")] public string TransactionNo { get; set; }
    /// <summary>
    /// Nullable, so an omitted or null timestamp comes through as null instead of
    /// DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("transacted_at")] public DateTime? TransactedAt { get; set; }
    public string Status { get; set; } = "";
    public decimal Subtotal { get; set; }
    [JsonPropertyName("discount_amount")] public decimal DiscountAmount { get; set; }
    [JsonPropertyName("tax_amount")] public decimal TaxAmount { get; set; }
    [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
    [JsonPropertyName("credit_note_amount")] public decimal CreditNoteAmount { get; set; }
    [JsonPropertyName("cash_tendered")] public decimal CashTendered { get; set; }
    /// Actually-handed-over amount.
    [JsonPropertyName("amount_tendered")] public decimal AmountTendered { get; set; }
    [JsonPropertyName("change_given")] public decimal ChangeGiven { get; set; }
    [JsonPropertyName("return_status")] public string ReturnStatus { get; set; }
    [JsonPropertyName("void_status")] public string VoidStatus { get; set; }
    [JsonPropertyName("void_reason")] public string VoidReason { get; set; }
    [JsonPropertyName("void_requested_at")] public DateTime? VoidRequestedAt { get; set; }
    /// Loyalty redemption (value of points spent) / points earned this sale.
    [JsonPropertyName("points_redeemed")] public decimal? PointsRedeemed { get; set; }
    /// <summary>
    /// Both loyalty figures are nullable, which separates "not sent" (null) from an explicit 0.
    /// </summary>
    [JsonPropertyName("points_earned")] public decimal? PointsEarned { get; set; }

    /// Discount type applied to the sale.
    [JsonPropertyName("discount_type")] public DiscountTypeRef DiscountType { get; set; }

    // Discount-card identifier fields.
    [JsonPropertyName("customer_name")] public string CustomerName { get; set; }
    [JsonPropertyName("discount_id_number")] public string DiscountIdNumber { get; set; }

    /// Customer the sale was attached to.
    public TransactionCustomer Customer { get; set; }
    /// The user who rang the sale up.
    public OrderUser Cashier { get; set; }

    /// <summary>
    /// Starts as an empty list so callers can iterate without a null check when the key is omitted;
    /// an explicit JSON null still replaces it with null.
    /// </summary>
    public List<PosTransactionItem> Items { get; set; } = new();
    public List<PosTransactionPayment> Payments { get; set; } = new();

    /// Credit-note applications recorded for this sale — one entry per note
    /// applied toward it, each with the note reference and the amount covered.
    [JsonPropertyName("credit_note_applications")]
    public List<CreditNoteApplication> CreditNoteApplications { get; set; } = new();
}

public class PosTransactionItem
{
    [JsonPropertyName("product_name")] public string ProductName { get; set; } = "";
    [JsonPropertyName("variant_name")] public string VariantName { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; }
    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
    [JsonPropertyName("discount_amount")] public decimal DiscountAmount { get; set; }
    [JsonPropertyName("line_total")] public decimal LineTotal { get; set; }
    [JsonPropertyName("lot_number")] public string LotNumber { get; set; }
    /// <summary>
    /// Null when the payload carries no expiry; it is not derived from LotNumber.
    /// </summary>
    [JsonPropertyName("expiry_date")] public DateTime? ExpiryDate { get; set; }

    // Per-line discount markers.
    [JsonPropertyName("discount_type")] public DiscountTypeRef DiscountType { get; set; }
    [JsonPropertyName("discount_id_number")] public string DiscountIdNumber { get; set; }
}

public class PosTransactionPayment
{
    [JsonPropertyName("payment_method")] public PaymentMethod PaymentMethod { get; set; }
    public decimal Amount { get; set; }
}

public class CreditNoteApplication
{
    [JsonPropertyName("amount_applied")] public decimal AmountApplied { get; set; }
    [JsonPropertyName("credit_note")] public CreditNoteRef CreditNote { get; set; }
}

public class CreditNoteRef
{
    [JsonPropertyName("credit_note_no")] public string CreditNoteNo { get; set; }
}

public class DiscountTypeRef
{
    public string Id { get; set; } = "";
    public string Name { get; set; }
    public string Code { get; set; }
}

public class TransactionCustomer
{
    [JsonPropertyName("first_name")] public string FirstName { get; set; }
    [JsonPropertyName("last_name")] public string LastName { get; set; }
}

/// <summary>
/// Discount-kind strings kept in one place so comparisons use a single spelling; matching with ==
/// is case-sensitive.
/// </summary>
public static class DiscountTypeKinds
{
    public const string Percentage = "percentage";
    public const string FixedAmount = "fixed_amount";
    public const string PhilhealthSessions = "philhealth_sessions";
}

// ---- tenant users -----------------------------------------------------------
// Only the fields the management screen shows.

public class TenantUserRole
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class TenantUserBranch
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class TenantUser
{
    public string Id { get; set; } = "";
    [JsonPropertyName("first_name")] public string FirstName { get; set; } = "";
    [JsonPropertyName("last_name")] public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    [JsonPropertyName("is_tenant_admin")] public bool IsTenantAdmin { get; set; }
    /// <summary>
    /// Defaults to "active", so a payload without a status key yields a user that IsActive reports
    /// as active.
    /// </summary>
    public string Status { get; set; } = "active";
    public TenantUserRole Role { get; set; }
    public List<TenantUserBranch> Branches { get; set; } = new();
    [JsonPropertyName("has_pos_pin")] public bool HasPosPin { get; set; }
    [JsonPropertyName("last_login_at")] public DateTime? LastLoginAt { get; set; }

    /// <summary>
    /// Joins the names with a space and trims the result, so "Ana" and "" give "Ana" rather than
    /// "Ana ". A null name counts as empty in the concatenation, and two empty names give "".
    /// JsonIgnore keeps this and IsActive out of serialized output.
    /// </summary>
    [JsonIgnore] public string FullName => (FirstName + " " + LastName).Trim();
    /// <summary>
    /// Exact, case-sensitive match: "Active" or "disabled" both yield false.
    /// </summary>
    [JsonIgnore] public bool IsActive => Status == "active";
}

/// Seat meter returned alongside the users list: plan seat cap + usage count.
public class SeatInfo
{
    /// Plan cap on seats. Null → seats uncapped.
    [JsonPropertyName("seat_limit")] public int? SeatLimit { get; set; }
    [JsonPropertyName("seats_used")] public int SeatsUsed { get; set; }
    /// <summary>
    /// Taken as sent and not computed here from SeatLimit minus SeatsUsed, so it can be null
    /// independently of SeatLimit.
    /// </summary>
    [JsonPropertyName("seats_left")] public int? SeatsLeft { get; set; }
}

public class UsersPage
{
    /// <summary>
    /// Initialized so Data is non-null when the key is missing; SeatInfo has no initializer and
    /// stays null in that case.
    /// </summary>
    public Paginated<TenantUser> Data { get; set; } = new();
    [JsonPropertyName("seat_info")] public SeatInfo SeatInfo { get; set; }
}

public class InvitedByUser
{
    [JsonPropertyName("first_name")] public string FirstName { get; set; } = "";
    [JsonPropertyName("last_name")] public string LastName { get; set; } = "";
}

// ---- user invitations -------------------------------------------------------

public class UserInvitation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public TenantUserRole Role { get; set; }
    /// <summary>
    /// Null when the payload omits the inviter, so read FirstName and LastName only after a null
    /// check.
    /// </summary>
    [JsonPropertyName("invited_by")] public InvitedByUser InvitedBy { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("expires_at")] public DateTime? ExpiresAt { get; set; }
    /// Non-null once the invitation was accepted.
    [JsonPropertyName("accepted_at")] public DateTime? AcceptedAt { get; set; }
}

public class UpdateUserRequest
{
    public string Name { get; set; } = "";
    [JsonPropertyName("role_id")] public string RoleId { get; set; }
    /// <summary>
    /// Sent as [] when no branches are added; the list is not filled from the user being edited.
    /// </summary>
    [JsonPropertyName("branch_ids")] public List<string> BranchIds { get; set; } = new();
    /// <summary>
    /// Defaults to true, so a request built without setting this field asks for the user to stay
    /// active.
    /// </summary>
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
}

/// Invitation request body.
public class InviteUserRequest
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to "" here, whereas UpdateUserRequest.RoleId defaults to null, so an unset role
    /// serializes differently in the two bodies.
    /// </summary>
    [JsonPropertyName("role_id")] public string RoleId { get; set; } = "";
    [JsonPropertyName("branch_ids")] public List<string> BranchIds { get; set; } = new();
}

/// POS PIN request body.
public class SetPosPinRequest
{
    public string Pin { get; set; } = "";
    /// <summary>
    /// Both values are sent as given; nothing here checks that Pin and PinConfirmation match.
    /// </summary>
    [JsonPropertyName("pin_confirmation")] public string PinConfirmation { get; set; } = "";
}
