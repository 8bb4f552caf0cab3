/*
 * Drives a paged supplier list with search, create/edit, and delete. Search edits trigger a 300 ms
 * debounced reload that cancels any pending or in-flight search and restarts at page 1, while
 * pager and refresh commands call LoadAsync directly. LoadAsync stamps each call with a version
 * and drops responses that a newer call has superseded. It then rebuilds the rows, the page bounds
 * and the pager entries. Create and edit show a SupplierFormViewModel as ActiveDialog, and its
 * Applied callback closes the dialog, notifies and reloads. Deletion takes two steps: AskDelete
 * picks the target, and ConfirmDeleteAsync removes it and reloads.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// List / search / create-edit / delete the supplier master.
///
/// Server-side search (debounced, cancel-superseded — no eager full pull) and 15 rows/page
/// with an ellipsis pager box.
/// </summary>
public class SuppliersViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// Used both as the request's page size and in PageInfoText's range arithmetic, so the two
    /// always agree.
    /// </summary>
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public SuppliersViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;
        NewSupplierCommand = new RelayCommand(_ => OpenForm(null), _ => CanCreate);
        // The command parameter is expected to be a SupplierRow; its Supplier.Id tells the form
        // which record to fetch.
        EditCommand = new RelayCommand(p => OpenForm((p as SupplierRow)!.Supplier.Id), _ => CanUpdate);
        AskDeleteCommand = new RelayCommand(p => AskDelete(p as SupplierRow), _ => CanDelete);
        CancelDeleteCommand = new RelayCommand(_ => DeleteTarget = null);
        // Enabled only while a target is chosen and no delete is running; the DeleteTarget and
        // IsDeleting setters invalidate command state so this is re-evaluated.
        ConfirmDeleteCommand = new RelayCommand(_ => ConfirmDeleteAsync(), _ => DeleteTarget != null && !IsDeleting);
        // Prev and Next pass an offset page, and GoToPage clamps it to 1.._lastPage.
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        // Refresh keeps the current page and search text, unlike a search change, which resets to
        // page 1.
        RefreshCommand = new RelayCommand(_ => LoadAsync());
    }

    /// <summary>Creating a supplier needs inventory.receive (browsing the list needs none).</summary>
    public bool CanCreate => _user.HasPermission("inventory.receive");

    public bool CanUpdate => _user.HasPermission("inventory.adjust");

    public bool CanDelete => _user.HasPermission("inventory.delete");

    public ObservableCollection<SupplierRow> Rows { get; } = new();

    // ---- Commands ----------------------------------------------------------

    public ICommand NewSupplierCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand CancelDeleteCommand { get; }
    public ICommand ConfirmDeleteCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }

    // ---- Search (server-side, debounced, cancel-superseded) ------------------

    private string _search = "";
    public string Search
    {
        get => _search;
        // Null becomes "" so LoadAsync can trim it safely; the debounce task is not awaited, so
        // the setter returns immediately.
        set { if (SetProperty(ref _search, value ?? "")) DebouncedReloadAsync(); }
    }

    private CancellationTokenSource? _searchCts;

    private async Task DebouncedReloadAsync()
    {
        // Cancelling the previous source aborts both its pending delay and any request already
        // using its token, so only the last keystroke within 300 ms produces rows.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // A new search restarts at page 1 because the old page may lie beyond the new result's
            // last page.
            _page = 1;
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException) { /* superseded by a newer keystroke */ }
    }

    // ---- Modal dialog host -------------------------------------------------

    private SupplierFormViewModel? _dialog;
    private SupplierFormViewModel? Dialog
    {
        get => _dialog;
        set { if (SetProperty(ref _dialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    public object? ActiveDialog => _dialog;

    /// <summary>Raised with a short feedback message after a create, update or delete.</summary>
    public Action<string>? Notify;

    // ---- Create / edit -----------------------------------------------------

    private void OpenForm(string? supplierId)
    {
        var form = new SupplierFormViewModel(_api, supplierId);
        // Cancel just closes the dialog; nothing is reloaded.
        form.Cancelled = () => Dialog = null;
        form.Applied = saved =>
        {
            Dialog = null;
            // The captured supplierId picks the message: null means the form was opened for a new
            // supplier.
            Notify?.Invoke(supplierId == null ? "Supplier created" : "Supplier updated");
            _ = LoadAsync();
        };
        Dialog = form;
        // The dialog is shown before the fetch starts, so the form's own loading overlay covers
        // the edit fetch.
        _ = form.InitializeAsync();
    }

    // ---- Load + pager ------------------------------------------------------

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    private string _loadError = "";
    public string LoadError { get => _loadError; private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); } }

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// False while loading, so the empty state doesn't flash before results arrive.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    public ObservableCollection<PagerPage> Pages { get; } = new();

    /// <summary>
    /// Example: page 3 showing 7 rows of 37 gives "Showing 31–37 of 37 results".
    /// </summary>
    public string PageInfoText => _total == 0
        ? "No results"
        : $"Showing {(_page - 1) * PageSize + 1:N0}–{(_page - 1) * PageSize + Rows.Count:N0} of {_total:N0} results";

    private void RebuildPages()
    {
        Pages.Clear();
        // The SortedSet removes duplicates and orders the candidates. Example: _page 5, _lastPage
        // 10 gives 1,4,5,6,10, shown as 1 … 4 5 6 … 10. For _page 1, the 0 is filtered out,
        // leaving 1 2 … 10.
        var numbers = new SortedSet<int> { 1, _lastPage, _page - 1, _page, _page + 1 }
            .Where(n => n >= 1 && n <= _lastPage)
            .ToList();
        int? previous = null;
        foreach (var n in numbers)
        {
            // An ellipsis marks any gap wider than one, so 1 and 3 render as 1 … 3.
            if (previous is { } prev && n - prev > 1)
                Pages.Add(PagerPage.Ellipsis());
            Pages.Add(new PagerPage(n, n == _page, new RelayCommand(_ => GoToPage(n))));
            previous = n;
        }
    }

    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Incremented at the start of every LoadAsync; a response whose number no longer matches is
    /// ignored.
    /// </summary>
    private int _loadVersion;
    private int _total;

    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    private void GoToPage(int page)
    {
        // Example: with _lastPage 4, a request for page 9 becomes 4. If that is already the
        // current page, no reload happens.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page) return;
        _page = target;
        _ = LoadAsync();
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var page = await _api.ListSuppliersAsync(_search.Trim(), false, _page, PageSize, ct);
            // A stale or cancelled response leaves Rows untouched. The finally block still runs.
            if (ct.IsCancellationRequested || version != _loadVersion) return;

            _total = page.Total;
            // Keeping _lastPage at least 1 gives the next Clamp valid bounds even when the server
            // reports zero pages.
            _lastPage = Math.Max(1, page.LastPage);
            // A non-positive CurrentPage from the server keeps the requested page. Example:
            // requested page 4 with LastPage 2 becomes 2.
            _page = Math.Clamp(page.CurrentPage <= 0 ? _page : page.CurrentPage, 1, _lastPage);
            Rows.Clear();
            foreach (var s in page.Data)
                Rows.Add(new SupplierRow(s));
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer debounced search.
            return;
        }
        catch (SeldarixApiException ex)
        {
            // A 403 response gets its own permission message; any other API error shows the
            // exception's message.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view suppliers."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load suppliers. Check the connection and try again.";
        }
        finally
        {
            // Runs after success, failure and cancellation, so the pager and derived flags are
            // always refreshed together.
            IsLoading = false;
            RebuildPages();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasPages));
            OnPropertyChanged(nameof(CanPrevPage));
            OnPropertyChanged(nameof(CanNextPage));
            OnPropertyChanged(nameof(PageInfoText));
            OnPropertyChanged(nameof(CountText));
            // Asks the command manager to re-check CanExecute, since the pager commands depend on
            // _page and _lastPage, which raise no change events.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // ---- Delete ------------------------------------------------------------

    private SupplierRow? _deleteTarget;
    public SupplierRow? DeleteTarget
    {
        get => _deleteTarget;
        private set
        {
            if (SetProperty(ref _deleteTarget, value))
            {
                OnPropertyChanged(nameof(HasDeleteTarget));
                // Choosing another target clears the previous failure so it isn't shown against a
                // different row.
                DeleteError = "";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasDeleteTarget => _deleteTarget is not null;

    private bool _isDeleting;
    public bool IsDeleting
    {
        get => _isDeleting;
        private set { if (SetProperty(ref _isDeleting, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _deleteError = "";
    public string DeleteError
    {
        get => _deleteError;
        private set { if (SetProperty(ref _deleteError, value)) OnPropertyChanged(nameof(HasDeleteError)); }
    }

    public bool HasDeleteError => !string.IsNullOrEmpty(_deleteError);

    private void AskDelete(SupplierRow? row)
    {
        // A missing or non-row parameter is ignored and leaves the current target as is.
        if (row is not null) DeleteTarget = row;
    }

    private async Task ConfirmDeleteAsync()
    {
        var row = DeleteTarget;
        // Guards against a second confirm while a delete is already in progress.
        if (row is null || IsDeleting) return;
        IsDeleting = true;
        DeleteError = "";
        try
        {
            await _api.DeleteSupplierAsync(row.Supplier.Id);
            // The target is cleared only after the API call succeeds. On failure it stays set, so
            // the error appears in the open confirmation and the user can retry.
            DeleteTarget = null;
            Notify?.Invoke("Supplier deleted");
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            DeleteError = ex.Message;
        }
        catch (Exception)
        {
            DeleteError = "Couldn't reach the server to delete this supplier.";
        }
        finally
        {
            IsDeleting = false;
        }
    }
}

/// <summary>
/// Builds the display strings once at construction and raises no change events, so every reload
/// replaces the rows wholesale.
/// </summary>
public class SupplierRow
{
    public SupplierRow(Supplier supplier)
    {
        Supplier = supplier;
        Name = supplier.Name;
        Tin = string.IsNullOrWhiteSpace(supplier.Tin) ? "" : "TIN " + supplier.Tin;
        // Joins the non-blank contact person and phone with " · ". Example: person "A" with a
        // blank phone gives "A"; if both are blank, the dash below is used.
        Contact = string.Join(" · ", new[] { supplier.ContactPerson, supplier.Phone }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (Contact.Length == 0) Contact = "—";
        Email = string.IsNullOrWhiteSpace(supplier.Email) ? "—" : supplier.Email!;
        // "N0" adds group separators for the current culture, so 1234 becomes "1,234" in en-US.
        Receipts = supplier.GoodsReceiptsCount.ToString("N0");
        StatusLabel = supplier.IsActive ? "Active" : "Inactive";
        StatusToken = supplier.IsActive ? "green" : "neutral";
    }

    public Supplier Supplier { get; }
    public string Name { get; }
    public string Tin { get; }
    public string Contact { get; }
    public string Email { get; }
    public string Receipts { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
}

/// <summary>
/// Typeahead row for a supplier picker. Exposes <c>Name</c> for display and a
/// <c>Detail</c> line built from the contact person and phone.
/// </summary>
public class SupplierSuggestion
{
    public SupplierSuggestion(Supplier supplier)
    {
        Supplier = supplier;
        Name = supplier.Name;
        // Uses the same join as SupplierRow but has no dash fallback, so Detail is empty when both
        // contact person and phone are blank.
        Detail = string.Join(" · ", new[] { supplier.ContactPerson, supplier.Phone }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    public Supplier Supplier { get; }
    public string Name { get; }
    public string Detail { get; }
}
