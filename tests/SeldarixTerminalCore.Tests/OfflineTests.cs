/*
 * Tests the offline layer against a temporary SQLite file and a scripted fake HTTP handler. Each
 * test gets its own database path, an OfflineStore over it and an API client whose HttpClient
 * sends every request to the handler. Tests set Respond to script server replies and read back the
 * Idempotency-Key headers the handler saw. They cover catalog sync with delta removals, queue
 * draining order and retry behaviour, history filtering and paging, and stashed-cart claims.
 * Dispose releases pooled connections before deleting the database and its side files.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Cart;
using Seldarix.Terminal.Core.Offline;
using Xunit;

namespace SeldarixTerminalCore.Tests;

public class OfflineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so this GUID-based path gives each test
    /// its own database file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"offline-{Guid.NewGuid():N}.db");
    private readonly OfflineStore _store;
    private readonly FakeHandler _handler = new();
    private readonly SeldarixApiClient _api;

    public OfflineTests()
    {
        _store = new OfflineStore(_path);
        _api = new SeldarixApiClient(new HttpClient(_handler),
            new TerminalContext { BaseUrl = "http://server/api/v1", Token = "token", BranchId = "b1" });
    }

    public void Dispose()
    {
        // Releasing pooled connections first means no open connection still holds the files when
        // they are deleted below; the -wal and -shm names are SQLite's write-ahead-log and
        // shared-memory companions.
        SqliteConnection.ClearAllPools();
        foreach (var file in new[] { _path, _path + "-wal", _path + "-shm" })
            File.Delete(file);
    }

    [Fact]
    public async Task CatalogSync_CachesServerCatalog_AndAppliesDeltaRemovals()
    {
        // The first product sync, sent with no since= query, gets the full catalog p1 and p2
        // stamped t1. Any later product sync carries since= and gets a delta that only removes p2,
        // stamped t2. Every other path, here the discount types, returns one discount.
        _handler.Respond = req => req.RequestUri!.AbsolutePath.EndsWith("/pos/products/sync")
            ? Json(req.RequestUri.Query.Contains("since=")
                ? """{"current_page":1,"last_page":1,"data":[],"removed_ids":["p2"],"server_time":"t2"}"""
                : """{"current_page":1,"last_page":1,"data":[{"id":"p1","name":"Apple"},{"id":"p2","name":"Pear"}],"removed_ids":[],"server_time":"t1"}""")
            : Json("""{"data":[{"id":"d1","name":"Senior"}],"removed_ids":[],"server_time":"t1"}""");

        Assert.True(await new CatalogSyncService(_api, _store).SyncAsync());
        // A second service over a fresh store on the same path shows that the catalog was
        // persisted to disk, not just held in memory.
        var reloaded = new CatalogSyncService(_api, new OfflineStore(_path));
        reloaded.LoadFromDisk();
        Assert.Equal(new[] { "Apple", "Pear" }, reloaded.Products.Select(p => p.Name));
        Assert.Equal("d1", Assert.Single(reloaded.DiscountTypes).Id);

        // This sync sends since= because cursor t1 was stored by the first sync, so it receives
        // the delta that removes p2 and moves the cursor to t2.
        Assert.True(await reloaded.SyncAsync());
        Assert.Equal("t2", _store.GetValue(OfflineKeys.CatalogCursor));
        var again = new CatalogSyncService(_api, _store);
        again.LoadFromDisk();
        Assert.Equal("p1", Assert.Single(again.Products).Id);
    }

    [Fact]
    public async Task Drain_UploadsOldestFirstWithQueuedKeys_AndHistoryTakesServerNumber()
    {
        var first = Queue("k1", 100m);
        Queue("k2", 50m);
        var sync = new SaleSyncService(_api, _store);
        // Mirrors the app wiring: the history row is marked synced and its reference becomes the
        // server transaction number, or the offline ref when the server sends none.
        sync.SaleSynced += (queued, txn) => _store.MarkTransactionSynced(queued.IdempotencyKey, txn.TransactionNo ?? queued.OfflineRef);
        var n = 0;
        // Each request increments n, so the first upload gets TXN-1 and the second TXN-2. Seeing
        // TXN-1 on k1 therefore proves k1 was sent first.
        _handler.Respond = _ => Json($$"""{"id":"s{{++n}}","transaction_no":"TXN-{{n}}"}""");

        var result = await sync.DrainAsync();

        Assert.Equal((2, 0, true, (string?)null), (result.Synced, result.Remaining, result.ServerReachable, result.Error));
        Assert.True(result.FullyDrained);
        Assert.Equal(new[] { "k1", "k2" }, _handler.Keys);
        Assert.Equal(0, _store.PendingCount());
        var history = _store.RecentTransactions(10, 0);
        Assert.All(history, t => Assert.True(t.Synced));
        Assert.Contains(history, t => t.Reference == "TXN-1" && t.IdempotencyKey == "k1");
        // The first sale's offline ref no longer appears as a reference, because the server number
        // replaced it.
        Assert.DoesNotContain(history, t => t.Reference == first);
    }

    [Fact]
    public async Task Drain_UnreachableKeepsQueue_RejectedIsRecorded_RetryReusesKey()
    {
        var offlineRef = Queue("k1", 100m);
        var sync = new SaleSyncService(_api, _store);

        // A thrown HttpRequestException stands for no network. The drain then reports the server
        // unreachable and leaves the sale queued.
        _handler.Respond = _ => throw new HttpRequestException("no route");
        var offline = await sync.DrainAsync();
        Assert.False(offline.ServerReachable);
        Assert.Equal(1, offline.Remaining);

        // A 500 reply with a message means the server was reached but refused the sale. The
        // message surfaces as the drain error and is stored as the sale's LastError.
        _handler.Respond = _ => new HttpResponseMessage(HttpStatusCode.InternalServerError)
            { Content = new StringContent("""{"message":"boom"}""", Encoding.UTF8, "application/json") };
        var rejected = await sync.DrainAsync();
        Assert.True(rejected.ServerReachable);
        Assert.Contains("boom", rejected.Error);
        var queued = Assert.Single(_store.PendingSales());
        // The sale keeps its offline ref, and Attempts is 2 after the two failed drains.
        Assert.Equal((offlineRef, 2, "boom"), (queued.OfflineRef, queued.Attempts, queued.LastError));

        _handler.Respond = _ => Json("""{"id":"s1","transaction_no":"TXN-1"}""");
        Assert.True((await sync.DrainAsync()).FullyDrained);
        // The handler records the key before Respond can throw, so all three requests are logged
        // and every one carried the same key k1.
        Assert.Equal(new[] { "k1", "k1", "k1" }, _handler.Keys);
    }

    [Fact]
    public void History_FiltersBySearchKindAndDate_PagesNewestFirst()
    {
        // Four rows are saved in this order, so newest first they read POS-4, ORD-3, POS-2, POS-1.
        // POS-4 is unsynced.
        _store.SaveTransaction("POS-1", "sale", null, "Ana Cruz", 10m, true, "{}", "cashier", null, null);
        _store.SaveTransaction("POS-2", "sale", null, null, 20m, true, "{}", "cashier", null, null);
        _store.SaveTransaction("ORD-3", "order", null, "Ben", 30m, true, "{}", "cashier", """{"x":1}""", null);
        _store.SaveTransaction("POS-4", "sale", null, "ana lim", 40m, false, "{}", "cashier", null, null);

        // The search ignores case and matches customer names, and the unsynced POS-4 is still
        // returned, newest first.
        Assert.Equal(new[] { "POS-4", "POS-1" }, _store.RecentTransactions(10, 0, "ANA").Select(t => t.Reference));
        Assert.Equal(new[] { "ORD-3" }, _store.RecentTransactions(10, 0, "ord").Select(t => t.Reference));
        // Filtering by kind "pos" counts the three rows saved with kind "sale".
        Assert.Equal(3, _store.TransactionCount(kind: "pos"));
        Assert.Equal("Ben", Assert.Single(_store.RecentTransactions(10, 0, kind: "order")).CustomerName);
        // All rows were saved today. A range from midnight today to midnight tomorrow holds all
        // four, while a "to" of midnight today holds none, because the bound is an instant, not a
        // whole day.
        Assert.Equal(4, _store.TransactionCount(from: DateTime.Today, to: DateTime.Today.AddDays(1)));
        Assert.Equal(0, _store.TransactionCount(from: DateTime.Today.AddDays(1)));
        Assert.Equal(0, _store.TransactionCount(to: DateTime.Today));
        // Page size 2 with offset 1 skips POS-4 and returns the next two rows in newest-first
        // order.
        Assert.Equal(new[] { "ORD-3", "POS-2" }, _store.RecentTransactions(2, 1).Select(t => t.Reference));
    }

    [Fact]
    public void StashedCart_RoundTripsThroughStore_AndIsClaimableOnlyBySameUserBranchWhileFresh()
    {
        var stashedAt = DateTimeOffset.UtcNow;
        // The cart is stored as JSON text under a store key, using the same serializer options
        // that read it back.
        _store.SetValue(OfflineKeys.StashedCart, JsonSerializer.Serialize(new StashedCart
        {
            UserId = "u1", BranchId = "b1", PriceSnapshotId = "snap",
            Lines = [new CartLine { ProductId = "p1", Name = "Apple", Qty = 2, UnitPrice = 5 }],
            WalkInName = "Walk", StashedAt = stashedAt,
        }, ApiJson.Options));

        var cart = JsonSerializer.Deserialize<StashedCart>(_store.GetValue(OfflineKeys.StashedCart)!, ApiJson.Options)!;

        Assert.Equal(("p1", 2m, "snap"), (cart.Lines.Single().ProductId, cart.Lines.Single().Qty, cart.PriceSnapshotId));
        // Five minutes later the same user and branch can claim the cart; another user, another
        // branch, or any time past MaxAge cannot.
        Assert.True(cart.IsClaimableBy("u1", "b1", stashedAt.AddMinutes(5)));
        Assert.False(cart.IsClaimableBy("u2", "b1", stashedAt));
        Assert.False(cart.IsClaimableBy("u1", "b2", stashedAt));
        Assert.False(cart.IsClaimableBy("u1", "b1", stashedAt + StashedCart.MaxAge + TimeSpan.FromMinutes(1)));
    }

    /// <summary>
    /// Mimics an offline checkout. The sale takes the next offline ref and is queued under the
    /// given idempotency key, and an unsynced history row carries that ref and key so SaleSynced
    /// can find it later.
    /// </summary>
    private string Queue(string key, decimal total)
    {
        var offlineRef = _store.NextOfflineRef();
        var payload = new CreateTransactionRequest { Offline = true, Items = [new TransactionItemPayload { ProductId = "p1", Quantity = 1 }] };
        _store.Enqueue(key, offlineRef, JsonSerializer.Serialize(payload, ApiJson.Options), total);
        _store.SaveTransaction(offlineRef, "sale", key, null, total, false, "{}", "cashier", null, null);
        return offlineRef;
    }

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class FakeHandler : HttpMessageHandler
    {
        public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = _ => Json("{}");
        public List<string> Keys { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The key is logged before Respond runs, so attempts whose response throws still
            // appear in Keys.
            if (request.Headers.TryGetValues("Idempotency-Key", out var keys))
                Keys.Add(keys.Single());
            return Task.FromResult(Respond(request));
        }
    }
}
