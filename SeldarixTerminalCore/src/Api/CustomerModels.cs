using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>Reference row for a customer category (id + name).</summary>
public class CategoryRef
{
	public string Id { get; set; } = "";
	public string? Name { get; set; }
}

/// <summary>Reference row for a customer price level.</summary>
public class PriceLevelRef
{
	public string Id { get; set; } = "";
	public string? Name { get; set; }
	public string? Code { get; set; }
	[JsonPropertyName("is_default")] public bool IsDefault { get; set; }
	[JsonPropertyName("markup_percent")] public decimal? MarkupPercent { get; set; }
}

/// <summary>Lightweight user reference (id + name).</summary>
public class UserRef
{
	public string? Id { get; set; }
	[JsonPropertyName("first_name")] public string? FirstName { get; set; }
	[JsonPropertyName("last_name")] public string? LastName { get; set; }

	/// <summary>
	/// Not sent back to the service. With one part missing the surrounding space is trimmed; with
	/// both missing it is empty.
	/// </summary>
	[JsonIgnore]
	public string FullName => $"{FirstName} {LastName}".Trim();
}

/// <summary>AR aging buckets for a customer account.</summary>
public class CustomerAging
{
	/// <summary>
	/// Buckets are named by their lower day bound (31, 61, 91); Total comes from the service rather
	/// than being summed here.
	/// </summary>
	public decimal Current { get; set; }
	[JsonPropertyName("days_31")] public decimal Days31 { get; set; }
	[JsonPropertyName("days_61")] public decimal Days61 { get; set; }
	[JsonPropertyName("days_91")] public decimal Days91 { get; set; }
	public decimal Total { get; set; }
}

/// <summary>
/// Response for the customer list — a paginated envelope.
/// </summary>
public class CustomerListResponse
{
	public List<Customer> Data { get; set; } = [];
	/// <summary>
	/// Pages come from the service as given; CurrentPage equal to LastPage means no further page.
	/// </summary>
	[JsonPropertyName("current_page")] public int CurrentPage { get; set; }
	[JsonPropertyName("last_page")] public int LastPage { get; set; }
	public int Total { get; set; }
	/// <summary>
	/// Null when the response carries no feature flags; treat the features as unknown rather than
	/// off.
	/// </summary>
	public CustomerFeatures? Features { get; set; }
}

/// <summary>
/// Response for a single customer &amp; the create/update endpoints.
/// </summary>
public class CustomerDetailResponse
{
	public Customer Data { get; set; } = new();
	public CustomerFeatures? Features { get; set; }
}

public class CustomerFeatures
{
	[JsonPropertyName("advanced_customers")] public bool AdvancedCustomers { get; set; }
	[JsonPropertyName("price_levels")] public bool PriceLevels { get; set; }
}
