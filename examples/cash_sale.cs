#:project ../SeldarixTerminalCore/SeldarixTerminalCore.csproj
#:property PublishAot=false

// A cash sale through the real SeldarixApiClient, against the stand-in server
// (dotnet run --project stubs/SeldarixServer) or any server given as the first argument:
//   dotnet run examples/cash_sale.cs [http://127.0.0.1:8000/api/v1]
// Signs in (an unpaid workspace, as the stand-in's is, is refused here and the example stops), opens a till session, syncs the catalog into an OfflineStore (a temp file), sells two
// items for cash, reads the sale back and builds its ESC/POS receipt; the session is closed at the end.

using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.EscPos;
using Seldarix.Terminal.Core.Offline;

var context = new TerminalContext
{
    BaseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8000/api/v1",
    TenantSlug = "demo",
};
using var http = new HttpClient();
var api = new SeldarixApiClient(http, context);

LoginResponse login;
try
{
    login = await api.LoginAsync("admin@example.com", "admin1234");
}
catch (SeldarixApiException ex) when (ex.ErrorCode == "TRIAL_EXPIRED")
{
    // The workspace's subscription check stays in force: nothing runs past an unpaid workspace.
    Console.WriteLine($"Sign-in refused: {ex.Message} ({ex.ErrorCode})");
    return;
}
var branch = login.User.Branches.First();
context.BranchId = branch.Id;
Console.WriteLine($"Signed in as {login.User.FullName} ({login.User.Tenant?.Name}, {branch.Name})");

var terminal = (await api.GetTerminalsAsync()).Data.First();
var session = await api.OpenSessionAsync(terminal.Id, openingCash: 1000m);
Console.WriteLine($"Opened session {session.SessionNo} on {terminal.Name} with 1,000.00 in the drawer");

var folder = Directory.CreateTempSubdirectory("seldarix-example-");
try
{
    var catalog = new CatalogSyncService(api, new OfflineStore(Path.Combine(folder.FullName, "offline.db")));
    if (!await catalog.SyncAsync()) throw new InvalidOperationException("The catalog sync failed.");
    Console.WriteLine($"Synced {catalog.Products.Count} products and {catalog.DiscountTypes.Count} discount types into the offline store");

    var picks = catalog.Products.Where(p => p.TotalStock >= 2).Take(2).ToList();
    var cash = (await api.GetPaymentMethodsAsync()).First(m => m.Type == "cash" && m.IsActive);
    var total = picks[0].Price * 1 + picks[1].Price * 2;
    var tendered = Math.Ceiling(total / 100m) * 100m;
    var sale = await api.CreateTransactionAsync(new CreateTransactionRequest
    {
        SessionId = session.Id,
        TransactedAt = DateTime.UtcNow.ToString("O"),
        Items =
        [
            new TransactionItemPayload { ProductId = picks[0].Id, Quantity = 1, UnitPrice = picks[0].Price },
            new TransactionItemPayload { ProductId = picks[1].Id, Quantity = 2, UnitPrice = picks[1].Price },
        ],
        Payments = [new TransactionPaymentPayload { PaymentMethodId = cash.Id, Amount = tendered }],
    }, idempotencyKey: Guid.NewGuid().ToString());

    var receipt = await api.GetPosTransactionAsync(sale.Id);
    Console.WriteLine($"Sale {receipt.TransactionNo}: total {receipt.TotalAmount:N2}, cash {receipt.AmountTendered:N2}, change {receipt.ChangeGiven:N2}");
    foreach (var item in receipt.Items)
    {
        Console.WriteLine($"  {item.Quantity:0.###} x {item.ProductName} @ {item.UnitPrice:N2} = {item.LineTotal:N2}");
    }

    var bytes = EscPosReceiptBuilder.Build(receipt, branch.Name, login.User.FullName, new ReceiptOptions
    {
        CompanyName = login.User.Tenant?.Name ?? "SELDARIX POS",
    });
    Console.WriteLine($"ESC/POS receipt: {bytes.Length} bytes");
}
finally
{
    var counted = (await api.GetPosSessionSummaryAsync(session.Id)).ExpectedCash;
    var closed = (await api.CloseSessionAsync(session.Id, counted)).Data;
    Console.WriteLine($"Closed session {closed.SessionNo}: expected cash {closed.ExpectedCash:N2}, counted {closed.ClosingCash:N2}, variance {closed.CashVariance:N2}");
    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    folder.Delete(recursive: true);
}
