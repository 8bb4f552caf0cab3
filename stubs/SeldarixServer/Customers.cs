// Part of the stand-in for the shop's backend server (see Program.cs).
using System.Text.Json.Nodes;

namespace Seldarix.Stub.Server;

/// <summary>Customer search, list, detail, create and update.</summary>
static class Customers
{
    public static string? DisplayName(JsonObject? customer) => customer is null
        ? null
        : !string.IsNullOrWhiteSpace(customer.Str("company_name"))
            ? customer.Str("company_name")
            : $"{customer.Str("first_name")} {customer.Str("last_name")}".Trim();

    private static string StatusOf(JsonObject customer) =>
        customer.Str("account_status") is { Length: > 0 } status ? status
        : customer.Bool("is_blocked") ? "blocked"
        : customer.Bool("is_active", true) ? "active" : "inactive";

    private static JsonObject Features(Store store) => new()
    {
        ["advanced_customers"] = store.Modules.Any(m => m.Str("key") == "advanced_customers" && m.Bool("is_enabled")),
        ["price_levels"] = store.Modules.Any(m => m.Str("key") == "price_levels" && m.Bool("is_enabled")),
    };

    /// <summary>Search and list: search, type, is_active, status, transactable, sort_by/sort_dir, paging.</summary>
    public static IResult List(Call call)
    {
        var active = call.Query("is_active");
        var type = call.Query("type");
        var status = call.Query("status");
        var transactable = call.Query("transactable") is "1" or "true";
        var rows = call.Store.Rows("customers")
            .Where(c => Json.Matches(c, call.Query("search")))
            .Where(c => active is null || c.Bool("is_active", true) == (active is "1" or "true"))
            .Where(c => type is null || c.Str("type") == type)
            .Where(c => status is null || StatusOf(c) == status)
            .Where(c => !transactable || StatusOf(c) == "active");

        var sortBy = call.Query("sort_by");
        Func<JsonObject, string> key = sortBy is null or "name"
            ? c => DisplayName(c) ?? ""
            : c => c.Str(sortBy) ?? "";
        rows = call.Query("sort_dir") == "desc"
            ? rows.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
            : rows.OrderBy(key, StringComparer.OrdinalIgnoreCase);

        var page = Reply.Page(rows, call);
        page["features"] = Features(call.Store);
        return Reply.Json(page);
    }

    public static IResult Get(Call call) =>
        call.Store.Find("customers", call.Args["id"]) is { } customer
            ? Reply.Json(new JsonObject { ["data"] = customer.DeepClone(), ["features"] = Features(call.Store) })
            : Reply.NotFound("Customer");

    public static IResult Create(Call call)
    {
        var customer = new JsonObject
        {
            ["type"] = "individual",
            ["is_active"] = true,
            ["account_status"] = "active",
            ["is_blocked"] = false,
            ["current_balance"] = 0m,
            ["outstanding_balance"] = 0m,
            ["loyalty_points_balance"] = 0m,
            ["addresses"] = new JsonArray(),
        };
        if (Apply(customer, call.Body) is { } invalid) return invalid;
        customer["customer_no"] = call.Store.Next("CUST", call.Store.Rows("customers").Count);
        call.Store.Add("customers", customer);
        return Reply.Json(customer.DeepClone(), 201);
    }

    public static IResult Update(Call call)
    {
        var customer = call.Store.Find("customers", call.Args["id"]);
        if (customer is null) return Reply.NotFound("Customer");
        if (Apply(customer, call.Body) is { } invalid) return invalid;
        customer["updated_at"] = Store.Now();
        return Reply.Json(customer.DeepClone());
    }

    /// <summary>
    /// Takes the form's fields onto the customer once they name it (a first or last name, or the
    /// company for a business). "status" sets the account status; new addresses get ids.
    /// </summary>
    private static IResult? Apply(JsonObject customer, JsonObject? body)
    {
        var next = customer.DeepClone().AsObject();
        var fields = body?.DeepClone().AsObject() ?? new JsonObject();
        var status = fields.Str("status");
        fields.Remove("status");
        Json.Merge(next, fields);

        if (next.Str("type") == "business")
        {
            if (string.IsNullOrWhiteSpace(next.Str("company_name")))
                return Reply.Invalid("company_name", "The company name is required.");
        }
        else if (string.IsNullOrWhiteSpace(next.Str("first_name")) && string.IsNullOrWhiteSpace(next.Str("last_name")))
        {
            return Reply.Invalid("first_name", "The customer's first or last name is required.");
        }

        if (status is not null)
        {
            next["account_status"] = status;
            next["is_active"] = status != "inactive";
            next["is_blocked"] = status == "blocked";
        }

        foreach (var address in (next["addresses"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (string.IsNullOrEmpty(address.Str("id"))) address["id"] = Guid.NewGuid().ToString();
        }

        foreach (var (field, value) in next.ToList())
        {
            customer[field] = value?.DeepClone();
        }

        return null;
    }
}
