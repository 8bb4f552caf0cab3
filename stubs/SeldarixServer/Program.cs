// A stand-in for the shop's backend server. It is NOT the backend and does not rebuild its business
// rules: it answers the terminal's /api/v1 calls (Api/SeldarixApiClient.cs) from an in-memory state
// seeded at start from seed.json beside it, so the program can sign in and be used where the real
// server can't be reached. Nothing is saved: a restart begins again from the seed.
//
//   dotnet run --project stubs/SeldarixServer          (listens on http://127.0.0.1:8000)
//   dotnet run --project stubs/SeldarixServer -- --urls http://0.0.0.0:8000
//
// Routes.cs lists every endpoint the client calls, in the client's order: a few have their own
// handler (Auth.cs, Workspace.cs, Pos.cs, Customers.cs, Reports.cs), the rest go to the one
// generic handler (Generic.cs).

using System.Text.Json;
using System.Text.Json.Nodes;
using Seldarix.Stub.Server;
using Seldarix.Terminal.Core.Api;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:8000");
}

var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
var app = builder.Build();

app.Map("/api/v1/{**path}", (HttpContext http, string? path) => Dispatch.HandleAsync(http, store, path));
app.MapFallback((HttpContext http) =>
    Reply.Error(404, $"No route for {http.Request.Method} {http.Request.Path}.", "NOT_FOUND"));

app.Run();

namespace Seldarix.Stub.Server
{
    /// <summary>One request as a handler sees it: the route's parameters, the JSON body and the
    /// signed-in user (null on the open routes).</summary>
    sealed record Call(HttpContext Http, Store Store, string Path, Dictionary<string, string> Args,
        JsonObject? Body, JsonObject? User, string? Token)
    {
        public string? Query(string key) =>
            Http.Request.Query.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.ToString() : null;

        public int QueryInt(string key, int fallback) => int.TryParse(Query(key), out var n) && n > 0 ? n : fallback;

        public string? Header(string name) =>
            Http.Request.Headers.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.ToString() : null;

        public string? Bearer()
        {
            var auth = Header("Authorization");
            return auth is not null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? auth["Bearer ".Length..].Trim()
                : null;
        }

        public T BodyAs<T>() where T : new() => Body is null ? new T() : Body.To<T>();
    }

    static class Reply
    {
        public static IResult Json(object? value, int status = 200) =>
            Results.Json(value, ApiJson.Options, statusCode: status);

        /// <summary>The client's error shape: message, error_code, errors (field to messages).</summary>
        public static IResult Error(int status, string message, string? code = null,
            Dictionary<string, string[]>? errors = null) =>
            Results.Json(new ErrorBody(message, code, errors), ApiJson.Options, statusCode: status);

        public static IResult Invalid(string field, string message) =>
            Error(422, message, "VALIDATION_FAILED", new() { [field] = [message] });

        public static IResult NotFound(string what = "Record") => Error(404, $"{what} not found.", "NOT_FOUND");

        /// <summary>One page of rows: data plus the paging trio at the root and again under meta,
        /// which covers both list shapes the client reads.</summary>
        public static JsonObject Page(IEnumerable<JsonNode> rows, Call call, int perPageDefault = 15)
        {
            var all = rows.ToList();
            // Without page or per_page the whole list comes back as one page.
            var perPage = call.QueryInt("per_page",
                call.Query("page") is null ? Math.Max(all.Count, 1) : perPageDefault);
            var lastPage = Math.Max(1, (all.Count + perPage - 1) / perPage);
            var page = Math.Min(call.QueryInt("page", 1), lastPage);
            var data = new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).Select(r => r.DeepClone()).ToArray());
            JsonObject Trio() => new() { ["total"] = all.Count, ["current_page"] = page, ["last_page"] = lastPage, ["per_page"] = perPage };
            var result = Trio();
            result["data"] = data;
            result["meta"] = Trio();
            return result;
        }
    }

    sealed record ErrorBody(string Message, string? ErrorCode, Dictionary<string, string[]>? Errors);

    static class Dispatch
    {
        public static async Task<IResult> HandleAsync(HttpContext http, Store store, string? rest)
        {
            var path = "/" + (rest ?? "").Trim('/');
            var (route, args) = Routes.Match(http.Request.Method, path);
            if (route is null)
            {
                return Reply.Error(404, $"No route for {http.Request.Method} /api/v1{path}.", "NOT_FOUND");
            }

            JsonObject? body = null;
            if (http.Request.HasJsonContentType() && http.Request.ContentLength is not 0)
            {
                try
                {
                    body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject;
                }
                catch (JsonException)
                {
                    return Reply.Error(400, "The request body is not valid JSON.", "BAD_JSON");
                }
            }

            lock (store.Gate)
            {
                var call = new Call(http, store, path, args, body, null, null);
                if (!route.Open)
                {
                    var token = call.Bearer();
                    var user = token is not null && store.Tokens.TryGetValue(token, out var signIn)
                        ? store.Find("users", signIn.UserId)
                        : null;
                    if (user is null || user.Str("status") == "inactive")
                    {
                        return Reply.Error(401, "Unauthenticated.", "UNAUTHENTICATED");
                    }

                    call = call with { User = user, Token = token };
                }

                return route.Own is { } own ? own(call) : Generic.Handle(call, route);
            }
        }
    }
}
