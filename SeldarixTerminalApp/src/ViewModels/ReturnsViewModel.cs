/*
 * Loads one server page of customer returns at a time, filtered by keyword, status and date range,
 * and exposes them as rows, pager buttons and summary text. Each filter, search or page change
 * sets or resets the page and calls LoadAsync. LoadAsync bumps a version counter so that only the
 * newest response updates state, then RaiseListChanged rebuilds the pager and refreshes the
 * derived properties. Search waits for a 300 ms pause in typing. Row detail is handed to an
 * embedded TransactionsViewModel, whose ActiveDialog this page passes through.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The Returns sub-page under Transactions. Read-only: lists customer returns with
/// search, status and date filters, pagination and a transaction detail drawer.
/// </summary>
public class ReturnsViewModel : ViewModelBase, IDialogHost
{
    public TransactionsViewModel TransactionDrawer { get; }

    /// <summary>
    /// Sent as the page size and used by PageInfoText to number rows; the server's LastPage decides
    /// how many pages exist.
    /// </summary>
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public ObservableCollection<ReturnRow> Rows { get; } = [];

    private string _statusFilter = "all";

    public ObservableCollection<PagerPage> Pages { get; } = [];

    private string _searchText = "";
    private CancellationTokenSource? _searchCts;
    public Action? BackRequested;
    public Action<string>? OrderDetailRequested;
    private bool _statusFilterOpen;
    private DateTime? _fromDate;
    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Incremented by each LoadAsync call; a response is applied only if no newer load has started
    /// since.
    /// </summary>
    private int _loadVersion;
    private int _total;
    private bool _isLoading;
    private string _loadError = "";

    public ReturnsViewModel(SeldarixApiClient api, ApiUser user, IReceiptPrintService receiptPrinter, IDeliveryReceiptPrinter deliveryPrinter, IPreprintedInvoicePrinter formPrinter, ISettingsService settings)
    {
        _api = api;
        _user = user;

        // The drawer's order-detail requests are forwarded through this page's
        // OrderDetailRequested, which is read at call time, so a handler set later still receives
        // them.
        TransactionDrawer = new TransactionsViewModel(api, user, receiptPrinter, deliveryPrinter, formPrinter, settings);
        TransactionDrawer.OrderDetailRequested = orderId => OrderDetailRequested?.Invoke(orderId);
        TransactionDrawer.PropertyChanged += (_, e) =>
        {
            // ActiveDialog here only reads through to the drawer, so the drawer's change
            // notification is re-raised for bindings on this view model.
            if (e.PropertyName == nameof(ActiveDialog))
            {
                OnPropertyChanged(nameof(ActiveDialog));
            }
        };

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ToggleStatusFilterCommand = new RelayCommand(_ => StatusFilterOpen = !StatusFilterOpen);
        // Opens the transaction detail drawer for the tapped row.
        ViewRowCommand = new RelayCommand(OpenRow);

        StatusOptions =
        [
            new StatusFilterOption("all", "All statuses"),
            new StatusFilterOption("pending", "Pending"),
            new StatusFilterOption("processing", "Processing"),
            new StatusFilterOption("completed", "Completed"),
            new StatusFilterOption("rejected", "Rejected"),
        ];
        foreach (var opt in StatusOptions)
        {
            // Each option's command captures its own key, since the foreach variable is fresh on
            // every iteration.
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));
        }
        RefreshStatusSelected();
    }

    public bool CanView => _user.HasPermission("orders.read");

    public ICommand BackCommand { get; }

    public ICommand PrevPageCommand { get; }

    public ICommand NextPageCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand ToggleStatusFilterCommand { get; }

    public ICommand ViewRowCommand { get; }

    private void OpenRow(object? parameter)
    {
        if (parameter is not ReturnRow row)
        {
            return;
        }

        // Both the reference id and the source are needed to open the detail, so rows lacking
        // either do nothing.
        if (string.IsNullOrEmpty(row.ReferenceId) || string.IsNullOrEmpty(row.Source))
        {
            return;
        }

        _ = TransactionDrawer.OpenDetailAsync(row.ReferenceId, row.Source, row.ReferenceNo, row.CustomerName);
    }

    public object? ActiveDialog => TransactionDrawer.ActiveDialog;

    public ObservableCollection<StatusFilterOption> StatusOptions { get; }

    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }

    /// <summary>
    /// Falls back to "All statuses" when no option matches the current key.
    /// </summary>
    public string StatusFilterLabel => StatusOptions.FirstOrDefault(o => o.Key == _statusFilter)?.Label ?? "All statuses";

    public bool StatusFilterActive => _statusFilter != "all";

    private void PickStatus(string key)
    {
        StatusFilterOpen = false;
        // The popup closes even when the current status is picked again, and that pick triggers no
        // reload.
        if (_statusFilter == key)
        {
            return;
        }

        _statusFilter = key;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshStatusSelected();
        // A new filter starts from page 1, since the old page number may exceed the page count of
        // the new result.
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshStatusSelected()
    {
        foreach (var opt in StatusOptions)
        {
            opt.IsSelected = opt.Key == _statusFilter;
        }
    }

    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            // SetProperty reports whether the value changed, so setting the same date again does
            // not reload.
            if (SetProperty(ref _fromDate, value))
            {
                _page = 1;
                _ = LoadAsync();
            }
        }
    }

    private DateTime? _toDate;

    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (SetProperty(ref _toDate, value))
            {
                _page = 1;
                _ = LoadAsync();
            }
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
            {
                OnPropertyChanged(nameof(HasLoadError));
            }
        }
    }

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Depends on IsLoading, so LoadAsync raises it both before the request and after it.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    public bool HasPages => _lastPage > 1;

    public bool CanPrevPage => _page > 1;

    public bool CanNextPage => _page < _lastPage;

    /// <summary>e.g. "Showing 1–15 of 127 results".</summary>
    public string PageInfoText
    {
        get
        {
            if (_total == 0)
            {
                return "No results";
            }

            // Page 3 at 15 per page with 7 rows back out of 37 gives from 31 and to 37: "Showing
            // 31–37 of 37 results".
            var from = (_page - 1) * PageSize + 1;
            var to = from + Rows.Count - 1;
            return $"Showing {from:N0}–{to:N0} of {_total:N0} results";
        }
    }

    /// <summary>
    /// Shows the first page, the last page and the pages next to the current one, with an ellipsis
    /// over each gap; with 10 pages on page 5 the buttons read 1 … 4 5 6 … 10.
    /// </summary>
    private void RebuildPages()
    {
        Pages.Clear();
        var total = _lastPage;
        var current = _page;

        // The sorted set keeps pages in order and merges overlaps, such as page 1 being both the
        // first page and a neighbour of page 2.
        var pages = new SortedSet<int>();
        for (var p = 1; p <= total; p++)
        {
            if (p == 1 || p == total || (p >= current - 1 && p <= current + 1))
            {
                pages.Add(p);
            }
        }

        int? prev = null;
        foreach (var p in pages)
        {
            if (prev is int pr && p - pr > 1)
            {
                Pages.Add(PagerPage.Ellipsis());
            }

            // The loop variable p is fresh on each iteration, so each button's command jumps to
            // its own page.
            Pages.Add(new PagerPage(p, p == current, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    public string CountText => _total is 0 ? "0 records" : $"{_total:N0} records";

    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value ?? "")) QueueSearch(); }
    }

    /// <summary>Restarts the debounce window — search only fires once typing pauses.</summary>
    private void QueueSearch() => _ = DebouncedSearchAsync();

    /// <summary>
    /// Each keystroke cancels the previous wait and starts a new 300 ms one, so only the last pause
    /// loads. The same token goes to LoadAsync, so a later keystroke makes that load drop its
    /// result.
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // Catches a cancellation that lands just as the delay completes without throwing.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            _page = 1;
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void GoToPage(int page)
    {
        // Prev/Next targets outside 1 to the last page are clamped, and a target equal to the
        // current page does not reload.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page)
        {
            return;
        }

        _page = target;
        _ = LoadAsync();
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The version is captured before the await and compared once the response arrives.
        var version = ++_loadVersion;
        // Any open detail drawer is closed before the rows it came from are replaced.
        TransactionDrawer.CloseDetailCommand.Execute(null);
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var keyword = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            var status = _statusFilter == "all" ? null : _statusFilter;
            // Dates are sent as yyyy-MM-dd under the invariant culture, whatever the user's
            // culture, and the time of day is dropped.
            var fromDate = _fromDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var toDate = _toDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var result = await _api.ListAllReturnsAsync(keyword, status, fromDate, toDate, _page, PageSize, ct);
            // A cancelled or superseded load returns here before touching rows or totals.
            if (ct.IsCancellationRequested || version != _loadVersion)
            {
                return;
            }

            _total = result.Total;
            // LastPage is floored at 1, so the clamp below has a valid range for an empty result.
            // A CurrentPage of 0 or less keeps the requested page. For example, asking for page 9
            // when the server reports LastPage 4 and CurrentPage 4 leaves _page at 4.
            _lastPage = Math.Max(1, result.LastPage);
            _page = Math.Clamp(result.CurrentPage <= 0 ? _page : result.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (var r in result.Data)
            {
                Rows.Add(new ReturnRow(r));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a permission message; other API errors show the exception's message.
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view returns."
                : ex.Message;
        }
        catch (Exception)
        {
            // Any other failure, such as a network error, shows a connection message, and the rows
            // from the previous load stay in place.
            LoadError = "Couldn't reach the server to load returns. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Runs after every outcome, so the pager and counts show the stored total and page.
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
        // Asks WPF to re-check CanExecute, so the Prev and Next buttons enable or disable for the
        // new page.
        CommandManager.InvalidateRequerySuggested();
    }
}
