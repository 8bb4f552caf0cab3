/*
 * Holds the response shapes for login and for the two enrollment exchanges, each pairing an issued
 * token with the signed-in user, enrolled terminal or claimed device. ApiUser also answers
 * entitlement questions. A tenant admin passes every permission check, and an empty Modules map
 * lets every module through. Otherwise a module must be present and set to true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class LoginResponse
{
    public string Token { get; set; } = "";
    [JsonPropertyName("terminal_id")] public string? TerminalId { get; set; }
    public ApiUser User { get; set; } = new();
}

/// <summary>Provisioning enrollment-code exchange: the issued token and the
/// enrolled terminal.</summary>
public class EnrollResponse
{
    public string Token { get; set; } = "";
    public EnrolledTerminal Terminal { get; set; } = new();
}

public class EnrolledTerminal
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Code { get; set; }
}

/// <summary>Device claim with an admin-issued code: the issued token and the
/// claimed device.</summary>
public class EnrollDeviceResponse
{
    public string Token { get; set; } = "";
    public EnrolledDevice Device { get; set; } = new();
}

public class EnrolledDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class ApiUser
{
    public string Id { get; set; } = "";
    [JsonPropertyName("first_name")] public string FirstName { get; set; } = "";
    [JsonPropertyName("last_name")] public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    [JsonPropertyName("is_tenant_admin")] public bool IsTenantAdmin { get; set; }

    public List<ApiBranch> Branches { get; set; } = new();

    // Entitlement fields.
    public ApiTenant? Tenant { get; set; }
    public ApiRole? Role { get; set; }
    /// <summary>
    /// Modules starts as an empty map, so a response without modules enables every module through
    /// HasModule.
    /// </summary>
    public Dictionary<string, bool> Modules { get; set; } = new();

    [JsonPropertyName("subscription_notice")]
    public SubscriptionNotice? SubscriptionNotice { get; set; }

    /// <summary>
    /// Trim removes the joining space when one name is blank, so "Ana" with an empty last name
    /// gives "Ana".
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    /// <summary>
    /// Admins pass without a lookup; otherwise the name must match a role permission exactly, and a
    /// missing Role gives false.
    /// </summary>
    public bool HasPermission(string name) =>
        IsTenantAdmin || (Role?.Permissions.Any(p => p.Name == name) ?? false);

    /// <summary>Empty modules means the API does not report modules — show everything.</summary>
    public bool HasModule(string key) =>
        Modules.Count == 0 || (Modules.TryGetValue(key, out var on) && on);
}
