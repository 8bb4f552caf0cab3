/*
 * Drives the report tabs for receivables aging, customer balances and inventory, plus row classes
 * that turn API records into display strings. For each tab, QueryPageAsync fetches the summary
 * totals and one page of rows, sets the summary text properties and raises their change notices,
 * then refills the bound row collection. BuildReportAsync fetches the summary again and walks
 * every page, 200 rows per request, to build a PrintableReport whose column list, row cells and
 * total row line up by position. Filter changes come through ReportFilterDropdown callbacks that
 * call LoadAsync with 1. The Api, Search and PageSize they use come from the base class.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.App.Services;

namespace Seldarix.Terminal.App.ViewModels;

// ─── AR Aging ───────────────────────────────────────────────────────
public class AgingReportTabViewModel : ReportTabViewModel
{
    /// <summary>
    /// The bucket menu starts on "all". Its callback ignores the picked key, because BucketParam
    /// reads SelectedKey, which Pick sets before the callback runs; the returned task is discarded.
    /// </summary>
    public AgingReportTabViewModel(SeldarixApiClient api, ReportPrintContext printCtx)
        : base(api, "aging", "AR Aging", printCtx)
    {
        // Keys are the server's bucket tokens, the same names the summary buckets carry.
        BucketFilter = new ReportFilterDropdown("all",
            new[]
            {
                new StatusFilterOption("all", "All buckets"),
                new StatusFilterOption("current", "Current (0–30 days)"),
                new StatusFilterOption("days_31", "31–60 days"),
                new StatusFilterOption("days_61", "61–90 days"),
                new StatusFilterOption("over_90", "Over 90 days"),
            },
            k => _ = LoadAsync(1));
    }

    /// <summary>
    /// Holds only the current page: QueryPageAsync clears it and adds the new rows each time.
    /// </summary>
    public ObservableCollection<ReportAgingRow> Rows { get; } = new();
    public ReportFilterDropdown BucketFilter { get; }

    /// <summary>
    /// The amount texts start as a dash and the count texts as empty, so the cards show a dash and
    /// no count until the first summary arrives.
    /// </summary>
    public string CurrentText { get; private set; } = "—";
    public string CurrentCountText { get; private set; } = "";
    public string Days31Text { get; private set; } = "—";
    public string Days31CountText { get; private set; } = "";
    public string Days61Text { get; private set; } = "—";
    public string Days61CountText { get; private set; } = "";
    public string Over90Text { get; private set; } = "—";
    public string Over90CountText { get; private set; } = "";
    public string TotalText { get; private set; } = "—";
    public string TotalCountText { get; private set; } = "";

    /// <summary>
    /// Counts only the rows on screen, which is one page, not the total the server reports.
    /// </summary>
    protected override int RowCount => Rows.Count;

    private const int PrintPageSize = 200;

    /// <summary>
    /// "all" maps to null so no bucket is sent to the list call; any other key is sent as it
    /// stands, for example "days_61".
    /// </summary>
    private string? BucketParam => BucketFilter.SelectedKey == "all" ? null : BucketFilter.SelectedKey;

    /// <summary>
    /// Both requests are awaited on the captured context, so the collection and property writes
    /// below run on the thread that started the load, which a bound ObservableCollection needs.
    /// </summary>
    protected override async Task<ReportPageResult> QueryPageAsync(int page, CancellationToken ct)
    {
        // The summary covers every open invoice; only the rows follow the bucket filter and search.
        var summary = await Api.GetAgingReportSummaryAsync(ct).ConfigureAwait(true);
        var rowsResponse = await Api.ListAgingInvoicesAsync(Search, BucketParam, page, PageSize, ct).ConfigureAwait(true);
        // A cancelled load returns before any property or row is written, so the screen keeps what
        // it showed.
        if (ct.IsCancellationRequested) return default;

        // These auto-properties have private setters that raise nothing, so each change is
        // announced by hand below; a new summary field needs both an assignment and its own
        // notice.
        CurrentText = Money(summary.Current.Amount);
        CurrentCountText = InvoiceCount(summary.Current.Count);
        Days31Text = Money(summary.Days31.Amount);
        Days31CountText = InvoiceCount(summary.Days31.Count);
        Days61Text = Money(summary.Days61.Amount);
        Days61CountText = InvoiceCount(summary.Days61.Count);
        Over90Text = Money(summary.Over90.Amount);
        Over90CountText = InvoiceCount(summary.Over90.Count);
        TotalText = Money(summary.Total.Amount);
        TotalCountText = InvoiceCount(summary.Total.Count);
        OnPropertyChanged(nameof(CurrentText));
        OnPropertyChanged(nameof(CurrentCountText));
        OnPropertyChanged(nameof(Days31Text));
        OnPropertyChanged(nameof(Days31CountText));
        OnPropertyChanged(nameof(Days61Text));
        OnPropertyChanged(nameof(Days61CountText));
        OnPropertyChanged(nameof(Over90Text));
        OnPropertyChanged(nameof(Over90CountText));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(TotalCountText));

        // Cleared only after both calls succeed, so a failed request leaves the previous page on
        // screen.
        Rows.Clear();
        foreach (var r in rowsResponse.Data) Rows.Add(new ReportAgingRow(r));
        return ReportPageResult.From(rowsResponse.Meta);
    }

    /// <summary>
    /// Picks the singular only for exactly one: 1 gives "1 invoice", 0 gives "0 invoices" and 1234
    /// gives "1,234 invoices" in a culture that groups with commas, since no culture is passed.
    /// </summary>
    private static string InvoiceCount(int n) => $"{n:N0} {(n == 1 ? "invoice" : "invoices")}";

    /// <summary>
    /// The printed report re-reads the summary instead of reusing the on-screen texts, so it
    /// reflects the server at print time.
    /// </summary>
    protected override async Task<PrintableReport> BuildReportAsync(CancellationToken ct)
    {
        var summary = await Api.GetAgingReportSummaryAsync(ct).ConfigureAwait(true);

        var all = new List<AgingInvoiceRow>();
        // Reads pages until the server's last page or an empty page. With LastPage 3 it fetches
        // pages 1, 2 and 3; with LastPage 0 and no rows it stops after page 1. The empty-page
        // check also stops the loop if LastPage never catches up.
        var page = 1;
        while (true)
        {
            var resp = await Api.ListAgingInvoicesAsync(Search, BucketParam, page, PrintPageSize, ct)
                .ConfigureAwait(true);
            all.AddRange(resp.Data);
            if (page >= resp.Meta.LastPage || resp.Data.Count == 0) break;
            page++;
        }

        // The nine cells must stay in the same order as the nine Columns entries below; adding a
        // column means adding a cell here and in TotalRow.
        var body = all.Select(r => new ReportAgingRow(r)).Select(r => new[]
        {
            r.InvoiceNo, r.CustomerName, r.IssueDateText, r.DueDateText, r.TotalText, r.PaidText,
            r.OutstandingText, r.DaysOverdueText, r.BucketLabel,
        }).ToList();

        // Title, period, summary and table come together here; the summary lines show the whole
        // book, while the rows follow the bucket filter and search.
        return new PrintableReport
        {
            ReportTitle = "AR AGING REPORT",
            PeriodText = AsOfPeriodText,
            TableTitle = "OPEN INVOICES",
            Summary = new List<PrintKv>
            {
                new("Total Outstanding", $"{Money(summary.Total.Amount)} ({InvoiceCount(summary.Total.Count)})", true),
                new("Current (0–30 days)", $"{Money(summary.Current.Amount)} ({InvoiceCount(summary.Current.Count)})", false),
                new("31–60 days", $"{Money(summary.Days31.Amount)} ({InvoiceCount(summary.Days31.Count)})", false),
                new("61–90 days", $"{Money(summary.Days61.Amount)} ({InvoiceCount(summary.Days61.Count)})", false),
                new("Over 90 days", $"{Money(summary.Over90.Amount)} ({InvoiceCount(summary.Over90.Count)})", false),
            },
            Columns = new List<PrintColumn>
            {
                new("Invoice", 1.2),
                new("Customer", 1.8),
                new("Issued", 1.0),
                new("Due", 1.0),
                new("Total", 1.1, TextAlignment.Right),
                new("Paid", 1.1, TextAlignment.Right),
                new("Outstanding", 1.2, TextAlignment.Right),
                new("Days", 0.6, TextAlignment.Right),
                new("Bucket", 1.0),
            },
            Rows = body,
            TotalRow = new[]
            {
                "TOTAL", $"{all.Count:N0} invoices", "", "", Money(all.Sum(r => r.Total)),
                Money(all.Sum(r => r.AmountPaid)), Money(all.Sum(r => r.Outstanding)), "", "",
            },
        };
    }
}

/// <summary>
/// Display form of one aging invoice: blank text becomes a dash, money is written as pesos with two
/// decimals in invariant culture, and the bucket is turned into a label and a colour token.
/// </summary>
public class ReportAgingRow
{
    public ReportAgingRow(AgingInvoiceRow r)
    {
        // The null-forgiving operator is sound because the whitespace check has just ruled out
        // null.
        InvoiceNo = string.IsNullOrWhiteSpace(r.InvoiceNo) ? "—" : r.InvoiceNo!;
        CustomerName = string.IsNullOrWhiteSpace(r.CustomerName) ? "—" : r.CustomerName!;
        BranchName = string.IsNullOrWhiteSpace(r.BranchName) ? "—" : r.BranchName!;
        IssueDateText = DateFmt.Date(r.IssueDate, "—");
        DueDateText = DateFmt.Date(r.DueDate, "—");
        // Invariant culture keeps the grouping fixed, so 1234.5 shows as "₱1,234.50" whatever the
        // machine's regional settings.
        TotalText = "₱" + r.Total.ToString("N2", CultureInfo.InvariantCulture);
        PaidText = "₱" + r.AmountPaid.ToString("N2", CultureInfo.InvariantCulture);
        OutstandingText = "₱" + r.Outstanding.ToString("N2", CultureInfo.InvariantCulture);
        // Not yet due shows a dash rather than zero or a negative count.
        DaysOverdueText = r.DaysOverdue > 0 ? r.DaysOverdue.ToString("N0", CultureInfo.InvariantCulture) : "—";
        (BucketLabel, BucketToken) = r.Bucket?.Trim().ToLowerInvariant() switch
        {
            "current" => ("Current", "green"),
            "days_31" => ("31–60 days", "amber"),
            "days_61" => ("61–90 days", "amber"),
            "over_90" => ("Over 90 days", "red"),
            _ => ("—", "neutral"),
        };
    }

    public string InvoiceNo { get; }
    public string CustomerName { get; }
    public string BranchName { get; }
    public string IssueDateText { get; }
    public string DueDateText { get; }
    public string TotalText { get; }
    public string PaidText { get; }
    public string OutstandingText { get; }
    public string DaysOverdueText { get; }
    public string BucketLabel { get; }
    public string BucketToken { get; }
}

// ─── Customer balances ──────────────────────────────────────────────
public class CustomersReportTabViewModel : ReportTabViewModel
{
    /// <summary>
    /// Customer balances have no filter menu, so only the search box narrows the rows.
    /// </summary>
    public CustomersReportTabViewModel(SeldarixApiClient api, ReportPrintContext printCtx)
        : base(api, "customers", "Customer Balances", printCtx)
    {
    }

    /// <summary>
    /// Like the aging rows, this holds one page and is refilled on each query.
    /// </summary>
    public ObservableCollection<ReportCustomerBalanceRow> Rows { get; } = new();

    public string TotalOutstandingText { get; private set; } = "—";
    public string CustomerCountText { get; private set; } = "—";
    public string CurrentText { get; private set; } = "—";
    public string Days31Text { get; private set; } = "—";
    public string Days61Text { get; private set; } = "—";
    public string Over90Text { get; private set; } = "—";

    protected override int RowCount => Rows.Count;

    private const int PrintPageSize = 200;

    protected override async Task<ReportPageResult> QueryPageAsync(int page, CancellationToken ct)
    {
        // The summary is unfiltered; the per-customer rows follow Search and page.
        var summary = await Api.GetCustomerBalancesSummaryAsync(ct).ConfigureAwait(true);
        var rowsResponse = await Api.ListCustomerBalancesAsync(Search, page, PageSize, ct).ConfigureAwait(true);
        // Nothing is written if the load was cancelled while the calls were in flight.
        if (ct.IsCancellationRequested) return default;

        // The bucket totals come from the summary's Buckets object; the count is formatted by Int,
        // the rest by Money.
        TotalOutstandingText = Money(summary.TotalOutstanding);
        CustomerCountText = Int(summary.CustomerCount);
        CurrentText = Money(summary.Buckets.Current);
        Days31Text = Money(summary.Buckets.Days31);
        Days61Text = Money(summary.Buckets.Days61);
        Over90Text = Money(summary.Buckets.Over90);
        OnPropertyChanged(nameof(TotalOutstandingText));
        OnPropertyChanged(nameof(CustomerCountText));
        OnPropertyChanged(nameof(CurrentText));
        OnPropertyChanged(nameof(Days31Text));
        OnPropertyChanged(nameof(Days61Text));
        OnPropertyChanged(nameof(Over90Text));

        Rows.Clear();
        foreach (var r in rowsResponse.Data) Rows.Add(new ReportCustomerBalanceRow(r));
        return ReportPageResult.From(rowsResponse.Meta);
    }

    /// <summary>
    /// Pages through every matching customer at 200 per request, with the same stop rule as the
    /// aging print loop.
    /// </summary>
    protected override async Task<PrintableReport> BuildReportAsync(CancellationToken ct)
    {
        var summary = await Api.GetCustomerBalancesSummaryAsync(ct).ConfigureAwait(true);

        var all = new List<CustomerBalanceRow>();
        var page = 1;
        while (true)
        {
            var resp = await Api.ListCustomerBalancesAsync(Search, page, PrintPageSize, ct).ConfigureAwait(true);
            all.AddRange(resp.Data);
            if (page >= resp.Meta.LastPage || resp.Data.Count == 0) break;
            page++;
        }

        // Seven cells per row in the order of the seven Columns entries; contact and branch are
        // not printed.
        var body = all.Select(r => new ReportCustomerBalanceRow(r)).Select(r => new[]
        {
            r.CustomerNo, r.CustomerName, r.CurrentText, r.Days31Text, r.Days61Text, r.Over90Text, r.TotalText,
        }).ToList();

        return new PrintableReport
        {
            ReportTitle = "CUSTOMER BALANCES",
            PeriodText = AsOfPeriodText,
            TableTitle = "BALANCES BY CUSTOMER",
            Summary = new List<PrintKv>
            {
                new("Total Outstanding", Money(summary.TotalOutstanding), true),
                new("Customers", Int(summary.CustomerCount), false),
                new("Current (0–30 days)", Money(summary.Buckets.Current), false),
                new("31–60 days", Money(summary.Buckets.Days31), false),
                new("61–90 days", Money(summary.Buckets.Days61), false),
                new("Over 90 days", Money(summary.Buckets.Over90), false),
            },
            Columns = new List<PrintColumn>
            {
                new("Customer No.", 1.1),
                new("Customer", 2.0),
                new("Current", 1.1, TextAlignment.Right),
                new("31–60", 1.1, TextAlignment.Right),
                new("61–90", 1.1, TextAlignment.Right),
                new("Over 90", 1.1, TextAlignment.Right),
                new("Total", 1.2, TextAlignment.Right),
            },
            Rows = body,
            TotalRow = new[]
            {
                "TOTAL", $"{all.Count:N0} customers", Money(all.Sum(r => r.Current)), Money(all.Sum(r => r.Days31)),
                Money(all.Sum(r => r.Days61)), Money(all.Sum(r => r.Over90)), Money(all.Sum(r => r.Total)),
            },
        };
    }
}

/// <summary>
/// Display form of one customer's balance, split into the four age buckets and a total.
/// </summary>
public class ReportCustomerBalanceRow
{
    public ReportCustomerBalanceRow(CustomerBalanceRow r)
    {
        // An empty or whitespace customer number or name shows as a dash.
        CustomerNo = string.IsNullOrWhiteSpace(r.CustomerNo) ? "—" : r.CustomerNo!;
        CustomerName = string.IsNullOrWhiteSpace(r.CustomerName) ? "—" : r.CustomerName!;
        // Phone is preferred; email stands in when there is none.
        Contact = !string.IsNullOrWhiteSpace(r.Phone) ? r.Phone!
                : !string.IsNullOrWhiteSpace(r.Email) ? r.Email! : "—";
        // Each bucket amount goes through Peso, so zero prints as "₱0.00" rather than a dash.
        CurrentText = Peso(r.Current);
        Days31Text = Peso(r.Days31);
        Days61Text = Peso(r.Days61);
        Over90Text = Peso(r.Over90);
        TotalText = Peso(r.Total);
    }

    public string CustomerNo { get; }
    public string CustomerName { get; }
    public string Contact { get; }
    public string CurrentText { get; }
    public string Days31Text { get; }
    public string Days61Text { get; }
    public string Over90Text { get; }
    public string TotalText { get; }

    /// <summary>
    /// Invariant culture and two decimals: 50 gives "₱50.00" and 1234567.891 gives "₱1,234,567.89".
    /// </summary>
    private static string Peso(decimal v) => "₱" + v.ToString("N2", CultureInfo.InvariantCulture);
}

// ─── Inventory ──────────────────────────────────────────────────────
public class InventoryReportTabViewModel : ReportTabViewModel
{
    /// <summary>
    /// Three menus feed one query: ListFilter chooses the list, StatusFilter narrows stock levels
    /// and DaysFilter sets the expiry window.
    /// </summary>
    public InventoryReportTabViewModel(SeldarixApiClient api, ReportPrintContext printCtx)
        : base(api, "inventory", "Inventory", printCtx)
    {
        // The list choice changes which collection the view shows, so IsExpiryList and IsStockList
        // are announced before the reload; SelectedKey already holds the new key when this
        // callback runs.
        ListFilter = new ReportFilterDropdown("stock",
            new[]
            {
                new StatusFilterOption("stock", "Stock levels"),
                new StatusFilterOption("expiry", "Near expiry"),
            },
            k =>
            {
                OnPropertyChanged(nameof(IsExpiryList));
                OnPropertyChanged(nameof(IsStockList));
                _ = LoadAsync(1);
            });
        // These status keys are sent to the stock-level call unchanged, except "all", which
        // StatusParam turns into null.
        StatusFilter = new ReportFilterDropdown("all",
            new[]
            {
                new StatusFilterOption("all", "All statuses"),
                new StatusFilterOption("low", "Low stock"),
                new StatusFilterOption("out", "Out of stock"),
                new StatusFilterOption("expiry", "Expiring"),
                new StatusFilterOption("ok", "OK"),
            },
            k => _ = LoadAsync(1));
        // The keys are whole day counts because Days parses them as integers; a new option needs a
        // numeric key or the parse throws.
        DaysFilter = new ReportFilterDropdown("30",
            new[]
            {
                new StatusFilterOption("30", "Within 30 days"),
                new StatusFilterOption("60", "Within 60 days"),
                new StatusFilterOption("90", "Within 90 days"),
            },
            k => _ = LoadAsync(1));
    }

    /// <summary>
    /// Only one of the two collections holds rows at a time; QueryPageAsync clears the other.
    /// </summary>
    public ObservableCollection<ReportInventoryStockRow> StockRows { get; } = new();
    public ObservableCollection<ReportInventoryExpiryRow> ExpiryRows { get; } = new();

    /// <summary>Which list the tab shows: warehouse stock levels or batches nearing expiry.</summary>
    public ReportFilterDropdown ListFilter { get; }
    /// <summary>Stock-level status filter; applies to the stock list only.</summary>
    public ReportFilterDropdown StatusFilter { get; }
    /// <summary>Expiry window in days; applies to the near-expiry list only.</summary>
    public ReportFilterDropdown DaysFilter { get; }

    /// <summary>
    /// Derived from the menu on each read, so it has no field of its own to keep in step.
    /// </summary>
    public bool IsExpiryList => ListFilter.SelectedKey == "expiry";
    public bool IsStockList => !IsExpiryList;

    public string TotalProductsText { get; private set; } = "—";
    public string TotalSkusText { get; private set; } = "—";
    public string LowStockText { get; private set; } = "—";
    public string OutOfStockText { get; private set; } = "—";
    public string NearExpiryText { get; private set; } = "—";
    public string StockValueText { get; private set; } = "—";

    /// <summary>
    /// Counts the collection that matches the list being shown.
    /// </summary>
    protected override int RowCount => IsExpiryList ? ExpiryRows.Count : StockRows.Count;

    private const int PrintPageSize = 200;

    private string? StatusParam => StatusFilter.SelectedKey == "all" ? null : StatusFilter.SelectedKey;
    /// <summary>
    /// With the default key "30" this yields 30; the invariant culture parse keeps it independent
    /// of regional settings.
    /// </summary>
    private int Days => int.Parse(DaysFilter.SelectedKey, CultureInfo.InvariantCulture);

    protected override async Task<ReportPageResult> QueryPageAsync(int page, CancellationToken ct)
    {
        // The summary is fetched for both lists, so the cards update whichever list is shown.
        var summary = await Api.GetInventoryReportSummaryAsync(ct).ConfigureAwait(true);
        // The near-expiry list has no search parameter; the search box applies to stock levels.
        ReportPageMeta meta;
        // The near-expiry call takes only the day window and paging; StatusFilter and Search are
        // not sent on this path.
        if (IsExpiryList)
        {
            var resp = await Api.ListInventoryNearExpiryAsync(Days, page, PageSize, ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested) return default;
            ExpiryRows.Clear();
            foreach (var r in resp.Data) ExpiryRows.Add(new ReportInventoryExpiryRow(r));
            // Clearing the stock list here keeps a stale stock page from staying in memory while
            // the expiry list is shown.
            StockRows.Clear();
            meta = resp.Meta;
        }
        else
        {
            var resp = await Api.ListInventoryStockLevelsAsync(Search, StatusParam, page, PageSize, ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested) return default;
            StockRows.Clear();
            foreach (var r in resp.Data) StockRows.Add(new ReportInventoryStockRow(r));
            ExpiryRows.Clear();
            meta = resp.Meta;
        }

        // Runs only after a load that was not cancelled, since both branches return early on
        // cancellation.
        TotalProductsText = Int(summary.TotalProducts);
        TotalSkusText = Int(summary.TotalSkus);
        LowStockText = Int(summary.LowStockCount);
        OutOfStockText = Int(summary.OutOfStockCount);
        NearExpiryText = Int(summary.NearExpiryCount);
        StockValueText = Money(summary.TotalStockValue);
        OnPropertyChanged(nameof(TotalProductsText));
        OnPropertyChanged(nameof(TotalSkusText));
        OnPropertyChanged(nameof(LowStockText));
        OnPropertyChanged(nameof(OutOfStockText));
        OnPropertyChanged(nameof(NearExpiryText));
        OnPropertyChanged(nameof(StockValueText));

        return ReportPageResult.From(meta);
    }

    protected override async Task<PrintableReport> BuildReportAsync(CancellationToken ct)
    {
        var summary = await Api.GetInventoryReportSummaryAsync(ct).ConfigureAwait(true);
        // Built once and shared by both printed layouts; only Stock Value is passed true.
        var summaryKv = new List<PrintKv>
        {
            new("Stock Value", Money(summary.TotalStockValue), true),
            new("Products", Int(summary.TotalProducts), false),
            new("SKUs", Int(summary.TotalSkus), false),
            new("Low Stock", Int(summary.LowStockCount), false),
            new("Out of Stock", Int(summary.OutOfStockCount), false),
            new("Near Expiry", Int(summary.NearExpiryCount), false),
        };

        // Starts at page 1 for whichever loop runs; the stock loop below is reached only when the
        // expiry list is not selected, so page is still 1 there.
        var page = 1;
        if (IsExpiryList)
        {
            // The window is read once so the query and the printed table title use the same number
            // even if the menu changes during the fetch.
            var days = Days;
            var batches = new List<InventoryExpiryRow>();
            while (true)
            {
                var resp = await Api.ListInventoryNearExpiryAsync(days, page, PrintPageSize, ct).ConfigureAwait(true);
                batches.AddRange(resp.Data);
                if (page >= resp.Meta.LastPage || resp.Data.Count == 0) break;
                page++;
            }

            // Six columns, six cells per row and six in the total row; the total counts batches
            // and sums no quantity.
            return new PrintableReport
            {
                ReportTitle = "INVENTORY REPORT",
                PeriodText = AsOfPeriodText,
                TableTitle = $"BATCHES EXPIRING WITHIN {days} DAYS",
                Summary = summaryKv,
                Columns = new List<PrintColumn>
                {
                    new("Product", 2.2),
                    new("Lot No.", 1.1),
                    new("Warehouse", 1.3),
                    new("Expiry", 1.0),
                    new("Days Left", 0.8, TextAlignment.Right),
                    new("Remaining", 1.0, TextAlignment.Right),
                },
                Rows = batches.Select(b => new ReportInventoryExpiryRow(b)).Select(r => new[]
                {
                    r.ProductName, r.LotNumber, r.WarehouseName, r.ExpiryDateText, r.DaysLeftText, r.RemainingText,
                }).ToList(),
                TotalRow = new[] { "TOTAL", $"{batches.Count:N0} batches", "", "", "", "" },
            };
        }

        // Uses the same status and search parameters as the screen, so the print matches the
        // filtered list.
        var stock = new List<InventoryStockRow>();
        while (true)
        {
            var resp = await Api.ListInventoryStockLevelsAsync(Search, StatusParam, page, PrintPageSize, ct)
                .ConfigureAwait(true);
            stock.AddRange(resp.Data);
            if (page >= resp.Meta.LastPage || resp.Data.Count == 0) break;
            page++;
        }

        return new PrintableReport
        {
            ReportTitle = "INVENTORY REPORT",
            PeriodText = AsOfPeriodText,
            TableTitle = "STOCK LEVELS",
            Summary = summaryKv,
            Columns = new List<PrintColumn>
            {
                new("Product", 2.2),
                new("SKU", 1.0),
                new("Warehouse", 1.3),
                new("On Hand", 0.9, TextAlignment.Right),
                new("Available", 0.9, TextAlignment.Right),
                new("Avg Cost", 1.0, TextAlignment.Right),
                new("Value", 1.1, TextAlignment.Right),
                new("Status", 0.8),
            },
            Rows = stock.Select(s => new ReportInventoryStockRow(s)).Select(r => new[]
            {
                r.ProductName, r.Sku, r.WarehouseName, r.OnHandText, r.AvailableText, r.AvgCostText, r.ValueText,
                r.StatusLabel,
            }).ToList(),
            // Sums the listed rows, so it follows the status filter and search; the summary's stock
            // value covers everything.
            TotalRow = new[]
            {
                "TOTAL", $"{stock.Count:N0} rows", "", "", "", "", Money(stock.Sum(s => s.StockValue)), "",
            },
        };
    }
}

/// <summary>
/// Display form of one stock-level row: names fall back to a dash, quantities go through Qty and
/// money through a peso prefix with two decimals.
/// </summary>
public class ReportInventoryStockRow
{
    public ReportInventoryStockRow(InventoryStockRow r)
    {
        // A variant row shows as "Product — Variant", for example "Shirt — Large"; with no variant
        // name it is just "Shirt".
        ProductName = ProductLabel(r.ProductName, r.VariantName);
        Sku = string.IsNullOrWhiteSpace(r.Sku) ? "—" : r.Sku!;
        BranchName = string.IsNullOrWhiteSpace(r.BranchName) ? "—" : r.BranchName!;
        WarehouseName = string.IsNullOrWhiteSpace(r.WarehouseName) ? "—" : r.WarehouseName!;
        OnHandText = Qty(r.QtyOnHand);
        AvailableText = Qty(r.QtyAvailable);
        // A null reorder point shows as a dash instead of zero.
        ReorderPointText = r.ReorderPoint is { } rp ? Qty(rp) : "—";
        AvgCostText = "₱" + r.AvgCost.ToString("N2", CultureInfo.InvariantCulture);
        ValueText = "₱" + r.StockValue.ToString("N2", CultureInfo.InvariantCulture);
        // The server sends a synthetic label (OUT / LOW / EXPIRY / OK).
        (StatusLabel, StatusToken) = r.Status?.Trim().ToUpperInvariant() switch
        {
            "OUT" => ("Out of stock", "red"),
            "LOW" => ("Low stock", "amber"),
            "EXPIRY" => ("Expiring", "amber"),
            "OK" => ("OK", "green"),
            _ => ("—", "neutral"),
        };
    }

    public string ProductName { get; }
    public string Sku { get; }
    public string BranchName { get; }
    public string WarehouseName { get; }
    public string OnHandText { get; }
    public string AvailableText { get; }
    public string ReorderPointText { get; }
    public string AvgCostText { get; }
    public string ValueText { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }

    /// <summary>"Product — Variant" when the row is a variant, else just the product.</summary>
    internal static string ProductLabel(string? product, string? variant)
    {
        // A missing product name becomes a dash first, so a nameless variant still reads "— —
        // Large".
        var name = string.IsNullOrWhiteSpace(product) ? "—" : product!;
        return string.IsNullOrWhiteSpace(variant) ? name : $"{name} — {variant}";
    }

    /// <summary>
    /// Keeps up to four decimals and drops trailing zeros, with invariant grouping: 1500 gives
    /// "1,500", 12.25 gives "12.25" and 0 gives "0".
    /// </summary>
    internal static string Qty(decimal q) => q.ToString("#,##0.####", CultureInfo.InvariantCulture);
}

/// <summary>
/// Display form of one batch nearing expiry, with a colour token set by the days left.
/// </summary>
public class ReportInventoryExpiryRow
{
    public ReportInventoryExpiryRow(InventoryExpiryRow r)
    {
        ProductName = ReportInventoryStockRow.ProductLabel(r.ProductName, r.VariantName);
        LotNumber = string.IsNullOrWhiteSpace(r.LotNumber) ? "—" : r.LotNumber!;
        WarehouseName = string.IsNullOrWhiteSpace(r.WarehouseName) ? "—" : r.WarehouseName!;
        ExpiryDateText = DateFmt.Date(r.ExpiryDate, "—");
        // A negative count means the date has passed and reads "Expired"; zero still shows "0",
        // meaning it expires today.
        DaysLeftText = r.DaysUntilExpiry < 0 ? "Expired" : r.DaysUntilExpiry.ToString("N0", CultureInfo.InvariantCulture);
        RemainingText = ReportInventoryStockRow.Qty(r.RemainingQuantity);
        // Past expiry is red, the last week amber, anything further out neutral.
        DaysToken = r.DaysUntilExpiry < 0 ? "red" : r.DaysUntilExpiry <= 7 ? "amber" : "neutral";
    }

    public string ProductName { get; }
    public string LotNumber { get; }
    public string WarehouseName { get; }
    public string ExpiryDateText { get; }
    public string DaysLeftText { get; }
    public string DaysToken { get; }
    public string RemainingText { get; }
}
