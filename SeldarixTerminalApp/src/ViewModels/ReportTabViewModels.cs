/*
 * Two report tabs, discounts and expenses, each extend a shared report base and work the same way.
 * QueryPageAsync fetches one page for the screen, refreshes the summary text properties and
 * replaces Rows. BuildReportAsync walks every page at a larger page size and assembles a
 * PrintableReport. Each filter dropdown reloads from page 1 when its selection changes. The lookup
 * list (discount types or expense categories) is fetched once, lazily, on the first query, and
 * then replaces that tab's dropdown. The row classes turn API records into display strings, with
 * placeholders for blank fields.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.App.Services;

namespace Seldarix.Terminal.App.ViewModels;

// ─── Discounts ──────────────────────────────────────────────────────
public class DiscountsReportTabViewModel : ReportTabViewModel
{
    /// <summary>
    /// Once this is true the type list is never fetched again for this instance, even if the fetch
    /// failed.
    /// </summary>
    private bool _typesLoaded;
    /// <summary>
    /// Backing field for TypeFilter; it is replaced wholesale, so the setter raises a change
    /// notification and the view can bind to the new dropdown.
    /// </summary>
    private ReportFilterDropdown _typeFilter;

    public DiscountsReportTabViewModel(SeldarixApiClient api, ReportPrintContext printCtx)
        : base(api, "discounts", "Discounts", printCtx)
    {
        // Starts with only the two fixed options, and server types are added later. Any selection
        // reloads page 1, and the returned task is discarded.
        TypeFilter = new ReportFilterDropdown("all",
            new[] { new StatusFilterOption("all", "All discount types"),
                    new StatusFilterOption("manual", "Manual (no type)") },
            k => _ = LoadAsync(1));
        SourceFilter = new ReportFilterDropdown("all",
            new[] { new StatusFilterOption("all", "All sources"),
                    new StatusFilterOption("pos", "POS"),
                    new StatusFilterOption("order", "Orders") },
            k => _ = LoadAsync(1));
    }

    public ObservableCollection<ReportDiscountRow> Rows { get; } = new();
    public ReportFilterDropdown TypeFilter
    {
        get => _typeFilter;
        private set => SetProperty(ref _typeFilter, value);
    }
    /// <summary>
    /// Fixed for the lifetime of the tab, so it needs no change notification.
    /// </summary>
    public ReportFilterDropdown SourceFilter { get; }

    /// <summary>
    /// The "—" placeholder stays until the first page has loaded.
    /// </summary>
    public string TotalText { get; private set; } = "—";
    public string UsesText { get; private set; } = "—";
    public string TopTypeText { get; private set; } = "—";

    protected override int RowCount => Rows.Count;

    /// <summary>
    /// Used only when collecting every row for print; it is separate from the on-screen PageSize.
    /// </summary>
    private const int PrintPageSize = 200;

    /// <summary>
    /// The "all" key becomes null. Every other key, including "manual" and server type ids, is
    /// passed through unchanged.
    /// </summary>
    private string? TypeParam => TypeFilter.SelectedKey == "all" ? null : TypeFilter.SelectedKey;
    private string? SourceParam => SourceFilter.SelectedKey == "all" ? null : SourceFilter.SelectedKey;

    protected override async Task<ReportPageResult> QueryPageAsync(int page, CancellationToken ct)
    {
        // The type list is loaded before the first page query, so the dropdown gets its server
        // options on first use.
        await EnsureTypesAsync(ct).ConfigureAwait(true);

        var response = await Api.GetDiscountReportAsync(
            FromParam, ToParam, TypeParam, SourceParam, Search, page, PageSize, ct).ConfigureAwait(true);
        // A cancelled load returns the default result and leaves the previous summary and rows
        // untouched.
        if (ct.IsCancellationRequested) return default;

        // The first ByType entry is used as the top type in the order the response gives; nothing
        // is sorted here.
        var topType = response.Summary.ByType.FirstOrDefault();
        TotalText = Money(response.Summary.TotalDiscount);
        UsesText = Int(response.Summary.Uses);
        TopTypeText = topType is null ? "—" : $"{topType.Name} · {Money(topType.Amount)}";
        // These properties have plain setters, so change notifications are raised by hand once all
        // three values are set.
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(UsesText));
        OnPropertyChanged(nameof(TopTypeText));

        // The rows are replaced rather than appended, so Rows only ever holds the current page.
        Rows.Clear();
        foreach (var row in response.Data) Rows.Add(new ReportDiscountRow(row));
        return ReportPageResult.From(response.Meta);
    }

    private async Task EnsureTypesAsync(CancellationToken ct)
    {
        if (_typesLoaded) return;
        // The flag is set before the await, so a failing or overlapping call is not retried. On
        // failure the two-option dropdown from the constructor stays in place.
        _typesLoaded = true;
        try
        {
            var types = await Api.ListDiscountTypesAsync(ct).ConfigureAwait(true);
            var options = new List<StatusFilterOption>
            {
                new("all", "All discount types"),
                new("manual", "Manual (no type)"),
            };
            options.AddRange(types.Select(t => new StatusFilterOption(t.Id, t.Name)));
            // The new dropdown starts at "all", so any selection made on the old one is dropped,
            // and the query in progress reads TypeParam afterwards as null.
            TypeFilter = new ReportFilterDropdown("all", options, k => _ = LoadAsync(1));
        }
        catch (Exception)
        {
            // non-critical — manual-only filter still works without types
        }
    }

    protected override async Task<PrintableReport> BuildReportAsync(CancellationToken ct)
    {
        var all = new List<DiscountReportRowDto>();
        var summary = new DiscountReportSummary();
        var page = 1;
        while (true)
        {
            var resp = await Api.GetDiscountReportAsync(
                FromParam, ToParam, TypeParam, SourceParam, Search, page, PrintPageSize, ct)
                .ConfigureAwait(true);
            // The summary is overwritten on each page, so the last response's summary is the one
            // printed. The loop runs at least once, so the initial empty summary is always
            // replaced unless the call throws.
            summary = resp.Summary;
            all.AddRange(resp.Data);
            // The loop stops at LastPage or on an empty page. For example, LastPage 3 fetches
            // pages 1–3, and LastPage 0 stops after page 1. The empty-page check prevents endless
            // fetching if LastPage overstates the data.
            if (page >= resp.Meta.LastPage || resp.Data.Count == 0) break;
            page++;
        }

        var summaryKv = new List<PrintKv>
        {
            new("Total Discounts", Money(summary.TotalDiscount), Emphasize: true),
            new("Times Used", Int(summary.Uses), Emphasize: false),
        };
        // Adds one summary line per discount type, with its use count in the label. A type "X"
        // used 3 times gives "X (3×)".
        summaryKv.AddRange(summary.ByType.Select(t =>
            new PrintKv($"{t.Name} ({t.Uses}×)", Money(t.Amount), Emphasize: false)));

        // Rows go through ReportDiscountRow so the printout uses the same placeholders as the
        // screen. Each array's order must match Columns.
        var body = all.Select(r => new ReportDiscountRow(r)).Select(r => new[]
        {
            r.DateText, r.Reference, r.SourceLabel, r.CustomerName, r.AppliedTo, r.TypeName, r.IdNumber, r.AmountText,
        }).ToList();

        // Has eight cells to line up with Columns. The row count sits under Type. The amount is
        // summed from the fetched rows, not taken from summary.TotalDiscount.
        var totalRow = new[]
        {
            "TOTAL", "", "", "", "", $"{all.Count:N0} rows", "", Money(all.Sum(r => r.DiscountAmount)),
        };

        return new PrintableReport
        {
            ReportTitle = "DISCOUNT REPORT",
            PeriodText = RangePeriodText,
            TableTitle = "DISCOUNT USAGE",
            Summary = summaryKv,
            Columns = new List<PrintColumn>
            {
                new("Date", 1.0),
                new("Reference", 1.3),
                new("Source", 0.8),
                new("Customer", 1.6),
                new("Applied To", 1.8),
                new("Type", 1.4),
                new("ID No.", 1.2),
                new("Discount", 1.1, TextAlignment.Right),
            },
            Rows = body,
            TotalRow = totalRow,
        };
    }
}

public class ReportDiscountRow
{
    public ReportDiscountRow(DiscountReportRowDto r)
    {
        DateText = DateFmt.DateTime(r.TransactedAt, "—");
        Reference = string.IsNullOrWhiteSpace(r.ReferenceNo) ? "—" : r.ReferenceNo!;
        // Any source other than "order", including null or an unknown value, is labelled POS.
        SourceLabel = r.Source == "order" ? "Order" : "POS";
        CustomerName = string.IsNullOrWhiteSpace(r.CustomerName) ? "Walk-in" : r.CustomerName!;
        AppliedTo = string.IsNullOrWhiteSpace(r.ItemName) ? "Whole transaction" : r.ItemName!;
        TypeName = string.IsNullOrWhiteSpace(r.DiscountTypeName) ? "Manual" : r.DiscountTypeName!;
        // IsManual is derived from the display label, so a type literally named "Manual" also
        // counts as manual.
        IsManual = TypeName == "Manual";
        IdNumber = string.IsNullOrWhiteSpace(r.IdNumber) ? "—" : r.IdNumber!;
        // Uses invariant N2 formatting, so 1234.5 shows as "₱1,234.50" whatever the machine's
        // culture.
        AmountText = "₱" + r.DiscountAmount.ToString("N2", CultureInfo.InvariantCulture);
    }

    public string DateText { get; }
    public string Reference { get; }
    public string SourceLabel { get; }
    public string CustomerName { get; }
    public string AppliedTo { get; }
    public string TypeName { get; }
    public bool IsManual { get; }
    public string TypeToken => IsManual ? "neutral" : "blue";
    public string IdNumber { get; }
    public string AmountText { get; }
}

// ─── Expenses ───────────────────────────────────────────────────────
public class ExpensesReportTabViewModel : ReportTabViewModel
{
    private bool _categoriesLoaded;
    /// <summary>
    /// Stays null until categories load, and HasCategoryFilter lets the view hide the dropdown
    /// until then.
    /// </summary>
    private ReportFilterDropdown? _categoryFilter;

    public ExpensesReportTabViewModel(SeldarixApiClient api, ReportPrintContext printCtx)
        : base(api, "expenses", "Expenses", printCtx)
    {
        StatusFilter = new ReportFilterDropdown("all",
            new[]
            {
                new StatusFilterOption("all", "All statuses"),
                new StatusFilterOption("pending", "Pending"),
                new StatusFilterOption("approved", "Approved"),
                new StatusFilterOption("rejected", "Rejected"),
                new StatusFilterOption("paid", "Paid"),
            },
            k => _ = LoadAsync(1));
    }

    public ObservableCollection<ReportExpenseRow> Rows { get; } = new();
    public ReportFilterDropdown StatusFilter { get; }
    public ReportFilterDropdown? CategoryFilter
    {
        get => _categoryFilter;
        // HasCategoryFilter is notified only when the field actually changes.
        private set { if (SetProperty(ref _categoryFilter, value)) OnPropertyChanged(nameof(HasCategoryFilter)); }
    }

    public bool HasCategoryFilter => _categoryFilter is not null;
    public string TotalText { get; private set; } = "—";
    public string PendingText { get; private set; } = "—";
    public string ApprovedCountText { get; private set; } = "—";
    public string AvgPerDayText { get; private set; } = "—";

    protected override int RowCount => Rows.Count;

    private const int PrintPageSize = 200;

    private string? StatusParam => StatusFilter.SelectedKey == "all" ? null : StatusFilter.SelectedKey;
    /// <summary>
    /// Both a missing dropdown and the "all" key become null.
    /// </summary>
    private string? CategoryParam => _categoryFilter is null || _categoryFilter.SelectedKey == "all" ? null : _categoryFilter.SelectedKey;

    protected override async Task<ReportPageResult> QueryPageAsync(int page, CancellationToken ct)
    {
        await EnsureCategoriesAsync(ct).ConfigureAwait(true);

        // The summary and the rows come from two calls made one after the other. Note that the
        // rows call takes Search before status and category, in a different order from the summary
        // call.
        var summary = await Api.GetExpenseReportSummaryAsync(
            FromParam, ToParam, StatusParam, CategoryParam, Search, ct).ConfigureAwait(true);
        var rowsResponse = await Api.ListExpenseReportTransactionsAsync(
            FromParam, ToParam, Search, StatusParam, CategoryParam, page, PageSize, ct).ConfigureAwait(true);
        // Cancellation is checked only after both calls have finished.
        if (ct.IsCancellationRequested) return default;

        TotalText = Money(summary.TotalAmount);
        PendingText = Money(summary.PendingAmount);
        ApprovedCountText = Int(summary.ApprovedCount);
        AvgPerDayText = Money(summary.AvgPerDay);
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(PendingText));
        OnPropertyChanged(nameof(ApprovedCountText));
        OnPropertyChanged(nameof(AvgPerDayText));

        Rows.Clear();
        foreach (var e in rowsResponse.Data) Rows.Add(new ReportExpenseRow(e));
        return ReportPageResult.From(rowsResponse.Meta);
    }

    private async Task EnsureCategoriesAsync(CancellationToken ct)
    {
        if (_categoriesLoaded) return;
        // Works like the discount types: the flag is set first, so a failed fetch leaves the
        // dropdown null and is not retried.
        _categoriesLoaded = true;
        try
        {
            var cats = await Api.ListExpenseCategoriesAsync(true, 1, 100, ct).ConfigureAwait(true);
            var options = new List<StatusFilterOption> { new("all", "All categories") };
            // Only this single response's Data becomes options; no further pages of categories are
            // requested.
            options.AddRange(cats.Data.Select(c => new StatusFilterOption(c.Id, c.Name)));
            CategoryFilter = new ReportFilterDropdown("all", options, k => _ = LoadAsync(1));
        }
        catch (Exception)
        {
            // non-critical — "All categories" still works
        }
    }

    protected override async Task<PrintableReport> BuildReportAsync(CancellationToken ct)
    {
        // The summary is fetched once, before the row pages.
        var summary = await Api.GetExpenseReportSummaryAsync(
            FromParam, ToParam, StatusParam, CategoryParam, Search, ct).ConfigureAwait(true);

        var all = new List<ExpenseReportTransaction>();
        var page = 1;
        while (true)
        {
            var resp = await Api.ListExpenseReportTransactionsAsync(
                FromParam, ToParam, Search, StatusParam, CategoryParam, page, PrintPageSize, ct)
                .ConfigureAwait(true);
            all.AddRange(resp.Data);
            if (page >= resp.Meta.LastPage || resp.Data.Count == 0) break;
            page++;
        }

        // Print cells are built straight from the records, not through ReportExpenseRow. So a
        // blank category prints "—" here but shows "Uncategorized" on screen, and a
        // whitespace-only ExpenseNo is printed as is.
        var body = all.Select(e => new[]
        {
            DateFmt.Date(e.ExpenseDate, "—"),
            e.ExpenseNo ?? "—",
            string.IsNullOrWhiteSpace(e.Description) ? "—" : e.Description,
            e.CategoryName ?? "—",
            Money(e.TotalAmount),
            ReportExpenseRow.StatusText(e.Status),
        }).ToList();

        // Sums TotalAmount over every fetched row whatever its status, so it can differ from
        // summary.TotalAmount.
        var grandTotal = all.Sum(e => e.TotalAmount);

        return new PrintableReport
        {
            ReportTitle = "EXPENSE REPORT",
            PeriodText = RangePeriodText,
            TableTitle = "EXPENSES",
            Summary = new List<PrintKv>
            {
                new("Total (approved + paid)", Money(summary.TotalAmount), Emphasize: true),
                new("Pending", Money(summary.PendingAmount), Emphasize: false),
                new("Approved Count", Int(summary.ApprovedCount), Emphasize: false),
                new("Average per Day", Money(summary.AvgPerDay), Emphasize: false),
            },
            Columns = new List<PrintColumn>
            {
                new("Date", 1.1),
                new("Reference", 1.2),
                new("Description", 2.2),
                new("Category", 1.4),
                new("Amount", 1.1, TextAlignment.Right),
                new("Status", 1.0),
            },
            Rows = body,
            TotalRow = new[] { "TOTAL", "", "", "", Money(grandTotal), $"{all.Count:N0} rows" },
        };
    }
}

public class ReportExpenseRow
{
    public ReportExpenseRow(ExpenseReportTransaction e)
    {
        ExpenseNo = string.IsNullOrWhiteSpace(e.ExpenseNo) ? "—" : e.ExpenseNo!;
        DateText = DateFmt.Date(e.ExpenseDate, "—");
        Description = string.IsNullOrWhiteSpace(e.Description) ? "—" : e.Description!;
        CategoryName = string.IsNullOrWhiteSpace(e.CategoryName) ? "Uncategorized" : e.CategoryName!;
        BranchName = string.IsNullOrWhiteSpace(e.BranchName) ? "—" : e.BranchName!;
        SubmittedBy = string.IsNullOrWhiteSpace(e.SubmittedBy) ? "—" : e.SubmittedBy!;
        AmountText = "₱" + e.TotalAmount.ToString("N2", CultureInfo.InvariantCulture);
        // The lowercased, trimmed status only chooses the colour token; the label comes from
        // StatusText.
        var normalized = e.Status?.Trim().ToLowerInvariant() ?? "";
        StatusLabel = StatusText(e.Status);
        // For example, " Paid " becomes "paid" and gives "green". A null, empty or unrecognised
        // status gives "neutral".
        StatusToken = normalized switch
        {
            "approved" or "paid" => "green",
            "rejected" => "red",
            "pending" => "amber",
            _ => "neutral",
        };
    }

    public string ExpenseNo { get; }
    public string DateText { get; }
    public string Description { get; }
    public string CategoryName { get; }
    public string BranchName { get; }
    public string SubmittedBy { get; }
    public string AmountText { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }

    /// <summary>
    /// Trims the status, then capitalises the first letter and lowercases the rest: "PENDING" gives
    /// "Pending" and "a" gives "A". Null or whitespace gives "—".
    /// </summary>
    public static string StatusText(string? status)
    {
        var raw = status?.Trim() ?? "";
        if (raw.Length == 0) return "—";
        return char.ToUpperInvariant(raw[0]) + raw[1..].ToLowerInvariant();
    }
}
