// Part of the stand-in for the shop's backend server (see Program.cs).
using System.Text.Json.Nodes;

namespace Seldarix.Stub.Server;

/// <summary>Tenant settings and modules, branches, terminals, payment methods and the POS
/// discount types.</summary>
static class Workspace
{
    /// <summary>Fields the settings form does not change: the workspace's identity and its plan.</summary>
    private static readonly string[] Locked =
        ["id", "slug", "plan", "plan_id", "status", "trial_ends_at", "subscription_ends_at", "notice_days"];

    public static IResult TenantSettings(Call call) =>
        Reply.Json(new JsonObject { ["data"] = call.Store.Tenant.DeepClone() });

    public static IResult UpdateTenantSettings(Call call)
    {
        var body = call.Body?.DeepClone().AsObject() ?? new JsonObject();
        foreach (var field in Locked)
        {
            body.Remove(field);
        }

        // Preferences are merged key by key, so a form that sends a few keeps the others.
        if (body["preferences"] is JsonObject preferences && call.Store.Tenant["preferences"] is JsonObject current)
        {
            body.Remove("preferences");
            Json.Merge(current, preferences);
        }

        Json.Merge(call.Store.Tenant, body);
        return TenantSettings(call);
    }

    public static IResult Modules(Call call) => Reply.Json(new JsonObject
    {
        ["data"] = new JsonArray(call.Store.Modules.Select(m => m.DeepClone()).ToArray()),
        ["plan"] = call.Store.Plan.DeepClone(),
        ["is_trial"] = call.Store.Tenant.Str("status") == "trial",
    });

    public static IResult Branches(Call call)
    {
        var active = call.Query("is_active");
        var rows = call.Store.Rows("admin/branches")
            .Where(b => active is null || b.Bool("is_active", true) == (active is "1" or "true"))
            .Where(b => Json.Matches(b, call.Query("search")));
        return Reply.Json(Reply.Page(rows, call));
    }

    /// <summary>The terminals of the branch in X-Branch-Id (all without it), each with its branch,
    /// warehouse and open session.</summary>
    public static IResult Terminals(Call call)
    {
        var branchId = call.Header("X-Branch-Id");
        var rows = call.Store.Rows("pos/terminals")
            .Where(t => branchId is null || t.Str("branch_id") == branchId)
            .Select(t => TerminalRow(call.Store, t));
        return Reply.Json(Reply.Page(rows, call));
    }

    public static JsonObject TerminalRow(Store store, JsonObject terminal)
    {
        var row = terminal.DeepClone().AsObject();
        var branch = store.Find("admin/branches", terminal.Str("branch_id"));
        var warehouse = store.Find("inventory/warehouses", terminal.Str("warehouse_id"));
        var open = store.Rows("pos/sessions")
            .FirstOrDefault(s => s.Str("terminal_id") == terminal.Str("id") && s.Str("status") == "open");
        row["branch"] = branch is null ? null : new JsonObject { ["id"] = branch.Str("id"), ["name"] = branch.Str("name") };
        row["warehouse"] = warehouse is null ? null : new JsonObject
        {
            ["id"] = warehouse.Str("id"),
            ["name"] = warehouse.Str("name"),
            ["code"] = warehouse.Str("code"),
        };
        row["active_session"] = open is null ? null : new JsonObject
        {
            ["id"] = open.Str("id"),
            ["cashier"] = Pos.UserRef(store, open.Str("cashier_id")),
        };
        return row;
    }

    public static IResult PaymentMethods(Call call) => Reply.Json(new JsonObject
    {
        ["data"] = new JsonArray(call.Store.Rows("payment-methods")
            .OrderBy(m => m.Dec("sort_order"))
            .Select(m => m.DeepClone())
            .ToArray()),
    });

    /// <summary>The discount types shown at the POS. Without "since" the active list; with it the
    /// delta since that moment: changed rows, plus removed and deactivated ids.</summary>
    public static IResult PosDiscountTypes(Call call)
    {
        var rows = call.Store.Rows("discount-types")
            .Where(d => d["modules_visibility"] is not JsonArray modules
                        || modules.Any(m => m is JsonValue v && v.TryGetValue<string>(out var s) && s == "pos"))
            .OrderBy(d => d.Dec("sort_order"))
            .ToList();
        if (call.Query("since") is not { } sinceText)
        {
            return Reply.Json(new JsonObject { ["data"] = Array(rows.Where(d => d.Bool("is_active", true))) });
        }

        var since = Json.ParseTime(sinceText) ?? DateTimeOffset.MinValue;
        var changed = rows.Where(d => d.Time("updated_at") > since).ToList();
        var removed = call.Store.RemovedSince("discount-types", since)
            .Concat(changed.Where(d => !d.Bool("is_active", true)).Select(d => d.Str("id")!));
        return Reply.Json(new JsonObject
        {
            ["data"] = Array(changed.Where(d => d.Bool("is_active", true))),
            ["removed_ids"] = new JsonArray(removed.Select(id => (JsonNode)id).ToArray()),
            ["server_time"] = Store.Now(),
        });
    }

    public static JsonArray Array(IEnumerable<JsonObject> rows) => new(rows.Select(r => r.DeepClone()).ToArray());
}
