// Part of the stand-in for the shop's backend server (see Program.cs).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Stub.Server;

/// <summary>A signed-in user behind a bearer token; Kind is "password" or "pin".</summary>
sealed record SignIn(string UserId, string Kind);

/// <summary>An enrolled till: the terminal token names a device or a terminal.</summary>
sealed record Enrolment(string Key, string Name, string? TerminalId);

sealed class Credential
{
    public string Password { get; set; } = "";
    public string? Pin { get; set; }
}

/// <summary>
/// The stand-in's whole state, in memory: the seed's records grouped by resource path
/// ("customers", "pos/terminals", ...), singletons stored by path, deletions, sign-in tokens,
/// enrolled tills and idempotency keys. One lock guards it all.
/// </summary>
sealed class Store
{
    public readonly object Gate = new();
    public JsonObject Tenant { get; private set; } = new();
    public JsonObject Plan { get; private set; } = new();
    public List<JsonObject> Modules { get; } = [];
    public List<string> Permissions { get; } = [];
    public Dictionary<string, Credential> Credentials { get; private set; } = new();
    public Dictionary<string, JsonObject> Singletons { get; } = new();
    public Dictionary<string, SignIn> Tokens { get; } = new();
    public Dictionary<string, Enrolment> TerminalTokens { get; } = new();
    /// <summary>"route|Idempotency-Key" to the id of the record the first request made.</summary>
    public Dictionary<string, string> Idempotent { get; } = new();
    public List<JsonObject> PriceSnapshots { get; } = [];

    private readonly Dictionary<string, List<JsonObject>> _collections = new();
    private readonly Dictionary<string, List<(string Id, DateTimeOffset At)>> _removed = new();
    private readonly Dictionary<string, int> _counters = new();

    public static Store Load(string seedPath)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        var store = new Store
        {
            Tenant = seed["tenant"]!.AsObject(),
            Plan = seed["plan"]?.AsObject() ?? new JsonObject(),
            Credentials = seed["credentials"].Deserialize<Dictionary<string, Credential>>(ApiJson.Options) ?? new(),
        };
        store.Modules.AddRange(seed["modules"]!.AsArray().Select(m => m!.AsObject()));
        store.Permissions.AddRange(seed["permissions"]!.AsArray().Select(p => p!.GetValue<string>()));

        var stamp = Now();
        foreach (var (path, rows) in seed["collections"]!.AsObject())
        {
            store.Rows(path).AddRange(rows!.AsArray().Select(r =>
            {
                var row = r!.AsObject();
                row["created_at"] ??= stamp;
                row["updated_at"] ??= stamp;
                return row;
            }));
        }

        // The permission catalogue, which the owner role is granted whole.
        store.Rows("admin/roles/permissions").AddRange(store.PermissionDefs());
        foreach (var role in store.Rows("admin/roles").Where(r => r.Bool("is_owner")))
        {
            role["permissions"] = new JsonArray(store.PermissionDefs().ToArray<JsonNode?>());
        }

        return store;
    }

    /// <summary>The permission catalogue as rows: id "customers.read" is module "customers", action "read".</summary>
    private IEnumerable<JsonObject> PermissionDefs() => Permissions.Select(p => new JsonObject
    {
        ["id"] = p,
        ["module"] = p.Split('.')[0],
        ["action"] = p[(p.IndexOf('.') + 1)..],
    });

    public List<JsonObject> Rows(string path)
    {
        if (!_collections.TryGetValue(path, out var rows))
        {
            _collections[path] = rows = [];
        }

        return rows;
    }

    public JsonObject? Find(string path, string? id) =>
        id is null ? null : Rows(path).FirstOrDefault(r => r.Str("id") == id);

    /// <summary>Adds a record with a new id (unless it brings one) and its timestamps.</summary>
    public JsonObject Add(string path, JsonObject row)
    {
        if (string.IsNullOrEmpty(row.Str("id")))
        {
            row["id"] = Guid.NewGuid().ToString();
        }

        row["created_at"] ??= Now();
        row["updated_at"] = Now();
        Rows(path).Add(row);
        return row;
    }

    public bool Remove(string path, string id)
    {
        var row = Find(path, id);
        if (row is null)
        {
            return false;
        }

        Rows(path).Remove(row);
        if (!_removed.TryGetValue(path, out var gone))
        {
            _removed[path] = gone = [];
        }

        gone.Add((id, DateTimeOffset.UtcNow));
        return true;
    }

    /// <summary>Ids deleted from a collection after the given moment (the sync endpoints' removed_ids).</summary>
    public IEnumerable<string> RemovedSince(string path, DateTimeOffset since) =>
        _removed.TryGetValue(path, out var gone) ? gone.Where(g => g.At > since).Select(g => g.Id) : [];

    /// <summary>Next number of a running series, e.g. Next("CUST", 1) gives "CUST-0002".</summary>
    public string Next(string prefix, int alreadyUsed = 0)
    {
        var n = _counters[prefix] = Math.Max(_counters.GetValueOrDefault(prefix), alreadyUsed) + 1;
        return $"{prefix}-{n:D4}";
    }

    public static string Now() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    public static string NewToken() => Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant()
        + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
}

/// <summary>Small readers over stored JSON records.</summary>
static class Json
{
    public static string? Str(this JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?[key] is JsonValue n ? n.ToJsonString() : null;

    public static decimal Dec(this JsonNode? node, string key)
    {
        if (node?[key] is not JsonValue v) return 0m;
        if (v.TryGetValue<decimal>(out var d)) return d;
        var text = v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
    }

    public static bool Bool(this JsonNode? node, string key, bool fallback = false)
    {
        if (node?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<string>(out var s)) return s is "1" or "true";
        return decimal.TryParse(v.ToJsonString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n != 0 : fallback;
    }

    public static DateTimeOffset? Time(this JsonNode? node, string key) => ParseTime(node.Str(key));

    public static DateTimeOffset? ParseTime(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public static T To<T>(this JsonNode node) => node.Deserialize<T>(ApiJson.Options)!;

    public static JsonObject ToNode(object value) => JsonSerializer.SerializeToNode(value, ApiJson.Options)!.AsObject();

    /// <summary>Copies every field of <paramref name="source"/> onto <paramref name="target"/>, except the id.</summary>
    public static void Merge(JsonObject target, JsonObject? source)
    {
        if (source is null) return;
        foreach (var (key, value) in source)
        {
            if (key != "id") target[key] = value?.DeepClone();
        }
    }

    /// <summary>Case-insensitive match of a search term against the record's text fields and
    /// those of its directly nested objects.</summary>
    public static bool Matches(JsonObject row, string? term)
    {
        if (string.IsNullOrWhiteSpace(term)) return true;
        term = term.Trim();
        return row.Any(p => p.Value switch
        {
            JsonValue v => v.TryGetValue<string>(out var s) && s.Contains(term, StringComparison.OrdinalIgnoreCase),
            JsonObject o => o.Any(q => q.Value is JsonValue w && w.TryGetValue<string>(out var s)
                && s.Contains(term, StringComparison.OrdinalIgnoreCase)),
            _ => false,
        });
    }

    public static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
