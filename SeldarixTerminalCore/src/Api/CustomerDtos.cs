using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// A customer as returned by the Core API (snake_case via the shared
/// ApiJson policy). Extra server fields (credit_limit, payment_terms,
/// addresses[], tin, ...) are captured rather than dropped.
/// </summary>
public class Customer
{
    public string Id { get; set; } = "";
    [JsonPropertyName("customer_no")] public string? CustomerNo { get; set; }
    public string? Type { get; set; } // individual | business
    [JsonPropertyName("first_name")] public string? FirstName { get; set; }
    [JsonPropertyName("last_name")] public string? LastName { get; set; }
    [JsonPropertyName("company_name")] public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    // 'tin' is the tax identifier; tax_id is kept for older payloads.
    [JsonPropertyName("tax_id")] public string? TaxId { get; set; }
    public string? Tin { get; set; }
    [JsonPropertyName("fda_license_no")] public string? FdaLicenseNo { get; set; }
    public string? Notes { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
    [JsonPropertyName("preferred_price_level_id")] public string? PreferredPriceLevelId { get; set; }
    [JsonPropertyName("preferred_price_level")] public PriceLevelRef? PreferredPriceLevel { get; set; }
    [JsonPropertyName("credit_limit")] public decimal? CreditLimit { get; set; }
    [JsonPropertyName("current_balance")] public decimal? CurrentBalance { get; set; }
    [JsonPropertyName("outstanding_balance")] public decimal? OutstandingBalance { get; set; }
    [JsonPropertyName("available_credit")] public decimal? AvailableCredit { get; set; }
    [JsonPropertyName("days_past_due")] public int? DaysPastDue { get; set; }
    [JsonPropertyName("payment_terms")] public string? PaymentTerms { get; set; }
    /// <summary>
    /// A decimal amount, not a flag; HasCreditHold treats any positive value as a hold and null as
    /// none.
    /// </summary>
    [JsonPropertyName("credit_hold")] public decimal? CreditHold { get; set; }
    [JsonPropertyName("loyalty_points_balance")] public decimal? LoyaltyPointsBalance { get; set; }
    [JsonPropertyName("block_reason")] public string? BlockReason { get; set; }
    // 'active' | 'blocked' — an explicit status string takes precedence
    // over the inferred is_blocked flag. IsTransactable (below) is the
    // single source of truth for the new-sale-for-this-customer gate.
    [JsonPropertyName("account_status")] public string? AccountStatus { get; set; }
    /// <summary>Server-side blocked flag for the account.</summary>
    [JsonPropertyName("is_blocked")] public bool IsBlocked { get; set; }
    public CustomerAging? Aging { get; set; }
    public List<CustomerAddress> Addresses { get; set; } = new();

    /// <summary>
    /// Null and zero both mean no hold.
    /// </summary>
    [JsonIgnore]
    public bool HasCreditHold => (CreditHold ?? 0m) > 0m;

    [JsonIgnore]
    public string StatusToken =>
        !string.IsNullOrWhiteSpace(AccountStatus) ? AccountStatus!
        : IsBlocked ? "blocked"
        : (IsActive ? "active" : "inactive");

    [JsonIgnore]
    public string StatusLabel => StatusToken switch
    {
        "blocked" => "Blocked",
        "inactive" => "Inactive",
        _ => "Active",
    };

    /// <summary>True only when the API reports an active, non-blocked
    /// account — the single gate for available credit and new sales.</summary>
    [JsonIgnore]
    public bool IsTransactable => IsActive && !IsBlocked
        && !string.Equals(AccountStatus, "blocked", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(AccountStatus, "inactive", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A limit of zero or less counts as having no limit, not as having no credit.
    /// </summary>
    [JsonIgnore]
    public bool HasCreditLimit => CreditLimit is > 0m;

    /// <summary>Credit limit minus utilization, floored at zero. Null when
    /// no limit is configured (no cap defined).</summary>
    [JsonIgnore]
    public decimal? RemainingCredit => HasCreditLimit
        ? Math.Max(0m,
            CreditLimit!.Value - (OutstandingBalance ?? CurrentBalance ?? 0m))
        : null;

    /// <summary>
    /// A blank company name falls back to first and last names; if both are missing the result is
    /// empty.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(CompanyName)
        ? $"{FirstName} {LastName}".Trim() : CompanyName!;

    /// <summary>Single-line address preview for lists/POS — the default
    /// or first saved address, comma-joined; empty when none exist.</summary>
    public string AddressLine
    {
        get
        {
            // Falls back to the first address when none is marked default.
            var a = Addresses.FirstOrDefault(x => x.IsDefault) ?? Addresses.FirstOrDefault();
            if (a is null) return "";
            // Blank parts are skipped, so there are no doubled or trailing commas.
            return string.Join(", ",
                new[] { a.AddressLine1, a.AddressLine2, a.City, a.State }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }
}

/// <summary>One address for CreateCustomerDto.addresses[].</summary>
public class CreateCustomerAddress
{
    public string Type { get; set; } = "billing";
    [JsonPropertyName("address_line1")] public string AddressLine1 { get; set; } = "";
    /// <summary>
    /// Defaults to true so a single address added on create becomes the default.
    /// </summary>
    [JsonPropertyName("is_default")] public bool IsDefault { get; set; } = true;
}
