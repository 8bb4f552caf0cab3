/*
 * Data shapes for reading branches, sending a branch to create or update, and reporting a bulk
 * delete. Snake_case JSON keys are mapped through JsonPropertyName attributes. The request mirrors
 * Branch but has no Id, FullAddress or UsersCount.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Branch — a tenant's physical site (full name, address, phone, email,
/// health certificate and accreditation numbers).
/// </summary>
public class Branch
{
	public string Id { get; set; } = "";
	public string? Code { get; set; }
	public string Name { get; set; } = "";
	[JsonPropertyName("address_line1")] public string? AddressLine1 { get; set; }
	[JsonPropertyName("address_line2")] public string? AddressLine2 { get; set; }
	public string? City { get; set; }
	public string? State { get; set; }
	public string? Country { get; set; }
	[JsonPropertyName("postal_code")] public string? PostalCode { get; set; }
	[JsonPropertyName("full_address")] public string? FullAddress { get; set; }
	[JsonPropertyName("doh_certificate_no")] public string? DohCertificateNo { get; set; }
	[JsonPropertyName("health_region")] public string? HealthRegion { get; set; }
	[JsonPropertyName("phic_accreditation_no")] public string? PhicAccreditationNo { get; set; }
	public string? Phone { get; set; }
	public string? Email { get; set; }
	/// <summary>
	/// Defaults to true, so a branch whose JSON has no is_active key is read as active.
	/// </summary>
	[JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
	[JsonPropertyName("is_main")] public bool IsMain { get; set; }
	/// <summary>
	/// Nullable, so null means no count was sent, not a count of zero.
	/// </summary>
	[JsonPropertyName("users_count")] public int? UsersCount { get; set; }
}

/// <summary>
/// UpsertBranchRequest — body for creating or updating a branch.
/// </summary>
public class UpsertBranchRequest
{
	public string? Code { get; set; }
	public string Name { get; set; } = "";
	[JsonPropertyName("address_line1")] public string? AddressLine1 { get; set; }
	[JsonPropertyName("address_line2")] public string? AddressLine2 { get; set; }
	public string? City { get; set; }
	public string? State { get; set; }
	public string? Country { get; set; }
	[JsonPropertyName("postal_code")] public string? PostalCode { get; set; }
	[JsonPropertyName("doh_certificate_no")] public string? DohCertificateNo { get; set; }
	[JsonPropertyName("health_region")] public string? HealthRegion { get; set; }
	[JsonPropertyName("phic_accreditation_no")] public string? PhicAccreditationNo { get; set; }
	public string? Phone { get; set; }
	public string? Email { get; set; }
	/// <summary>
	/// Defaults to true, so a request built without setting it sends is_active as true.
	/// </summary>
	[JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
	[JsonPropertyName("is_main")] public bool IsMain { get; set; }
}

public class BulkDeleteResult
{
	public string Message { get; set; } = "";
	public int DeletedCount { get; set; }
	/// <summary>
	/// Lists the items that were not deleted, each with its reason. They are reported apart from
	/// DeletedCount and default to an empty list when the key is absent.
	/// </summary>
	public List<BulkDeleteSkipped> Skipped { get; set; } = [];
}

public class BulkDeleteSkipped
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string Reason { get; set; } = "";
}
