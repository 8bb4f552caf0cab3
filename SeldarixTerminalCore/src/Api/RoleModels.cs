namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// One entry of the permission catalogue (GET /admin/roles/permissions) and of a role's grants.
/// Module is null for permissions that belong to no module.
/// </summary>
public class PermissionDef
{
    public string Id { get; set; } = "";
    public string? Module { get; set; }
    public string Action { get; set; } = "";
}
