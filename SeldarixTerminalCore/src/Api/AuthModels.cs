/*
 * Data shapes for the API's role, permission, branch and tenant objects, read with
 * System.Text.Json. The tenant keeps its preferences as raw JSON elements and reads them through
 * two accessors that turn booleans, numbers and strings into one form.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class ApiRole
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string Slug { get; set; } = "";
	public List<ApiPermission> Permissions { get; set; } = new();
}

public class ApiPermission
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
}

public class ApiBranch
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	[JsonPropertyName("address_line1")] public string? AddressLine1 { get; set; }
	[JsonPropertyName("address_line2")] public string? AddressLine2 { get; set; }
	public string? City { get; set; }
	public string? Phone { get; set; }
}

public class ApiTenant
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string Slug { get; set; } = "";
	public string? Tagline { get; set; }
	[JsonPropertyName("logo_url")] public string? LogoUrl { get; set; }
	public string? Address { get; set; }
	public string? City { get; set; }
	public string? Province { get; set; }
	[JsonPropertyName("postal_code")] public string? PostalCode { get; set; }
	public string? Phone { get; set; }

	// Account-level preferences — numeric flags
	// (1/0/"1"/"0"/true) are normalized by the accessors below.
	public Dictionary<string, System.Text.Json.JsonElement>? Preferences { get; set; }

	/// <summary>String-ish preference value (bool/number/string), or null.</summary>
	public string? PreferenceString(string key)
	{
		// A missing dictionary and a missing key both give null, so callers cannot tell them
		// apart.
		if (Preferences == null || !Preferences.TryGetValue(key, out var el)) return null;
		// Numbers come back as their raw JSON text, so 1.50 stays "1.50" and is not reformatted;
		// arrays, objects and JSON null give null.
		return el.ValueKind switch
		{
			System.Text.Json.JsonValueKind.String => el.GetString(),
			System.Text.Json.JsonValueKind.Number => el.GetRawText(),
			System.Text.Json.JsonValueKind.True => "true",
			System.Text.Json.JsonValueKind.False => "false",
			_ => null
		};
	}

	/// <summary>Boolean-ish preference value with a fallback.</summary>
	public bool PreferenceBool(string key, bool fallback)
	{
		if (Preferences == null || !Preferences.TryGetValue(key, out var el)) return fallback;
		// Strings count as true only when they are exactly "1" or "true", so "TRUE" or "yes" read
		// as false. A number is true when it parses as a 32-bit integer other than zero, so 1.5 or
		// a value past int range reads false. Null, arrays and objects return the fallback.
		return el.ValueKind switch
		{
			System.Text.Json.JsonValueKind.True => true,
			System.Text.Json.JsonValueKind.False => false,
			System.Text.Json.JsonValueKind.String => el.GetString() is "1" or "true",
			System.Text.Json.JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
			_ => fallback
		};
	}
}
