using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Seldarix.Terminal.Core;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Stock → Inventory. Reserved is shown even when zero; Available = on-hand − reserved,
/// flagging low stock (available below zero or at or below the reorder point).
///
/// Rows come from the inventory list endpoint (on-hand + reserved, one row per
/// product/warehouse), with per-code activity totals (receives, sales, returns,
/// transfers, adjustments) for the chosen activity window. The low-stock and
/// out-of-stock counters are fetched once. Adding stock lives behind "Receive stock".
///
/// Search debounces ~300ms after the last keystroke. Categories are loaded once.
/// </summary>
public class StockLevelsViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    private const int PageSize = 25;

    private int _total;
    private bool _lowStockLoaded;
    private bool _categoriesLoaded;
    private CancellationTokenSource? _searchCts;
    private int _loadSeq;
    private int _batchesSeq;

    public ObservableCollection<StockLevelRow> Rows { get; } = new();

    // Filtering — category dropdown.
    private string _categoryFilter = "";

    // Stock-status dropdown. "low" and "out" overlap (out ⊂ low); see StatusOptions below.
    private string _statusFilter = "";

    public ObservableCollection<PagerPage> Pages { get; } = new();

    // Batch-level breakdown — a per-product batch list, fetched on demand when
    // you click a row.
    public ObservableCollection<BatchListRow> Batches { get; } = new();

    // Search — server-side, debounced
    private string _searchText = "";

    public StockLevelsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        // Activity window defaults to first-of-month → today.
        var today = DateTime.Today;
        _activityFrom = new DateTime(today.Year, today.Month, 1);
        _activityTo = today;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        ReceiveStockCommand = new RelayCommand(_ => ReceiveStockRequested?.Invoke(), _ => CanReceive);
        AdjustStockCommand = new RelayCommand(_ => OpenAdjustStock(), _ => CanAdjust);
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        OpenBatchesCommand = new RelayCommand(p => _ = OpenBatchesAsync(p as StockLevelRow));
        CloseBatchesCommand = new RelayCommand(_ => CloseBatches());

        // Category options are seeded with just "All categories"; the real list is
        // loaded on the first load (EnsureCategoriesAsync).
        CategoryOptions = new ObservableCollection<CategoryFilterOption>
        {
            new("", "All categories"),
        };
        // At this point only the seeded option exists. Options added by EnsureCategoriesAsync get
        // their PickCommand where they are created.
        foreach (var opt in CategoryOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickCategory(opt.Id));
        }

        StatusOptions = new ObservableCollection<CategoryFilterOption>
        {
            new("", "All stock"),
            new("low", "Low stock"),
            new("out", "Out of stock"),
        };
        foreach (var opt in StatusOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Id));
        }
        // Marks "All stock" as selected, matching the empty initial _statusFilter.
        RefreshStatusSelected();
    }

    public bool CanView => _user.HasPermission("inventory.read");

    public bool CanReceive => _user.HasPermission("inventory.receive");

    public bool CanAdjust => _user.HasPermission("inventory.adjust");

    // ------------------------------------------------------------------
    // Dialogs — see IDialogHost.
    // ------------------------------------------------------------------

    private object? _activeDialog;
    public object? ActiveDialog
    {
        get => _activeDialog;
        private set => SetProperty(ref _activeDialog, value);
    }

    private void OpenAdjustStock()
    {
        // The command's CanExecute already gates this. The check also covers a direct call without
        // the permission.
        if (!CanAdjust)
        {
            return;
        }

        // A fresh dialog view model is created on every open, so no state carries over from a
        // previous adjustment.
        var vm = new AdjustStockViewModel(_api, _user);
        vm.Cancelled = () => ActiveDialog = null;
        vm.Committed = () =>
        {
            ActiveDialog = null;
            Notify?.Invoke("Adjustment request submitted — pending approval.");
            // Reloads the current page and filters. The low-stock counters are not refetched,
            // because of _lowStockLoaded.
            _ = LoadAsync();
        };
        ActiveDialog = vm;
    }

    // Set by MainViewModel — leaves the stock screen.
    public Action? BackRequested;

    // Set by MainViewModel — opens the receive-stock flow.
    public Action? ReceiveStockRequested;

    // Set by MainViewModel — raised after a stock adjustment request is committed so the
    // shell can show the confirmation message. Optional, like BackRequested.
    public Action<string>? Notify;

    public ICommand BackCommand { get; }

    public ICommand ReceiveStockCommand { get; }

    public ICommand AdjustStockCommand { get; }

    public ICommand PrevPageCommand { get; }

    public ICommand NextPageCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand OpenBatchesCommand { get; }

    public ICommand CloseBatchesCommand { get; }

    public ObservableCollection<CategoryFilterOption> CategoryOptions { get; }

    private bool _categoryFilterOpen;
    public bool CategoryFilterOpen
    {
        get => _categoryFilterOpen;
        set => SetProperty(ref _categoryFilterOpen, value);
    }

    /// <summary>
    /// Falls back to the default label if the filter id is not among the loaded options.
    /// </summary>
    public string CategoryFilterLabel =>
        CategoryOptions.FirstOrDefault(o => o.Id == _categoryFilter)?.Name ?? "All categories";

    public bool CategoryFilterActive => _categoryFilter != "";

    private void PickCategory(string id)
    {
        // Close the dropdown *before* reloading. _page resets to 1 so you don't land
        // on an empty page past the end of the narrowed result set.
        CategoryFilterOpen = false;
        // Re-picking the current option only closes the dropdown. It does not reload or reset the
        // page.
        if (_categoryFilter == id)
        {
            return;
        }

        _categoryFilter = id;
        OnPropertyChanged(nameof(CategoryFilterLabel));
        OnPropertyChanged(nameof(CategoryFilterActive));
        RefreshCategorySelected();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshCategorySelected()
    {
        foreach (var o in CategoryOptions)
        {
            o.IsSelected = o.Id == _categoryFilter;
        }
    }

    /// <summary>
    /// Fills CategoryOptions from the categories endpoint. Runs once — subsequent
    /// calls return immediately. Failure is swallowed: the filter is an optional
    /// refinement on the 'All categories' default option, so a fetch problem
    /// shouldn't block the list itself from loading.
    /// </summary>
    private async Task EnsureCategoriesAsync(CancellationToken ct)
    {
        if (_categoriesLoaded)
        {
            return;
        }
        // The flag is set before the fetch, so a failed fetch is never retried. The dropdown then
        // stays at "All categories" until the view model is recreated.
        _categoriesLoaded = true;

        try
        {
            var cats = await _api.GetCategoriesAsync(200, ct).ConfigureAwait(true);
            foreach (var cat in cats)
            {
                var opt = new CategoryFilterOption(cat.Id, cat.Name ?? "—");
                opt.PickCommand = new RelayCommand(_ => PickCategory(opt.Id));
                CategoryOptions.Add(opt);
            }
            RefreshCategorySelected();
        }
        catch
        {
            // Leave just 'All categories' in place.
        }
    }

    /// <summary>
    /// Stock-status dropdown. "low" and "out" OVERLAP, not a partition of the rows:
    ///
    ///   · low → only rows at or below their reorder point
    ///   · out → only rows with on hand ≤ 0
    ///   · ""  → plain stock-levels list (show everything)
    /// </summary>
    public ObservableCollection<CategoryFilterOption> StatusOptions { get; }

    private bool _statusFilterOpen;
    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }

    public string StatusFilterLabel =>
        StatusOptions.FirstOrDefault(o => o.Id == _statusFilter)?.Name ?? "All stock";

    public bool StatusFilterActive => _statusFilter != "";

    private void PickStatus(string id)
    {
        StatusFilterOpen = false;
        if (_statusFilter == id)
        {
            return;
        }

        _statusFilter = id;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshStatusSelected();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshStatusSelected()
    {
        foreach (var o in StatusOptions)
        {
            o.IsSelected = o.Id == _statusFilter;
        }
    }

    // "Activity" filter — a user-pickable date range selecting which movements the
    // activity sums are over. Changing either triggers a reload.
    private DateTime? _activityFrom;
    public DateTime? ActivityFrom
    {
        get => _activityFrom;
        set
        {
            if (SetProperty(ref _activityFrom, value))
            {
                ReloadFromFilter();
            }
        }
    }

    private DateTime? _activityTo;
    public DateTime? ActivityTo
    {
        get => _activityTo;
        set
        {
            if (SetProperty(ref _activityTo, value))
            {
                ReloadFromFilter();
            }
        }
    }

    private void ReloadFromFilter()
    {
        // Back to page 1 so a narrower activity window cannot leave the view past the last page.
        _page = 1;
        _ = LoadAsync();
    }

    private int _lowStockCount;
    public int LowStockCount
    {
        get => _lowStockCount;
        private set
        {
            if (SetProperty(ref _lowStockCount, value))
            {
                OnPropertyChanged(nameof(HasLowStock));
                OnPropertyChanged(nameof(LowStockText));
            }
        }
    }

    public bool HasLowStock => _lowStockCount > 0;

    public string LowStockText =>
        _lowStockCount == 1
            ? "1 item is at or below its reorder point."
            : $"{_lowStockCount:N0} items are at or below their reorder point.";

    private int _outOfStockCount;
    public int OutOfStockCount
    {
        get => _outOfStockCount;
        private set
        {
            if (SetProperty(ref _outOfStockCount, value))
            {
                OnPropertyChanged(nameof(HasOutOfStock));
                OnPropertyChanged(nameof(OutOfStockText));
            }
        }
    }

    public bool HasOutOfStock => _outOfStockCount > 0;

    public string OutOfStockText =>
        _outOfStockCount == 1
            ? "1 item is out of stock or below zero."
            : $"{_outOfStockCount:N0} items are out of stock or below zero.";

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
        private set
        {
            if (SetProperty(ref _loadError, value))
            {
                OnPropertyChanged(nameof(HasLoadError));
            }
        }
    }

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Based on the server's total, not on Rows.Count.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    public bool HasPages => _lastPage > 1;

    public bool CanPrevPage => _page > 1;

    public bool CanNextPage => _page < _lastPage;

    public string PageInfoText
    {
        get
        {
            if (_total == 0)
            {
                return "No results";
            }
            // Derived from the rows actually returned, not from PageSize alone. For example, page
            // 3 with 10 rows gives "Showing 51–60 of …".
            var from = (_page - 1) * PageSize + 1;
            var to = from + Rows.Count - 1;
            return $"Showing {from:N0}–{to:N0} of {_total:N0} results";
        }
    }

    private void RebuildPages()
    {
        Pages.Clear();
        int last = _lastPage;
        int cur = _page;
        // First, last, and the current page with its neighbours.
        var shown = new SortedSet<int>();
        // Keeps page 1, the last page, and cur−1..cur+1. For example, last = 10 and cur = 5 gives
        // 1 … 4 5 6 … 10, and cur = 2 gives 1 2 3 … 10.
        for (int p = 1; p <= last; p++)
        {
            if (p == 1 || p == last || (p >= cur - 1 && p <= cur + 1))
            {
                shown.Add(p);
            }
        }

        // A gap between neighbouring page numbers is marked with an ellipsis entry.
        int? previous = null;
        foreach (int p in shown)
        {
            // An ellipsis is added only when page numbers are skipped. 1 and 3 get an ellipsis
            // between them, but 1 and 2 do not.
            if (previous is { } prev && p - prev > 1)
            {
                Pages.Add(PagerPage.Ellipsis());
            }
            // A foreach variable is fresh on each iteration, so each page button's command
            // captures its own p.
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => GoToPage(p))));
            previous = p;
        }
    }

    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    // ------------------------------------------------------------------
    // Search — server-side, debounced ~300ms, only one request in flight
    // ------------------------------------------------------------------

    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null from the binding is stored as "", so the search-term check never sees null.
            if (SetProperty(ref _searchText, value ?? ""))
            {
                QueueSearch();
            }
        }
    }

    private void QueueSearch()
    {
        _ = DebouncedSearchAsync();
    }

    private async Task DebouncedSearchAsync()
    {
        // Cancel any previous wait/load — only the latest keystroke's search runs
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            // Task.Delay throws OperationCanceledException when a newer keystroke cancels the
            // token, so in practice only the catch below ends a superseded wait. The
            // IsCancellationRequested check covers a cancel that lands just as the delay
            // completes.
            await Task.Delay(300, cts.Token);
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            _page = 1;
            // The same token goes to LoadAsync, so a slower earlier search that finishes after a
            // newer one drops its result and does not overwrite the rows.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer keystroke — expected, ignore
        }
    }

    private void GoToPage(int page)
    {
        // Prev/Next at the edges and out-of-range numbers collapse to a valid page. Picking the
        // current page issues no request.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page)
        {
            return;
        }

        _page = target;
        _ = LoadAsync();
    }

    // ------------------------------------------------------------------
    // Load — inventory list (+ low-stock counters)
    // ------------------------------------------------------------------

    public async Task LoadAsync(CancellationToken ct = default)
    {
        int seq = ++_loadSeq;
        IsLoading = true;
        LoadError = "";
        // IsEmpty depends on IsLoading, so it must be re-raised here. This hides the empty state
        // while a request is pending.
        OnPropertyChanged(nameof(IsEmpty));

        try
        {
            // First load also pulls the category dropdown's option list.
            await EnsureCategoriesAsync(ct);

            // A blank or whitespace-only search is sent as no search at all, not as a term.
            string? term = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            string? category = string.IsNullOrEmpty(_categoryFilter) ? null : _categoryFilter;

            // At most one of lowOnly and outOfStockOnly is true, because _statusFilter holds a
            // single option id.
            bool lowOnly = _statusFilter == "low";
            bool outOfStockOnly = _statusFilter == "out";
            // Either end of the activity window may be null (cleared picker). It is then sent as
            // null, not as a date.
            string? from = _activityFrom?.ToString("yyyy-MM-dd");
            string? to = _activityTo?.ToString("yyyy-MM-dd");

            var page = await _api.ListInventoryAsync(
                search: term,
                categoryId: category,
                lowStock: lowOnly,
                activityFrom: from,
                activityTo: to,
                page: _page,
                perPage: PageSize,
                outOfStock: outOfStockOnly,
                ct: ct);

            // A cancelled or superseded load must not touch Rows, _total or the paging state,
            // because a newer load owns them. The finally block still re-raises the list
            // properties.
            if (ct.IsCancellationRequested || seq != _loadSeq)
            {
                return;
            }

            _total = page.Total;
            _lastPage = Math.Max(1, page.LastPage);
            // If the server reports no current page (zero or negative), the requested page is
            // kept. The result is clamped into 1.._lastPage, so a shrunken result set pulls _page
            // back. For example, asking for page 4 when LastPage is now 2 leaves _page at 2.
            _page = Math.Clamp(page.CurrentPage <= 0 ? _page : page.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (var r in page.Data)
            {
                Rows.Add(new StockLevelRow(r));
            }

            // This runs only after a list load gets this far. If the list request throws, the
            // counters are not attempted, and the next load tries again.
            await EnsureLowStockAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer load — ignore
        }
        catch (SeldarixApiException ex)
        {
            LoadError = ex.Message;
        }
        catch (Exception)
        {
            // Network-level failure (HttpRequestException and anything else below SeldarixApiException).
            LoadError = "Couldn't reach the server to load stock levels. Check the connection and try again.";
        }
        finally
        {
            if (seq == _loadSeq)
            {
                IsLoading = false;
            }
            // This runs in finally, so the pager, counts and command states refresh after errors
            // and cancellations too.
            RaiseListChanged();
        }
    }

    private async Task EnsureLowStockAsync(CancellationToken ct)
    {
        if (_lowStockLoaded)
        {
            return;
        }
        // The flag is set before the call, so the counters are fetched at most once per view
        // model. Later reloads, filter changes and committed adjustments leave the displayed
        // counts as they were at the first fetch.
        _lowStockLoaded = true;

        try
        {
            // One call carries both counters — the low count (at/below reorder
            // point) and the out-of-stock count (on hand ≤ 0, a subset of low).
            var s = await _api.GetLowStockCountAsync(ct);
            LowStockCount = s.Count;
            OutOfStockCount = s.OutOfStockCount;
        }
        catch
        {
            // Optional "how many" detail — the list itself is independent.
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
        // Lets WPF re-evaluate CanExecute for Prev/Next and the permission-gated commands after
        // paging state changes.
        CommandManager.InvalidateRequerySuggested();
    }

    // ------------------------------------------------------------------
    // Batch-level breakdown — clicking a row fetches that product's batches
    // for the row's warehouse.
    // ------------------------------------------------------------------

    private bool _batchesOpen;
    public bool BatchesOpen
    {
        get => _batchesOpen;
        private set => SetProperty(ref _batchesOpen, value);
    }

    private bool _batchesLoading;
    public bool BatchesLoading
    {
        get => _batchesLoading;
        private set
        {
            if (SetProperty(ref _batchesLoading, value))
            {
                OnPropertyChanged(nameof(BatchesShowContent));
            }
        }
    }

    private string _batchesError = "";
    public string BatchesError
    {
        get => _batchesError;
        private set
        {
            if (SetProperty(ref _batchesError, value))
            {
                OnPropertyChanged(nameof(HasBatchesError));
                OnPropertyChanged(nameof(BatchesShowContent));
            }
        }
    }

    public bool HasBatchesError => !string.IsNullOrEmpty(_batchesError);

    public bool BatchesShowContent => BatchesOpen && !BatchesLoading && !HasBatchesError;

    private string _batchesTitle = "";
    public string BatchesTitle
    {
        get => _batchesTitle;
        private set => SetProperty(ref _batchesTitle, value);
    }

    private string _batchesSubtitle = "";
    public string BatchesSubtitle
    {
        get => _batchesSubtitle;
        private set => SetProperty(ref _batchesSubtitle, value);
    }

    private StockLevelRow? _selectedRow;
    public StockLevelRow? SelectedRow
    {
        get => _selectedRow;
        private set => SetProperty(ref _selectedRow, value);
    }

    /// <summary>
    /// "Apr 17 – May 19" — the activity window, surfaced in the batch panel's header.
    /// </summary>
    public string ActivityWindowText =>
        $"{_activityFrom:MMM d} – {_activityTo:MMM d}";

    private async Task OpenBatchesAsync(StockLevelRow? row)
    {
        if (row == null || string.IsNullOrEmpty(row.ProductId))
        {
            return;
        }

        SelectedRow = row;
        BatchesTitle = row.Name;
        BatchesSubtitle = row.WarehouseName;
        OnPropertyChanged(nameof(ActivityWindowText));
        // The previous row's batches are cleared before the request, so they never show under the
        // new title while loading.
        Batches.Clear();
        BatchesError = "";
        BatchesLoading = true;
        BatchesOpen = true;
        OnPropertyChanged(nameof(BatchesShowContent));
        int seq = ++_batchesSeq;

        try
        {
            var page = await _api.GetProductBatchesAsync(row.ProductId, 1, 100, row.WarehouseId);
            if (seq != _batchesSeq)
            {
                return;
            }
            Batches.Clear();
            foreach (var b in page.Data)
            {
                Batches.Add(new BatchListRow(b));
            }
            OnPropertyChanged(nameof(HasNoBatches));
        }
        catch (SeldarixApiException ex)
        {
            if (seq == _batchesSeq)
            {
                BatchesError = ex.Message;
            }
        }
        catch (Exception)
        {
            if (seq == _batchesSeq)
            {
                BatchesError = "Couldn't load the batch breakdown for this item.";
            }
        }
        finally
        {
            if (seq == _batchesSeq)
            {
                BatchesLoading = false;
            }
            OnPropertyChanged(nameof(BatchesShowContent));
        }
    }

    public bool HasNoBatches => Batches.Count == 0;

    private void CloseBatches()
    {
        // SelectedRow is left as it was. Only the panel and its list are reset.
        _batchesSeq++;
        BatchesOpen = false;
        BatchesLoading = false;
        Batches.Clear();
    }

    private int _page = 1;
    private int _lastPage = 1;
}

/// <summary>
/// One of the batch-breakdown list's rows — a batch's remaining quantity plus its
/// inactive/depleted/expiring status indicator.
/// </summary>
public class BatchListRow
{
    public string LotText { get; }

    public string ExpiryText { get; }

    public string RemainingText { get; }

    /// <summary>
    /// The pill's color token ("inactive", "red", "amber" or empty).
    /// </summary>
    public string StatusToken { get; }

    public string StatusLabel { get; }

    public BatchListRow(ProductBatchRow batch)
    {
        // LotNumber is preferred, and BatchNo is used only when LotNumber is null.
        var lot = batch.LotNumber ?? batch.BatchNo;
        LotText = string.IsNullOrWhiteSpace(lot) ? "—" : lot;
        ExpiryText = batch.ExpiryDate is { } exp ? DateFmt.Date(exp) : "No expiry";
        RemainingText = batch.RemainingQuantity.ToString("N2", CultureInfo.InvariantCulture);

        // Status indicator — inactive, then depleted, then by days until expiry.
        if (!batch.IsActive)
        {
            StatusToken = "inactive";
            StatusLabel = "Inactive";
            return;
        }

        // Checked after IsActive, so an inactive batch with nothing left still reads "Inactive",
        // not "Depleted".
        bool depleted = batch.RemainingQuantity <= 0;
        if (depleted)
        {
            StatusToken = "inactive";
            StatusLabel = "Depleted";
            return;
        }

        // A batch with no expiry date gets null here. Both the pattern test and the lifted <=
        // comparisons are false for null, so it falls through to "Active".
        int? daysLeft = batch.ExpiryDate is { } e ? (e.Date - DateTime.Today).Days : null;
        if (daysLeft is < 0)
        {
            StatusToken = "red";
            StatusLabel = "Expired";
        }
        else if (daysLeft <= 30)
        {
            StatusToken = "red";
            StatusLabel = $"Expires in {daysLeft}d";
        }
        else if (daysLeft <= 90)
        {
            StatusToken = "amber";
            StatusLabel = $"Expires in {daysLeft}d";
        }
        else
        {
            StatusToken = "";
            StatusLabel = "Active";
        }
    }
}

/// <summary>
/// One row's worth of movement for one or more constituent codes — the server's
/// ledger totals for the chosen activity window. When no entries match, the cell
/// reads "—".
/// </summary>
public class ActivityCell
{
    public string Text { get; }

    public bool HasValue { get; }

    public ActivityCell(Dictionary<string, ActivityTotal>? activity, params string[] keys)
    {
        decimal qty = 0;
        int count = 0;
        if (activity != null)
        {
            foreach (string key in keys)
            {
                if (activity.TryGetValue(key, out var total))
                {
                    // Several codes fold into one cell. For example, adjustment_in +5 and
                    // adjustment_out −2 give "+3".
                    qty += total.Qty;
                    count += total.Count;
                }
            }
        }

        // The cell is blank only when no ledger entries matched. Entries that net to zero show
        // "±0" instead.
        if (count == 0)
        {
            Text = "—";
            HasValue = false;
            return;
        }

        HasValue = true;
        string sign = qty > 0 ? "+" : qty < 0 ? "−" : "±";
        // The sign is written separately and the magnitude is trimmed to two decimals. For
        // example, −3.5 gives "−3.5" and 12.50 gives "+12.5".
        Text = sign + Math.Abs(qty).ToString("0.##", CultureInfo.InvariantCulture);
    }
}

public class StockLevelRow
{
    public string ProductId { get; }

    public string WarehouseId { get; }

    public string Name { get; }

    public string Sku { get; }

    public bool HasSku { get; }

    public string WarehouseName { get; }

    public string BranchName { get; }

    public bool HasBranch { get; }

    public string OnHandText { get; }

    public bool OnHandIsOut { get; }

    /// <summary>
    /// "Negative" for a negative on-hand balance, "Out" for zero, otherwise empty.
    /// </summary>
    public string StatusLabel { get; }

    public string ReservedText { get; }
    public bool ReservedIsAmber { get; }

    public string AvailableText { get; }
    public bool AvailableIsLow { get; }

    public ActivityCell Received { get; }
    public ActivityCell Adjusted { get; }
    public ActivityCell Sold { get; }
    public ActivityCell Returned { get; }
    public ActivityCell TransferIn { get; }
    public ActivityCell TransferOut { get; }

    public StockLevelRow(InventoryRow row)
    {
        // An empty ProductId makes OpenBatchesAsync ignore clicks on this row.
        ProductId = row.Product?.Id ?? "";
        WarehouseId = row.Warehouse?.Id ?? "";
        Name = string.IsNullOrWhiteSpace(row.Product?.Name) ? "—" : row.Product.Name!;

        // The SKU column shows the product's barcode, falling back to the sku.
        Sku = string.IsNullOrWhiteSpace(row.Product?.Barcode) ? row.Product?.Sku ?? "" : row.Product!.Barcode!;
        HasSku = !string.IsNullOrWhiteSpace(Sku);
        WarehouseName = string.IsNullOrWhiteSpace(row.Warehouse?.Name) ? "—" : row.Warehouse!.Name!;
        BranchName = row.Branch?.Name ?? "";
        HasBranch = !string.IsNullOrWhiteSpace(row.Branch?.Name);

        OnHandText = row.QtyOnHand.ToString("N2", CultureInfo.InvariantCulture);
        ReservedText = row.QtyReserved.ToString("N2", CultureInfo.InvariantCulture);
        ReservedIsAmber = row.QtyReserved > 0;

        // Available = on-hand − reserved.
        decimal avail = row.QtyOnHand - row.QtyReserved;
        AvailableText = avail.ToString("N2", CultureInfo.InvariantCulture);
        // Low when available is negative, or is at or below a reorder point if one is set. For
        // example, on hand 10 and reserved 4 give available 6, which is low when the reorder point
        // is 6. With no reorder point, only a negative value counts as low.
        AvailableIsLow = avail < 0 || (row.ReorderPoint is { } rop && avail <= rop);
        // Keyed on on-hand, not available. Reserved stock alone never marks a row "Out".
        OnHandIsOut = row.QtyOnHand <= 0;
        StatusLabel = row.QtyOnHand < 0 ? "Negative" : row.QtyOnHand == 0 ? "Out" : "";

        Received = new ActivityCell(row.Activity, "receive");
        Adjusted = new ActivityCell(row.Activity, "adjustment", "adjustment_in", "adjustment_out");
        Sold = new ActivityCell(row.Activity, "sale");
        Returned = new ActivityCell(row.Activity, "sale_return", "purchase_return");
        TransferIn = new ActivityCell(row.Activity, "transfer_in");
        TransferOut = new ActivityCell(row.Activity, "transfer_out");
    }
}
