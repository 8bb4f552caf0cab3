using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.Core;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Documents;
using Seldarix.Terminal.Core.EscPos;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.Core.Printing;
using Seldarix.Terminal.App.Services;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// "Transactions" report: the branch's sales transactions — POS sales (<c>pos</c>) and standard
/// orders (<c>order</c>) — merged by the API into one date-/filterable, paginated list. Simple
/// listing: filters, a result table with pagination, a detail panel, and reprint. Selecting a row
/// pulls the full record into the read-only details panel; reprint builds the closing receipt from
/// that record and prints it through the shared receipt service.
/// </summary>
public class TransactionsViewModel : ViewModelBase, IDialogHost
{
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly IReceiptPrintService _printer;
    private readonly IDeliveryReceiptPrinter _deliveryPrinter;
    private readonly IPreprintedInvoicePrinter _formPrinter;
    private readonly ISettingsService _settings;
    private int _total;
    private System.Threading.CancellationTokenSource? _searchCts;
    private System.Threading.CancellationTokenSource? _detailCts;
    private System.Threading.CancellationTokenSource? _loadCts;

    public TransactionsViewModel(SeldarixApiClient api, ApiUser user,
        IReceiptPrintService printer, IDeliveryReceiptPrinter deliveryPrinter,
        IPreprintedInvoicePrinter formPrinter, ISettingsService settings)
    {
        _api = api;
        _user = user;
        _printer = printer;
        _deliveryPrinter = deliveryPrinter;
        _formPrinter = formPrinter;
        _settings = settings;
        // Default to "Today" so the list opens scoped to today's transactions.
        _toDate = DateTime.Today;
        _fromDate = DateTime.Today;
        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ToggleSourceFilterCommand = new RelayCommand(_ => SourceFilterOpen = !SourceFilterOpen);
        ToggleStatusFilterCommand = new RelayCommand(_ => StatusFilterOpen = !StatusFilterOpen);
        ViewRowCommand = new RelayCommand(p => _ = SelectAsync(p as TransactionRow));
        CloseDetailCommand = new RelayCommand(_ => ClearSelection());
        ReprintCommand = new RelayCommand(_ => Reprint(), _ => CanReprint);
        ProcessReturnCommand = new RelayCommand(_ => OpenProcessReturn(), _ => CanProcessReturn);
        RequestVoidCommand = new RelayCommand(_ => OpenRequestVoid(), _ => CanRequestVoid);

        // Channel options: every channel first, then the individual ones. Each carries a pick
        // command so its tick can be bound per-item.
        SourceOptions = new ObservableCollection<StatusFilterOption>(
        [
            new StatusFilterOption("all", "All channels"),
            new StatusFilterOption("pos", "POS"),
            new StatusFilterOption("order", "Order"),
        ]);
        foreach (var opt in SourceOptions)
            opt.PickCommand = new RelayCommand(_ => PickSource(opt.Key));

        // Void-status options: every result, then exactly one bucket (active / voided / void
        // pending). "Include" means no extra filter.
        StatusOptions = new ObservableCollection<StatusFilterOption>(
        [
            new StatusFilterOption("include", "All statuses"),
            new StatusFilterOption("exclude", "Active only"),
            new StatusFilterOption("only", "Voided only"),
            new StatusFilterOption("pending", "Void pending"),
        ]);
        foreach (var opt in StatusOptions)
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));

        // This marks the default options as selected so the dropdown ticks match the initial
        // filters.
        RefreshFilterSelections();
    }

    /// <summary>Transactions is a Reports view gated by the single <c>reports.read</c>
    /// permission; channel access beneath it is gated by the per-source permissions below.</summary>
    public bool CanView => _user.HasPermission("reports.read");

    // Per-channel access.
    private bool CanViewPos => _user.HasPermission("pos.transactions.read");
    private bool CanViewOrder => _user.HasPermission("orders.read");

    /// <summary>Return permission per source — POS sales use a separate permission from orders.</summary>
    private bool CanReturn => _user.HasPermission("orders.return");
    private bool CanReturnPos => _user.HasPermission("pos.transactions.return");

    /// <summary>Void-request permission per source.</summary>
    private bool CanVoidInvoice => _user.HasPermission("invoices.void");
    private bool CanVoidPos => _user.HasPermission("pos.transactions.void");

    /// <summary>
    /// Printing the linked tax invoice form needs the invoices-read permission.
    /// </summary>
    private bool CanViewInvoice => _user.HasPermission("invoices.read");

    public ICommand BackCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ToggleSourceFilterCommand { get; }
    public ICommand ToggleStatusFilterCommand { get; }
    public ICommand ViewRowCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand ReprintCommand { get; }
    public ICommand ProcessReturnCommand { get; }
    public ICommand RequestVoidCommand { get; }

    /// <summary>
    /// Wired by the app: opens an order's own transaction details (same panel as Orders) by id.
    /// When set, reviewing an online order from the Transactions report opens the order panel
    /// rather than the POS-sale detail.
    /// </summary>
    public Action<string>? OrderDetailRequested;

    /// <summary>Raised when the user navigates back to the sales dashboard.</summary>
    public Action? BackRequested;

    // --- Filters ---------------------------------------------------------------------------------

    private string _sourceFilter = "all";
    private string _voidedFilter = "include";

    private DateTime _fromDate;
    public DateTime FromDate
    {
        get => _fromDate;
        set
        {
            if (SetProperty(ref _fromDate, value))
            {
                // Changing either date returns to page 1 and reloads. There is no debounce, so
                // each picker change makes its own request.
                _page = 1;
                _ = LoadAsync();
            }
        }
    }

    private DateTime _toDate;
    public DateTime ToDate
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

    /// <summary>Channel options backing the Source custom dropdown (All / POS / Order).</summary>
    public ObservableCollection<StatusFilterOption> SourceOptions { get; }

    private bool _sourceFilterOpen;

    /// <summary>Whether the Source dropdown panel is expanded.</summary>
    public bool SourceFilterOpen
    {
        get => _sourceFilterOpen;
        set => SetProperty(ref _sourceFilterOpen, value);
    }

    /// <summary>Label shown collapsed on the Source dropdown.</summary>
    public string SourceFilterLabel =>
        SourceOptions.FirstOrDefault(o => o.Key == _sourceFilter)?.Label ?? "All channels";

    /// <summary>Highlights the Source dropdown when a non-default channel is selected.</summary>
    public bool SourceFilterActive => _sourceFilter != "all";

    /// <summary>Picks a channel, collapsing the panel and reloading only when it changed.</summary>
    private void PickSource(string key)
    {
        SourceFilterOpen = false;
        // The panel always closes, but re-picking the current option neither notifies nor reloads.
        if (_sourceFilter == key) return;
        _sourceFilter = key;
        OnPropertyChanged(nameof(SourceFilterLabel));
        OnPropertyChanged(nameof(SourceFilterActive));
        RefreshFilterSelections();
        _page = 1;
        _ = LoadAsync();
    }

    /// <summary>Status options backing the custom Filter dropdown.</summary>
    public ObservableCollection<StatusFilterOption> StatusOptions { get; }

    private bool _statusFilterOpen;

    /// <summary>Whether the Filter dropdown panel is expanded.</summary>
    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }

    /// <summary>Label shown collapsed in the Filter control.</summary>
    public string StatusFilterLabel =>
        StatusOptions.FirstOrDefault(o => o.Key == _voidedFilter)?.Label ?? "All statuses";

    /// <summary>Highlights the Filter control when a non-default filter is selected.</summary>
    public bool StatusFilterActive => _voidedFilter != "include";

    /// <summary>Picks an option, collapsing the panel and reloading only when it changed.</summary>
    private void PickStatus(string key)
    {
        StatusFilterOpen = false;
        if (_voidedFilter == key) return;
        _voidedFilter = key;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshFilterSelections();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshFilterSelections()
    {
        foreach (var opt in SourceOptions) opt.IsSelected = opt.Key == _sourceFilter;
        foreach (var opt in StatusOptions) opt.IsSelected = opt.Key == _voidedFilter;
    }

    // --- State -----------------------------------------------------------------------------------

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
            if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError));
        }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>True when the fetch succeeded but returned no rows (drives the empty state).</summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    // --- Pagination ------------------------------------------------------------------------------

    public ObservableCollection<TransactionRow> Rows { get; } = [];
    public ObservableCollection<PagerPage> Pages { get; } = [];

    private void RebuildPages()
    {
        Pages.Clear();
        // This builds a compact pager that keeps page 1, the last page, and the current page ±1.
        // Example: last=10, current=5 gives 1 … 4 5 6 … 10.
        int last = _lastPage, current = _page;
        var nums = new SortedSet<int>();
        for (int p = 1; p <= last; p++)
            if (p == 1 || p == last || (p >= current - 1 && p <= current + 1)) nums.Add(p);
        int? prev = null;
        foreach (var n in nums)
        {
            // An ellipsis goes in only where numbers are skipped. Consecutive entries such as 1
            // and 2 get no gap marker.
            if (prev is { } pv && n - pv > 1) Pages.Add(PagerPage.Ellipsis());
            // n is a fresh foreach variable on each pass, so each page button's command captures
            // its own page number.
            Pages.Add(new PagerPage(n, n == current, new RelayCommand(_ => GoToPage(n))));
            prev = n;
        }
    }

    // --- List controls ---------------------------------------------------------------------------

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null value is stored as empty text, so the search text and its whitespace check
            // never see null.
            if (SetProperty(ref _searchText, value ?? ""))
                QueueSearch();
        }
    }

    /// <summary>
    /// Debounced reload after the search text changes.
    /// </summary>
    private void QueueSearch() => _ = DebouncedSearchAsync();

    private async Task DebouncedSearchAsync()
    {
        // The previous source is cancelled but not disposed, and _searchCts is replaced right
        // after, so only the newest search stays live.
        _searchCts?.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        _searchCts = cts;
        try
        {
            // Waits 300 ms for typing to settle. Each keystroke cancels the previous token, so
            // only the last keystroke within 300 ms triggers a load.
            await Task.Delay(300, cts.Token);
            // This is a second check in case the cancel landed after the delay completed but
            // before the continuation ran.
            if (cts.Token.IsCancellationRequested) return;
            // A new search always restarts from page 1, because the old page number may not exist
            // in the narrower result.
            _page = 1;
            // The debounce token is passed through so that a later keystroke also abandons this
            // in-flight request, not just the delay.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException) { /* superseded by a newer keystroke */ }
    }

    private int _page = 1;
    private int _lastPage = 1;

    private void GoToPage(int page)
    {
        // The target page is clamped into [1, _lastPage] so Prev/Next can't leave the range.
        // Clicking the page already shown causes no reload.
        var clamped = Math.Clamp(page, 1, _lastPage);
        if (clamped == _page) return;
        _page = clamped;
        _ = LoadAsync();
    }

    // --- Footer ----------------------------------------------------------------------------------

    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;
    public string PageInfoText
    {
        get
        {
            // A zero total short-circuits the range text, which would otherwise read "1–0".
            if (_total == 0) return "No results";
            // This gives the 1-based index of the first row on the page. Example: page 3 with
            // PageSize 15 gives 31. With 7 rows shown, lastShown is 37.
            int first = (_page - 1) * PageSize + 1;
            int lastShown = first + Rows.Count - 1;
            return $"Showing {first:N0}–{lastShown:N0} of {_total:N0} results";
        }
    }
    public string CountText => _total != 0 ? $"{_total:N0} records" : "0 records";

    // --- Loading ---------------------------------------------------------------------------------

    public async Task LoadAsync(System.Threading.CancellationToken ct = default)
    {
        // Each load supersedes the previous one, so an older response can't overwrite newer rows.
        _loadCts?.Cancel();
        var loadCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loadCts = loadCts;
        ct = loadCts.Token;
        // Any reload drops the open detail, pickers and dialogs first. The rows they refer to are
        // about to be replaced, and _detailCts is cancelled so a late detail response can't
        // repopulate the panel.
        ClearSelection();
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            // "all" means no channel filter, so null is sent. The void filter key is always sent
            // as-is, "include" included.
            var source = _sourceFilter == "all" ? null : _sourceFilter;
            var from = _fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var to = _toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            // Both dates go out as invariant "yyyy-MM-dd", so the range is whole days. From and To
            // both set to today ask for that single day. No time of day is ever sent.
            var res = await _api.ListSalesTransactionsAsync(from, to, search, source,
                _voidedFilter, _page, PageSize, ct);
            // A newer debounced search may have cancelled this token while the request was in
            // flight. Returning here keeps the stale page from overwriting rows the newer load is
            // filling.
            if (ct.IsCancellationRequested) return;

            _total = res.Meta.Total;
            // LastPage is floored at 1, so GoToPage's clamp range [1, _lastPage] is never empty,
            // even when the server reports 0 pages for an empty result.
            _lastPage = Math.Max(1, res.Meta.LastPage);
            // The server's page number is used when it sends one, and the local _page is kept when
            // it sends 0 or a negative. The result is then clamped into [1, _lastPage]. Example:
            // asking for page 5 when only 3 exist leaves _page at 3 once the server answers.
            _page = Math.Clamp(res.Meta.CurrentPage <= 0 ? _page : res.Meta.CurrentPage, 1, _lastPage);

            Rows.Clear();
            // Each row is built with the channel permissions so that the row itself can decide
            // what to expose per source.
            foreach (var t in res.Data) Rows.Add(new TransactionRow(t, CanViewPos, CanViewOrder));
        }
        catch (OperationCanceledException) { /* superseded by a newer request */ }
        catch (SeldarixApiException ex)
        {
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view transactions."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load transactions. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // This runs in finally so the pager, counts and command enabled-state refresh after
            // errors and cancellations too, not only after a successful load.
            RaiseListChanged();
        }
    }

    // --- Selection & detail ----------------------------------------------------------------------

    private TransactionRow? _selectedRow;

    /// <summary>The row whose details are shown, or null when nothing is selected.</summary>
    public TransactionRow? SelectedRow
    {
        get => _selectedRow;
        private set
        {
            if (SetProperty(ref _selectedRow, value)) OnPropertyChanged(nameof(HasSelection));
        }
    }

    /// <summary>True when a transaction is selected.</summary>
    public bool HasSelection => _selectedRow != null;

    private bool _isDetailLoading;
    /// <summary>Whether the selected transaction's items/payments are still loading.</summary>
    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set
        {
            // These dependents are re-raised only on a real change, since every action and banner
            // here is gated on the detail having finished loading.
            if (!SetProperty(ref _isDetailLoading, value)) return;
            OnPropertyChanged(nameof(HasDetailContent));
            OnPropertyChanged(nameof(CanProcessReturn));
            OnPropertyChanged(nameof(CanRequestVoid));
            OnPropertyChanged(nameof(IsVoidPending));
            OnPropertyChanged(nameof(VoidPendingReason));
            OnPropertyChanged(nameof(VoidPendingRequestedText));
            OnPropertyChanged(nameof(HasVoidPendingRequestedText));
        }
    }

    /// <summary>Item lines of the selected transaction.</summary>
    public ObservableCollection<TransactionDetailLine> DetailItems { get; } = [];

    private string _detailError = "";
    /// <summary>Non-blank when the selected transaction's details couldn't be loaded.</summary>
    public string DetailError
    {
        get => _detailError;
        private set
        {
            if (SetProperty(ref _detailError, value))
            {
                OnPropertyChanged(nameof(HasDetailError));
                OnPropertyChanged(nameof(HasDetailContent));
                OnPropertyChanged(nameof(CanProcessReturn));
                OnPropertyChanged(nameof(CanRequestVoid));
                OnPropertyChanged(nameof(IsVoidPending));
                OnPropertyChanged(nameof(VoidPendingReason));
                OnPropertyChanged(nameof(VoidPendingRequestedText));
                OnPropertyChanged(nameof(HasVoidPendingRequestedText));
            }
        }
    }
    public bool HasDetailError => !string.IsNullOrEmpty(_detailError);

    /// <summary>Items and figures are ready to show.</summary>
    public bool HasDetailContent => HasSelection && !IsDetailLoading && !HasDetailError;

    private string _detailSubtotalText = "";
    public string DetailSubtotalText
    {
        get => _detailSubtotalText;
        private set => SetProperty(ref _detailSubtotalText, value);
    }

    private string _detailDiscountText = "";
    public string DetailDiscountText
    {
        get => _detailDiscountText;
        private set => SetProperty(ref _detailDiscountText, value);
    }

    private string _detailCreatedBy = "";
    /// <summary>"Created by" caption naming the cashier of a POS sale or the creator of an
    /// order — empty when unknown.</summary>
    public string DetailCreatedBy
    {
        get => _detailCreatedBy;
        private set => SetProperty(ref _detailCreatedBy, value);
    }

    private string _detailDiscountLabel = "Discount";
    /// <summary>The discount row's caption, e.g. "Discount (Senior 20%)" — set from the shared
    /// receipt caption formatter for POS sales (plain "Discount" otherwise).</summary>
    public string DetailDiscountLabel
    {
        get => _detailDiscountLabel;
        private set => SetProperty(ref _detailDiscountLabel, value);
    }

    private bool _hasDetailDiscount;
    /// <summary>True when a discount applied and its summary row should show.</summary>
    public bool HasDetailDiscount
    {
        get => _hasDetailDiscount;
        private set => SetProperty(ref _hasDetailDiscount, value);
    }

    private string _detailShippingText = "";
    public string DetailShippingText
    {
        get => _detailShippingText;
        private set => SetProperty(ref _detailShippingText, value);
    }

    private bool _hasDetailShipping;
    public bool HasDetailShipping
    {
        get => _hasDetailShipping;
        private set => SetProperty(ref _hasDetailShipping, value);
    }

    private string _detailTaxText = "";
    public string DetailTaxText
    {
        get => _detailTaxText;
        private set => SetProperty(ref _detailTaxText, value);
    }

    private bool _hasDetailTax;
    public bool HasDetailTax
    {
        get => _hasDetailTax;
        private set => SetProperty(ref _hasDetailTax, value);
    }

    private string _detailTotalText = "";
    public string DetailTotalText
    {
        get => _detailTotalText;
        private set => SetProperty(ref _detailTotalText, value);
    }

    /// <summary>
    /// Payment rows backing the lower panel — credit-note applications first, then each recorded
    /// tender.
    /// </summary>
    public ObservableCollection<TransactionAmountRow> DetailPayments { get; } = [];

    private string _detailChangeText = "";
    public string DetailChangeText
    {
        get => _detailChangeText;
        private set => SetProperty(ref _detailChangeText, value);
    }

    private bool _hasDetailChange;
    public bool HasDetailChange
    {
        get => _hasDetailChange;
        private set => SetProperty(ref _hasDetailChange, value);
    }

    private string _detailPaidText = "";
    public string DetailPaidText
    {
        get => _detailPaidText;
        private set => SetProperty(ref _detailPaidText, value);
    }

    private string _detailBalanceText = "";
    public string DetailBalanceText
    {
        get => _detailBalanceText;
        private set => SetProperty(ref _detailBalanceText, value);
    }

    private bool _hasDetailBalance;
    public bool HasDetailBalance
    {
        get => _hasDetailBalance;
        private set => SetProperty(ref _hasDetailBalance, value);
    }

    // --- Return history ------------------------------------------------------------------------

    private readonly List<OrderReturnRecord> _returnRecords = [];

    /// <summary>
    /// Past return/exchange/refund events for the selected transaction, shown once anything has
    /// been returned.
    /// </summary>
    public ObservableCollection<ReturnHistoryRow> ReturnHistory { get; } = [];

    private string _returnSummaryText = "";
    /// <summary>"N returns · ₱X returned" from the paginated response's summary block.</summary>
    public string ReturnSummaryText
    {
        get => _returnSummaryText;
        private set => SetProperty(ref _returnSummaryText, value);
    }

    /// <summary>True when at least one return event is recorded for the selected transaction.</summary>
    public bool HasReturnHistory => ReturnHistory.Count > 0;

    /// <summary>Reprint needs a loaded detail record (fetched from the API when a row was selected).</summary>
    public bool CanReprint => HasDetailContent && (_detailPos != null || _detailOrder != null);

    private string _reprintStatus = "";
    /// <summary>Brief outcome of the last reprint attempt, shown above the Reprint button.</summary>
    public string ReprintStatus
    {
        get => _reprintStatus;
        private set
        {
            if (SetProperty(ref _reprintStatus, value)) OnPropertyChanged(nameof(HasReprintStatus));
        }
    }
    public bool HasReprintStatus => !string.IsNullOrEmpty(_reprintStatus);

    /// <summary>True when an order's invoice is void or draft, or carries a pending or approved
    /// void request — blocks a second void request and the return flow.</summary>
    private bool IsOrderVoidedOrVoidPending
    {
        get
        {
            var invoice = _detailOrder?.Invoice;
            // A missing invoice counts as not blocked, so an order without an invoice isn't held
            // back by this check.
            return invoice is not null
                && (IsVoidBlockingStatus(invoice.Status)
                    || string.Equals(invoice.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(invoice.VoidStatus, "approved", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Order return needs an order in a returnable status, the orders.return permission,
    /// and an order not already fully returned or voided.</summary>
    private bool CanProcessReturnOrder =>
        _detailOrder is { } o && CanReturn
        && ReturnableStatuses.Contains(o.Status?.Trim().ToLowerInvariant())
        && !string.Equals(o.ReturnStatus, "fully_returned", StringComparison.OrdinalIgnoreCase)
        && !IsOrderVoidedOrVoidPending;

    /// <summary>POS return: a completed sale, the POS return permission, not fully returned and
    /// not waiting on a void request.</summary>
    private bool CanProcessReturnPos =>
        _detailPos is { } p && CanReturnPos
        && string.Equals(p.Status, "completed", StringComparison.OrdinalIgnoreCase)
        // A fully-returned sale has no return quantity left to enter.
        && !string.Equals(p.ReturnStatus, "fully_returned", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(p.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the Process Return action is offered for the selected transaction.</summary>
    public bool CanProcessReturn => HasDetailContent && (CanProcessReturnOrder || CanProcessReturnPos);

    /// <summary>Invoice statuses that rule out a void request or return: already void, or still
    /// a draft.</summary>
    private static bool IsVoidBlockingStatus(string? status) =>
        string.Equals(status, "void", StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, "draft", StringComparison.OrdinalIgnoreCase);

    /// <summary>True once a return — full or partial — has touched the transaction; void is
    /// locked from then on.</summary>
    private static bool HasReturns(string? returnStatus) =>
        string.Equals(returnStatus, "partially_returned", StringComparison.OrdinalIgnoreCase)
        || string.Equals(returnStatus, "fully_returned", StringComparison.OrdinalIgnoreCase);

    /// <summary>An order with an active invoice (not void, draft, void-pending or void-approved),
    /// the invoices.void permission, no returns recorded, and nothing paid against the invoice yet.</summary>
    private bool CanRequestOrderVoid =>
        _detailOrder is { Invoice: { } inv } o && CanVoidInvoice
        && !IsVoidBlockingStatus(inv.Status)
        && !string.Equals(inv.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(inv.VoidStatus, "approved", StringComparison.OrdinalIgnoreCase)
        && !HasReturns(o.ReturnStatus)
        && inv.AmountPaid <= 0;

    /// <summary>POS equivalent: <c>pos.transactions.void</c>, a completed sale with no pending
    /// void request and no returns recorded.</summary>
    private bool CanRequestPosVoid =>
        _detailPos is { } p && CanVoidPos
        && string.Equals(p.Status, "completed", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(p.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase)
        && !HasReturns(p.ReturnStatus);

    /// <summary>Whether the void-request action is offered for the selected transaction.</summary>
    public bool CanRequestVoid => HasDetailContent && (CanRequestOrderVoid || CanRequestPosVoid);

    /// <summary>True while either the invoice or the POS transaction itself carries a pending
    /// void request — drives the "Void requested" banner in the detail panel.</summary>
    public bool IsVoidPending =>
        HasDetailContent
        && (string.Equals(_detailOrder?.Invoice?.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_detailPos?.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase));

    /// <summary>The reason the in-flight void request was filed with, from either record.</summary>
    public string VoidPendingReason =>
        _detailPos?.VoidReason ?? _detailOrder?.Invoice?.VoidReason ?? "";

    /// <summary>"Requested <date/time>" caption from either record, empty when neither carries it.</summary>
    public string VoidPendingRequestedText
    {
        get
        {
            DateTime? at = _detailPos?.VoidRequestedAt ?? _detailOrder?.Invoice?.VoidRequestedAt;
            return at is { } a ? "Requested " + DateFmt.DateTime(a) : "";
        }
    }

    /// <summary>True when there's a requested-at caption to show.</summary>
    public bool HasVoidPendingRequestedText => VoidPendingRequestedText.Length > 0;

    private ProcessReturnViewModel? _processReturn;
    /// <summary>Non-null while the Process Return modal is open (backs <see cref="IDialogHost"/>).</summary>
    private ProcessReturnViewModel? ProcessReturn
    {
        get => _processReturn;
        set
        {
            if (SetProperty(ref _processReturn, value)) OnPropertyChanged(nameof(ActiveDialog));
        }
    }

    private ConfirmDialogViewModel? _voidConfirm;
    /// <summary>Non-null while the request-void dialog is open (backs <see cref="IDialogHost"/>).</summary>
    private ConfirmDialogViewModel? VoidConfirm
    {
        get => _voidConfirm;
        set
        {
            if (SetProperty(ref _voidConfirm, value)) OnPropertyChanged(nameof(ActiveDialog));
        }
    }

    /// <summary>
    /// Only one dialog shows at a time, and the return modal wins over the void confirm when both
    /// are set.
    /// </summary>
    public object? ActiveDialog => (object?)_processReturn ?? VoidConfirm;

    /// <summary>Opens the appropriate Process Return modal for the selected transaction's source —
    /// the POS flow or the order flow — wires its completion to reload this list, then clears the
    /// modal on close.</summary>
    private void OpenProcessReturn()
    {
        ProcessReturnViewModel vm;
        // POS takes precedence only while its own return rules pass. Otherwise the order flow is
        // used when an order record is loaded.
        if (_detailPos is { } pos && CanProcessReturnPos)
            vm = new ProcessReturnViewModel(_api, pos);
        else if (_detailOrder is { } order)
            vm = new ProcessReturnViewModel(_api, order);
        else
            return;
        bool completed = false;
        // Completion only sets a flag. The reload happens on close, so a cancel or back-out
        // doesn't throw away the user's list position.
        vm.Completed = () => completed = true;
        vm.Closed = () =>
        {
            ProcessReturn = null;
            // Only a completed return changed anything worth reloading — a cancel/back-out isn't.
            if (completed) _ = LoadAsync();
        };
        ProcessReturn = vm;
    }

    /// <summary>Opens the request-void dialog wired to file with the server against whichever
    /// record backs the selected row (order invoice or POS sale).</summary>
    private void OpenRequestVoid()
    {
        // The void request targets the order's invoice when one exists, otherwise the POS sale.
        // When neither applies there is nothing to void and no dialog opens.
        System.Func<string, Task>? submit = _detailOrder?.Invoice is { } inv
            ? (reason) => _api.RequestInvoiceVoidAsync(inv.Id,
                new VoidInvoiceRequest { VoidReason = reason })
            : _detailPos is { } pos
                ? (reason) => _api.RequestPosVoidAsync(pos.Id,
                    new VoidInvoiceRequest { VoidReason = reason })
                : null;
        if (submit is null) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title = "Request void?",
            Message = "Submits a void request for manager approval. The transaction stays active until approved.",
            InputWatermark = "Reason for voiding (required)",
            RequiresInput = true,
            ConfirmLabel = "Request Void",
            Destructive = true,
        };
        confirm.Cancel = () => VoidConfirm = null;
        confirm.Confirm = () => _ = SubmitVoidAsync(confirm, submit);
        VoidConfirm = confirm;
    }

    private async Task SubmitVoidAsync(ConfirmDialogViewModel confirm, Func<string, Task> submit)
    {
        // This guards against a double submit while a request is in flight, since Confirm can fire
        // again before the dialog closes.
        if (confirm.IsBusy) return;
        var reason = confirm.Input.Trim();
        // The reason must be at least 5 characters after trimming, so padding with spaces doesn't
        // count.
        if (reason.Length < 5)
        {
            confirm.ErrorMessage = "Enter a reason of at least 5 characters.";
            return;
        }

        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await submit(reason);
            // The dialog closes only after the server accepts the request. On failure it stays
            // open with the error and the typed reason kept.
            VoidConfirm = null;
            // Reload just this transaction's detail record so the banner shows right away.
            if (_selectedRow is { } current)
                await SelectAsync(current);
        }
        catch (SeldarixApiException ex)
        {
            confirm.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            confirm.ErrorMessage = "Couldn't reach the server. Check the connection and try again.";
        }
        finally
        {
            confirm.IsBusy = false;
        }
    }

    private PrinterPickerViewModel? _printerPicker;
    /// <summary>The printer choice offered before an ask-each-time reprint; null when hidden.</summary>
    public PrinterPickerViewModel? PrinterPicker
    {
        get => _printerPicker;
        private set { if (SetProperty(ref _printerPicker, value)) OnPropertyChanged(nameof(HasPrinterPicker)); }
    }
    public bool HasPrinterPicker => _printerPicker != null;

    private FormPagePickerViewModel? _formPagePicker;
    /// <summary>The page-range picker for a multi-page pre-printed form; null when hidden.</summary>
    public FormPagePickerViewModel? FormPagePicker
    {
        get => _formPagePicker;
        private set { if (SetProperty(ref _formPagePicker, value)) OnPropertyChanged(nameof(HasFormPagePicker)); }
    }
    public bool HasFormPagePicker => _formPagePicker != null;

    /// <summary>
    /// Reprints the selected transaction's closing receipt. The transaction record is already loaded
    /// for the details panel, so its figures are shaped as a <see cref="PosTransaction"/> and routed
    /// through the shared <see cref="IReceiptPrintService"/>. A print failure is reported rather
    /// than thrown, so the view never breaks on it.
    /// </summary>
    private void Reprint()
    {
        ReprintStatus = "";
        // An order reprint uses the order receipt printer and the order header settings. A POS
        // sale uses the POS equivalents.
        bool fromOrder = _detailOrder is not null;
        DeliveryReceiptModel? delivery = null;
        PosTransaction? txn;
        if (_detailPos is { } pos)
            txn = pos;
        else if (_detailOrder is { } o)
        {
            // An order is reshaped into a PosTransaction so that the shared thermal receipt path
            // can print it. The delivery receipt is built alongside it for document-mode printers.
            txn = BuildReceiptFromOrder(o);
            delivery = BuildDeliveryReceipt(o);
        }
        else
            return;
        if (txn is not { } receiptTxn) return;
        // A sale counts as cash when any cash was tendered or any payment method has type "cash".
        // This flag is passed on to the receipt service.
        bool isCash = receiptTxn.CashTendered > 0
                      || receiptTxn.Payments.Any(p => p.PaymentMethod?.Type == "cash");
        var settings = _settings.Settings;
        var chosen = fromOrder ? _settings.OrderReceiptPrinter : _settings.PosReceiptPrinter;

        // The per-reprint receipt-header choice, offered in the same printer-choice step.
        bool offerHeaderChoice = fromOrder ? settings.OfferOrderHeaderChoice : settings.OfferPosHeaderChoice;

        // The optional pre-printed invoice form (invoices.read only) — POS sales carry no tax
        // invoice, so never offered there.
        string? invoiceId = _detailOrder?.Invoice?.Id;
        // Only orders with an invoice id can offer the pre-printed form, and only when the feature
        // is on and the user holds invoices.read.
        bool offerForm = fromOrder && settings.InvoicePreprintEnabled && CanViewInvoice
            && !string.IsNullOrEmpty(invoiceId);

        // Ask which printer first instead of silently using the configured one — even with only
        // one printer configured, when a header choice or form also applies.
        if ((offerHeaderChoice || offerForm || (settings.AskPrinterAfterSale && settings.Printers.Count > 1))
            && settings.Printers.Count > 0)
        {
            var picker = new PrinterPickerViewModel(receiptTxn.TransactionNo, settings.Printers, chosen,
                offerHeaderChoice, offerForm);
            if (offerHeaderChoice)
            {
                picker.IncludeHeader = settings.ShowReceiptHeader;
                // On POS receipts, spell out what turning the header off does.
                if (!fromOrder)
                    picker.HeaderChoiceNote = "Off prints the receipt with no company or branch name at the top.";
            }
            picker.Confirmed = profile =>
            {
                PrinterPicker = null;
                // The header choice is passed only when the picker offered it. Null tells the
                // receipt service to use its own header setting.
                Dispatch(receiptTxn, delivery, isCash, profile,
                    offerHeaderChoice ? picker.IncludeHeader : null);
            };
            picker.Skipped = () =>
            {
                PrinterPicker = null;
                ReprintStatus = "Receipt not printed.";
            };
            // invoiceId can't be null here, because offerForm required a non-empty id.
            if (offerForm) picker.FormRequested = () => { PrinterPicker = null; _ = OpenOrderFormAsync(invoiceId!); };
            PrinterPicker = picker;
        }
        else
            Dispatch(receiptTxn, delivery, isCash, chosen);
    }

    private async Task OpenOrderFormAsync(string invoiceId)
    {
        Invoice invoice;
        try { invoice = await _api.GetInvoiceAsync(invoiceId); }
        catch (SeldarixApiException ex)
        {
            ReprintStatus = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to print this invoice form."
                : "Couldn't load the invoice: " + ex.Message;
            return;
        }
        catch (Exception) { ReprintStatus = "Couldn't load the invoice. Check the connection and try again."; return; }
        int pages;
        // Page counting can throw. Its failure is reported through the same form-print status
        // rather than escaping the async void path.
        try { pages = _formPrinter.CountPages(invoice); }
        catch (Exception ex) { ReportFormPrintError(ex); return; }
        // A page picker appears only for forms longer than one page. A single page prints straight
        // away with null page indices, meaning all pages.
        if (pages > 1)
        {
            var picker = new FormPagePickerViewModel(invoice.InvoiceNo, pages);
            picker.Confirmed = chosen => { FormPagePicker = null; PrintOrderFormPages(invoice, chosen); };
            picker.Cancelled = () => FormPagePicker = null;
            FormPagePicker = picker;
        }
        else PrintOrderFormPages(invoice, null);
    }

    private void PrintOrderFormPages(Invoice invoice, IReadOnlyList<int>? pageIndices)
    {
        try { _formPrinter.Print(invoice, calibration: false, pageIndices); ReprintStatus = "Invoice " + invoice.InvoiceNo + " sent to the form printer."; }
        catch (Exception ex) { ReportFormPrintError(ex); }
    }

    private void ReportFormPrintError(Exception ex) => ReprintStatus = "Form print failed: " + ex.Message;

    private void Dispatch(PosTransaction txn, DeliveryReceiptModel? delivery, bool isCash, PrinterProfile? profile,
        bool? headerChoice = null)
    {
        try
        {
            if (delivery is not null)
            {
                // A header choice of off also drops the header and notice from the delivery receipt.
                bool includeHeader = headerChoice ?? true;
                // "with" makes a modified copy, so turning the header off for one print leaves the
                // built delivery model unchanged.
                var d = includeHeader ? delivery : delivery with { ShowHeader = false, ShowBirNotice = false };

                // A document-mode profile prints the delivery receipt; otherwise use the shared
                // receipt service (thermal profile, or the default receipt printer).
                if (profile is { Mode: PrintMode.Driver })
                    _deliveryPrinter.Print(d, profile);
                else if (profile is null)
                    _printer.PrintReceipt(txn, isCash);
                else
                    _printer.PrintReceipt(txn, isCash, profile, showHeaderOverride: includeHeader);
            }
            else if (profile is null)
                _printer.PrintReceipt(txn, isCash);
            else
                // Thread the header choice through only when one was asked for — null otherwise.
                _printer.PrintReceipt(txn, isCash, profile, showHeaderOverride: headerChoice);
            ReprintStatus = profile is null ? "Receipt sent to the printer." : $"Receipt sent to {profile.Label}.";
        }
        catch (Exception ex)
        {
            ReprintStatus = "Couldn't print the receipt: " + ex.Message;
        }
    }

    /// <summary>The order's figures shaped as a delivery receipt, header from the same shared
    /// resolution the thermal path uses.</summary>
    private DeliveryReceiptModel BuildDeliveryReceipt(Order o)
    {
        var settings = _settings.Settings;
        var header = PrintHeaderResolver.Resolve(settings);
        var orderInvoice = new Invoice
        {
            InvoiceNo = o.Invoice?.InvoiceNo,
            Subtotal = o.Subtotal,
            DiscountAmount = o.DiscountAmount,
            TaxAmount = o.TaxAmount,
            Total = o.Total,
            AmountPaid = o.AmountPaid,
            AmountDue = o.AmountDue,
            CreditNoteApplications = o.Invoice?.CreditNoteApplications ?? [],
        };
        var items = o.Items.Select(it => new InvoiceItem
        {
            Quantity = it.Quantity,
            Unit = it.Unit,
            UnitPrice = it.UnitPrice,
            DiscountAmount = it.DiscountAmount,
            LineTotal = it.LineTotal,
            Product = it.Product,
            Variant = it.Variant,
            Batch = it.Batch,
            LotNumber = it.Batch?.LotNumber,
            ExpiryDate = it.Batch?.ExpiryDate,
        }).ToList();
        // The customer's display name is preferred, and the list row's customer name is used when
        // the order carries none.
        var customer = o.Customer?.DisplayName is { Length: > 0 } name
            ? name
            : SelectedRow?.CustomerName ?? "";
        // Date row: a bare issue date (no time of day) falls back to the transaction's own time.
        var issued = o.Invoice?.IssueDate;
        // An issue date whose time is exactly midnight is treated as date-only. The list row's
        // transaction time, converted to local time, is used instead, with the current time as the
        // last fallback.
        var orderedAt = issued is { } issuedAt && issuedAt.TimeOfDay != TimeSpan.Zero
            ? issuedAt
            : SelectedRow?.Transaction.TransactedAt?.ToLocalTime() ?? DateTime.Now;

        var payments = o.Invoice?.Payments ?? [];
        // Paid-now sums what was tendered per payment, falling back to the applied amount when no
        // cash-tendered value was recorded.
        var paidNow = payments.Sum(p => p.CashTendered ?? p.Amount);
        var change = payments.Sum(p => p.ChangeAmount ?? 0);
        var firstPayment = payments.FirstOrDefault();
        return DeliveryReceiptBuilder.Build(o, orderInvoice, items, customer, orderedAt,
            header, settings.DocShowBirNotice, settings.DocFooter, paidNow, change,
            firstPayment?.PaymentMethod?.Name, firstPayment?.ReferenceNo, receivedBy: o.CreatedBy?.FullName,
            deliveryAddress: o.Customer?.AddressLine,
            contactPerson: o.Customer?.Phone ?? o.Customer?.Mobile, email: o.Customer?.Email,
            returns: _returnRecords);
    }

    /// <summary>The order's invoice figures, items and recorded payments shaped as a POS
    /// transaction so the shared receipt service can print it.</summary>
    private static PosTransaction BuildReceiptFromOrder(Order o)
    {
        var payments = o.Invoice?.Payments ?? [];
        return new PosTransaction
        {
            TransactionNo = o.Invoice?.InvoiceNo ?? o.OrderNo ?? "",
            TransactedAt = o.Invoice?.IssueDate ?? DateTime.Now,
            Subtotal = o.Subtotal,
            DiscountAmount = o.DiscountAmount,
            TaxAmount = o.TaxAmount,
            TotalAmount = o.Total,
            AmountTendered = payments.Sum(p => p.CashTendered ?? p.Amount),
            ChangeGiven = payments.Sum(p => p.ChangeAmount ?? 0),
            Items = o.Items.Select(it => new PosTransactionItem
            {
                ProductName = it.Product?.Name ?? "Item",
                VariantName = it.Variant?.Name,
                Quantity = it.Quantity,
                Unit = it.Unit,
                UnitPrice = it.UnitPrice,
                DiscountAmount = it.DiscountAmount,
                LineTotal = it.LineTotal,
            }).ToList(),
            Payments = payments.Select(p => new PosTransactionPayment
            {
                Amount = p.CashTendered ?? p.Amount,
                PaymentMethod = p.PaymentMethod,
            }).ToList(),
        };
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

    public Task OpenDetailAsync(string id, string source, string? referenceNo = null, string? customerName = null)
    {
        var sale = new SalesTransaction
        {
            Id = id,
            Source = source,
            ReferenceNo = referenceNo,
            CustomerName = customerName,
        };
        // A minimal sale carrying only id, source, reference and customer name is enough for
        // SelectAsync, which fetches the full record by id and source.
        return SelectAsync(new TransactionRow(sale, CanViewPos, CanViewOrder));
    }

    private async Task SelectAsync(TransactionRow? row)
    {
        if (row is null) return;

        // An online order is reviewed through the order's own panel — same object, same actions.
        if (OrderDetailRequested is { } openOrder
            && !string.IsNullOrEmpty(row.Transaction.Id)
            && string.Equals(row.Transaction.Source?.Trim(), "order", StringComparison.OrdinalIgnoreCase))
        {
            openOrder(row.Transaction.Id);
            return;
        }

        // Cancelling the previous detail token stops an older selection's response from filling
        // the panel after a newer row was clicked.
        _detailCts?.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        _detailCts = cts;

        // Mark the selection in the table.
        foreach (var r in Rows) r.IsSelected = ReferenceEquals(r, row);
        SelectedRow = row;

        // The detail is reset before loading so the previous record's figures, return history and
        // _detailPos/_detailOrder never show under the new row.
        ResetDetail();
        IsDetailLoading = true;
        try
        {
            var t = row.Transaction;
            // The source is trimmed and lower-cased so "POS " or "Order" from the API still route
            // correctly. Any other source falls through to the unsupported-channel message.
            var source = t.Source?.Trim().ToLowerInvariant();
            var id = t.Id;
            if (string.IsNullOrEmpty(id))
            {
                // A row without an id can't be fetched. This happens for rows opened through
                // OpenDetailAsync with an empty id.
                DetailError = "This transaction can't be opened.";
                return;
            }

            if (source == "pos")
            {
                var pos = await _api.GetPosTransactionAsync(id, cts.Token);
                PopulateFromPos(pos);
                // Return history is fire-and-forget, so the main panel shows without waiting for
                // it. It shares the selection token, so a newer selection silences it.
                _ = LoadReturnHistoryAsync(pos, cts.Token);   // completed sales can carry a return too
            }
            else if (source == "order")
            {
                var order = await _api.GetOrderAsync(id, cts.Token);
                PopulateFromOrder(order);
                _ = LoadReturnHistoryAsync(order, cts.Token);
            }
            else
                DetailError = "Details aren't available for this channel.";
        }
        catch (OperationCanceledException) { /* superseded by a newer selection */ }
        catch (SeldarixApiException ex)
        {
            DetailError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view this transaction."
                : ex.Message;
        }
        catch (Exception)
        {
            DetailError = "Couldn't load the transaction details. Check the connection and try again.";
        }
        finally
        {
            // Only the newest selection may clear the loading state. A superseded request leaves
            // the flag alone for the newer selection, which owns it now.
            if (!cts.Token.IsCancellationRequested)
            {
                IsDetailLoading = false;
                // The new record flips CanReprint/CanProcessReturn/CanRequestVoid, so button
                // enabled-state needs an explicit nudge.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private void PopulateFromPos(PosTransaction t)
    {
        _detailPos = t;
        foreach (var it in t.Items)
            DetailItems.Add(new TransactionDetailLine(LineName(it.ProductName, it.VariantName),
                it.Quantity, it.UnitPrice, it.LineTotal, lotNumber: it.LotNumber, expiryDate: it.ExpiryDate));
        DetailSubtotalText = Money(t.Subtotal);
        DetailDiscountText = Money(t.DiscountAmount);
        DetailDiscountLabel = EscPosReceiptBuilder.DiscountCaption(t);
        var cashierName = t.Cashier?.FullName;
        DetailCreatedBy = cashierName is { Length: > 0 } cashier ? "Created by " + cashier : "";
        HasDetailDiscount = t.DiscountAmount > 0;
        DetailTotalText = Money(t.TotalAmount);
        // Credit-note refunds first, then the recorded tenders; a pure credit sale (zero tender)
        // shows only the refund.
        foreach (var app in t.CreditNoteApplications)
            DetailPayments.Add(new TransactionAmountRow(
                app.CreditNote?.CreditNoteNo is { Length: > 0 } cn ? "Credit note " + cn : "Credit note",
                Money(app.AmountApplied)));
        // A tender row carrying no embedded payment method renders as "Payment" rather than being
        // dropped silently.
        foreach (var p in t.Payments)
            DetailPayments.Add(new TransactionAmountRow(
                p.PaymentMethod?.Name ?? "Payment", Money(p.Amount)));
        // This prefers the change the server recorded. If none was recorded, change is derived as
        // tendered minus total, floored at 0. Example: 1,000 tendered on a 845.50 total gives
        // 154.50, and an under-tender gives 0, never negative.
        var change = t.ChangeGiven > 0 ? t.ChangeGiven : Math.Max(0, t.AmountTendered - t.TotalAmount);
        DetailChangeText = Money(change);
        HasDetailChange = change > 0;
        // These are raised after _detailPos or _detailOrder is assigned, because the void state
        // and captions read those fields and IsDetailLoading's notifications may have fired before
        // the record arrived.
        OnPropertyChanged(nameof(CanRequestVoid));
        OnPropertyChanged(nameof(IsVoidPending));
        OnPropertyChanged(nameof(VoidPendingReason));
        OnPropertyChanged(nameof(VoidPendingRequestedText));
        OnPropertyChanged(nameof(HasVoidPendingRequestedText));
    }

    private void PopulateFromOrder(Order o)
    {
        _detailOrder = o;
        foreach (var it in o.Items)
            DetailItems.Add(new TransactionDetailLine(LineName(it.Product?.Name, it.Variant?.Name),
                it.Quantity, it.UnitPrice, it.LineTotal, it.Batch?.BatchNo,
                it.Batch?.LotNumber, it.Batch?.ExpiryDate));
        DetailSubtotalText = Money(o.Subtotal);
        DetailDiscountText = Money(o.DiscountAmount);
        // An order's adjustment collapses to a plain "Discount" label.
        DetailDiscountLabel = "Discount";
        var createdBy = o.CreatedBy?.FullName;
        DetailCreatedBy = createdBy is { Length: > 0 } cb ? "Created by " + cb : "";
        HasDetailDiscount = o.DiscountAmount > 0;
        DetailShippingText = Money(o.ShippingAmount);
        HasDetailShipping = o.ShippingAmount > 0;
        DetailTaxText = Money(o.TaxAmount);
        HasDetailTax = o.TaxAmount > 0;
        DetailTotalText = Money(o.Total);

        // Credit-note refunds are part of what was "paid" on the order — listed first as their own
        // rows — then the recorded tenders.
        var creditApps = o.Invoice?.CreditNoteApplications ?? [];
        foreach (var app in creditApps)
            DetailPayments.Add(new TransactionAmountRow(
                app.CreditNote?.CreditNoteNo is { Length: > 0 } cn ? "Credit note " + cn : "Credit note",
                Money(app.AmountApplied)));
        var payments = o.Invoice?.Payments ?? [];
        foreach (var p in payments)
            DetailPayments.Add(new TransactionAmountRow(
                p.PaymentMethod?.Name ?? "Payment", Money(p.CashTendered ?? p.Amount)));
        var change = payments.Sum(p => p.ChangeAmount ?? 0);
        DetailChangeText = Money(change);
        HasDetailChange = change > 0;
        DetailPaidText = Money(o.AmountPaid);
        DetailBalanceText = Money(o.AmountDue);
        // The balance row always shows for orders, even at zero due. PopulateFromPos never sets
        // it, so POS sales never show it.
        HasDetailBalance = true;
        OnPropertyChanged(nameof(CanRequestVoid));
        OnPropertyChanged(nameof(IsVoidPending));
        OnPropertyChanged(nameof(VoidPendingReason));
        OnPropertyChanged(nameof(VoidPendingRequestedText));
        OnPropertyChanged(nameof(HasVoidPendingRequestedText));
    }

    /// <summary>
    /// Fetches and shows the return-history timeline for a selected order — only when the order
    /// has actually been returned against (<c>none</c> has no rows by definition). Non-
    /// destructive: a fetch failure just leaves the section unshown rather than disturbing the
    /// rest of the detail panel, which has already populated by the time this runs.
    /// </summary>
    private Task LoadReturnHistoryAsync(Order order, System.Threading.CancellationToken ct)
        => LoadReturnHistoryAsync(order.ReturnStatus, () => _api.ListOrderReturnsAsync(order.Id, ct), ct);

    /// <summary>Same flow for completed POS sales — same response shape, POS route.</summary>
    private Task LoadReturnHistoryAsync(PosTransaction txn, System.Threading.CancellationToken ct)
        => LoadReturnHistoryAsync(txn.ReturnStatus, () => _api.ListPosReturnsAsync(txn.Id, ct), ct);

    private async Task LoadReturnHistoryAsync(string? returnStatus,
        Func<Task<OrderReturnListResponse>> fetch, System.Threading.CancellationToken ct)
    {
        var status = returnStatus?.Trim().ToLowerInvariant();
        // Only sales that have something returned query the history endpoint. "none" or null skips
        // the call, and the section stays hidden.
        if (status is not ("partially_returned" or "fully_returned")) return;
        try
        {
            var page = await fetch();
            // The history fetch can finish after the user has selected another row. The cancelled
            // token stops it from writing into the new row's panel.
            if (ct.IsCancellationRequested) return;
            ReturnHistory.Clear();
            // _returnRecords mirrors ReturnHistory because the delivery-receipt reprint reads the
            // raw records.
            _returnRecords.Clear();
            foreach (var row in page.Data)
            {
                ReturnHistory.Add(new ReturnHistoryRow(row));
                _returnRecords.Add(row);
            }
            // The summary caption only shows with a positive count. The plural is chosen from the
            // count: 1 gives "1 return", 2 gives "2 returns".
            if (page.Summary is { } summary && summary.ReturnCount > 0)
                ReturnSummaryText = $"{summary.ReturnCount} return{(summary.ReturnCount == 1 ? "" : "s")}"
                                    + $" · {Money(summary.TotalReturnedValue)} returned";
            OnPropertyChanged(nameof(HasReturnHistory));
        }
        catch (OperationCanceledException) { /* superseded by a newer selection */ }
        catch (Exception) { /* non-fatal: the panel just won't show the history timeline */ }
    }

    /// <summary>
    /// This joins product and variant with " · ". A blank product becomes "Item" and a blank
    /// variant adds nothing. Example: "Paracetamol" with "500mg" gives "Paracetamol · 500mg".
    /// </summary>
    private static string LineName(string? product, string? variant) =>
        (string.IsNullOrWhiteSpace(product) ? "Item" : product.Trim())
        + (string.IsNullOrWhiteSpace(variant) ? "" : " · " + variant!.Trim());

    private void ResetDetail()
    {
        DetailItems.Clear();
        DetailPayments.Clear();
        DetailError = "";
        DetailSubtotalText = "";
        DetailCreatedBy = "";
        DetailDiscountText = "";
        HasDetailDiscount = false;
        DetailShippingText = "";
        HasDetailShipping = false;
        DetailTaxText = "";
        HasDetailTax = false;
        DetailTotalText = "";
        DetailChangeText = "";
        HasDetailChange = false;
        DetailPaidText = "";
        DetailBalanceText = "";
        HasDetailBalance = false;
        _detailPos = null;
        _detailOrder = null;
        ReprintStatus = "";
        ReturnHistory.Clear();
        _returnRecords.Clear();
        ReturnSummaryText = "";
        OnPropertyChanged(nameof(HasReturnHistory));
    }

    private void ClearSelection()
    {
        _detailCts?.Cancel();
        // Clearing the selection also closes any printer or page picker and any open dialog, since
        // they act on the record being dropped.
        PrinterPicker = null; FormPagePicker = null;
        ProcessReturn = null;
        VoidConfirm = null;
        foreach (var r in Rows) r.IsSelected = false;
        SelectedRow = null;
        // The loading flag is forced off because the cancelled load's finally block won't clear
        // it.
        IsDetailLoading = false;
        ResetDetail();
    }

    private PosTransaction? _detailPos;

    /// <summary>
    /// Order statuses allowed for a return/exchange/refund. Anything else (e.g. <c>cancelled</c>,
    /// <c>draft</c>) is kept off rather than leaning on the later process endpoint to reject it.
    /// </summary>
    private static readonly string[] ReturnableStatuses = ["confirmed", "shipped", "delivered", "returned"];

    private Order? _detailOrder;

    /// <summary>
    /// Amounts use invariant grouping with two decimals. Example: 1234.5 gives "₱1,234.50".
    /// </summary>
    private static string Money(decimal value) =>
        "₱" + value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
}
