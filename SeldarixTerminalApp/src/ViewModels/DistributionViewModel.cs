/*
 * Holds the state and commands for a paged, filterable list of distribution records and prints a
 * report of the current filter. Every filter change ends in LoadAsync: pickers, checkboxes and
 * dates go through ReloadFromFilter, and the three text boxes go through a 300 ms debounce.
 * LoadAsync fetches the category list once, then requests one server page, and replaces Rows and
 * the pager state only if it is still the newest load. The counter _loadGen decides which load may
 * clear IsLoading, set LoadError and refresh the derived properties. Printing fetches the full
 * report for the filters the server accepts, applies the other filters locally, and passes the
 * printer's result string to Notify.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Distribution records list. Live filters (search / channel / category / date)
/// with loading & empty & error states, 30-per-page server pager, and a print of
/// the current filter through the app's report printer.
/// </summary>
public sealed class DistributionViewModel : ViewModelBase
{
    /// <summary>
    /// Sent to the server as the page size and also used in PageInfoText to work out the row range
    /// shown.
    /// </summary>
    private const int PageSize = 30;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Server total for the current filter, not just this page; 0 drives IsEmpty and "No results",
    /// and it disables PrintCommand.
    /// </summary>
    private int _total;

    // ----- navigation / actions wired by the host window -----
    public Action? BackRequested;
    public Action<string>? Notify;

    /// <summary>Raised with the batch id when a row is viewed.</summary>
    public Action<string>? OpenBatchRequested;

    public ObservableCollection<DistributionListRow> Rows { get; } = new();

    /// <summary>
    /// Matched case-insensitively as substrings of category names, so "medic" matches any name that
    /// contains those letters.
    /// </summary>
    private static readonly string[] MedKeywords =
        ["medicine", "medic", "pharmac", "drug", "otc", "prescription"];
    private bool _channelFilterOpen;
    private bool _biteFilterOpen;
    private bool _categoriesLoaded;
    private bool _categoryFilterOpen;

    /// <summary>Column width when shown (the "All categories" view). Hidden once a
    /// category is picked, since the list is then just that one category.</summary>
    private const double CategoryColumnPx = 140;

    private string _search = "";
    private string _incidentNo = "";
    private string _recipientSearch = "";
    private string _channel = ""; // server key; "" = all
    private string _biteCategory = "";
    private string _categoryId = ""; // "" = all categories
    private string _categoryName = "";
    /// <summary>Options offered in the category dropdown (from the server).</summary>
    public ObservableCollection<DistributionCategoryFilterOption> CategoryOptions { get; } = new();
    private bool _recalledOnly;
    /// <summary>
    /// Token source of the newest pending debounced reload; each keystroke replaces it, and
    /// ClearFilters cancels it.
    /// </summary>
    private CancellationTokenSource? _textFilterCts;
    private DateTime? _from;
    private DateTime? _to;
    /// <summary>
    /// The default date range is the current calendar month; HasActiveFilters and ClearFilters
    /// compare against these two values.
    /// </summary>
    private readonly DateTime _defaultFrom;
    private readonly DateTime _defaultTo;

    public DistributionViewModel(SeldarixApiClient api, ApiUser user, ISettingsService settings)
    {
        _api = api;
        _user = user;
        _settings = settings;

        var now = DateTime.Today;
        _defaultFrom = new DateTime(now.Year, now.Month, 1);
        // Going forward a month and back a day gives the month's last day whatever its length,
        // e.g. the 29th for February in a leap year.
        _defaultTo = _defaultFrom.AddMonths(1).AddDays(-1);
        _from = _defaultFrom;
        _to = _defaultTo;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        // The task is discarded on purpose; LoadAsync catches its own exceptions and reports them
        // through LoadError.
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ViewRowCommand = new RelayCommand(p => OpenBatch(p as DistributionListRow));
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // CanExecute depends on _total and IsPrinting, so it is re-queried through
        // CommandManager.InvalidateRequerySuggested after each load and around printing.
        PrintCommand = new RelayCommand(_ => _ = PrintAsync(),
            _ => CanExport && !IsPrinting && _total > 0);
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        ChannelOptions =
        [
            new StatusFilterOption("", "All channels"),
            new StatusFilterOption("order", "Orders"),
            new StatusFilterOption("dispensing", "Dispensing"),
            new StatusFilterOption("pos", "POS"),
            new StatusFilterOption("transfer", "Transfer"),
            new StatusFilterOption("return", "Returns"),
        ];
        // The ABC channel is appended after the fixed options, so it is always last in the
        // dropdown when present.
        if (HasAbc)
        {
            // Only offered with the animal bite center module.
            ChannelOptions.Add(new StatusFilterOption("abc_session", "ABC Vaccines"));
        }
        foreach (var opt in ChannelOptions)
        {
            var key = opt.Key;
            // Each option's command closes over its own key, so picking an option passes that
            // option's server key.
            opt.PickCommand = new RelayCommand(_ => PickChannel(key));
        }
        // _channel starts as "", so this marks "All channels" as selected.
        RefreshChannelSelected();

        BiteOptions =
        [
            new StatusFilterOption("", "All categories"),
            new StatusFilterOption("I", "Category I"),
            new StatusFilterOption("II", "Category II"),
            new StatusFilterOption("III", "Category III"),
        ];
        foreach (var opt in BiteOptions)
        {
            var key = opt.Key;
            opt.PickCommand = new RelayCommand(_ => PickBite(key));
        }
        RefreshBiteSelected();
    }

    /// <summary>Exporting gated behind the distribution.export permission.</summary>
    public bool CanExport => _user.HasPermission("distribution.export");

    private bool HasAbc => _user.HasModule("animal_bite_center");
    private bool HasPharmacy => _user.HasModule("pharmacy");

    public ICommand BackCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ViewRowCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }

    /// <summary>Text bound to the search box. Queried on a short debounce while
    /// typing.</summary>
    public string Search
    {
        get => _search;
        // Null becomes "" so "" always means no filter; the reload is queued only when the value
        // actually changed.
        set { if (SetProperty(ref _search, value ?? "")) QueueTextReload(); }
    }

    public string IncidentNo
    {
        get => _incidentNo;
        set { if (SetProperty(ref _incidentNo, value ?? "")) QueueTextReload(); }
    }

    public string RecipientSearch
    {
        get => _recipientSearch;
        set { if (SetProperty(ref _recipientSearch, value ?? "")) QueueTextReload(); }
    }

    /// <summary>
    /// Fire-and-forget: cancellation is swallowed in DebouncedReloadAsync and all other failures
    /// are caught by LoadAsync.
    /// </summary>
    private void QueueTextReload() => _ = DebouncedReloadAsync();

    private async Task DebouncedReloadAsync()
    {
        // Cancelling the previous delay means only the last keystroke in a burst loads: typing
        // three letters quickly cancels two delays and issues one request 300 ms after the third.
        _textFilterCts?.Cancel();
        var cts = new CancellationTokenSource();
        _textFilterCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // Covers a cancellation that lands just as the delay completes, so a superseded
            // keystroke still doesn't reset the page.
            if (cts.Token.IsCancellationRequested) return;
            _page = 1;
            // The token goes into LoadAsync, so a newer keystroke arriving while the request is in
            // flight makes this load drop its results.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer keystroke.
        }
    }

    // --- Channel filter dropdown ---
    public ObservableCollection<StatusFilterOption> ChannelOptions { get; }

    public bool ChannelFilterOpen
    {
        get => _channelFilterOpen;
        set => SetProperty(ref _channelFilterOpen, value);
    }

    /// <summary>
    /// Falls back to "All channels" if _channel matches no option.
    /// </summary>
    public string ChannelFilterLabel =>
        ChannelOptions.FirstOrDefault(o => o.Key == _channel)?.Label ?? "All channels";

    /// <summary>Gold styling while non-default (drawn accent border).</summary>
    public bool ChannelFilterActive => _channel != "";

    /// <summary>Bite category and incident # filters only apply to the ABC
    /// Vaccines channel's source records.</summary>
    public bool ShowAbcFilters => _channel == "abc_session" && HasAbc;

    /// <summary>Recipient search applies to the ABC Vaccines and Dispensing
    /// channels and to the all-channels view.</summary>
    public bool ShowPatientSearch =>
        (_channel is "abc_session" or "dispensing" or "") && (HasAbc || HasPharmacy);

    private void PickChannel(string key)
    {
        ChannelFilterOpen = false;
        // Re-picking the current channel only closes the dropdown; it doesn't reload.
        if (_channel == key) return;
        _channel = key;
        // A different channel = a different set of records. Clear the per-module
        // filters so a stale selection can't send a filter the new channel's
        // records don't carry.
        _biteCategory = "";
        RefreshBiteSelected();
        _incidentNo = "";
        _recipientSearch = "";
        // The fields were set directly, so the bindings are told here; going through the setters
        // would queue extra debounced reloads.
        OnPropertyChanged(nameof(IncidentNo));
        OnPropertyChanged(nameof(RecipientSearch));
        OnPropertyChanged(nameof(BiteFilterLabel));
        OnPropertyChanged(nameof(BiteFilterActive));
        OnPropertyChanged(nameof(ChannelFilterLabel));
        OnPropertyChanged(nameof(ChannelFilterActive));
        OnPropertyChanged(nameof(ShowAbcFilters));
        OnPropertyChanged(nameof(ShowPatientSearch));
        RefreshChannelSelected();
        ReloadFromFilter();
    }

    private void RefreshChannelSelected()
    {
        foreach (var o in ChannelOptions) o.IsSelected = o.Key == _channel;
    }

    // --- Bite category filter dropdown (only shown on the ABC Vaccines channel) ---
    public ObservableCollection<StatusFilterOption> BiteOptions { get; }

    public bool BiteFilterOpen
    {
        get => _biteFilterOpen;
        set => SetProperty(ref _biteFilterOpen, value);
    }

    public string BiteFilterLabel =>
        BiteOptions.FirstOrDefault(o => o.Key == _biteCategory)?.Label ?? "All categories";

    public bool BiteFilterActive => _biteCategory != "";

    private void PickBite(string key)
    {
        BiteFilterOpen = false;
        // As with channels, picking the current category again only closes the dropdown.
        if (_biteCategory == key) return;
        _biteCategory = key;
        OnPropertyChanged(nameof(BiteFilterLabel));
        OnPropertyChanged(nameof(BiteFilterActive));
        RefreshBiteSelected();
        ReloadFromFilter();
    }

    private void RefreshBiteSelected()
    {
        foreach (var o in BiteOptions) o.IsSelected = o.Key == _biteCategory;
    }

    // --- Category filter dropdown (options come from the server) ---
    public bool HasCategories => CategoryOptions.Count > 1;

    public bool CategoryFilterOpen
    {
        get => _categoryFilterOpen;
        set => SetProperty(ref _categoryFilterOpen, value);
    }

    public string CategoryFilterLabel => _categoryName != "" ? _categoryName : "All categories";

    /// <summary>Gold styling while non-default (a specific category, not "All").</summary>
    public bool CategoryFilterActive => _categoryId != "";

    /// <summary>Whether the Category column renders. Category is only meaningful
    /// when the list might span several — hidden once a category is picked.</summary>
    public bool ShowCategoryColumn => _categoryId == "";
    /// <summary>
    /// A zero width collapses the column. The width is copied into each row when LoadAsync builds
    /// Rows, and every category pick reloads, so rows get the new width.
    /// </summary>
    public GridLength CategoryColumnWidth =>
        ShowCategoryColumn ? new GridLength(CategoryColumnPx) : new GridLength(0);

    private void RaiseCategoryColumn()
    {
        OnPropertyChanged(nameof(ShowCategoryColumn));
        OnPropertyChanged(nameof(CategoryColumnWidth));
        OnPropertyChanged(nameof(CategoryFilterLabel));
        OnPropertyChanged(nameof(CategoryFilterActive));
    }

    /// <summary>Category picked by default; Clear returns to it.</summary>
    private string _defaultCategoryId = "";
    private string _defaultCategoryName = "";

    private void PickCategory(string id)
    {
        CategoryFilterOpen = false;
        if (_categoryId == id) return;
        _categoryId = id;
        // The display name comes from the loaded options; an id with no match gives "", so the
        // label reads "All categories" while the filter stays set.
        _categoryName = id != ""
            ? CategoryOptions.FirstOrDefault(c => c.Id == id)?.Name ?? ""
            : "";
        RefreshCategorySelected();
        RaiseCategoryColumn();
        ReloadFromFilter();
    }

    private void RefreshCategorySelected()
    {
        foreach (var o in CategoryOptions) o.IsSelected = o.Id == _categoryId;
    }

    /// <summary>Fetch the category list once; defaults to the first one whose name
    /// reads as medicine.</summary>
    private async Task EnsureCategoriesAsync(CancellationToken ct)
    {
        if (_categoriesLoaded) return;
        // Set before the await, so a second LoadAsync started while the request is in flight
        // returns here at once instead of fetching again.
        _categoriesLoaded = true;
        var cats = await _api.ListDistributionCategoriesAsync(ct).ConfigureAwait(true);
        CategoryOptions.Clear();
        if (cats.Count > 0)
        {
            // The "All categories" entry is added only when the server returns at least one
            // category.
            CategoryOptions.Add(new DistributionCategoryFilterOption(
                "", "All categories", "",
                new RelayCommand(_ => PickCategory(""))));
            foreach (var c in cats)
            {
                var id = c.Id; // per-iteration local so the closure captures this category
                CategoryOptions.Add(new DistributionCategoryFilterOption(
                    id, c.Name ?? "—", c.RecordCount.ToString("N0", CultureInfo.InvariantCulture),
                    new RelayCommand(_ => PickCategory(id))));
            }

            // Medicine by default: first category whose name reads as medicine/pharmacy.
            var med = cats.FirstOrDefault(c => MedKeywords.Any(k =>
                (c.Name ?? "").Contains(k, StringComparison.OrdinalIgnoreCase)));
            if (med != null)
            {
                // The current and default values are set together so ClearFilters returns here;
                // with no match both stay "" and the list starts unfiltered by category.
                _categoryId = _defaultCategoryId = med.Id;
                _categoryName = _defaultCategoryName = med.Name ?? "";
                RaiseCategoryColumn();
            }
        }
        RefreshCategorySelected();
        OnPropertyChanged(nameof(HasCategories));
    }

    /// <summary>"Recalled items only" — lists just the recalled records.</summary>
    public bool RecalledOnly
    {
        get => _recalledOnly;
        set { if (SetProperty(ref _recalledOnly, value)) ReloadFromFilter(); }
    }

    public DateTime? From
    {
        get => _from;
        set { if (SetProperty(ref _from, value)) ReloadFromFilter(); }
    }

    public DateTime? To
    {
        get => _to;
        set { if (SetProperty(ref _to, value)) ReloadFromFilter(); }
    }

    /// <summary>Whether any filter differs from the default ("Clear" shows only then).</summary>
    public bool HasActiveFilters =>
        _search != "" || _channel != "" || _from != _defaultFrom || _to != _defaultTo
        || _recalledOnly || _categoryId != _defaultCategoryId || _biteCategory != ""
        || _incidentNo != "" || _recipientSearch != "";

    private void ClearFilters()
    {
        // Stops a pending debounced reload from firing after the clear; the single reload at the
        // end replaces it.
        _textFilterCts?.Cancel();
        // The fields are written directly, bypassing the setters, so the clear causes one reload
        // instead of one per property.
        _search = ""; _incidentNo = ""; _recipientSearch = ""; _channel = ""; _biteCategory = ""; _recalledOnly = false;
        _categoryId = _defaultCategoryId; // back to the default category, not "All"
        _categoryName = _defaultCategoryName;
        _from = _defaultFrom; _to = _defaultTo;
        RefreshChannelSelected();
        RefreshBiteSelected();
        RefreshCategorySelected();
        foreach (var p in new[] { nameof(Search), nameof(IncidentNo), nameof(RecipientSearch),
                                   nameof(RecalledOnly), nameof(From), nameof(To),
                                   nameof(ChannelFilterLabel), nameof(ChannelFilterActive),
                                   nameof(BiteFilterLabel), nameof(BiteFilterActive),
                                   nameof(ShowAbcFilters), nameof(ShowPatientSearch) })
            OnPropertyChanged(p);
        RaiseCategoryColumn();
        ReloadFromFilter();
    }

    /// <summary>
    /// Goes back to page 1 because the old page number may lie past the end of the new result set.
    /// </summary>
    private void ReloadFromFilter()
    {
        _page = 1;
        OnPropertyChanged(nameof(HasActiveFilters));
        _ = LoadAsync();
    }

    // ----- load state -----
    private int _loadGen;
    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Shows as empty only once loading finishes, so no empty-state flash appears while the first
    /// page is in flight.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    /// <summary>Total record count shown in the Total Records KPI card.</summary>
    public string TotalRecordsText => IsLoading && Rows.Count == 0
        ? "—"
        : _total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    // ----- KPI summary -----
    private string _visibleQtyText = "—";
    private string _channelsText = "—";
    private string _recalledText = "—";
    // These figures cover only the rows loaded for the current page (up to
    // PageSize rows) — not the whole filtered result set.
    public string VisibleQtyText { get => _visibleQtyText; private set => SetProperty(ref _visibleQtyText, value); }
    public string ChannelsText { get => _channelsText; private set => SetProperty(ref _channelsText, value); }
    public string RecalledText { get => _recalledText; private set => SetProperty(ref _recalledText, value); }

    private void RecomputeKpis()
    {
        // "#,0.####" adds thousands separators and up to four decimals with trailing zeros
        // dropped: 1234.5 gives "1,234.5" and 2.00 gives "2".
        VisibleQtyText = Rows.Sum(r => r.Quantity)
            .ToString("#,0.####", System.Globalization.CultureInfo.InvariantCulture);
        // Counts distinct raw channel keys among the loaded rows.
        ChannelsText = Rows.Select(r => r.Channel).Distinct().Count()
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        RecalledText = Rows.Count(r => r.IsRecalled).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(TotalRecordsText));
    }

    // ----- server pager -----
    public ObservableCollection<PagerPage> Pages { get; } = new();

    private int _page = 1;
    private int _lastPage = 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;
    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";
    public string PageInfoText => _total == 0
        ? "No results"
        : $"Showing {(_page - 1) * PageSize + 1:N0}–{(_page - 1) * PageSize + Rows.Count:N0} of {_total:N0} records";

    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var cur = _page;
        // Keeps the first page, the last page and the current page ±1; the SortedSet removes
        // duplicates and orders them for the gap check.
        var keep = new SortedSet<int>();
        for (var x = 1; x <= last; x++)
            if (x == 1 || x == last || x >= cur - 1 && x <= cur + 1)
                keep.Add(x);
        int? prev = null;
        foreach (var p in keep)
        {
            // An ellipsis goes in wherever kept pages aren't adjacent: with 10 pages and page 5
            // current, the kept set is 1,4,5,6,10, shown as 1 … 4 5 6 … 10.
            if (prev is not null && p - prev.Value > 1)
                Pages.Add(PagerPage.Ellipsis());
            // p is the loop variable, fresh on each iteration, so each button's command goes to
            // its own page.
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    private void GoToPage(int page)
    {
        // Out-of-range requests land on the first or last page; asking for the current page does
        // nothing. The pager and KPIs refresh only after the load finishes.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page) return;
        _page = target;
        _ = LoadAsync();
    }

    // ----- data loading -----
    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Dates are sent as invariant yyyy-MM-dd, or null when the bound is unset.
    /// </summary>
    private string? FromText => _from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private string? ToText => _to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var gen = ++_loadGen;
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            // Categories are loaded first so that the default medicine category is already in
            // _categoryId when the first page is requested.
            await EnsureCategoriesAsync(ct);
            // Current filters + 30 per page + current page.
            var page = await _api.ListDistributionRecordsAsync(
                NullIfEmpty(_search), NullIfEmpty(_channel), NullIfEmpty(_categoryId),
                FromText, ToText, _recalledOnly,
                ShowAbcFilters ? NullIfEmpty(_biteCategory) : null,
                ShowAbcFilters ? NullIfEmpty(_incidentNo) : null,
                ShowPatientSearch ? NullIfEmpty(_recipientSearch) : null,
                _page, PageSize, ct);
            // A load that is cancelled or superseded after the server responds must not overwrite
            // Rows or the pager with results for an outdated filter.
            if (ct.IsCancellationRequested || gen != _loadGen) return;

            _total = page.Total;
            // LastPage is floored at 1 so the following Clamp has a valid range even when the
            // server reports zero pages.
            _lastPage = Math.Max(1, page.LastPage);
            // A non-positive CurrentPage from the server keeps the requested page; either value is
            // then clamped into 1.._lastPage.
            _page = Math.Clamp(page.CurrentPage <= 0 ? _page : page.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (var r in page.Data)
                Rows.Add(new DistributionListRow(r, CategoryColumnWidth));
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex) { if (gen == _loadGen) LoadError = ex.Message; }
        catch (Exception) { if (gen == _loadGen) LoadError = "Couldn't reach the server to load distribution records. Check the connection and try again."; }
        finally
        {
            // Only the newest load clears the spinner and refreshes derived state; an older load
            // finishing late would otherwise hide the spinner while a newer one runs.
            if (gen == _loadGen)
            {
                IsLoading = false;
                RaiseListChanged();
            }
        }
    }

    private void RaiseListChanged()
    {
        RebuildPages();
        RecomputeKpis();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(HasActiveFilters));
        // Makes WPF re-check PrintCommand and the pager commands now that _total, _page and
        // _lastPage have changed.
        CommandManager.InvalidateRequerySuggested();
    }

    // ----- export -----
    private bool _isPrinting;
    public bool IsPrinting
    {
        get => _isPrinting;
        private set { if (SetProperty(ref _isPrinting, value)) OnPropertyChanged(nameof(PrintLabel)); }
    }
    public string PrintLabel => _isPrinting ? "Preparing…" : "Print Report";

    /// <summary>
    /// Fetches the full distribution report for the current filter, prints it
    /// through the report printer and passes the printer's result to Notify.
    /// </summary>
    private async Task PrintAsync()
    {
        // Re-checks the command's conditions, because the method can also be reached while a print
        // is already running.
        if (!CanExport || IsPrinting) return;
        IsPrinting = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // The report request takes only search, channel, category and dates, and no
            // cancellation token.
            var report = await _api.GetDistributionReportAsync(NullIfEmpty(_search), NullIfEmpty(_channel),
                NullIfEmpty(_categoryId), FromText, ToText,
                default).ConfigureAwait(true);
            IEnumerable<DistributionRecord> records = report.Records;

            // The report request carries no recall, bite category, incident or
            // recipient filters, so those are applied here.
            if (_recalledOnly)
                records = records.Where(r => r.IsRecalled);
            // The bite category must match exactly; the incident number matches as a
            // case-insensitive substring.
            if (ShowAbcFilters && _biteCategory != "")
                records = records.Where(r => r.BiteCategory == _biteCategory);
            if (ShowAbcFilters && NullIfEmpty(_incidentNo) is { } inc)
                records = records.Where(r => (r.AbcIncidentNo ?? "").Contains(inc, StringComparison.OrdinalIgnoreCase));
            // The recipient text matches either the name or the contact, case-insensitively.
            if (ShowPatientSearch && NullIfEmpty(_recipientSearch) is { } rs)
                records = records.Where(r =>
                    (r.RecipientName ?? "").Contains(rs, StringComparison.OrdinalIgnoreCase)
                    || (r.RecipientContact ?? "").Contains(rs, StringComparison.OrdinalIgnoreCase));
            // Materialised once because BuildPrintable enumerates the records several times for
            // totals, groups and rows.
            var list = records.ToList();

            var printable = BuildPrintable(list);
            var s = _settings.Settings;
            var user = _user.FullName;
            // An empty user name is passed as null.
            var path = ReportPrinter.Print(printable, s.CompanyName, s.BranchName,
                string.IsNullOrEmpty(user) ? null : user);
            // Notify receives whatever string ReportPrinter.Print returns.
            Notify?.Invoke(path);
        }
        catch (SeldarixApiException ex) { Notify?.Invoke(ex.Message); }
        catch (Exception) { Notify?.Invoke("Couldn't prepare the distribution report. Check the connection and try again."); }
        finally
        {
            IsPrinting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>A summary block (applied filters + report totals + per-channel
    /// subtotals) and the Date / Product / Category / Lot No. & Expiry / Qty /
    /// Channel / Recipient / Reference table.</summary>
    private PrintableReport BuildPrintable(List<DistributionRecord> records)
    {
        // The grand total covers only the records left after local filtering, matching the printed
        // rows.
        var totalQty = records.Sum(r => r.Quantity);

        var summary = new List<PrintKv>
        {
            new("Channel", ChannelFilterLabel),
            new("Category", _categoryName != "" ? _categoryName : "All categories"),
        };
        if (_recalledOnly) summary.Add(new("Status", "Recalled only"));
        summary.Add(new("Total Records", records.Count.ToString("N0", CultureInfo.InvariantCulture)));
        summary.Add(new("Unique Lots",
            records.Select(r => r.LotNumber).Where(l => !string.IsNullOrWhiteSpace(l)).Distinct().Count()
                .ToString("N0", CultureInfo.InvariantCulture)));
        summary.Add(new("Unique Recipients",
            records.Select(r => r.RecipientName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Count()
                .ToString("N0", CultureInfo.InvariantCulture)));
        // Records are grouped by display label, so channels sharing a label share one subtotal
        // line; the four-space prefix indents them under the totals.
        foreach (var g in records.GroupBy(r => DistributionListRow.ChannelLabel(r.Channel)))
            summary.Add(new("    " + g.Key, FormatQty(g.Sum(r => r.Quantity))));
        summary.Add(new("Grand Total Qty", FormatQty(totalQty), true));

        var rows = records.Select(r =>
        {
            var idLine = DistributionListRow.RecipientIdLine(r);
            // The cell order must match the Columns list below; each record gives one string per
            // column.
            return new[]
            {
                DateFmt.Date(r.DistributedAt?.ToLocalTime(), "—"),
                (r.ProductName ?? "—") + (string.IsNullOrWhiteSpace(r.VariantName) ? "" : $" ({r.VariantName})")
                                       + (r.IsRecalled ? " [[RECALLED]]" : ""),
                string.IsNullOrWhiteSpace(r.CategoryName) ? "—" : r.CategoryName,
                (string.IsNullOrWhiteSpace(r.LotNumber) ? "—" : r.LotNumber)
                    + (r.ExpiryDate is null ? "" : "\nExp " + DateFmt.Date(r.ExpiryDate, "—")),
                FormatQty(r.Quantity) + (string.IsNullOrWhiteSpace(r.Unit) ? "" : " " + r.Unit),
                DistributionListRow.ChannelLabel(r.Channel),
                (string.IsNullOrWhiteSpace(r.RecipientName) ? "—" : r.RecipientName)
                    + (string.IsNullOrEmpty(idLine) ? "" : "\n" + idLine),
                string.IsNullOrWhiteSpace(r.ReferenceNo) ? "—" : r.ReferenceNo,
            };
        }).ToList();

        // The TotalRow puts the grand quantity in the fifth cell, which is the Qty column.
        return new PrintableReport
        {
            ReportTitle = "DISTRIBUTION LIST",
            PeriodText = PeriodText(),
            TableTitle = "DISTRIBUTION RECORDS",
            Summary = summary,
            Columns =
            [
                new("Date", 0.9), new("Product", 2), new("Category", 1), new("Lot No. / Expiry", 1.2),
                new("Qty", 0.8, TextAlignment.Right), new("Channel", 1), new("Recipient", 1.6),
                new("Reference", 1),
            ],
            Rows = rows,
            TotalRow = ["TOTAL", "", "", "", FormatQty(totalQty), "", "", ""],
        };
    }

    // "Mon d, yyyy — Mon d, yyyy" for the date-range cases; "All dates" when both
    // bounds are unset.
    private string PeriodText()
    {
        static string F(DateTime d) => d.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        // With both bounds set this gives a range such as "Mar 1, … — Mar 31, …"; with one bound
        // set it gives a From or Up to form.
        if (_from is { } from && _to is { } to) return F(from) + " — " + F(to);
        if (_from is { } from1) return "From " + F(from1);
        if (_to is { } to1) return "Up to " + F(to1);
        return "All dates";
    }

    private void OpenBatch(DistributionListRow? row)
    {
        // Only a row with a non-empty batch id raises the event; a null row or a parameter that
        // isn't a DistributionListRow is ignored.
        if (row?.ProductBatchId is { Length: > 0 } id) OpenBatchRequested?.Invoke(id);
    }

    /// <summary>
    /// Same quantity format as VisibleQtyText, shared by the printed subtotals, cells and totals.
    /// </summary>
    internal static string FormatQty(decimal v) =>
        v.ToString("#,0.####", CultureInfo.InvariantCulture);
}
