/*
 * Drives a paged, filterable list of stock movements with a detail popup and a per-product summary
 * strip. Every filter change (type, warehouse, product, From/To) resets to page 1 and calls
 * LoadAsync. LoadAsync fills the warehouse options once, fetches one page from the API and
 * rebuilds Rows. Its finally step then rebuilds the pager, the in/out/net strip and the per-type
 * chips from those rows. The product filter is chosen from a debounced search that fills Results
 * until a row is picked. Each load is tagged with a counter so that only the latest reply replaces
 * the list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Stock Movements — the ledger of every stock change: one row per movement, filterable by
/// product + type + warehouse + date range, with a per-movement inspector and a per-product
/// stock in/out/net summary. Page-size 25 with windowed pagination.
/// </summary>
public sealed class StockMovementsViewModel : ViewModelBase
{
    /// <summary>
    /// PageInfoText assumes every earlier page held exactly this many rows when it derives the
    /// first row number.
    /// </summary>
    private const int PageSize = 25;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    /// <summary>
    /// 1-based current page; it is set before LoadAsync runs and is reclamped from the server's
    /// reply.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Last page reported by the server, kept at least 1 so the clamps in GoToPage and LoadAsync
    /// always have a valid range.
    /// </summary>
    private int _lastPage = 1;
    /// <summary>
    /// Incremented by each LoadAsync call; a reply whose captured value no longer matches is
    /// discarded, so of two overlapping loads only the later one fills Rows.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Count of matching movements across all pages, not just the loaded rows; it drives IsEmpty,
    /// CountText and PageInfoText.
    /// </summary>
    private int _total;

    public StockMovementsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        // Date range defaults to the current month.
        var today = DateTime.Today;
        // Fields are assigned directly instead of through From/To, so constructing the view model
        // does not start a load. In a 30-day month From is day 1 and To is day 30: day 1 of the
        // next month minus one day.
        _from = new DateTime(today.Year, today.Month, 1);
        _to = _from.Value.AddMonths(1).AddDays(-1);

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        // The discard starts the load without awaiting it; LoadAsync catches its own errors and
        // reports them through LoadError.
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ViewRowCommand = new RelayCommand(p => SelectRow(p as StockMovementRow));
        CloseDetailCommand = new RelayCommand(_ => SelectRow(null));
        PickResultCommand = new RelayCommand(p => PickProduct(p as ReceiptSearchRow));
        ClearProductCommand = new RelayCommand(_ => ClearProduct());
        // CanExecute reads the current page bounds; RaiseListChanged calls
        // InvalidateRequerySuggested so these buttons re-evaluate after each load.
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        // Keys must match the lowercased Type strings built by StockMovementRow, because both the
        // API type filter and the chip ordering compare against them; the empty key means no type
        // filter.
        var typeOptions = new ObservableCollection<StatusFilterOption>
        {
            new("", "All types"),
            new("opening", "Opening"),
            new("receive", "Received"),
            new("adjustment", "Adjustment"),
            new("sale", "Sale"),
            new("sale_return", "Sale Return"),
            new("purchase_return", "Purchase Return"),
            new("transfer_in", "Transfer In"),
            new("transfer_out", "Transfer Out"),
        };
        foreach (var option in typeOptions)
        {
            // Each option's command captures its own key and routes it through PickType.
            option.PickCommand = new RelayCommand(_ => PickType(option.Key));
        }
        TypeOptions = typeOptions;
        // Marks "All types" selected, since _typeFilter starts empty.
        RefreshTypeSelected();

        // Only the "All warehouses" entry exists here; EnsureWarehousesAsync appends the real
        // warehouses on the first load.
        var warehouseOptions = new ObservableCollection<CategoryFilterOption>
        {
            new("", "All warehouses"),
        };
        foreach (var option in warehouseOptions)
        {
            option.PickCommand = new RelayCommand(_ => PickWarehouse(option.Id));
        }
        WarehouseOptions = warehouseOptions;
    }

    public bool CanView => _user.HasPermission("inventory.read");

    public ICommand BackCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ViewRowCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand PickResultCommand { get; }
    public ICommand ClearProductCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public Action? BackRequested;
    public Action<string>? Notify;

    // --- List state ---
    public ObservableCollection<StockMovementRow> Rows { get; } = new();

    // --- Filter toolbar ---
    public ObservableCollection<StatusFilterOption> TypeOptions { get; }

    // --- Product search filter ---
    private CancellationTokenSource? _productSearchCts;
    private string _query = "";
    public string Query
    {
        get => _query;
        set
        {
            // Null is stored as empty, and a search is queued only on a real change. When
            // PickProduct or ClearProduct empty the text, the queued search cancels any pending
            // one and takes the short-query path.
            if (SetProperty(ref _query, value ?? ""))
                QueueProductSearch();
        }
    }

    public ObservableCollection<ReceiptSearchRow> Results { get; } = new();
    private bool _showResults;
    private bool _noResults;
    public bool ShowResults { get => _showResults; private set => SetProperty(ref _showResults, value); }
    public bool NoResults { get => _noResults; private set => SetProperty(ref _noResults, value); }

    private string _selectedProductId = "";
    private string _selectedProductLabel = "";
    private string _selectedProductMeta = "";
    /// <summary>
    /// HasProduct and ShowSummary derive from this id, so they are raised here; an empty id hides
    /// the summary strip.
    /// </summary>
    public string SelectedProductId { get => _selectedProductId; private set { if (SetProperty(ref _selectedProductId, value)) { OnPropertyChanged(nameof(HasProduct)); OnPropertyChanged(nameof(ShowSummary)); } } }
    public bool HasProduct => !string.IsNullOrEmpty(_selectedProductId);
    public string SelectedProductLabel { get => _selectedProductLabel; private set => SetProperty(ref _selectedProductLabel, value); }
    public string SelectedProductMeta { get => _selectedProductMeta; private set => SetProperty(ref _selectedProductMeta, value); }

    // Type filter popover.
    private bool _typeFilterOpen;
    public bool TypeFilterOpen
    {
        get => _typeFilterOpen;
        set => SetProperty(ref _typeFilterOpen, value);
    }
    /// <summary>
    /// Falls back to the first option's label when no option matches the current key.
    /// </summary>
    public string TypeFilterLabel => (TypeOptions.FirstOrDefault(o => o.Key == _typeFilter))?.Label ?? TypeOptions[0].Label;
    public bool TypeFilterActive => _typeFilter != "";

    // Warehouse filter popover.
    public ObservableCollection<CategoryFilterOption> WarehouseOptions { get; }
    private bool _warehouseFilterOpen;
    public bool WarehouseFilterOpen
    {
        get => _warehouseFilterOpen;
        set => SetProperty(ref _warehouseFilterOpen, value);
    }
    public string WarehouseFilterLabel => (WarehouseOptions.FirstOrDefault(o => o.Id == _warehouseFilter))?.Name ?? WarehouseOptions[0].Name;
    public bool WarehouseFilterActive => _warehouseFilter != "";

    // Date-range filter.
    private DateTime? _from;
    /// <summary>
    /// A change to either bound restarts at page 1 and reloads; bounds are sent as yyyy-MM-dd
    /// strings, and a null bound is sent as null.
    /// </summary>
    public DateTime? From { get => _from; set { if (SetProperty(ref _from, value)) ReloadFromFilter(); } }
    private DateTime? _to;
    public DateTime? To { get => _to; set { if (SetProperty(ref _to, value)) ReloadFromFilter(); } }

    private void ReloadFromFilter()
    {
        _page = 1;
        _ = LoadAsync();
    }

    private string _typeFilter = "";
    private string _warehouseFilter = "";
    private bool _warehousesLoaded;
    private bool _isLoading;

    private void PickType(string key)
    {
        // The popover closes even when the same type is picked again; only a real change resets to
        // page 1 and reloads.
        TypeFilterOpen = false;
        if (_typeFilter == key) return;
        _typeFilter = key;
        OnPropertyChanged(nameof(TypeFilterLabel));
        OnPropertyChanged(nameof(TypeFilterActive));
        RefreshTypeSelected();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshTypeSelected()
    {
        foreach (var o in TypeOptions) o.IsSelected = o.Key == _typeFilter;
    }

    private void PickWarehouse(string id)
    {
        WarehouseFilterOpen = false;
        if (_warehouseFilter == id) return;
        _warehouseFilter = id;
        OnPropertyChanged(nameof(WarehouseFilterLabel));
        OnPropertyChanged(nameof(WarehouseFilterActive));
        RefreshWarehouseSelected();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshWarehouseSelected()
    {
        foreach (var o in WarehouseOptions) o.IsSelected = o.Id == _warehouseFilter;
    }

    /// <summary>
    /// Called at the start of every load but fetches active warehouses once. The flag is set before
    /// the request, so after a failed fetch later loads skip it and the list keeps only "All
    /// warehouses".
    /// </summary>
    private async Task EnsureWarehousesAsync(CancellationToken ct)
    {
        if (_warehousesLoaded) return;
        _warehousesLoaded = true;
        try
        {
            var all = await _api.ListWarehousesAsync(activeOnly: true, ct).ConfigureAwait(true);
            foreach (var w in all)
            {
                // Each option's command captures its own id; a missing name shows as an em dash.
                var opt = new CategoryFilterOption(w.Id, w.Name ?? "—");
                opt.PickCommand = new RelayCommand(_ => PickWarehouse(opt.Id));
                WarehouseOptions.Add(opt);
            }
            // Re-marks the selection, because the newly added options start unselected.
            RefreshWarehouseSelected();
        }
        catch
        {
            // Keep the "All warehouses" option only.
        }
    }

    // --- Product search ---
    private void QueueProductSearch() => _ = DebouncedProductSearchAsync();

    /// <summary>
    /// Each call cancels the previous search's token and installs its own. A keystroke during the
    /// 300 ms wait or the request therefore ends the older search quietly through
    /// OperationCanceledException.
    /// </summary>
    private async Task DebouncedProductSearchAsync()
    {
        _productSearchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _productSearchCts = cts;
        try
        {
            var q = _query.Trim();
            // Fewer than two non-blank characters clear and hide the dropdown at once, with no
            // wait and no API call. Typing "a" shows nothing; "ab" searches after 300 ms.
            if (q.Length < 2)
            {
                Results.Clear();
                ShowResults = false;
                NoResults = false;
                return;
            }
            await Task.Delay(300, cts.Token);
            if (cts.Token.IsCancellationRequested) return;

            var res = await _api.ListProductsAsync(q, null, null, 1, 8, null, null, null, cts.Token).ConfigureAwait(true);
            // A token cancelled after the response arrived still drops that response, so an older
            // result cannot overwrite a newer query's list.
            if (cts.Token.IsCancellationRequested) return;

            Results.Clear();
            foreach (var p in res.Data) Results.Add(new ReceiptSearchRow(p));
            NoResults = Results.Count == 0;
            ShowResults = true;
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure shows the dropdown in its no-results state instead of an error
            // message.
            Results.Clear();
            NoResults = true;
            ShowResults = true;
        }
    }

    private void PickProduct(ReceiptSearchRow? row)
    {
        if (row is null) return;
        // With a product code, the meta line is the code, a middle dot, then the on-hand text;
        // without a code it is only the on-hand text.
        SelectedProductId = row.ProductId;
        SelectedProductLabel = row.Name;
        SelectedProductMeta = string.IsNullOrEmpty(row.Code) ? row.OnHandText : $"{row.Code} · {row.OnHandText}";
        Query = "";
        Results.Clear();
        ShowResults = false;
        NoResults = false;
        _page = 1;
        _ = LoadAsync();
    }

    private void ClearProduct()
    {
        SelectedProductId = "";
        SelectedProductLabel = "";
        SelectedProductMeta = "";
        Query = "";
        Results.Clear();
        ShowResults = false;
        NoResults = false;
        _page = 1;
        _ = LoadAsync();
    }

    // --- List / load state ---
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
    /// <summary>
    /// Neither IsLoading nor _total raises this name, so LoadAsync and RaiseListChanged raise it
    /// explicitly.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;
    public string CountText => _total == 0 ? "0 movements" : $"{_total:N0} movements";
    public string PageInfoText
    {
        get
        {
            if (_total == 0) return "No results";
            // Page 3 with 10 rows loaded and 60 in total gives first = (3-1)*25+1 = 51 and last =
            // 51+10-1 = 60, shown as "Showing 51–60 of 60 movements".
            var first = (_page - 1) * PageSize + 1;
            var last = first + Rows.Count - 1;
            return $"Showing {first:N0}–{last:N0} of {_total:N0} movements";
        }
    }

    // --- Summary strip (only when a product is selected) ---
    private string _inText = "0";
    public string InText { get => _inText; private set => SetProperty(ref _inText, value); }
    private string _outText = "0";
    public string OutText { get => _outText; private set => SetProperty(ref _outText, value); }
    private string _netText = "0";
    public string NetText { get => _netText; private set => SetProperty(ref _netText, value); }
    /// <summary>
    /// The strip values are recomputed after every load whether or not a product is selected; only
    /// their visibility depends on HasProduct.
    /// </summary>
    public bool ShowSummary => HasProduct;

    public ObservableCollection<MovementTypeChip> TypeChips { get; } = new();
    public bool HasTypeChips => HasProduct && TypeChips.Count > 0;

    /// <summary>
    /// Re-totals the strip from the loaded page's rows. Adjustments are tallied separately and
    /// then folded into the In/Out totals. In/Out render as plain magnitudes and only the Net is
    /// signed, so a page of pure IN movements reads "85", not "+85".
    /// </summary>
    private void RecomputeSummary()
    {
        // Rows of receive +50, sale −20, adjustment +5 and adjustment −3 give totalIn 50, totalOut
        // 20, adjIn 5 and adjOut 3, so In is "55", Out "23" and Net "+32". Zero quantities count
        // toward neither side.
        decimal totalIn = 0, totalOut = 0, adjIn = 0, adjOut = 0;
        foreach (var r in Rows)
        {
            if (r.Type == "adjustment")
            {
                if (r.Qty > 0) adjIn += r.Qty;
                else if (r.Qty < 0) adjOut += -r.Qty;
            }
            else if (r.Qty > 0) totalIn += r.Qty;
            else if (r.Qty < 0) totalOut += -r.Qty;
        }

        var inN = totalIn + adjIn;
        var outN = totalOut + adjOut;
        var net = inN - outN;

        InText = Fmt(inN);
        OutText = Fmt(outN);
        NetText = Signed(net);
        RebuildTypeChips();
    }

    private void RebuildTypeChips()
    {
        TypeChips.Clear();
        // Without a product the chips stay empty, and HasTypeChips is raised so the view hides
        // them.
        if (!HasProduct)
        {
            OnPropertyChanged(nameof(HasTypeChips));
            return;
        }

        // One chip per movement type on the page, in the type filter's order; unknown types last.
        var order = TypeOptions.Select(o => o.Key).ToList();
        // Rank is the type's index in TypeOptions; types missing from it get -1 and sort as
        // int.MaxValue. Rows of sale −3, sale −2 and receive +10 give Received "+10", then Sale
        // "−5". Label and colour token come from each group's first row.
        var groups = Rows.GroupBy(r => r.Type)
            .Select(g => new { Sample = g.First(), Net = g.Sum(r => r.Qty), Rank = order.IndexOf(g.Key) })
            .OrderBy(g => g.Rank < 0 ? int.MaxValue : g.Rank);

        foreach (var g in groups)
        {
            TypeChips.Add(new MovementTypeChip
            {
                Label = g.Sample.TypeLabel,
                Token = g.Sample.TypeToken,
                TotalText = Signed(g.Net),
                SignToken = g.Net > 0 ? "pos" : g.Net < 0 ? "neg" : "zero",
            });
        }
        OnPropertyChanged(nameof(HasTypeChips));
    }

    /// <summary>
    /// Invariant culture, up to four decimals and no thousands separator: 1234.5 gives "1234.5" and
    /// 2.00 gives "2".
    /// </summary>
    private static string Fmt(decimal n) => n.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Signs a value: "+12", "−12", or "0".</summary>
    private static string Signed(decimal n)
        => n > 0 ? "+" + Fmt(n) : n < 0 ? "−" + Fmt(-n) : Fmt(n);

    // --- Detail popup (one row at a time) ---
    private StockMovementRow? _selectedRow;
    public StockMovementRow? SelectedRow
    {
        get => _selectedRow;
        private set => SetProperty(ref _selectedRow, value);
    }
    public bool HasSelection => _selectedRow != null;

    private void SelectRow(StockMovementRow? row)
    {
        SelectedRow = row;
        OnPropertyChanged(nameof(HasSelection));
        // Forces every command's CanExecute to re-evaluate after the selection changes.
        CommandManager.InvalidateRequerySuggested();
    }

    // --- Pagination ---
    public ObservableCollection<PagerPage> Pages { get; } = new();

    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var cur = _page;
        // Shows the first page, the last page and the neighbours of the current one; any gap wider
        // than one page becomes an ellipsis. With 10 pages and page 5 current: 1 … 4 5 6 … 10.
        // With page 1 current: 1 2 … 10. A single page shows only 1.
        var shown = new SortedSet<int>();
        for (var i = 1; i <= last; i++)
            if (i == 1 || i == last || (i >= cur - 1 && i <= cur + 1)) shown.Add(i);
        int? prev = null;
        foreach (var p in shown)
        {
            if (prev is { } pv && p - pv > 1) Pages.Add(PagerPage.Ellipsis());
            // Each button's command captures its own page number p.
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    private void GoToPage(int page)
    {
        // Requests outside 1.._lastPage are clamped, and one that lands on the current page does
        // nothing, so Prev on page 1 makes no call.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page) return;
        _page = target;
        _ = LoadAsync();
    }

    // --- API ---
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The version is captured before any await; later calls bump the counter, which marks this
        // reply as stale.
        var version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        // IsEmpty reads IsLoading, so raising it here hides the empty state while loading.
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            // Warehouse options are filled before the first list request; a failure there is
            // swallowed inside it and does not stop the list load.
            await EnsureWarehousesAsync(ct);

            var page = await _api.ListStockMovementsAsync(
                type: string.IsNullOrEmpty(_typeFilter) ? null : _typeFilter,
                productId: string.IsNullOrEmpty(_selectedProductId) ? null : _selectedProductId,
                warehouseId: string.IsNullOrEmpty(_warehouseFilter) ? null : _warehouseFilter,
                from: _from?.ToString("yyyy-MM-dd"),
                to: _to?.ToString("yyyy-MM-dd"),
                page: _page,
                perPage: PageSize,
                ct: ct).ConfigureAwait(true);
            // A stale or cancelled reply returns without touching Rows, but the finally block
            // still runs.
            if (ct.IsCancellationRequested || version != _loadVersion) return;

            _total = page.Total;
            _lastPage = Math.Max(1, page.LastPage);
            // A positive current page from the server wins; zero or less keeps the requested page.
            // Either is clamped into 1.._lastPage, so page 7 with a new last page of 4 becomes 4.
            _page = Math.Clamp(page.CurrentPage <= 0 ? _page : page.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (var m in page.Data) Rows.Add(new StockMovementRow(m));

            // Drop a stale selection that no longer matches a loaded row.
            if (SelectedRow != null && Rows.All(r => r.Id != SelectedRow.Id))
                SelectRow(null);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // The API exception's message is shown as is; any other failure gets a fixed
            // connection message. On failure Rows keeps its previous contents, because it is
            // cleared only after a reply arrives.
            LoadError = ex.Message;
        }
        catch
        {
            LoadError = "Couldn't reach the server to load stock movements. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Runs after success, failure, cancellation and stale returns, so the pager, summary
            // and chips always reflect whatever Rows now holds.
            RaiseListChanged();
        }
    }

    private void RaiseListChanged()
    {
        // RecomputeSummary also rebuilds the type chips, so both follow the rows loaded last.
        RebuildPages();
        RecomputeSummary();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        CommandManager.InvalidateRequerySuggested();
    }
}

/// <summary>One row in the movements list, pre-formatted for direct display.</summary>
public sealed class StockMovementRow
{
    public StockMovementRow(StockMovement m)
    {
        Id = m.Id;
        // Normalised to trimmed lowercase so it matches the switch below and the TypeOptions keys;
        // a null type becomes empty and is labelled as an em dash by TitleCase.
        Type = (m.Type ?? "").Trim().ToLowerInvariant();
        DateText = Seldarix.Terminal.Core.Formatting.DateFmt.DateTime(m.TransactedAt, "—");

        ProductName = string.IsNullOrWhiteSpace(m.Product?.Name) ? "—" : m.Product!.Name!;
        // A non-blank barcode wins over the SKU; the chosen value is trimmed, and when neither
        // exists Sku is empty.
        var barcodeOrSku = string.IsNullOrWhiteSpace(m.Product?.Barcode) ? m.Product?.Sku : m.Product!.Barcode;
        Sku = barcodeOrSku?.Trim() ?? "";
        HasSku = Sku.Length > 0;

        VariantName = m.Variant?.Name?.Trim() ?? "";
        HasVariant = VariantName.Length > 0;

        (TypeToken, TypeLabel) = Type switch
        {
            "opening" => ("blue", "Opening"),
            "receive" => ("green", "Received"),
            "adjustment" => ("amber", "Adjustment"),
            "sale" => ("neutral", "Sale"),
            "sale_return" => ("green", "Sale Return"),
            "purchase_return" => ("red", "Purchase Return"),
            "transfer_in" => ("green", "Transfer In"),
            "transfer_out" => ("red", "Transfer Out"),
            _ => ("neutral", TitleCase(Type)),
        };

        Qty = m.Qty;
        // Signed by the quantity itself: "+" for positive, "-" for negative, plain "0" for zero.
        QuantityText = m.Qty.ToString("+0.####;-0.####;0", System.Globalization.CultureInfo.InvariantCulture);
        // The colour token follows the same sign as QuantityText: 12.5 shows "+12.5" in green, and
        // −3 shows "-3" in red.
        QuantityToken = m.Qty > 0 ? "green" : m.Qty < 0 ? "red" : "neutral";

        // A missing before or after quantity shows an em dash.
        QtyBeforeText = m.QtyBefore?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
        QtyAfterText = m.QtyAfter?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "—";

        WarehouseName = string.IsNullOrWhiteSpace(m.Warehouse?.Name) ? "—" : m.Warehouse!.Name!;
        var by = m.CreatedBy?.FullName?.Trim();
        CreatedByText = by is { Length: > 0 } ? by : "—";

        ReferenceText = FormatReference(m.ReferenceType, m.ReferenceId);
        HasReference = ReferenceText != "—";

        LotText = m.LotNumber?.Trim() ?? "";
        HasLot = LotText.Length > 0;
        ExpiryText = Seldarix.Terminal.Core.Formatting.DateFmt.Date(m.ExpiryDate, "");
        HasExpiry = ExpiryText.Length > 0;
        var batch = m.Batch?.BatchNo?.Trim();
        // Uses the batch number first, then the batch's lot number, each trimmed; if both are
        // blank the text is empty.
        BatchText = batch is { Length: > 0 } ? batch : (m.Batch?.LotNumber?.Trim() is { Length: > 0 } l ? l : "");
        HasBatch = BatchText.Length > 0;

        // Costs use two decimals with thousands separators in invariant culture and the peso sign;
        // a null cost leaves the text empty and its Has flag false.
        UnitCostText = m.UnitCost is { } uc ? "₱" + uc.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "";
        HasUnitCost = UnitCostText.Length > 0;
        TotalCostText = m.TotalCost is { } tc ? "₱" + tc.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "";
        HasTotalCost = TotalCostText.Length > 0;

        Notes = m.Notes?.Trim() ?? "";
        HasNotes = Notes.Length > 0;
    }

    /// <summary>
    /// Polymorphic reference pointer: the type's last segment plus "#" and the id's last six
    /// characters, either part alone when the other is missing, and an em dash when both are empty.
    /// </summary>
    private static string FormatReference(string? refType, string? refId)
    {
        // Null, empty and whitespace-only inputs all count as missing.
        var type = !string.IsNullOrWhiteSpace(refType) ? refType! : "";
        var id = !string.IsNullOrWhiteSpace(refId) ? refId! : "";
        if (type.Length == 0 && id.Length == 0) return "—";
        var t = type;
        if (t.Length > 0)
        {
            // Class name of a PHP morph type (e.g. App\Model\PurchaseOrder) → last segment.
            var bs = t.LastIndexOf('\\');
            // Keeps only the text after the last backslash, so "App\Models\Sale" becomes "Sale".
            if (bs >= 0) t = t[(bs + 1)..];
        }
        var i = id;
        // Only the last six characters of a longer id are kept: "0123456789" becomes "456789",
        // giving "Sale #456789". An id of six or fewer characters is kept whole.
        if (i.Length > 6) i = i[^6..];
        // An id alone gives "#" plus the id, and a type alone gives only its last segment.
        if (type.Length == 0) return "#" + i;
        if (id.Length == 0) return t;
        return t + " #" + i;
    }

    private static string TitleCase(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "—";
        var parts = raw.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // Each underscore-separated part gets its first letter upper-cased and keeps the rest
        // unchanged. Empty parts are dropped, so "sale__x" becomes "Sale X".
        return string.Join(" ", parts.Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    public string Id { get; }
    public string Type { get; }
    /// <summary>
    /// Raw signed quantity; RecomputeSummary and the chips sum this value, not the formatted text.
    /// </summary>
    public decimal Qty { get; }
    public string DateText { get; }
    public string ProductName { get; }
    public string Sku { get; }
    public bool HasSku { get; }
    public string VariantName { get; }
    public bool HasVariant { get; }
    public string TypeToken { get; }
    public string TypeLabel { get; }
    public string QuantityText { get; }
    public string QuantityToken { get; }
    public string QtyBeforeText { get; }
    public string QtyAfterText { get; }
    public string WarehouseName { get; }
    public string CreatedByText { get; }
    public string ReferenceText { get; }
    /// <summary>
    /// True when FormatReference returned anything but the em dash, which means a reference type or
    /// id was present.
    /// </summary>
    public bool HasReference { get; }
    public string LotText { get; }
    public bool HasLot { get; }
    public string ExpiryText { get; }
    public bool HasExpiry { get; }
    public string BatchText { get; }
    public bool HasBatch { get; }
    public string UnitCostText { get; }
    public bool HasUnitCost { get; }
    public string TotalCostText { get; }
    public bool HasTotalCost { get; }
    public string Notes { get; }
    public bool HasNotes { get; }
}

/// <summary>One entry in the by-type summary strip — label + signed net.</summary>
public sealed class MovementTypeChip
{
    public string Label { get; init; } = "";
    /// <summary>
    /// These defaults apply only to chips built without values; RebuildTypeChips sets all four.
    /// </summary>
    public string Token { get; init; } = "neutral";
    public string SignToken { get; init; } = "zero"; // pos | neg | zero
    public string TotalText { get; init; } = "0";
}
