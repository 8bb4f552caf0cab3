/*
 * Checks how product create and update requests are written to JSON, by capturing each outgoing
 * request body through a handler that answers every call with the same small product.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Seldarix.Terminal.Core.Api;
using Xunit;

namespace SeldarixTerminalCore.Tests;

public class CatalogModelsTests
{
    [Fact]
    public async Task SaveProduct_SendsTiersAsPriceLevelsData_AndLeavesUnsetPackAndTiersOut()
    {
        // Bodies are collected in send order, so index 0 is the create and index 1 is the update.
        var bodies = new List<JsonElement>();
        var api = new SeldarixApiClient(new HttpClient(new CaptureHandler(bodies)),
            new TerminalContext { BaseUrl = "http://server/api/v1", Token = "token" });

        await api.CreateProductAsync(new UpsertProductRequest { Name = "Paracetamol", BaseUnit = "pcs" });
        await api.UpdateProductAsync("p1", new UpsertProductRequest
        {
            Name = "Paracetamol",
            PurchasePackUnit = "",
            PriceLevels = [new PriceLevelInput { PriceLevelId = "lvl1", Price = 12.5m }],
        });

        // An unset pack unit and an unset tier list are left out of the JSON, whereas an explicit
        // empty string is still sent.
        Assert.False(bodies[0].TryGetProperty("price_levels_data", out _));
        Assert.False(bodies[0].TryGetProperty("purchase_pack_unit", out _));
        Assert.Equal("", bodies[1].GetProperty("purchase_pack_unit").GetString());
        // Tiers are sent under price_levels_data with snake_case keys.
        var tier = bodies[1].GetProperty("price_levels_data")[0];
        Assert.Equal("lvl1", tier.GetProperty("price_level_id").GetString());
        Assert.Equal(12.5m, tier.GetProperty("price").GetDecimal());
    }

    private sealed class CaptureHandler(List<JsonElement> bodies) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Clone detaches the root element from its document so it remains readable after the
            // document is gone.
            bodies.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement.Clone());
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"id":"p1","name":"Paracetamol"}""", Encoding.UTF8, "application/json"),
            };
        }
    }
}
