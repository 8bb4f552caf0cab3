/*
 * Covers API response parsing, date display and the grouping of permissions into a role model. Two
 * tests send requests through a canned handler that returns a fixed JSON body and remembers the
 * last URI, then check the query string and the parsed models. The remaining tests call the shared
 * JSON options, the date formatter and the permission model builder directly, with no HTTP
 * involved.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.Core.Roles;
using Xunit;

namespace Seldarix.Terminal.Core.Tests;

public class CoreBasicsTests
{
    /// <summary>
    /// Returns the same 200 JSON body for every request and keeps only the most recent URI.
    /// </summary>
    private sealed class CannedHandler(string json) : HttpMessageHandler
    {
        public Uri? LastUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            LastUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            });
        }
    }

    [Fact]
    public async Task ReturnsList_ReadsPageRowsAndPagingTrio()
    {
        var handler = new CannedHandler("""
            {"data":[{"id":"r1","return_no":"RET-1","total_return_value":"1,049.80",
                      "requested_at":"2025-03-14T02:30:00Z"}],
             "total":31,"current_page":2,"last_page":3}
            """);
        var api = new SeldarixApiClient(new HttpClient(handler), new TerminalContext { BaseUrl = "http://till.test/api/v1" });

        var page = await api.ListAllReturnsAsync(page: 2);

        // The default page size of 15 is added to the query even though only the page number is
        // passed.
        Assert.Equal("/api/v1/returns?page=2&per_page=15", handler.LastUri!.PathAndQuery);
        Assert.Equal((31, 2, 3), (page.Total, page.CurrentPage, page.LastPage));
        var row = Assert.Single(page.Data);
        Assert.Equal("RET-1", row.ReturnNo);
        // Money arrives as a string with a thousands separator and parses to a decimal; an ISO
        // time ending in Z stays UTC.
        Assert.Equal(1049.80m, row.TotalReturnValue);
        Assert.Equal(new DateTime(2025, 3, 14, 2, 30, 0, DateTimeKind.Utc), row.RequestedAt);
        Assert.Equal(DateTimeKind.Utc, row.RequestedAt!.Value.Kind);
    }

    [Fact]
    public async Task OrderDetail_CreatedByObjectIsTheUser_AnArrayIsNullAndTheOrderStillReads()
    {
        var api = new SeldarixApiClient(new HttpClient(new CannedHandler("""
            {"id":"o1","order_no":"ORD-7","created_by":{"first_name":"Ana"},"total":"12.50"}
            """)), new TerminalContext { BaseUrl = "http://till.test/api/v1" });
        var order = await api.GetOrderAsync("o1");
        Assert.Equal(("ORD-7", "Ana", 12.50m), (order.OrderNo, order.CreatedBy!.FirstName, order.Total));

        // A created_by sent as an empty array deserializes to null instead of failing the whole
        // order.
        api = new SeldarixApiClient(new HttpClient(new CannedHandler("""
            {"id":"o1","created_by":[],"order_no":"ORD-7","total":"12.50"}
            """)), new TerminalContext { BaseUrl = "http://till.test/api/v1" });
        order = await api.GetOrderAsync("o1");
        Assert.Equal(("ORD-7", (OrderUser?)null, 12.50m), (order.OrderNo, order.CreatedBy, order.Total));
    }

    [Fact]
    public void ApiJson_DateTimeKeepsWallTime_NullDateFails_NullableBoolReadsFlags()
    {
        // A space-separated timestamp with no zone keeps its wall-clock time and Unspecified kind,
        // with no conversion.
        var msg = JsonSerializer.Deserialize<SupportChatMessage>("""{"created_at":"2025-03-14 10:30:00"}""", ApiJson.Options)!;
        Assert.Equal(new DateTime(2025, 3, 14, 10, 30, 0), msg.CreatedAt);
        Assert.Equal(DateTimeKind.Unspecified, msg.CreatedAt.Kind);

        // A non-nullable date rejects a JSON null rather than falling back to a default.
        Assert.Throws<JsonException>(() =>
            JsonSerializer.Deserialize<SupportChatMessage>("""{"created_at":null}""", ApiJson.Options));

        // The string "1" reads as true for a flag, and a JSON null leaves a nullable bool null.
        var line = JsonSerializer.Deserialize<TransactionItemPayload>(
            """{"price_override":"1","is_vat_inclusive":null}""", ApiJson.Options)!;
        Assert.True(line.PriceOverride);
        Assert.Null(line.IsVatInclusive);
    }

    [Fact]
    public void DateFmt_ShowsUtcInLocalTime_DateOnlyAsWritten_FallbackWhenMissing()
    {
        var utc = new DateTime(2025, 3, 14, 2, 30, 0, DateTimeKind.Utc);
        // UTC values are converted to local time before formatting, so the expected string is
        // built the same way and the assertion holds in any time zone.
        Assert.Equal(utc.ToLocalTime().ToString("MMM d, yyyy h:mm tt", CultureInfo.InvariantCulture), DateFmt.DateTime(utc));
        // A date-only value prints as given. Null prints a dash by default, or the supplied
        // fallback.
        Assert.Equal("May 31, 2027", DateFmt.Date(new DateTime(2027, 5, 31)));
        Assert.Equal("—", DateFmt.Date(null));
        Assert.Equal("Never", DateFmt.DateTime(null, "Never"));
    }

    [Fact]
    public void RolePermissionModel_GroupsCatalogueIntoAreasModulesAndTiers()
    {
        // Input ids run 1 to 5, but the model reorders them by module and action rank.
        var model = RolePermissionModel.BuildModel(new[]
        {
            new PermissionDef { Id = "1", Module = "customers", Action = "read" },
            new PermissionDef { Id = "2", Module = "customers", Action = "delete" },
            new PermissionDef { Id = "3", Module = "customers", Action = "create" },
            new PermissionDef { Id = "4", Module = "inventory", Action = "adjust" },
            new PermissionDef { Id = "5", Module = null, Action = "export" },
        });

        // Areas come out in the order sales, stock, admin. Customer actions are ranked read,
        // create, delete with the labels See, Add and Delete, and the inventory adjust action gets
        // its own label.
        Assert.Equal(new[] { "sales", "stock", "admin" }, model.Areas.Select(a => a.Id));
        var customers = model.Modules[0];
        Assert.Equal(("customers", "Customers", "sales"), (customers.Key, customers.Name, customers.Area));
        Assert.Equal(new[] { new PermAction("1", "read", "See", 0), new PermAction("3", "create", "Add", 1),
            new PermAction("2", "delete", "Delete", 2) }, customers.Actions);
        Assert.Equal("Request stock adjustment", model.Modules[1].Actions[0].Label);
        // A permission with no module falls into "other" under the admin area.
        Assert.Equal(("other", "Other", "admin"), (model.Modules[2].Key, model.Modules[2].Name, model.Modules[2].Area));
        // AllIds follows the model's module and action order, not the input order.
        Assert.Equal(new[] { "1", "3", "2", "4", "5" }, model.AllIds);
    }
}
