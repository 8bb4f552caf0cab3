using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Shared chrome for the Reports module's per-tab views — the date fetch guard,
/// busy/failure flags, the generic DataGrid paging logic, and the print entry point.
/// Each tab subclasses this and stays responsible for its own list query, row VM
/// class, totals, and print payload. <see cref="PrintCtx"/> is a mutable field.
/// </summary>
public abstract class ReportTabViewModel : ViewModelBase
{
    protected const int PageSize = 25;

    protected readonly SeldarixApiClient Api;
    private int _total;
    private bool _loaded;
    protected ReportPrintContext PrintCtx;
    private DateTime _loadedFrom;
    private DateTime _loadedTo;
    private int _page = 1;
    private int _lastPage = 1;
    private int _loadVersion;

    // Debounce timer for search - cancels the previous fetch if query changes rapidly.
    private CancellationTokenSource? _searchCts;

    protected ReportTabViewModel(SeldarixApiClient api, string tabKey, string tabLabel, ReportPrintContext printCtx)
    {
        Api = api;
        TabKey = tabKey;
        TabLabel = tabLabel;
        PrintCtx = printCtx;
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync(1));
        // Printing is disabled while a page is loading or a print is running, and never allowed
        // for tabs with CanPrint false.
        PrintCommand = new RelayCommand(_ => _ = PrintAsync(), _ => CanPrint && !IsPrinting && !IsLoading);
    }

    /// <summary>Which tab this is — sale/item/category/cashier/supplier/movement/inventory.</summary>
    public string TabKey { get; }

    /// <summary>Label shown on the tab button itself.</summary>
    public string TabLabel { get; }

    /// <summary>
    /// Whether this tab is the one the shell currently has active — drives the pager
    /// visibility for the Reports module. Set by the shell's tab-switch handler.
    /// </summary>
    private bool _isActiveTab;
    public bool IsActiveTab
    {
        get => _isActiveTab;
        set => SetProperty(ref _isActiveTab, value);
    }

    /// <summary>
    /// Re-targets the date range without forcing a reload — each tab decides for itself
    /// whether the range actually changed (re-fetch) or not (keep its current paging state).
    /// </summary>
    public async Task EnsureShownAsync(DateTime from, DateTime to)
    {
        FromDate = from;
        ToDate = to;
        // Skips the fetch only when a load has succeeded for exactly this range; the first call
        // always loads because _loaded starts false.
        if (_loaded && _loadedFrom == from && _loadedTo == to)
        {
            return;
        }
        await LoadAsync(1).ConfigureAwait(true);
    }

    /// <summary>
    /// Forces a fresh fetch against <paramref name="from"/>/<paramref name="to"/>,
    /// even if the range happens to match what was last loaded.
    /// </summary>
    public async Task ApplyDatesAsync(DateTime from, DateTime to)
    {
        FromDate = from;
        ToDate = to;
        await LoadAsync(1).ConfigureAwait(true);
    }

    /// <summary>The range this tab is currently reporting on.</summary>
    protected DateTime FromDate { get; private set; } = DateTime.Today;
    protected DateTime ToDate { get; private set; } = DateTime.Today;

    /// <summary>The API's `from`/`to` filter params, formatted the way every report endpoint expects.</summary>
    protected string FromParam => FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    protected string ToParam => ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Set to false by tabs that have nothing to print.</summary>
    public bool CanPrint { get; init; } = true;

    // --- paging + list state ---

    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        // IsEmpty depends on IsLoading, so it is raised alongside to keep the empty placeholder
        // hidden while a fetch runs.
        private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); }
    }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set
        {
            if (!SetProperty(ref _loadError, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasLoadError));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    public bool HasLoadError => _loadError.Length > 0;
    /// <summary>
    /// Empty is shown only when nothing is loading, no error is shown and the total is zero, so an
    /// error never also shows the empty placeholder.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasLoadError && _total == 0;

    /// <summary>403 message — overridable per tab.</summary>
    protected virtual string ForbiddenMessage => "You don't have permission to view this report.";

    // --- search ---

    /// <summary>User-facing search query (wired from a search box on the page).</summary>
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value ?? ""))
            {
                QueueSearch();
            }
        }
    }

    /// <summary>Search term passed to the API (null when the box is empty).</summary>
    protected string? Search => string.IsNullOrWhiteSpace(_searchText) ? null : _searchText.Trim();

    /// <summary>
    /// Debounced search: waits 300ms after the user stops typing before hitting the
    /// API. Cancels any in-flight request if the query changes before the delay
    /// elapses — avoids hammering the server on every keystroke.
    /// </summary>
    private void QueueSearch()
    {
        _ = DebouncedSearchAsync();
    }

    private async Task DebouncedSearchAsync()
    {
        // Cancelling the previous source stops its pending delay and, through the token passed to
        // LoadAsync, discards its response if it arrives late.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            await Task.Delay(300, cts.Token);
            // Task.Delay normally throws on cancellation; this check also covers a cancel that
            // lands just as the delay completes.
            if (cts.Token.IsCancellationRequested) return;
            // Any search change resets to page 1, since the old page number may be past the end of
            // the new result set.
            await LoadAsync(1, cts.Token);
        }
        catch (OperationCanceledException) { /* search query changed again — previous request cancelled */ }
    }

    protected abstract int RowCount { get; }

    public ObservableCollection<PagerPage> Pages { get; } = [];
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    public string PageInfoText
    {
        get
        {
            if (_total == 0) { return "No results"; }
            int first = (_page - 1) * PageSize + 1;
            // RowCount is the number of rows actually on this page, so the last page shows a short
            // range, e.g. page 3 of 62 results with 12 rows gives 51–62.
            int last = first + RowCount - 1;
            return $"Showing {first:N0}–{last:N0} of {_total:N0} results";
        }
    }

    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    private void RebuildPages()
    {
        Pages.Clear();
        int last = _lastPage;
        int cur = _page;

        var show = new SortedSet<int>();
        for (int p = 1; p <= last; p++)
        {
            // Keeps the first page, the last page and the neighbours of the current page, e.g.
            // page 5 of 10 shows 1, 4, 5, 6, 10.
            if (p == 1 || p == last || (p >= cur - 1 && p <= cur + 1)) { show.Add(p); }
        }

        int? prev = null;
        foreach (int p in show)
        {
            // An ellipsis marks any gap between shown pages, so 1 … 4 5 6 … 10; adjacent numbers
            // get none.
            if (prev is { } pr && p - pr > 1) { Pages.Add(PagerPage.Ellipsis()); }
            // The loop variable is captured per iteration, so each button goes to its own page.
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    private void GoToPage(int page)
    {
        // Clamping keeps Prev/Next and page buttons inside 1.._lastPage, and a click on the
        // current page does no fetch.
        int target = Math.Clamp(page, 1, _lastPage);
        if (target == _page) { return; }
        _ = LoadAsync(target);
    }

    /// <summary>Query one page of this tab's list endpoint.</summary>
    protected abstract Task<ReportPageResult> QueryPageAsync(int page, CancellationToken ct);

    protected async Task LoadAsync(int page, CancellationToken ct = default)
    {
        var version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        try
        {
            var result = await QueryPageAsync(page, ct).ConfigureAwait(true);
            // A cancelled token means a newer search has taken over; returning here keeps a stale
            // response from overwriting totals, but finally still clears IsLoading and rebuilds
            // the pager.
            if (ct.IsCancellationRequested || version != _loadVersion) { return; }
            _total = result.Total;
            // LastPage is floored at 1 so an empty result (LastPage 0) still leaves a valid page 1
            // for Clamp, which throws if its max is below its min.
            _lastPage = Math.Max(1, result.LastPage);
            // A server CurrentPage of zero or less means "not reported", so the requested page is
            // used instead; either way the result is clamped into 1.._lastPage, e.g. a request for
            // page 7 when LastPage is 4 settles on 4.
            _page = Math.Clamp(result.CurrentPage <= 0 ? page : result.CurrentPage, 1, _lastPage);
            _loaded = true;
            // The range is recorded only after a successful fetch, so a failed load makes the next
            // EnsureShownAsync fetch again rather than skip.
            _loadedFrom = FromDate;
            _loadedTo = ToDate;
        }
        catch (OperationCanceledException) { /* search/page change superseded this fetch before the response came back */ }
        catch (SeldarixApiException e)
        {
            // 403 gets the tab's own permission wording; other API errors show the server's
            // message as is.
            LoadError = e.StatusCode == HttpStatusCode.Forbidden ? ForbiddenMessage : e.Message;
        }
        catch (Exception)
        {
            // Any other failure is treated as a connection problem so raw exception text is not
            // shown in the report area.
            LoadError = "Couldn't reach the server to load this report. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Runs on every outcome, including cancellation and errors, so the pager and empty
            // state always reflect the latest fields.
            RaiseListChanged();
        }
    }

    private void RaiseListChanged()
    {
        RebuildPages();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        CommandManager.InvalidateRequerySuggested();
    }

    // --- print ---

    private bool _isPrinting;
    public bool IsPrinting
    {
        get => _isPrinting;
        private set { if (SetProperty(ref _isPrinting, value)) { CommandManager.InvalidateRequerySuggested(); } }
    }

    private string _printStatus = "";
    public string PrintStatus
    {
        get => _printStatus;
        private set { if (SetProperty(ref _printStatus, value)) { OnPropertyChanged(nameof(HasPrintStatus)); } }
    }

    public bool HasPrintStatus => _printStatus.Length > 0;

    /// <summary>The tab-specific PrintableReport builder.</summary>
    protected abstract Task<PrintableReport> BuildReportAsync(CancellationToken ct);

    public ICommand PrintCommand { get; }

    private async Task PrintAsync()
    {
        // Guards double invocation that slips past the command's CanExecute before it is
        // requeried.
        if (IsPrinting) { return; }
        IsPrinting = true;
        PrintStatus = "";
        try
        {
            string message = await PrintCoreAsync(CancellationToken.None).ConfigureAwait(true);
            PrintStatus = message;
        }
        catch (SeldarixApiException e)
        {
            // API errors come from building the report data; anything else is reported as a print
            // failure.
            PrintStatus = "Couldn't prepare the report: " + e.Message;
        }
        catch (Exception e)
        {
            PrintStatus = "Couldn't print the report: " + e.Message;
        }
        finally
        {
            IsPrinting = false;
        }
    }

    /// <summary>
    /// The actual print work — builds and prints the report and returns the printer's
    /// status message. Callers own their own IsPrinting/double-fire guard — this doesn't set it.
    /// </summary>
    protected virtual async Task<string> PrintCoreAsync(CancellationToken ct) =>
        ReportPrinter.Print(await BuildReportAsync(ct).ConfigureAwait(true), PrintCtx.Company, PrintCtx.Branch, PrintCtx.GeneratedBy);

    // --- shared formatters for the tabs' own totals/columns ---

    protected static string Money(decimal value) => "₱" + value.ToString("N2", CultureInfo.InvariantCulture);

    protected static string Int(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    // --- print-context text ---

    /// <summary>The shared "X — Y" report-range string.</summary>
    protected string RangePeriodText => $"{FromDate:MMM d, yyyy} — {ToDate:MMM d, yyyy}";

    /// <summary>"As of" text for today's date, used instead of a range.</summary>
    protected static string AsOfPeriodText => $"As of {DateTime.Today:MMM d, yyyy}";
}

/// <summary>
/// One page's worth of total + paging metadata.
/// </summary>
public readonly record struct ReportPageResult(int Total, int LastPage, int CurrentPage)
{
    public static ReportPageResult From(ReportPageMeta m) => new(m.Total, m.LastPage, m.CurrentPage);
    public static ReportPageResult From(SalesTransactionMeta m) => new(m.Total, m.LastPage, m.CurrentPage);
}
