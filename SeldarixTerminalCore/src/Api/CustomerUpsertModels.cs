using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>One saved address of a customer (billing, shipping, ...).</summary>
public class CustomerAddress
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    [JsonPropertyName("address_line1")] public string? AddressLine1 { get; set; }
    [JsonPropertyName("address_line2")] public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    [JsonPropertyName("postal_code")] public string? PostalCode { get; set; }
    public string? Country { get; set; }
    [JsonPropertyName("is_default")] public bool IsDefault { get; set; }
}

/// <summary>One address of the customer form; a null Id adds a new address.</summary>
public class UpsertCustomerAddress
{
    public string? Id { get; set; }
    public string Type { get; set; } = "billing";
    [JsonPropertyName("address_line1")] public string AddressLine1 { get; set; } = "";
    [JsonPropertyName("address_line2")] public string? AddressLine2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    [JsonPropertyName("postal_code")] public string? PostalCode { get; set; }
    public string? Country { get; set; }
    [JsonPropertyName("is_default")] public bool IsDefault { get; set; }
}

/// <summary>
/// POST /customers from the quick-create dialog. Fields left null are not sent, so the server
/// keeps its defaults.
/// </summary>
public class CreateCustomerRequest
{
    public string Type { get; set; } = "individual";
    [JsonPropertyName("first_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FirstName { get; set; }
    [JsonPropertyName("last_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastName { get; set; }
    [JsonPropertyName("company_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompanyName { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Email { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Phone { get; set; }
    [JsonPropertyName("credit_limit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CreditLimit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CreateCustomerAddress>? Addresses { get; set; }
}

/// <summary>
/// POST/PUT /customers from the full customer form. The other kind's name fields, the credit
/// limit, status, block reason and addresses are left out when null; the contact fields are sent
/// as null so an edit can clear them.
/// </summary>
public class UpsertCustomerRequest
{
    public string Type { get; set; } = "individual";
    [JsonPropertyName("first_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FirstName { get; set; }
    [JsonPropertyName("last_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastName { get; set; }
    [JsonPropertyName("company_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Tin { get; set; }
    [JsonPropertyName("fda_license_no")] public string? FdaLicenseNo { get; set; }
    public string? Notes { get; set; }
    [JsonPropertyName("preferred_price_level_id")] public string? PreferredPriceLevelId { get; set; }
    [JsonPropertyName("credit_limit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CreditLimit { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; set; }
    [JsonPropertyName("block_reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BlockReason { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<UpsertCustomerAddress>? Addresses { get; set; }
}
