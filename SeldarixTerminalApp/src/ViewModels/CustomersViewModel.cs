/*
 * Drives the paginated customer list. A filter change, sort click, page jump, debounced search or
 * confirmed delete updates private filter, sort, search or page fields and then calls LoadAsync.
 * LoadAsync reads those fields at call time, fetches one page of 15 from the API, replaces the
 * rows, and rebuilds the pager and its derived properties. A version counter means only the newest
 * load applies its result. Create, edit and delete commands are gated by the user's permissions,
 * and navigation is handed to the host through events. The helper classes hold dropdown options,
 * header sort state, pager entries and pre-formatted rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.ViewModels;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The customer list: a paginated table with a status filter, sortable columns,
/// and delete confirmation. Opening a customer or its add/edit form is raised
/// to the host.
///
/// Search is server-side: a typed term is applied after a short debounce so
/// every keystroke doesn't fire a request.
/// </summary>
public class CustomersViewModel : ViewModelBase
{
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly ObservableCollection<CustomerRow> _rows = new();

    private bool _advanced;
    private bool _statusFilterOpen;
    private string _statusFilter = "all";
    private string? _sortKey;
    private string _sortDir = "asc";
    private bool _isLoading;
    private string _loadError = "";
    private int _page = 1;
    private int _lastPage = 1;
    private int _loadVersion;
    private int _total;
    private string _searchText = "";
    private CancellationTokenSource? _searchCts;
    private CustomerRow? _deleteTarget;
    private bool _isDeleting;
    private string _deleteError = "";

    /// <summary>
    /// Wires the commands and initial filter and sort state but loads nothing; Rows stays empty
    /// until LoadAsync is called.
    /// </summary>
    public CustomersViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;
        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        NewCustomerCommand = new RelayCommand(_ => OpenFormRequested?.Invoke(null), _ => CanCreate);
        // Expects the bound CustomerRow as the command parameter and passes on its customer id.
        OpenCommand = new RelayCommand(
            p => OpenDetailRequested?.Invoke((p as CustomerRow)!.Customer.Id), _ => true);
        EditCommand = new RelayCommand(
            p => OpenFormRequested?.Invoke((p as CustomerRow)!.Customer.Id), _ => CanUpdate);
        AskDeleteCommand = new RelayCommand(p => AskDelete(p as CustomerRow), _ => CanDelete);
        CancelDeleteCommand = new RelayCommand(_ => DeleteTarget = null);
        // Fire-and-forget; the can-execute check blocks a second confirm while a delete is
        // running.
        ConfirmDeleteCommand = new RelayCommand(_ => _ = ConfirmDeleteAsync(),
            _ => DeleteTarget != null && !IsDeleting);
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());

        ToggleStatusFilterCommand = new RelayCommand(_ => StatusFilterOpen = !StatusFilterOpen);
        StatusOptions = new ObservableCollection<StatusFilterOption>
        {
            new("all", "All statuses"),
            new("active", "Active"),
            new("blocked", "Blocked"),
            new("inactive", "Inactive"),
        };
        // Each foreach iteration captures its own opt, so every option's command picks its own
        // key.
        foreach (var opt in StatusOptions)
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));
        // With the filter still "all", this marks only the first option as selected.
        RefreshStatusSelected();

        NameSort = new SortableHeader("name");
        CreditSort = new SortableHeader("remaining_credit");
        OutstandingSort = new SortableHeader("outstanding");
        foreach (var h in SortHeaders)
            h.Command = new RelayCommand(_ => ToggleSort(h.Key));
        // No sort key is set yet, so every header starts inactive with the ↕ arrow.
        RefreshSort();
    }

    /// <summary>Raised when the back button is pressed.</summary>
    public event Action? BackRequested;

    /// <summary>Raised with a customer's id when its detail view should open.</summary>
    public event Action<string>? OpenDetailRequested;

    /// <summary>Raised with a customer's id (or null for a new customer) when the form should open.</summary>
    public event Action<string?>? OpenFormRequested;

    /// <summary>Raised with a message when a change should be toasted.</summary>
    public event Action<string>? Notify;

    public bool CanCreate => _user.HasPermission("customers.create");
    public bool CanUpdate => _user.HasPermission("customers.update");
    public bool CanDelete => _user.HasPermission("customers.delete");

    public bool Advanced
    {
        get => _advanced;
        private set => SetProperty(ref _advanced, value);
    }

    public ObservableCollection<CustomerRow> Rows => _rows;

    public ICommand BackCommand { get; }
    public ICommand NewCustomerCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand CancelDeleteCommand { get; }
    public ICommand ConfirmDeleteCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }

    public ICommand ToggleStatusFilterCommand { get; }
    public ObservableCollection<StatusFilterOption> StatusOptions { get; }

    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }

    public string StatusFilterLabel =>
        StatusOptions.FirstOrDefault(o => o.Key == _statusFilter)?.Label ?? "All statuses";

    public bool StatusFilterActive => _statusFilter != "all";

    /// <summary>
    /// The dropdown closes even when the current status is re-picked. Only a real change reloads,
    /// and it starts at page 1 because the old page number may not exist under the new filter.
    /// </summary>
    private void PickStatus(string key)
    {
        StatusFilterOpen = false;
        if (_statusFilter == key) return;
        _statusFilter = key;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshStatusSelected();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshStatusSelected()
    {
        foreach (var opt in StatusOptions)
            opt.IsSelected = opt.Key == _statusFilter;
    }

    public SortableHeader NameSort { get; }
    public SortableHeader CreditSort { get; }
    public SortableHeader OutstandingSort { get; }

    private SortableHeader[] SortHeaders => new[] { NameSort, CreditSort, OutstandingSort };

    /// <summary>
    /// Clicking the active header flips its direction; clicking another header makes it active in
    /// ascending order. For example, name, name, credit gives name asc, then name desc, then credit
    /// asc. No click returns the list to unsorted.
    /// </summary>
    private void ToggleSort(string key)
    {
        if (_sortKey == key)
            _sortDir = _sortDir == "asc" ? "desc" : "asc";
        else
        {
            _sortKey = key;
            _sortDir = "asc";
        }
        RefreshSort();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshSort()
    {
        foreach (var h in SortHeaders)
        {
            h.IsActive = _sortKey == h.Key;
            h.Arrow = !h.IsActive ? "↕" : _sortDir == "asc" ? "▲" : "▼";
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string LoadError
    {
        get => _loadError;
        private set
        {
            if (SetProperty(ref _loadError, value))
                OnPropertyChanged(nameof(HasLoadError));
        }
    }

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
    /// <summary>
    /// False while a load is running, so the empty state does not show mid-request.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    /// <summary>
    /// Page 3 holding 12 rows of 42 gives (3-1)*15+1 = 31 and 30+12 = 42, so "Showing 31–42 of 42
    /// results".
    /// </summary>
    public string PageInfoText =>
        _total == 0 ? "No results" :
        $"Showing {(_page - 1) * PageSize + 1:N0}–{(_page - 1) * PageSize + _rows.Count:N0} of {_total:N0} results";

    public ObservableCollection<PagerPage> Pages { get; } = new();

    /// <summary>
    /// Keeps the first page, the last page and the neighbours of the current page, and inserts an
    /// ellipsis wherever the kept numbers jump by more than one. Last 10 and current 5 give 1 … 4 5
    /// 6 … 10, and current 1 gives 1 2 … 10.
    /// </summary>
    private void RebuildPages()
    {
        Pages.Clear();
        int last = _lastPage, cur = _page;
        var set = new SortedSet<int>();
        for (int x = 1; x <= last; x++)
            if (x == 1 || x == last || (x >= cur - 1 && x <= cur + 1)) set.Add(x);
        int? prev = null;
        foreach (int p in set)
        {
            if (prev is int pr && p - pr > 1) Pages.Add(PagerPage.Ellipsis());
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as "", and only an actual change queues a search.
            if (SetProperty(ref _searchText, value ?? ""))
            {
                // Re-run the query after a short pause in typing, but reset back to page 1.
                QueueSearch();
            }
        }
    }

    private void QueueSearch() => _ = DebouncedSearchAsync();

    /// <summary>
    /// Each call cancels the previous token, so only a keystroke followed by 300 ms without another
    /// one reaches LoadAsync. The same token is passed to the request, so a later keystroke also
    /// abandons a load that is already running.
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // Covers a cancel that lands after the delay finishes but before the load starts.
            if (cts.Token.IsCancellationRequested) return;
            _page = 1;
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer search superseded this one.
        }
    }

    /// <summary>
    /// Clamps to 1.._lastPage and does nothing when the result is the current page, so Next on the
    /// last page sends no request.
    /// </summary>
    private void GoToPage(int page)
    {
        var clamped = Math.Clamp(page, 1, _lastPage);
        if (clamped == _page) return;
        _page = clamped;
        _ = LoadAsync();
    }

    /// <summary>
    /// Each call takes a new version number. A response that arrives after a newer call started, or
    /// after cancellation, is dropped before it touches any state.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            // A blank search and the "all" filter are sent as null, and a direction is only sent
            // together with a sort key.
            string? search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            string? status = _statusFilter == "all" ? null : _statusFilter;
            string? sortDir = _sortKey is null ? null : _sortDir;
            var result = await _api.ListCustomersAsync(
                search, _page, PageSize, status: status, sortBy: _sortKey, sortDir: sortDir, ct: ct);
            if (ct.IsCancellationRequested || version != _loadVersion) return;

            // The advanced flag is refreshed from every response and reads false when the response
            // has no features block.
            Advanced = result.Features?.AdvancedCustomers ?? false;
            _total = result.Total;
            // At least 1, so the clamp below stays valid when the server reports zero pages.
            _lastPage = Math.Max(1, result.LastPage);
            // The server's page number wins, and a non-positive value keeps the requested page. A
            // request for page 4 answered with last page 3 and current page 3 settles on 3.
            _page = Math.Clamp(result.CurrentPage <= 0 ? _page : result.CurrentPage, 1, _lastPage);

            // Rows are replaced only on success; on an error the previous page stays visible next
            // to the message.
            _rows.Clear();
            foreach (var c in result.Data)
                _rows.Add(new CustomerRow(c));
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer search; nothing to show.
        }
        catch (SeldarixApiException ex)
        {
            LoadError = ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load customers. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Runs on every outcome, including stale and cancelled loads, so the spinner clears
            // and the pager and can-execute states are refreshed.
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
        // Makes WPF re-query CanExecute so the Prev and Next buttons pick up the new page bounds.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Setting a row opens the delete confirmation and null closes it; any change clears the
    /// previous delete error.
    /// </summary>
    public CustomerRow? DeleteTarget
    {
        get => _deleteTarget;
        private set
        {
            if (SetProperty(ref _deleteTarget, value))
            {
                OnPropertyChanged(nameof(HasDeleteTarget));
                DeleteError = "";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasDeleteTarget => _deleteTarget is not null;

    public bool IsDeleting
    {
        get => _isDeleting;
        private set
        {
            if (SetProperty(ref _isDeleting, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string DeleteError
    {
        get => _deleteError;
        private set
        {
            if (SetProperty(ref _deleteError, value))
                OnPropertyChanged(nameof(HasDeleteError));
        }
    }

    public bool HasDeleteError => !string.IsNullOrEmpty(_deleteError);

    /// <summary>
    /// A null parameter is ignored, so no empty confirmation opens.
    /// </summary>
    private void AskDelete(CustomerRow? row)
    {
        if (row is not null) DeleteTarget = row;
    }

    /// <summary>
    /// The target is captured first, and the guard stops a duplicate delete. On success the target
    /// is cleared before reloading so the confirmation closes, and the toast follows the reload.
    /// LoadAsync handles its own errors, so the toast is raised even if the reload fails. On
    /// failure the target stays set so the confirmation can show the error.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        var target = DeleteTarget;
        if (target is null || IsDeleting) return;
        IsDeleting = true;
        DeleteError = "";
        try
        {
            await _api.DeleteCustomerAsync(target.Customer.Id);
            DeleteTarget = null;
            await LoadAsync();
            Notify?.Invoke("Customer deleted");
        }
        catch (SeldarixApiException ex)
        {
            DeleteError = ex.Message;
        }
        catch (Exception)
        {
            DeleteError = "Couldn't reach the server to delete this customer.";
        }
        finally
        {
            IsDeleting = false;
        }
    }
}

/// <summary>
/// One entry of the Status filter dropdown (All / Active / Blocked / Inactive).
/// </summary>
public class StatusFilterOption : ViewModelBase
{
    private bool _isSelected;

    public StatusFilterOption(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }
    public ICommand? PickCommand { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// A sortable column header — its command toggles the sort, and the arrow glyph
/// and active state reflect the current ordering.
/// </summary>
public class SortableHeader : ViewModelBase
{
    private bool _isActive;
    private string _arrow = "↕";

    public SortableHeader(string key) => Key = key;

    public string Key { get; }
    public ICommand? Command { get; set; }

    public string Arrow
    {
        get => _arrow;
        set => SetProperty(ref _arrow, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }
}

/// <summary>
/// One entry in the pager: a page number (possibly current), or an ellipsis.
/// </summary>
public class PagerPage
{
    /// <summary>
    /// The ellipsis entry has Number 0 and no command.
    /// </summary>
    private PagerPage() { Label = "…"; IsEllipsis = true; }

    public PagerPage(int number, bool isCurrent, ICommand go)
    {
        Number = number;
        Label = number.ToString("N0");
        IsCurrent = isCurrent;
        GoCommand = go;
    }

    public static PagerPage Ellipsis() => new();

    public int Number { get; }
    public string Label { get; }
    public bool IsCurrent { get; }
    public bool IsEllipsis { get; }
    public ICommand? GoCommand { get; }
}

/// <summary>
/// A customer table row, with the column values pre-formatted as invariant text.
/// </summary>
public class CustomerRow
{
    /// <summary>
    /// Keys are matched case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, string> TermsLabels = new()
    {
        ["cod"] = "COD",
        ["net_15"] = "Net 15",
        ["net_30"] = "Net 30",
        ["net_45"] = "Net 45",
        ["net_60"] = "Net 60",
        ["net_90"] = "Net 90",
    };

    public CustomerRow(Customer customer)
    {
        Customer = customer;
        CustomerNo = customer.CustomerNo ?? "—";
        DisplayName = string.IsNullOrWhiteSpace(customer.DisplayName) ? "—" : customer.DisplayName;
        Email = customer.Email ?? "";
        HasEmail = !string.IsNullOrWhiteSpace(customer.Email);
        Phone = string.IsNullOrWhiteSpace(customer.Phone) ? "—" : customer.Phone;

        // Unset terms read as COD; unknown keys are shown upper-cased.
        var terms = string.IsNullOrWhiteSpace(customer.PaymentTerms) ? "cod" : customer.PaymentTerms;
        // "net_120" has no entry and shows as "NET_120"; "NET_30" also misses the table because
        // the lookup is case-sensitive.
        TermsLabel = TermsLabels.GetValueOrDefault(terms, terms.ToUpperInvariant());

        var pastDue = customer.DaysPastDue ?? 0;
        IsOverdue = pastDue > 0;
        // 1 day past due shows "1 day" and 12 shows "12 days"; zero, negative or null shows a dash
        // and leaves IsOverdue false.
        AgingDaysText = IsOverdue ? $"{pastDue:N0} {(pastDue == 1 ? "day" : "days")}" : "—";

        // Only null remaining credit shows a dash; a zero value shows ₱0.00.
        RemainingCreditText = customer.RemainingCredit is { } rem
            ? "₱" + rem.ToString("N2", CultureInfo.InvariantCulture) : "—";
        CreditLimitText = customer.CreditLimit is { } cl && cl > 0
            ? "₱" + cl.ToString("N2", CultureInfo.InvariantCulture) : "—";

        // Falls back to CurrentBalance and then to 0, and HasOutstanding is true only for a
        // positive amount.
        var outstanding = customer.OutstandingBalance ?? customer.CurrentBalance ?? 0m;
        HasOutstanding = outstanding > 0m;
        OutstandingText = "₱" + outstanding.ToString("N2", CultureInfo.InvariantCulture);

        StatusLabel = customer.StatusLabel;
        StatusToken = customer.StatusToken;
        HasHold = customer.HasCreditHold;
    }

    public Customer Customer { get; }
    public string CustomerNo { get; }
    public string DisplayName { get; }
    public string Email { get; }
    public bool HasEmail { get; }
    public string Phone { get; }
    public string TermsLabel { get; }
    public string AgingDaysText { get; }
    public bool IsOverdue { get; }
    public string RemainingCreditText { get; }
    public string CreditLimitText { get; }
    public string OutstandingText { get; }
    public bool HasOutstanding { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public bool HasHold { get; }
}
