using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Models;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Lists products a page at a time, with search, a category filter, row selection, merge and single
/// or bulk delete; exposes the open merge dialog through ActiveDialog.
/// </summary>
public class ProductsViewModel : ViewModelBase, IDialogHost
{
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    private int _total;
    private int _page = 1;
    private int _lastPage = 1;

    /// <summary>Whether the category filter's <see cref="CategoryOptions"/> have been
    /// fetched yet, so the list only does that once per visit.</summary>
    private bool _categoriesLoaded;

    /// <summary>Cancels an in-flight debounced search when a newer keystroke arrives,
    /// so rapid typing collapses into one request.</summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>Bumped by each <see cref="LoadAsync"/>, so only the latest load applies its results.</summary>
    private int _loadVersion;

    /// <summary>
    /// Raised when the user asks to leave the Products screen. The shell handles
    /// where they land and how focus is restored.
    /// </summary>
    public Action? BackRequested;

    /// <summary>Raised when the user picks a product to inspect, with its id.</summary>
    public Action<string>? OpenDetailRequested;

    /// <summary>
    /// Raised when the user asks to create (id = null) or edit (id set) a product.
    /// The shell then opens the full-page <see cref="ProductFormViewModel"/>.
    /// </summary>
    public Action<string?>? OpenFormRequested;

    /// <summary>Raised when the user asks to open the Categories screen from Products.</summary>
    public Action? OpenCategoriesRequested;

    /// <summary>Raised when the user asks to open the Price List screen from Products.</summary>
    public Action? OpenPriceListRequested;

    public ObservableCollection<ProductListRow> Rows { get; } = new();

    public ProductsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        NewProductCommand = new RelayCommand(_ => OpenFormRequested?.Invoke(null),
            _ => CanCreate);
        OpenCategoriesCommand = new RelayCommand(_ => OpenCategoriesRequested?.Invoke());
        OpenPriceListCommand = new RelayCommand(_ => OpenPriceListRequested?.Invoke());
        // The row cast is not checked, so this command must be bound with a ProductListRow
        // parameter; anything else throws on execute.
        OpenCommand = new RelayCommand(p => OpenDetailRequested?.Invoke((p as ProductListRow)!.Product.Id),
            _ => true);
        EditCommand = new RelayCommand(p => OpenFormRequested?.Invoke((p as ProductListRow)!.Product.Id),
            _ => CanUpdate);
        AskDeleteCommand = new RelayCommand(p => AskDelete(p as ProductListRow), _ => CanDelete);
        AskBulkDeleteCommand = new RelayCommand(_ => AskBulkDelete(), _ => CanDelete && HasSelection);
        CancelDeleteCommand = new RelayCommand(_ => CloseDelete());
        // Fire-and-forget: ConfirmDeleteAsync catches its own API failures and reports them
        // through DeleteError.
        ConfirmDeleteCommand = new RelayCommand(_ => _ = ConfirmDeleteAsync(),
            _ => CanConfirmDelete);

        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        MergeCommand = new RelayCommand(_ => OpenMerge(), _ => CanMerge);
        ClearSelectionCommand = new RelayCommand(_ =>
        {
            foreach (var r in Rows) r.IsSelected = false;
        });

        ToggleCategoryFilterCommand =
            new RelayCommand(_ => CategoryFilterOpen = !CategoryFilterOpen);

        // "All" first, then the server's list, fetched once on the first load
        // (see EnsureCategoriesAsync).
        CategoryOptions = new ObservableCollection<CategoryFilterOption>
        {
            new(string.Empty, "All categories"),
        };
        // Only the "All" option exists here; options fetched later get their PickCommand in
        // EnsureCategoriesAsync.
        foreach (var opt in CategoryOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickCategory(opt.Id));
        }
    }

    // ---- Permission gates (UI hints) ----
    public bool CanCreate => _user.HasPermission("products.create");
    /// <summary>
    /// These only enable or disable commands on this screen; nothing here re-checks them when the
    /// server is called.
    /// </summary>
    public bool CanUpdate => _user.HasPermission("products.update");
    public bool CanDelete => _user.HasPermission("products.delete");

    public ICommand BackCommand { get; }
    public ICommand NewProductCommand { get; }
    public ICommand OpenCategoriesCommand { get; }
    public ICommand OpenPriceListCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand AskBulkDeleteCommand { get; }
    public ICommand CancelDeleteCommand { get; }
    public ICommand ConfirmDeleteCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand MergeCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand ToggleCategoryFilterCommand { get; }

    // ---- Category filter dropdown ----

    public ObservableCollection<CategoryFilterOption> CategoryOptions { get; }

    private string _categoryFilter = "";

    private bool _categoryFilterOpen;

    /// <summary>Whether the category list is expanded. The chip's chevron toggles this;
    /// it's closed whenever a category is picked.</summary>
    public bool CategoryFilterOpen
    {
        get => _categoryFilterOpen;
        set => SetProperty(ref _categoryFilterOpen, value);
    }

    /// <summary>The currently-selected category's name, shown on the filter chip even
    /// while the category list is collapsed.</summary>
    public string CategoryFilterLabel =>
        CategoryOptions.FirstOrDefault(o => o.Id == _categoryFilter)?.Name ?? "All categories";

    /// <summary>Whether a real category (not "All") is selected — drives the chip's
    /// "filtered" accent.</summary>
    public bool CategoryFilterActive => _categoryFilter != string.Empty;

    private void PickCategory(string id)
    {
        CategoryFilterOpen = false;
        // Re-picking the current category only closes the dropdown, with no reload.
        if (_categoryFilter == id) return;

        _categoryFilter = id;
        OnPropertyChanged(nameof(CategoryFilterLabel));
        OnPropertyChanged(nameof(CategoryFilterActive));
        RefreshCategorySelected();

        // A different category means a different result set — back to page 1.
        _page = 1;
        _ = LoadAsync();
    }

    /// <summary>
    /// Keeps each option's highlight in step with the current selection.
    /// </summary>
    private void RefreshCategorySelected()
    {
        foreach (var o in CategoryOptions)
        {
            o.IsSelected = o.Id == _categoryFilter;
        }
    }

    /// <summary>
    /// Fetches the category filter's options the first time they're needed.
    /// </summary>
    private async Task EnsureCategoriesAsync(CancellationToken ct)
    {
        if (_categoriesLoaded) return;
        // Set before the await, so a failed fetch is not retried on later loads and the list stays
        // at "All" only.
        _categoriesLoaded = true;

        // At most 200 categories are offered; any beyond that can't be picked from this filter.
        var cats = await _api.GetCategoriesAsync(perPage: 200, ct).ConfigureAwait(true);
        foreach (var c in cats)
        {
            // A null name shows as "—", but the id still filters correctly.
            var opt = new CategoryFilterOption(c.Id, c.Name ?? "—");
            opt.PickCommand = new RelayCommand(_ => PickCategory(opt.Id));
            CategoryOptions.Add(opt);
        }
        // Newly added options start unselected, so the highlight is reapplied for the current
        // filter.
        RefreshCategorySelected();
    }

    // ---- State ----

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    private string _loadError = "";
    /// <summary>Set when <see cref="LoadAsync"/> hits a transport failure. Rendered
    /// as its own retry-able state rather than as an empty list (which would read
    /// as "no products exist" when the real fault is connectivity).</summary>
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Reads true while the first load is still running only after IsLoading flips back, so the
    /// empty state never flashes mid-load.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    public ObservableCollection<PagerPage> Pages { get; } = new();

    /// <summary>
    /// Shows the first page, the last page and the current page with one neighbour each side, with
    /// an ellipsis over each gap. Example: last = 10, current = 5 gives 1 … 4 5 6 … 10.
    /// </summary>
    private void RebuildPages()
    {
        Pages.Clear();
        int last = _lastPage, current = _page;
        var pages = new SortedSet<int>();
        for (int i = 1; i <= last; i++)
            if (i == 1 || i == last || (i >= current - 1 && i <= current + 1)) pages.Add(i);

        int? prev = null;
        foreach (int p in pages)
        {
            if (prev is int pp && p - pp > 1) Pages.Add(PagerPage.Ellipsis());
            Pages.Add(new PagerPage(p, p == current, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    /// <summary>"Showing 16–30 of 312 results", or "No results" when there's nothing.</summary>
    public string PageInfoText
    {
        get
        {
            if (_total == 0) return "No results";
            // Example: page 2 with 15 rows and a total of 312 gives first = 16, last = 30.
            int first = (_page - 1) * PageSize + 1;
            int last = first + Rows.Count - 1;
            return $"Showing {first:N0}–{last:N0} of {_total:N0} results";
        }
    }
    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null from the binding is stored as an empty string, so an unchanged empty value
            // does not queue another search.
            if (SetProperty(ref _searchText, value ?? string.Empty)) QueueSearch();
        }
    }

    /// <summary>
    /// The returned task is dropped; DebouncedSearchAsync handles its own cancellation.
    /// </summary>
    private void QueueSearch() => DebouncedSearchAsync();

    private async Task DebouncedSearchAsync()
    {
        // The previous source is cancelled but not disposed.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            // A 300 ms pause; each keystroke restarts it, so only the last one in a burst reaches
            // LoadAsync.
            await Task.Delay(300, cts.Token);
            if (cts.Token.IsCancellationRequested) return;

            _page = 1; // a new search starts from the top
            // The same token goes into the load, so a newer keystroke also abandons a request that
            // is already under way.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer keystroke — that search will run instead.
        }
    }

    private void GoToPage(int page)
    {
        // Keeps the target within 1.._lastPage, so the pager can't ask for a page that doesn't
        // exist.
        int target = Math.Clamp(page, 1, _lastPage);
        if (target == _page) return;

        _page = target;
        _ = LoadAsync();
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        int version = ++_loadVersion;
        IsLoading = true;
        // Clears any earlier error so the retry shows as loading rather than as failed.
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));

        try
        {
            await EnsureCategoriesAsync(ct);

            var response = await _api.ListProductsAsync(
                search: string.IsNullOrWhiteSpace(_searchText) ? null : _searchText,
                categoryId: string.IsNullOrEmpty(_categoryFilter) ? null : _categoryFilter,
                page: _page,
                perPage: PageSize,
                ct: ct);

            // A superseded request drops its results, so a slower older response can't overwrite a
            // newer one.
            if (ct.IsCancellationRequested || version != _loadVersion) return;

            _total = response.Total;
            // The server may report 0 pages for an empty result; 1 keeps paging and the clamp
            // below valid.
            _lastPage = Math.Max(1, response.LastPage);
            // A current page of 0 or less from the server keeps the requested page; either way the
            // value is clamped to the valid range.
            _page = Math.Clamp(response.CurrentPage <= 0 ? _page : response.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (var p in response.Data) Rows.Add(NewRow(p));
            // The old rows and their selection are gone, so the selection-derived properties must
            // be raised again.
            OnSelectionChanged();
        }
        catch (OperationCanceledException)
        {
            // A newer search superseded this one.
        }
        catch (SeldarixApiException ex)
        {
            LoadError = ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load products. Check the connection and try again.";
        }
        finally
        {
            if (version == _loadVersion) IsLoading = false;
            // Runs on success, failure and cancellation alike, so the pager and counts always
            // match the latest state.
            RaiseListChanged();
        }
    }

    /// <summary>
    /// Rebuilds the pager, re-raises the list-derived properties and asks WPF to
    /// requery command state, since nothing else re-evaluates <c>CanExecute</c>
    /// when, say, <see cref="IsLoading"/> flips.
    /// </summary>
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

    // ---- Selection ----

    public int SelectedCount => Rows.Count(r => r.IsSelected);
    public bool HasSelection => SelectedCount > 0;
    public bool CanMerge => CanDelete && SelectedCount >= 2;

    /// <summary>Tri-state (null = some). Select all / none, never partial.</summary>
    public bool? AllSelected
    {
        // Nothing selected gives false, every row gives true, and anything between gives null; an
        // empty list counts as false.
        get => SelectedCount == 0 ? (bool?)false : SelectedCount == Rows.Count ? true : null;
        set
        {
            // Setting null, as well as false, clears every row.
            foreach (var r in Rows) r.IsSelected = value == true;
        }
    }

    private ProductListRow NewRow(Product p)
    {
        var row = new ProductListRow(p);
        // Each row reports its own selection change, so counts and command state follow checkbox
        // clicks.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProductListRow.IsSelected)) OnSelectionChanged();
        };
        return row;
    }

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(CanMerge));
        CommandManager.InvalidateRequerySuggested();
    }

    private MergeProductsDialogViewModel? _mergeDialog;

    public object? ActiveDialog => _mergeDialog;

    private MergeProductsDialogViewModel? MergeDialog
    {
        get => _mergeDialog;
        set { if (SetProperty(ref _mergeDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenMerge()
    {
        if (!CanMerge) return;

        // Captured when the dialog opens; later selection changes don't alter what is merged.
        var picked = Rows.Where(r => r.IsSelected).Select(r => r.Product).ToList();
        var dialog = new MergeProductsDialogViewModel(picked);
        dialog.Cancel  = () => MergeDialog = null;
        dialog.Confirm = () => _ = MergeAsync(dialog);
        MergeDialog = dialog;
    }

    private async Task MergeAsync(MergeProductsDialogViewModel dialog)
    {
        var target = dialog.Target;
        // Guards against a second confirm while a merge is already in flight.
        if (target is null || dialog.IsBusy) return;

        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            // Every picked product except the target is sent as a source to merge into it.
            var ids = dialog.Options.Where(o => o.Product.Id != target.Id)
                .Select(o => o.Product.Id).ToList();
            await _api.MergeProductsAsync(target.Id, ids);
            MergeDialog = null;
            await LoadAsync();
        }
        catch (SeldarixApiException ex) { dialog.ErrorMessage = ex.Message; }
        catch (Exception) { dialog.ErrorMessage = "Couldn't reach the server to merge these products."; }
        finally { dialog.IsBusy = false; }
    }

    private ProductListRow? _deleteTarget;
    public ProductListRow? DeleteTarget
    {
        get => _deleteTarget;
        private set
        {
            if (SetProperty(ref _deleteTarget, value))
            {
                RefreshDeleteState();
                DeleteError = "";
            }
        }
    }
    /// <summary>
    /// True for either flow: a single row target or a pending bulk delete.
    /// </summary>
    public bool HasDeleteTarget => _deleteTarget is not null || _bulkCount > 0;

    /// <summary>
    /// How many products the open bulk delete confirmation will remove — <c>0</c> for a
    /// single-product delete, set by <see cref="AskBulkDelete"/> otherwise.
    /// </summary>
    private int _bulkCount;

    /// <summary>
    /// Whether the bulk delete already finished and left skipped products to report,
    /// so only "Close" remains. Affects both <see cref="CanConfirmDelete"/> and the
    /// cancel button's label.
    /// </summary>
    private bool _bulkDone;

    private bool _isDeleting;
    private string _deleteError = "";

    /// <summary>IDs awaiting a bulk delete, captured by <see cref="AskBulkDelete"/>.</summary>
    private List<string> _bulkIds = new();
    /// <summary>
    /// Disabled after a bulk delete that left skipped items, since the dialog then only reports
    /// results.
    /// </summary>
    public bool CanConfirmDelete => HasDeleteTarget && !_bulkDone && !IsDeleting;

    /// <summary>"Cancel" until the bulk delete has already done its work, then "Close".</summary>
    public string DeleteCancelLabel => _bulkDone ? "Close" : "Cancel";
    public string DeleteTitle
    {
        get
        {
            if (_bulkCount > 0)
            {
                return _bulkDone ? "Delete results" : $"Delete {_bulkCount} product{(_bulkCount == 1 ? "" : "s")}?";
            }

            return "Delete product?";
        }
    }
    public string DeleteMessage
    {
        get
        {
            if (_bulkCount > 0)
            {
                return _bulkDone
                    ? ""
                    : "Products with active orders or stock are skipped. Products with history are archived; the rest are removed permanently.";
            }

            return "This permanently removes " + _deleteTarget?.Name +
                   ". A product with active orders or stock can't be deleted — set it Inactive instead.";
        }
    }
    public bool IsDeleting { get => _isDeleting; private set { if (SetProperty(ref _isDeleting, value)) RefreshDeleteState(); } }
    public string DeleteError
    {
        get => _deleteError;
        private set { if (SetProperty(ref _deleteError, value)) OnPropertyChanged(nameof(HasDeleteError)); }
    }
    public bool HasDeleteError => !string.IsNullOrEmpty(_deleteError);

    private void RefreshDeleteState()
    {
        OnPropertyChanged(nameof(HasDeleteTarget));
        OnPropertyChanged(nameof(CanConfirmDelete));
        OnPropertyChanged(nameof(DeleteCancelLabel));
        OnPropertyChanged(nameof(DeleteTitle));
        OnPropertyChanged(nameof(DeleteMessage));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Closes whatever delete flow is open, single or bulk.</summary>
    private void CloseDelete()
    {
        _bulkCount = 0;
        _bulkDone = false;
        // A new list rather than Clear, so the ids from an earlier bulk delete can't be resent.
        _bulkIds = new List<string>();

        // Assigning DeleteTarget already raises the dialog state and clears the error; the else
        // branch does that work when there is no single target.
        if (_deleteTarget is not null) DeleteTarget = null;
        else
        {
            RefreshDeleteState();
            DeleteError = "";
        }
    }

    /// <summary>Snapshots the selected rows' ids and opens the bulk delete
    /// confirmation.</summary>
    private void AskBulkDelete()
    {
        _bulkIds = Rows.Where(r => r.IsSelected).Select(r => r.Product.Id).ToList();
        _bulkCount = _bulkIds.Count;
        _bulkDone = false;
        DeleteError = "";
        RefreshDeleteState();
    }

    private void AskDelete(ProductListRow? row)
    {
        if (row is not null) DeleteTarget = row;
    }

    private async Task ConfirmDeleteAsync()
    {
        if (!CanConfirmDelete) return;

        // A null target here means the bulk flow is open, since CanConfirmDelete has already
        // passed.
        var row = DeleteTarget;

        IsDeleting = true;
        DeleteError = "";
        try
        {
            if (row is null)
            {
                var result = await _api.BulkDeleteProductsAsync(_bulkIds);
                // The list is reloaded before the result is judged, so deleted rows vanish even
                // when some were skipped.
                await LoadAsync();

                // A partial outcome — some products skipped by the active-orders/stock
                // rule — gets shown rather than the whole dialog closing on a
                // success that wasn't one.
                if (result.Skipped.Count == 0)
                {
                    CloseDelete();
                    return;
                }

                _bulkDone = true;
                // The server message comes first, then one bulleted line per skipped product with
                // its reason.
                DeleteError = result.Message + "\n" +
                              string.Join("\n", result.Skipped.Select(s => "• " + s.Name + " — " + s.Reason));
                RefreshDeleteState();
                return;
            }

            await _api.DeleteProductAsync(row.Product.Id);
            // The dialog closes before the reload, so a failed reload shows in LoadError and not
            // as a delete error.
            DeleteTarget = null;
            await LoadAsync();
        }
        catch (SeldarixApiException ex) { DeleteError = ex.Message; }
        catch (Exception) { DeleteError = "Couldn't reach the server to delete this product."; }
        finally { IsDeleting = false; }
    }
}

/// <summary>One entry in <see cref="ProductsViewModel"/>'s category filter dropdown.</summary>
public class CategoryFilterOption : ViewModelBase
{
    private bool _isSelected;

    public CategoryFilterOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
    public ICommand? PickCommand { get; set; }

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
