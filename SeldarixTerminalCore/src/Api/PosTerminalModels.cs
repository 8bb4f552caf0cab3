using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// One row of GET /pos/terminals (admin list): the <see cref="PosTerminal"/> fields plus the
/// branch, warehouse, active flag and the open session, if any.
/// </summary>
public class PosTerminalRow : PosTerminal
{
    [JsonPropertyName("branch_id")] public string? BranchId { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
    public BranchRef? Branch { get; set; }
    public InventoryWarehouseRef? Warehouse { get; set; }
    /// <summary>
    /// Null when no session is open on the terminal.
    /// </summary>
    [JsonPropertyName("active_session")] public PosTerminalActiveSession? ActiveSession { get; set; }
}

/// <summary>Create/update body for a POS terminal; a terminal needs a branch and a warehouse.</summary>
public class UpsertPosTerminalRequest
{
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    [JsonPropertyName("branch_id")]    public string BranchId { get; set; } = "";
    [JsonPropertyName("warehouse_id")] public string WarehouseId { get; set; } = "";
    [JsonPropertyName("is_active")]    public bool IsActive { get; set; } = true;
}
