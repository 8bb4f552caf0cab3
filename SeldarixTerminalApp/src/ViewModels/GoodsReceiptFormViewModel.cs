using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Back-office goods receiving — mirrors the web ReceiveStockModal (which
/// also creates products on the fly): a product-search bar adds lines from
/// the catalogue, or opens a blank product form for a barcode that isn't in
/// the catalogue yet. The shared Stock-In Entry (<see cref="AddStockEntryViewModel"/>)
/// prices each line. Save draft keeps the receipt pending; Confirm records
/// it and raises stock, pushing each barcode's tier prices back to the
/// catalogue.
/// </summary>
public sealed class GoodsReceiptFormViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public Action<string>? Applied;
    public Action? Cancelled;

    /// <summary>Receipt being edited; set once the receipt has been saved.</summary>
    public string? ReceiptId { get; private set; }
    public bool IsEdit { get; }
    public string Title => IsEdit ? "Edit Goods Receipt" : "New Goods Receipt";
    public bool CanReceive => _user.HasPermission("inventory.receive");
    public bool CanCreateProduct => _user.HasPermission("products.create");

    public GoodsReceiptFormViewModel(SeldarixApiClient api, ApiUser user, string? receiptId = null)
    {
        _api = api;
        _user = user;
        ReceiptId = receiptId;
        IsEdit = !string.IsNullOrEmpty(receiptId);
        _receivedDate = DateTime.Today;
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        SaveDraftCommand = new RelayCommand(_ => _ = SaveAsync(confirm: false), _ => CanSave);
        ConfirmCommand = new RelayCommand(_ => _ = SaveAsync(confirm: true), _ => CanSave);
        CreateProductCommand = new RelayCommand(_ => OpenNewProductEntry());
        PickResultCommand = new RelayCommand(p => OpenProductEntryAsync(p as ReceiptSearchRow));
        EditItemCommand = new RelayCommand(p => EditItemAsync(p as ReceiptItemRow));
        RemoveItemCommand = new RelayCommand(p => RemoveItem(p as ReceiptItemRow));
        PickSupplierCommand = new RelayCommand(p => PickSupplier(p as SupplierSuggestion));
        CreateSupplierCommand = new RelayCommand(_ => OpenSupplierForm());
        // Totals/footer follow line changes wherever they come from (add,
        // edit, dev test fill) — not just our own commit path.
        Items.CollectionChanged += (_, _) => RaiseTotals();
    }
    public ICommand CancelCommand { get; }
    public RelayCommand SaveDraftCommand { get; }
    public RelayCommand ConfirmCommand { get; }
    public ICommand CreateProductCommand { get; }
    public ICommand PickResultCommand { get; }
    public ICommand EditItemCommand { get; }
    public ICommand RemoveItemCommand { get; }

    // ---- Header fields ----

    private DateTime? _receivedDate;
    public DateTime? ReceivedDate
    {
        get => _receivedDate;
        set { if (SetProperty(ref _receivedDate, value)) RaiseSave(); }
    }

    private string _supplier = "";
    public string Supplier
    {
        get => _supplier;
        set
        {
            if (!SetProperty(ref _supplier, value ?? "")) return;
            // Typing a new name clears the link — a fresh supplier is created on save.
            if (_suppressSupplierSearch) return;
            // Any edit to the name drops the link, so a receipt never carries an id whose name no
            // longer matches what is shown.
            SupplierId = "";
            _ = DebouncedSupplierSearchAsync();
        }
    }

    private bool _suppressSupplierSearch;

    // ---- Supplier picker (search existing or create a new one) ----

    /// <summary>Id of the supplier the receipt is linked to; empty = a typed
    /// name that becomes a new supplier on save.</summary>
    private string _supplierId = "";
    public string SupplierId
    {
        get => _supplierId;
        private set { if (SetProperty(ref _supplierId, value)) OnPropertyChanged(nameof(HasSupplierId)); }
    }
    public bool HasSupplierId => _supplierId.Length > 0;

    public ObservableCollection<SupplierSuggestion> SupplierResults { get; } = new();

    private bool _showSupplierResults;
    public bool ShowSupplierResults
    {
        get => _showSupplierResults;
        private set => SetProperty(ref _showSupplierResults, value);
    }

    private bool _canCreateSupplier;
    public bool CanCreateSupplier
    {
        get => _canCreateSupplier;
        private set => SetProperty(ref _canCreateSupplier, value);
    }
    public string CreateSupplierLabel => $"Create new supplier “{_supplier.Trim()}”";

    private CancellationTokenSource? _supplierCts;

    public ICommand PickSupplierCommand { get; }
    public ICommand CreateSupplierCommand { get; }

    /// <summary>Close the dropdown (focus left the field); an in-flight
    /// search no longer gets to reopen it.</summary>
    public void CloseSupplierResults()
    {
        _supplierCts?.Cancel();
        ShowSupplierResults = false;
    }

    private async Task DebouncedSupplierSearchAsync()
    {
        _supplierCts?.Cancel();
        var cts = new CancellationTokenSource();
        _supplierCts = cts;
        try
        {
            // Each keystroke cancels the previous wait, so only the query still present after 250
            // ms of quiet reaches the server.
            await Task.Delay(250, cts.Token);
            var q = _supplier.Trim();
            if (q.Length == 0)
            {
                SupplierResults.Clear();
                ShowSupplierResults = false;
                return;
            }
            var page = await _api.ListSuppliersAsync(q, true, 1, 8, cts.Token)
                .ConfigureAwait(true);
            // A newer keystroke or a focus loss may have cancelled this search while the request
            // was in flight; without this check a stale page would overwrite newer results or
            // reopen a closed dropdown.
            if (cts.Token.IsCancellationRequested) return;
            SupplierResults.Clear();
            foreach (var s in page.Data) SupplierResults.Add(new SupplierSuggestion(s));
            var exact = page.Data.Any(s =>
                string.Equals(s.Name, q, StringComparison.OrdinalIgnoreCase));
            // The create option is offered only when no result matches the typed name ignoring
            // case, so "acme" does not offer to duplicate an existing "ACME".
            CanCreateSupplier = CanReceive && !exact;
            OnPropertyChanged(nameof(CreateSupplierLabel));
            ShowSupplierResults = SupplierResults.Count > 0 || CanCreateSupplier;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            SupplierResults.Clear();
            ShowSupplierResults = false;
        }
    }

    private void SelectSupplier(Supplier s)
    {
        // Setting Supplier normally clears SupplierId and starts a new search; the flag stops that
        // so picking a row keeps the link and the id assigned next survives.
        _suppressSupplierSearch = true;
        try { Supplier = s.Name; }
        finally { _suppressSupplierSearch = false; }
        SupplierId = s.Id;
        CloseSupplierResults();
    }

    private void PickSupplier(SupplierSuggestion? row)
    {
        if (row != null) SelectSupplier(row.Supplier);
    }

    private void OpenSupplierForm()
    {
        var name = _supplier.Trim();
        CloseSupplierResults();
        var dialog = new SupplierFormViewModel(_api, null, name)
        {
            Cancelled = () => ActiveDialog = null,
            Applied = saved =>
            {
                ActiveDialog = null;
                SelectSupplier(saved);
            },
        };
        ActiveDialog = dialog;
        _ = dialog.InitializeAsync();
    }

    private string _reference = "";
    public string Reference
    {
        get => _reference;
        set => SetProperty(ref _reference, value);
    }

    private string _notes = "";
    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public ObservableCollection<WarehouseRow> Warehouses { get; } = new();

    private string _warehouseId = "";
    public string WarehouseId
    {
        get => _warehouseId;
        set { if (SetProperty(ref _warehouseId, value)) RaiseSave(); }
    }

    // ---- Product search (add a line from the catalogue) ----

    private string _query = "";
    public string Query
    {
        get => _query;
        set
        {
            if (SetProperty(ref _query, value ?? ""))
            {
                OnPropertyChanged(nameof(HasQuery));
                OnPropertyChanged(nameof(CreateProductLabel));
                QueueSearch();
            }
        }
    }
    public bool HasQuery => _query.Trim().Length > 0;
    public string CreateProductLabel => $"Create new product “{_query.Trim()}”";

    private bool _showResults;
    public bool ShowResults
    {
        get => _showResults;
        private set => SetProperty(ref _showResults, value);
    }

    private bool _noResults;
    public bool NoResults
    {
        get => _noResults;
        private set => SetProperty(ref _noResults, value);
    }

    public ObservableCollection<ReceiptSearchRow> Results { get; } = new();

    private int _selectedIndex = -1;
    private CancellationTokenSource? _searchCts;

    private void QueueSearch()
    {
        // Debounce: wait for a pause in typing before querying.
        _ = DebouncedSearchAsync();
    }

    private async Task DebouncedSearchAsync()
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            // The product search waits 280 ms without a new keystroke before querying.
            await Task.Delay(280, cts.Token);
            if (cts.Token.IsCancellationRequested) return;
            await SearchAsync(cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    private async Task SearchAsync(CancellationToken ct)
    {
        var q = _query.Trim();
        if (q.Length == 0)
        {
            Results.Clear();
            ShowResults = false;
            NoResults = false;
            return;
        }
        try
        {
            var page = await _api.ListProductsAsync(q, null, null, 1, 30, null, null, null, ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested) return;
            Results.Clear();
            foreach (var p in page.Data) Results.Add(new ReceiptSearchRow(p));
            NoResults = Results.Count == 0;
            // The first row is highlighted so Enter right after a search picks it.
            SetHighlight(Results.Count > 0 ? 0 : -1);
            ShowResults = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            Results.Clear();
            SetHighlight(-1);
            NoResults = true;
            ShowResults = true;
        }
    }

    /// <summary>Move keyboard highlight within the results (wraps).</summary>
    public void MoveSelection(int delta)
    {
        if (Results.Count == 0) return;
        var i = _selectedIndex + delta;
        // Wraps both ends: moving up from the first row lands on the last, down from the last
        // lands on the first.
        if (i < 0) i = Results.Count - 1;
        else if (i >= Results.Count) i = 0;
        SetHighlight(i);
    }

    /// <summary>Pick the highlighted result; falls back to the first result;
    /// with no results and create permission, opens a new-product form prefilled
    /// with the typed text (web behaviour).</summary>
    public void CommitHighlighted()
    {
        if (!ShowResults) return;
        // The highlight can point past the list after results change, so it is range-checked
        // before use.
        if (_selectedIndex >= 0 && _selectedIndex < Results.Count)
        {
            _ = OpenProductEntryAsync(Results[_selectedIndex]);
            return;
        }
        if (Results.Count > 0)
        {
            _ = OpenProductEntryAsync(Results[0]);
            return;
        }
        if (NoResults && CanCreateProduct) OpenNewProductEntry();
    }

    public ReceiptSearchRow? SelectedResult =>
        _selectedIndex >= 0 && _selectedIndex < Results.Count ? Results[_selectedIndex] : null;

    private void SetHighlight(int index)
    {
        for (var i = 0; i < Results.Count; i++) Results[i].IsHighlighted = i == index;
        _selectedIndex = index;
    }

    // ---- Dialog ----

    private object? _activeDialog;
    /// <summary>Stock-In Entry dialog, or null.</summary>
    public object? ActiveDialog
    {
        get => _activeDialog;
        private set => SetProperty(ref _activeDialog, value);
    }

    private int? _editIndex;
    private int _searchFocusTrigger;
    /// <summary>Bumps on every dialog close so the view can re-focus the
    /// search bar for fast scanner/keyboard workflow.</summary>
    public int SearchFocusTrigger
    {
        get => _searchFocusTrigger;
        private set => SetProperty(ref _searchFocusTrigger, value);
    }

    /// <summary>Close the results popup (focus left the field) without
    /// discarding the typed query.</summary>
    public void CloseSearchResults()
    {
        _searchCts?.Cancel();
        ShowResults = false;
    }

    /// <summary>Focus returned to the search box with a query remembered —
    /// bring the previous results back (as of the current catalogue).</summary>
    public void ReopenSearchResults()
    {
        if (!ShowResults && HasQuery) QueueSearch();
    }

    /// <summary>Esc in the search box: forget the query entirely.</summary>
    public void CancelSearch() => DismissSearch();

    private void DismissSearch()
    {
        Query = "";
        Results.Clear();
        _selectedIndex = -1;
        ShowResults = false;
        NoResults = false;
    }

    private async Task OpenProductEntryAsync(ReceiptSearchRow? row)
    {
        if (row == null) return;
        // The search is cleared before the product loads, so a failed load leaves an empty search
        // bar rather than the old results.
        DismissSearch();
        try
        {
            var product = await _api.GetProductAsync(row.ProductId).ConfigureAwait(true);
            _editIndex = null;
            OpenEntry(AddStockEntryViewModel.ForProduct(
                _api, product, _levels, _categories, _units, editing: null));
        }
        catch (Exception)
        {
            // Couldn't load the product — stay on search.
        }
    }

    private void OpenNewProductEntry()
    {
        if (!CanCreateProduct) return;
        var typed = _query.Trim();
        DismissSearch();
        _editIndex = null;
        OpenEntry(AddStockEntryViewModel.ForNewProduct(_api, typed, _levels, _categories, _units));
    }

    private async Task EditItemAsync(ReceiptItemRow? row)
    {
        if (row == null) return;
        try
        {
            var product = await _api.GetProductAsync(row.Item.ProductId).ConfigureAwait(true);
            // The index is taken after the product loads, so it reflects the list as it stands
            // when the dialog opens.
            _editIndex = Items.IndexOf(row);
            OpenEntry(AddStockEntryViewModel.ForProduct(
                _api, product, _levels, _categories, _units, editing: row.Item));
        }
        catch (Exception)
        {
            // Couldn't load the product — leave the line untouched.
        }
    }

    private void OpenEntry(AddStockEntryViewModel dialog)
    {
        dialog.Committed += CommitEntry;
        dialog.Cancelled += CloseDialog;
        ActiveDialog = dialog;
    }

    private void CommitEntry(ReceiptDraftItem item)
    {
        var row = new ReceiptItemRow(item, EditItemCommand, RemoveItemCommand);
        // An edit index is used only while still in range; if the edited row was removed
        // meanwhile, the committed line is appended instead of replacing a different row.
        if (_editIndex is int i && i >= 0 && i < Items.Count)
            Items[i] = row;
        else
            Items.Add(row);
        _editIndex = null;
        CloseDialog();
        RaiseTotals();
    }

    private void CloseDialog()
    {
        ActiveDialog = null;
        SearchFocusTrigger++;
    }

    // ---- Entry table / footer ----

    public ObservableCollection<ReceiptItemRow> Items { get; } = new();

    public bool HasItems => Items.Count > 0;
    public bool NoItems => Items.Count == 0;
    public bool NoEntry => Items.Count == 0;
    public string ItemCountText => $"{Items.Count} item{(Items.Count == 1 ? "" : "s")}";
    public string ItemCount => Items.Count.ToString(CultureInfo.InvariantCulture);
    public string TotalQtyText =>
        Items.Sum(i => i.Item.BaseQty).ToString("N0", CultureInfo.InvariantCulture);
    public string SubtotalText =>
        // LineTotal is already rounded to centavos at construction.
        Money(Items.Sum(i => i.Item.LineTotal));

    private void RemoveItem(ReceiptItemRow? row)
    {
        // Reindex runs even when the row was null; the collection change also triggers
        // RaiseTotals, which renumbers again.
        if (row != null) Items.Remove(row);
        Reindex();
    }

    /// <summary>Number the rows from 1.</summary>
    private void Reindex()
    {
        for (var i = 0; i < Items.Count; i++) Items[i].SetIndex(i + 1);
    }

    private void RaiseTotals()
    {
        // Row numbers follow list position and so are rebuilt on every change, including
        // replacement by an edit.
        Reindex();
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(NoItems));
        OnPropertyChanged(nameof(NoEntry));
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(ItemCountText));
        OnPropertyChanged(nameof(TotalQtyText));
        OnPropertyChanged(nameof(SubtotalText));
        RaiseSave();
    }

    // ---- Save ----

    public bool CanSave =>
        !IsSaving && CanReceive
        && ReceivedDate != null
        && !string.IsNullOrEmpty(WarehouseId)
        && Items.Count > 0;

    private void RaiseSave()
    {
        OnPropertyChanged(nameof(CanSave));
        // The save commands use CanSave as their CanExecute, and WPF rechecks that only when
        // asked; without this the buttons stay stale after a field changes.
        CommandManager.InvalidateRequerySuggested();
    }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            if (SetProperty(ref _isSaving, value))
            {
                OnPropertyChanged(nameof(BusyText));
                RaiseSave();
            }
        }
    }

    // ---- Loading state ----

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
                RaiseSave();
        }
    }

    public string BusyText => _confirming ? "Confirming…" : "Saving…";

    private bool _confirming;

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private async Task SaveAsync(bool confirm)
    {
        if (!CanSave) return;
        _confirming = confirm;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            var request = BuildRequest();
            // An id from edit mode or an earlier save in this dialog means update; otherwise a new
            // receipt is created.
            var receipt = !string.IsNullOrEmpty(ReceiptId)
                ? await _api.UpdateGoodsReceiptAsync(ReceiptId!, request, default)
                : await _api.CreateGoodsReceiptAsync(request, default);
            ReceiptId = receipt.Id; // confirm below targets the saved draft

            // Confirming is a second call on the receipt just created or updated above; if that
            // call throws, the receipt stays saved as a draft and ReceiptId already points at it,
            // so a retry updates rather than duplicates it.
            if (confirm)
            {
                // Repricing BEFORE stock lands: the confirm route backfills zero
                // costs from the product's current cost price, so a barcode picked
                // from the catalogue must carry its new cost before the stock-in —
                // else it values at the old cost (matches web applyBarcodeUpdate).
                await PushTierPricesAsync();
                await _api.ConfirmGoodsReceiptAsync(receipt.Id, default);
            }
            Applied?.Invoke(confirm ? "Goods receipt confirmed — stock updated" : "Draft receipt saved");
        }
        catch (SeldarixApiException ex)
        {
            // Server validation messages are flattened into one line; other API errors show their
            // own message.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errors
                ? string.Join(" ", errors.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save this receipt.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>Stock-in repricing: push changed tier prices to the catalogue
    /// (first entered tier → base price, per product — later lines win).</summary>
    private async Task PushTierPricesAsync()
    {
        // Only lines flagged to push tiers with a product id take part; for a product on several
        // lines the last line wins, so each product is updated once, e.g. lines A(₱10), B, A(₱12)
        // give A at ₱12.
        var updates = Items.Select(r => r.Item)
            .Where(i => i.PushTiers && !string.IsNullOrEmpty(i.ProductId))
            .GroupBy(i => i.ProductId!)
            .Select(g => g.Last())
            .ToList();
        foreach (var item in updates)
        {
            try
            {
                // The full product is fetched again so the update carries current server values
                // for every field, not whatever the line held.
                var product = await _api.GetProductAsync(item.ProductId!);
                var update = BuildProductPriceUpdate(product, item);
                await _api.UpdateProductAsync(item.ProductId!, update);
            }
            catch (Exception)
            {
                // Best-effort, like the web flow — the receipt line keeps the price.
            }
        }
    }

    /// <summary>Rebuild the edit request from the full product detail (never
    /// submit from list-row defaults): CostPrice is kept from the product,
    /// the first-tier price is the new base (SellingPrice), and only the
    /// entered tiers are sent as PriceLevels (empty tiers keep the server's).</summary>
    private static UpsertProductRequest BuildProductPriceUpdate(Product p, ReceiptDraftItem item)
    {
        var request = new UpsertProductRequest
        {
            Name = p.Name,
            Sku = p.Sku,
            Barcode = p.Barcode,
            Type = string.IsNullOrWhiteSpace(p.Type) ? "physical" : p.Type,
            CategoryId = string.IsNullOrEmpty(p.CategoryId) ? null : p.CategoryId,
            TaxClass = string.IsNullOrWhiteSpace(p.TaxClass) ? "vatable" : p.TaxClass,
            Description = p.Description,
            ImageUrl = p.ImageUrl,
            CostPrice = p.CostPrice.GetValueOrDefault(),
            SellingPrice = item.BaseTierPrice,
            Mrp = p.Mrp,
            BaseUnit = string.IsNullOrWhiteSpace(p.BaseUnit) ? "pcs" : p.BaseUnit,
            PurchasePackUnit = p.PurchasePackUnit,
            PurchasePackSize = p.PurchasePackSize.GetValueOrDefault(1),
            IsTrackable = p.IsTrackable,
            TrackBatches = p.TrackBatches,
            IsActive = p.IsActive,
        };
        // Tiers with an empty level id are dropped; when no tiers remain, PriceLevels stays unset.
        var tiers = item.TierPrices
            .Where(kv => kv.Key.Length > 0)
            .Select(kv => new PriceLevelInput { PriceLevelId = kv.Key, Price = kv.Value })
            .ToList();
        if (tiers.Count > 0) request.PriceLevels = tiers;
        return request;
    }

    private UpsertGoodsReceiptRequest BuildRequest()
    {
        return new UpsertGoodsReceiptRequest
        {
            // Linked supplier (searched/created) — else a typed name that the
            // server resolves to an existing supplier or creates one.
            SupplierId = string.IsNullOrEmpty(SupplierId) ? null : SupplierId,
            SupplierName = string.IsNullOrWhiteSpace(Supplier) ? null : Supplier.Trim(),
            ReferenceNo = string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim(),
            ReceivedDate = (ReceivedDate ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            WarehouseId = WarehouseId,
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
            Items = Items.Select(r => r.Item).Select(i => new GoodsReceiptItemRequest
            {
                ProductId = i.ProductId,
                Quantity = i.Qty,
                UnitCost = i.Cost,
                // Line unit choice (web stockRecLines): display label is what
                // the receipt shows (history live-resolves too).
                Unit = string.IsNullOrWhiteSpace(i.UnitLabel) ? null : i.UnitLabel,
                ReceiptUom = i.UnitMode,
                PackSize = i.UnitMode == "pack" ? i.PackSize : null,
                LotNumber = string.IsNullOrWhiteSpace(i.Lot) ? null : i.Lot,
                ExpiryDate = i.Expiry,
                Barcode = i.Barcode,
            }).ToList(),
        };
    }

    // ---- Load ----

    private List<PriceLevelRef> _levels = new();
    private List<CategoryRef> _categories = new();
    private List<UnitOption> _units = new();

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // The lookups start together and are awaited afterwards, so they load in parallel; the
            // existing receipt is fetched meanwhile.
            var warehousesTask = _api.ListWarehousesAsync(true);
            // Without the price-levels module no levels are requested and the entry dialog gets an
            // empty list.
            var levelsTask = _user.HasModule("price_levels")
                ? _api.GetPriceLevelsAsync()
                : Task.FromResult(new List<PriceLevelRef>());
            var categoriesTask = _api.GetCategoriesAsync(200);
            var unitsTask = _api.GetUnitsAsync();
            GoodsReceipt? existing = null;
            if (IsEdit) existing = await _api.GetGoodsReceiptAsync(ReceiptId!);
            var warehouses = await warehousesTask;
            _levels = await levelsTask;
            _categories = await categoriesTask;
            var units = await unitsTask;
            _units = BuildUnitOptions(units);

            Warehouses.Clear();
            foreach (var w in warehouses) Warehouses.Add(w);
            // Single warehouse: preselect it so most shops never touch the picker.
            if (string.IsNullOrEmpty(WarehouseId) && Warehouses.Count == 1)
                WarehouseId = Warehouses[0].Id;

            // Populate runs after the lookups so the stored warehouse id can match an entry in
            // Warehouses.
            if (existing != null) Populate(existing);
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't load the receiving form. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            RaiseSave();
            // Runs even when loading fails, so the search bar still takes focus.
            SearchFocusTrigger++;
        }
    }

    /// <summary>Unit choices: "none" first, then the active units; pcs is
    /// inserted second when no unit provides it.</summary>
    private static List<UnitOption> BuildUnitOptions(List<UnitRef> units)
    {
        // "none" is always first; pcs goes at index 1 only when no active unit is named pcs.
        var options = new List<UnitOption> { new("none", "None — sold as-is", null) };
        foreach (var u in units.Where(u => u.IsActive && !string.IsNullOrWhiteSpace(u.Name)))
        {
            options.Add(new UnitOption(u.Name, u.Name, u.DefaultContentUnit));
        }
        if (options.All(o => o.Value != "pcs"))
            options.Insert(1, new UnitOption("pcs", "pcs", null));
        return options;
    }

    private void Populate(GoodsReceipt r)
    {
        // Fields are written straight to their backing fields so the setters don't clear the
        // supplier link or start a supplier search; the change notices are raised together below.
        _receivedDate = r.ReceivedDate ?? DateTime.Today;
        _supplier = r.SupplierName ?? "";
        _supplierId = r.SupplierId ?? "";
        _reference = r.ReferenceNo ?? "";
        _notes = r.Notes ?? "";
        _warehouseId = r.WarehouseId ?? "";
        Items.Clear();
        foreach (var it in r.Items)
        {
            var draft = new ReceiptDraftItem
            {
                ProductId = it.ProductId ?? "",
                Name = it.Product?.Name ?? it.Description ?? "—",
                // Edit loads what the txn stored, never a zeroed object.
                Sku = it.Product?.Sku ?? it.Sku ?? "",
                Barcode = it.Barcode,
                BaseUnit = it.Unit ?? "",
                PackLabel = it.Unit ?? "",
                // count × factor lets Unit switch between pcs/pack.
                PackSize = it.PackSize ?? 1m,
                Cost = it.UnitCost,
                Qty = it.Quantity,
                // Resume the saved line unit (not reset to pcs).
                UnitMode = string.IsNullOrWhiteSpace(it.ReceiptUom) ? "base" : it.ReceiptUom!,
                UnitLabel = it.Unit ?? "",
                Lot = it.LotNumber ?? "",
                Expiry = it.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                BaseQty = string.Equals(it.ReceiptUom, "pack", StringComparison.OrdinalIgnoreCase)
                    ? it.Quantity * (it.PackSize ?? 1m) : it.Quantity,
                // Same rounded arithmetic as the dialog's Amount → the restored
                // Subtotal can't disagree with the editable Amount.
                LineTotal = Math.Round(it.UnitCost * it.Quantity, 2, MidpointRounding.AwayFromZero),
                // Price setup not loaded this session — summary shows blanks.
                RetailPriceText = "—",
                TierCountText = "",
            };
            Items.Add(new ReceiptItemRow(draft, EditItemCommand, RemoveItemCommand));
        }
        OnPropertyChanged(nameof(ReceivedDate));
        OnPropertyChanged(nameof(Supplier));
        OnPropertyChanged(nameof(SupplierId));
        OnPropertyChanged(nameof(HasSupplierId));
        OnPropertyChanged(nameof(Reference));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(WarehouseId));
        RaiseTotals();
    }

    /// <summary>
    /// Group separators and two decimals in the invariant culture, e.g. 1234.5 shows as ₱1,234.50.
    /// </summary>
    private static string Money(decimal n) => "₱" + n.ToString("N2", CultureInfo.InvariantCulture);
}
