// Part of the stand-in for the shop's backend server (see Program.cs).
using System.Text.Json.Nodes;

namespace Seldarix.Stub.Server;

/// <summary>
/// The one in-memory handler behind every route without its own. Records live in a collection
/// named by their resource path ("expenses", "customers/{id}/credit/ledger" with the id filled in).
/// GET lists a collection (paged, filtered by "search") or reads one record, or a document stored
/// by PUT at that path; POST adds a record with a new id; PUT/PATCH updates; DELETE removes. A verb
/// after a record's id (".../{id}/approve") updates that record.
/// </summary>
static class Generic
{
    /// <summary>Verbs that act on the record before them, with the field and value they set
    /// (null: only the body's fields).</summary>
    private static readonly Dictionary<string, (string Field, string Value)?> Verbs = new()
    {
        ["approve"] = ("status", "approved"),
        ["reject"] = ("status", "rejected"),
        ["decline"] = ("status", "declined"),
        ["confirm"] = ("status", "confirmed"),
        ["void"] = ("status", "voided"),
        ["deactivate"] = ("status", "inactive"),
        ["reactivate"] = ("status", "active"),
        ["void-request"] = ("void_status", "pending"),
        ["void-approve"] = ("void_status", "approved"),
        ["void-reject"] = ("void_status", "rejected"),
        ["status"] = null,
        ["permissions"] = null,
        ["send"] = null,
        ["resend"] = null,
        ["hold"] = null,
    };

    public static IResult Handle(Call call, Route route)
    {
        var store = call.Store;
        var segments = call.Path.Trim('/').Split('/');
        var template = route.Segments;
        var method = call.Http.Request.Method.ToUpperInvariant();
        string PathOf(int count) => string.Join('/', segments.Take(count));

        if (template[^1].StartsWith('{'))
        {
            var collection = PathOf(segments.Length - 1);
            var row = store.Find(collection, segments[^1]);
            if (row is null)
            {
                return Reply.NotFound();
            }

            if (method == "GET")
            {
                return Wrap(row, route.Shape);
            }

            if (method == "DELETE")
            {
                store.Remove(collection, segments[^1]);
                return Reply.Json(new { message = "Deleted." });
            }

            Json.Merge(row, call.Body);
            row["updated_at"] = Store.Now();
            return Wrap(row, route.Shape);
        }

        if (method != "GET" && template.Length >= 2 && template[^2].StartsWith('{')
            && Verbs.TryGetValue(template[^1], out var effect))
        {
            var target = store.Find(PathOf(segments.Length - 2), segments[^2]);
            if (target is null)
            {
                return Reply.NotFound();
            }

            Json.Merge(target, call.Body);
            if (effect is { } set)
            {
                target[set.Field] = set.Value;
            }

            target["updated_at"] = Store.Now();
            return Wrap(target, route.Shape);
        }

        var path = PathOf(segments.Length);
        switch (method)
        {
            case "GET" when route.Shape is Shape.Page or Shape.PageInData or Shape.List:
                var rows = store.Rows(path)
                    .Where(r => Json.Matches(r, call.Query("search")))
                    .OrderByDescending(r => r.Str("created_at"))
                    .ToList();
                return route.Shape switch
                {
                    Shape.List => Reply.Json(new JsonArray(rows.Select(r => r.DeepClone()).ToArray())),
                    Shape.PageInData => Reply.Json(new JsonObject { ["data"] = Reply.Page(rows, call) }),
                    _ => Reply.Json(Reply.Page(rows, call)),
                };
            case "GET":
                return Wrap(store.Singletons.GetValueOrDefault(path) ?? new JsonObject(), route.Shape);
            case "POST":
                var created = store.Add(path, call.Body?.DeepClone().AsObject() ?? new JsonObject());
                return Wrap(created, route.Shape, 201);
            case "DELETE":
                store.Singletons.Remove(path);
                return Reply.Json(new { message = "Deleted." });
            default:
                if (!store.Singletons.TryGetValue(path, out var document))
                {
                    store.Singletons[path] = document = new JsonObject();
                }

                Json.Merge(document, call.Body);
                return Wrap(document, route.Shape);
        }
    }

    /// <summary>One record in the shape the route's client method reads.</summary>
    public static IResult Wrap(JsonObject row, Shape shape, int status = 200)
    {
        var copy = row.DeepClone();
        JsonNode reply = shape switch
        {
            Shape.Item => copy,
            Shape.Payment => new JsonObject { ["payment"] = copy },
            Shape.List => new JsonArray(copy),
            Shape.Page or Shape.PageInData => new JsonObject { ["data"] = new JsonArray(copy) },
            _ => new JsonObject { ["data"] = copy },
        };
        return Reply.Json(reply, status);
    }
}
