// Part of the stand-in for the shop's backend server (see Program.cs).
using System.Text.Json.Nodes;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Stub.Server;

/// <summary>The dashboard, worked out from the stored sales, orders, expenses and stock, and the
/// global search.</summary>
static class Reports
{
    private sealed record Sale(JsonObject Row, string Source, DateTime At, decimal Total);

    /// <summary>
    /// period is "7d", "30d", "90d" (days) or "12m" (months): revenue of that window against the one
    /// before it, POS and order counts, expenses, receivables, a daily chart, top products, stock
    /// alerts and the latest activity.
    /// </summary>
    public static IResult Dashboard(Call call)
    {
        var store = call.Store;
        var period = call.Query("period") ?? "30d";
        var days = int.TryParse(period[..^1], out var n) && n > 0 ? period[^1] == 'm' ? n * 30 : n : 30;
        var today = DateTime.Today;
        var start = today.AddDays(1 - days);
        var previousStart = start.AddDays(-days);
        var branchId = call.Query("branch_id");

        var sales = store.Rows("pos/transactions")
            .Where(t => t.Str("status") == "completed" && (branchId is null || t.Str("branch_id") == branchId))
            .Select(t => new Sale(t, "pos", t.Time("transacted_at")?.LocalDateTime ?? DateTime.MinValue, t.Dec("total_amount")))
            .Concat(store.Rows("orders")
                .Where(o => o.Str("status") != "cancelled" && (branchId is null || o.Str("branch_id") == branchId))
                .Select(o => new Sale(o, "order", o.Time("created_at")?.LocalDateTime ?? DateTime.MinValue, o.Dec("total"))))
            .ToList();
        var current = sales.Where(s => s.At >= start).ToList();
        var previous = sales.Where(s => s.At >= previousStart && s.At < start).ToList();
        var pos = current.Where(s => s.Source == "pos").ToList();
        var orders = current.Where(s => s.Source == "order").ToList();

        var expenses = store.Rows("expenses")
            .Where(e => e.Str("status") is not ("rejected" or "voided"))
            .Select(e => (At: (e.Time("expense_date") ?? e.Time("created_at"))?.LocalDateTime ?? DateTime.MinValue,
                Amount: e.Dec("total_amount") is var t && t != 0 ? t : e.Dec("amount")))
            .Where(e => e.At >= start)
            .ToList();
        var invoices = store.Rows("invoices").Where(i => i.Str("status") != "voided").ToList();
        var products = store.Rows("products").Where(p => p.Bool("is_active", true) && p.Str("type") is null or "physical").ToList();
        var lowStock = products.Where(p => p.Dec("total_stock") > 0 && p.Dec("total_stock") <= p.Dec("reorder_point")).ToList();
        var outOfStock = products.Where(p => p.Dec("total_stock") <= 0).ToList();

        var revenue = current.Sum(s => s.Total);
        var before = previous.Sum(s => s.Total);
        var outstanding = invoices.Sum(i => i.Dec("amount_due"));
        var expenseTotal = expenses.Sum(e => e.Amount);

        DashboardInventoryItem StockItem(JsonObject p, string type) => new()
        {
            ProductName = p.Str("name")!,
            Sku = p.Str("sku")!,
            QtyOnHand = p.Dec("total_stock"),
            ReorderPoint = p.Dec("reorder_point"),
            WarehouseName = store.Rows("inventory/warehouses").FirstOrDefault()?.Str("name")!,
            Type = type,
        };

        var dashboard = new DashboardResponse
        {
            Summary = new DashboardSummary
            {
                Revenue = new DashboardRevenue
                {
                    Current = revenue,
                    Previous = before,
                    ChangePercent = before > 0 ? Math.Round((revenue - before) / before * 100m, 1) : null,
                    Trend = revenue > before ? "up" : revenue < before ? "down" : "flat",
                },
                Orders = new DashboardOrders
                {
                    Total = orders.Count,
                    Pending = orders.Count(o => o.Row.Str("status") is "pending" or "confirmed"),
                },
                Pos = new DashboardPos { Total = pos.Sum(s => s.Total), TotalTxns = pos.Count },
                Sales = new DashboardSales
                {
                    Total = revenue,
                    TotalTxns = current.Count,
                    Breakdown =
                    [
                        new DashboardSalesSource { Label = "POS", Count = pos.Count },
                        new DashboardSalesSource { Label = "Orders", Count = orders.Count },
                    ],
                },
                Invoiced = invoices.Where(i => (i.Time("created_at")?.LocalDateTime ?? DateTime.MinValue) >= start).Sum(i => i.Dec("total")),
                Expenses = expenseTotal,
                Profit = revenue - expenseTotal,
                OutstandingAr = outstanding,
                InventoryAlerts = new DashboardInventoryCounts { LowStock = lowStock.Count, OutOfStock = outOfStock.Count },
            },
            RevenueChart = new DashboardRevenueChart
            {
                GroupBy = "daily",
                Data = Enumerable.Range(0, days).Select(d => start.AddDays(d)).Select(day => new DashboardChartPoint
                {
                    Period = day.ToString("yyyy-MM-dd"),
                    Total = current.Where(s => s.At.Date == day).Sum(s => s.Total),
                    Expenses = expenses.Where(e => e.At.Date == day).Sum(e => e.Amount),
                }).ToList(),
            },
            TopProducts = new DashboardListEnvelope<DashboardTopProduct>
            {
                Data = current
                    .SelectMany(s => (s.Row["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    .Select(i => (Id: i.Str("product_id") ?? i["product"].Str("id"), Line: i))
                    .Where(i => i.Id is not null)
                    .GroupBy(i => i.Id!)
                    .Select(g => new DashboardTopProduct
                    {
                        ProductId = g.Key,
                        ProductName = store.Find("products", g.Key)?.Str("name") ?? g.First().Line.Str("product_name")!,
                        ProductSku = store.Find("products", g.Key)?.Str("sku")!,
                        TotalQty = g.Sum(i => i.Line.Dec("quantity")),
                        TotalRevenue = g.Sum(i => i.Line.Dec("line_total")),
                    })
                    .OrderByDescending(p => p.TotalRevenue)
                    .Take(5)
                    .ToList(),
            },
            OutstandingAr = new DashboardOutstandingAr
            {
                TotalOutstanding = outstanding,
                AdvancedCustomers = store.Modules.Any(m => m.Str("key") == "advanced_customers" && m.Bool("is_enabled")),
                TopUnpaid = invoices.Where(i => i.Dec("amount_due") > 0)
                    .GroupBy(i => i.Str("customer_id") ?? "")
                    .Select(g => new DashboardTopUnpaid
                    {
                        CustomerId = g.Key,
                        CustomerName = Customers.DisplayName(g.First()["customer"] as JsonObject)!,
                        InvoiceCount = g.Count(),
                        Outstanding = g.Sum(i => i.Dec("amount_due")),
                    })
                    .OrderByDescending(c => c.Outstanding)
                    .Take(5)
                    .ToList(),
            },
            InventoryAlerts = new DashboardInventoryAlerts
            {
                LowStock = lowStock.Select(p => StockItem(p, "low_stock")).ToList(),
                OutOfStock = outOfStock.Select(p => StockItem(p, "out_of_stock")).ToList(),
            },
            RecentActivity = new DashboardListEnvelope<DashboardActivity>
            {
                Data = sales.OrderByDescending(s => s.At).Take(8).Select(s => new DashboardActivity
                {
                    Type = s.Source == "pos" ? "pos_sale" : "order",
                    Title = s.Source == "pos" ? $"POS sale {s.Row.Str("transaction_no")}" : $"Order {s.Row.Str("order_no")}",
                    Subtitle = (s.Source == "pos" ? s.Row.Str("customer_name") : Customers.DisplayName(s.Row["customer"] as JsonObject)) ?? "Walk-in",
                    Amount = s.Total,
                    Status = s.Row.Str("status")!,
                    OccurredAt = s.At,
                    Reference = s.Row.Str(s.Source == "pos" ? "transaction_no" : "order_no")!,
                    DrawerSource = s.Source,
                    DrawerId = s.Row.Str("id")!,
                }).ToList(),
            },
            RecentCollections = new DashboardListEnvelope<DashboardCollection>
            {
                Data = store.Rows("payments").OrderByDescending(p => p.Str("created_at")).Take(8).Select(p => new DashboardCollection
                {
                    Type = "payment",
                    Reference = p.Str("payment_no")!,
                    Label = p["payment_method"].Str("name")!,
                    Amount = p.Dec("amount"),
                    Status = "completed",
                    Date = p.Time("created_at")?.LocalDateTime,
                    DrawerSource = "invoice",
                    DrawerId = p.Str("invoice_id")!,
                }).ToList(),
            },
        };
        return Reply.Json(dashboard);
    }

    /// <summary>q across POS sales, products and customers; "type" narrows to one group.</summary>
    public static IResult Search(Call call)
    {
        var store = call.Store;
        var q = call.Query("q")?.Trim() ?? "";
        var type = call.Query("type");
        var groups = new List<SearchGroup>();
        void Add(string key, IEnumerable<JsonObject> rows, Func<JsonObject, SearchRow> view)
        {
            if (type is not null && type != key) return;
            var found = q.Length == 0 ? [] : rows.Where(r => Json.Matches(r, q)).ToList();
            groups.Add(new SearchGroup { Type = key, Count = found.Count, Rows = found.Take(type is null ? 5 : 50).Select(view).ToList() });
        }

        Add("pos", store.Rows("pos/transactions").OrderByDescending(t => t.Str("transacted_at")), t => new SearchRow
        {
            Id = t.Str("id")!,
            Title = t.Str("transaction_no")!,
            Subtitle = t.Str("customer_name") ?? "Walk-in",
            Value = t.Dec("total_amount"),
            Status = t.Str("status")!,
            Date = t.Time("transacted_at")?.LocalDateTime.ToString("yyyy-MM-dd")!,
            Kind = "sale",
            Target = "pos",
        });
        Add("products", store.Rows("products").OrderBy(p => p.Str("name")), p => new SearchRow
        {
            Id = p.Str("id")!,
            Title = p.Str("name")!,
            Subtitle = string.Join(" · ", new[] { p.Str("sku"), p["category"].Str("name") }.Where(s => !string.IsNullOrEmpty(s))),
            Value = p.Dec("selling_price"),
            Status = p.Bool("is_active", true) ? "active" : "inactive",
            Kind = "product",
            Target = "products",
        });
        Add("customers", store.Rows("customers").OrderBy(c => Customers.DisplayName(c)), c => new SearchRow
        {
            Id = c.Str("id")!,
            Title = Customers.DisplayName(c)!,
            Subtitle = string.Join(" · ", new[] { c.Str("customer_no"), c.Str("phone") ?? c.Str("email") }.Where(s => !string.IsNullOrEmpty(s))),
            Status = c.Str("account_status") ?? "active",
            Kind = "customer",
            Target = "customers",
        });
        return Reply.Json(new GlobalSearchResponse { Q = q, Groups = groups });
    }
}
