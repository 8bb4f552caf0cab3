/*
 * Drives the expense list screen. It loads a filtered, paged list from the API client, shows one
 * expense in a detail drawer, and runs the review, void and delete actions through confirmation
 * prompts. A change to the status, the dates or the search text resets the page to 1 and calls
 * LoadAsync. Each load bumps a version counter so that only the newest response is applied, clears
 * any selection, and ends in RaiseListChanged, which rebuilds the pager and notifies the computed
 * properties. Picking a row cancels any earlier detail fetch and then fetches the full expense.
 * The drawer's button gates combine the user's permissions, the drawer's load state and the
 * expense's lifecycle flags. The approve, reject and void actions all submit through
 * SubmitReviewAsync.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

using Seldarix.Terminal.App.Services;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Expense management screen: date+status filters, name search, numbered paging.
/// Each row's Approve/Reject and Void buttons call the backend workflow endpoints.
/// </summary>
public class ExpensesViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// Rows requested per page; it also sets the offset in PageInfoText, so page 3 starts at row (3
    /// - 1) * 15 + 1 = 31.
    /// </summary>
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private int _total;
    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Incremented by every LoadAsync call. A response is applied only if its captured version
    /// still equals this field, so a slow earlier request cannot overwrite the results of a later
    /// one.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// "all" means no status filter and is sent to the API as null; any other value is one of the
    /// StatusOptions keys.
    /// </summary>
    private string _statusFilter = "all";

    /// <summary>
    /// Owned by the most recent debounced search; each keystroke cancels the previous source and
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Navigation hooks set by whoever hosts this view model; when one is unassigned, the
    /// null-conditional invoke does nothing.
    /// </summary>
    public Action? BackRequested;
    /// <summary>
    /// Called with null for a new expense and with an expense id for an edit.
    /// </summary>
    public Action<string?>? OpenFormRequested;
    public Action? OpenCategoriesRequested;

    public ExpensesViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand           = new RelayCommand(_ => BackRequested?.Invoke());
        NewExpenseCommand     = new RelayCommand(_ => OpenFormRequested?.Invoke(null), _ => CanCreate);
        OpenCategoriesCommand = new RelayCommand(_ => OpenCategoriesRequested?.Invoke());
        // The command parameter must be an ExpenseRow; the forced cast leaves nothing to fall back
        // on otherwise.
        EditCommand           = new RelayCommand(p => OpenFormRequested?.Invoke((p as ExpenseRow)!.Expense.Id),
                                                 _ => CanUpdate);
        AskDeleteCommand      = new RelayCommand(p => AskDelete(p as ExpenseRow), _ => CanDelete);
        CancelDeleteCommand   = new RelayCommand(_ => DeleteTarget = null);
        // The returned Task is not awaited. Can-execute blocks a second confirm while a delete is
        // running, and errors are caught inside ConfirmDeleteAsync.
        ConfirmDeleteCommand  = new RelayCommand(a => ConfirmDeleteAsync(),
                                                 _ => DeleteTarget != null && !IsDeleting);

        // Both paging commands go through GoToPage, which clamps the target, so they can never
        // request a page outside 1.._lastPage.
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        // Reloads the current page with the current filters.
        RefreshCommand           = new RelayCommand(_ => LoadAsync());
        ToggleStatusFilterCommand = new RelayCommand(_ => StatusFilterOpen = !StatusFilterOpen);

        ViewRowCommand     = new RelayCommand(p => SelectAsync(p as ExpenseRow));
        CloseDrawerCommand = new RelayCommand(_ => ClearSelection());

        ApproveCommand     = new RelayCommand(_ => OpenApprove(), _ => CanApproveSelected);
        RejectCommand      = new RelayCommand(_ => OpenReject(),  _ => CanApproveSelected);
        EditSelectedCommand        = new RelayCommand(_ => EditSelected(), _ => CanEditSelected);
        RequestVoidCommand         = new RelayCommand(_ => OpenRequestVoid(),  _ => CanRequestVoidSelected);
        ApproveVoidCommand         = new RelayCommand(_ => OpenApproveVoid(),  _ => CanApproveVoidSelected);
        RejectVoidCommand          = new RelayCommand(_ => OpenRejectVoid(),   _ => CanApproveVoidSelected);

        StatusOptions = new ObservableCollection<StatusFilterOption>
        {
            new("all",      "All statuses"),
            new("pending",  "Pending"),
            new("approved", "Approved"),
            new("rejected", "Rejected"),
            new("paid",     "Paid"),
            new("voided",   "Voided"),
        };
        // The foreach variable is scoped per iteration, so each option's PickCommand captures its
        // own key rather than the last one.
        foreach (var opt in StatusOptions)
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));
        // Marks the "all" option as selected, matching the initial _statusFilter.
        RefreshStatusSelected();

        // Default range: today .. today.
        _fromDate = DateTime.Today;
        // The backing fields are assigned here rather than the properties, so the constructor does
        // not start a load; the rows stay empty until LoadAsync runs.
        _toDate   = DateTime.Today;
    }

    /// <summary>
    /// Cleared and refilled on every successful load, with one row per item in the response.
    /// </summary>
    public ObservableCollection<ExpenseRow> Rows { get; } = new();

    // Permission gates. The backend enforces these too — this only trims the UI.
    public bool CanCreate => _user.HasPermission("expenses.create");
    public bool CanUpdate => _user.HasPermission("expenses.update");
    public bool CanDelete => _user.HasPermission("expenses.delete");
    public bool CanApprove => _user.HasPermission("expenses.approve");
    public bool CanRequestVoid => _user.HasPermission("expenses.void");
    public bool CanApproveVoid => _user.HasPermission("expenses.void.approve");

    public ICommand BackCommand { get; }
    public ICommand NewExpenseCommand { get; }
    public ICommand OpenCategoriesCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand CancelDeleteCommand { get; }
    public ICommand ConfirmDeleteCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ToggleStatusFilterCommand { get; }
    public ICommand ViewRowCommand { get; }
    public ICommand CloseDrawerCommand { get; }
    public ICommand ApproveCommand { get; }
    public ICommand RejectCommand { get; }
    public ICommand EditSelectedCommand { get; }
    public ICommand RequestVoidCommand { get; }
    public ICommand ApproveVoidCommand { get; }
    public ICommand RejectVoidCommand { get; }

    // --- Status dropdown ------------------------------------------------

    public ObservableCollection<StatusFilterOption> StatusOptions { get; }

    private bool _statusFilterOpen;
    /// <summary>
    /// Opened and closed by ToggleStatusFilterCommand; PickStatus always closes it.
    /// </summary>
    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }

    /// <summary>
    /// Falls back to "All statuses" if the current key matches no option.
    /// </summary>
    public string StatusFilterLabel =>
        StatusOptions.FirstOrDefault(o => o.Key == _statusFilter)?.Label ?? "All statuses";

    public bool StatusFilterActive => _statusFilter != "all";

    /// <summary>
    /// The dropdown closes even when the same key is picked again, but an unchanged key skips the
    /// reload.
    /// </summary>
    private void PickStatus(string key)
    {
        StatusFilterOpen = false;
        if (_statusFilter == key) return;
        _statusFilter = key;

        // Label and Active are computed from _statusFilter, so they must be raised by hand after
        // it changes.
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshStatusSelected();

        // The old page number has no meaning against the new filter, so paging restarts at 1
        // before the reload.
        _page = 1;
        LoadAsync();
    }

    private void RefreshStatusSelected()
    {
        foreach (var opt in StatusOptions) opt.IsSelected = opt.Key == _statusFilter;
    }

    private DateTime? _fromDate;
    // Filters re-query server-side the moment either one changes; changing them
    // should also snap back to page 1, since the previous page number is
    // meaningless against a new result set.
    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            // The page resets and the list reloads only when SetProperty reports a change, so
            // assigning the same date again sends no request.
            if (SetProperty(ref _fromDate, value)) { _page = 1; LoadAsync(); }
        }
    }

    private DateTime? _toDate;
    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (SetProperty(ref _toDate, value)) { _page = 1; LoadAsync(); }
        }
    }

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
        // HasLoadError is derived from this value, so it is notified alongside it.
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
    public bool IsEmpty => !IsLoading && _total == 0;

    // --- Paging ---------------------------------------------------------

    public ObservableCollection<PagerPage> Pages { get; } = new();
    /// <summary>
    /// The pager is shown only when there are at least two pages; a single page or an empty result
    /// hides it.
    /// </summary>
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    /// <summary>"Showing 1–15 of 42 results"</summary>
    public string PageInfoText
    {
        get
        {
            if (_total == 0) return "No results";
            // Worked example: _total 42, _page 3 and 12 rows loaded give from = 31 and to = 31 +
            // 12 - 1 = 42, which reads "Showing 31–42 of 42 results".
            int from = (_page - 1) * PageSize + 1;
            int to   = from + Rows.Count - 1;
            return $"Showing {from:N0}–{to:N0} of {_total:N0} results";
        }
    }

    /// <summary>First, last and ±1 around the current page; "…" fills the gaps.</summary>
    private void RebuildPages()
    {
        // The pager is rebuilt from scratch on every list change, so each button's IsCurrent flag
        // and command match the new _page.
        Pages.Clear();
        int last = _lastPage, cur = _page;
        var set = new SortedSet<int>();
        // Worked example: last 10 and cur 5 keep {1, 4, 5, 6, 10}. When cur is 1 and last is 3,
        // all three pages are kept.
        for (int p = 1; p <= last; p++)
            if (p == 1 || p == last || (p >= cur - 1 && p <= cur + 1)) set.Add(p);

        int? prev = null;
        foreach (int p in set)
        {
            // An ellipsis goes wherever consecutive kept pages are more than 1 apart. The {1, 4,
            // 5, 6, 10} example renders as 1 … 4 5 6 … 10, and a gap of exactly 2, as in {1, 3},
            // still gets an ellipsis.
            if (prev.HasValue && p - prev.Value > 1) Pages.Add(PagerPage.Ellipsis());
            // p is a per-iteration foreach variable, so each button's command goes to its own page
            // number.
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    /// <summary>Count badge next to the title — e.g. "42 records".</summary>
    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // A null value is stored as an empty string, so the search text is never null. Only an
        // actual change queues a search.
        set { if (SetProperty(ref _searchText, value ?? "")) QueueSearch(); }
    }

    /// <summary>
    /// Debounce: each keystroke restarts a short timer, and only the final
    /// pause fires a request. Preferred over an explicit Search button.
    /// </summary>
    private void QueueSearch() => DebouncedSearchAsync();

    private async Task DebouncedSearchAsync()
    {
        // Cancelling the previous source aborts its pending delay, or its in-flight request if
        // LoadAsync has already started.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            // The 300 ms wait throws OperationCanceledException when a newer keystroke cancels it;
            // the catch below swallows that.
            await Task.Delay(300, cts.Token);
            if (cts.Token.IsCancellationRequested) return;
            _page = 1;
            // The token is passed on, so a keystroke that arrives while the request is in flight
            // also discards this response.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException) { /* superseded by a newer keystroke */ }
    }

    private void GoToPage(int page)
    {
        // Worked example: with _lastPage 4, GoToPage(5) clamps to 4. If the current page is
        // already 4, nothing is requested.
        int clamped = Math.Clamp(page, 1, _lastPage);
        if (clamped == _page) return;
        _page = clamped;
        LoadAsync();
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Captured before the await; see the stale-response check after the API call.
        var version = ++_loadVersion;
        // Every load closes the detail drawer and any open review dialog, because the selected row
        // object is about to be replaced.
        ClearSelection();
        IsLoading = true;
        LoadError = "";
        // IsEmpty depends on IsLoading, so it must be re-raised now that loading has started.
        OnPropertyChanged(nameof(IsEmpty));

        try
        {
            // The status filter uses the dropdown's selection, not a free-text match.
            string? query  = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            string? status = _statusFilter == "all" ? null : _statusFilter;
            // The invariant culture keeps the date format fixed at yyyy-MM-dd whatever the
            // machine's regional settings are.
            string? from   = _fromDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string? to     = _toDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var response = await _api.ListExpensesAsync(query, status, from, to, _page, PageSize, ct);
            // Drops the result if this call was cancelled or a newer LoadAsync has started since.
            if (ct.IsCancellationRequested || version != _loadVersion) return;

            _total    = response.Total;
            // Guarded so an empty result still behaves as a single page.
            _lastPage = Math.Max(1, response.LastPage);
            // A CurrentPage of zero or less keeps the local page. The value is then clamped, so
            // _page 5 against a LastPage of 3 becomes 3.
            _page     = Math.Clamp(response.CurrentPage <= 0 ? _page : response.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (var e in response.Data)
                Rows.Add(new ExpenseRow(e, CanUpdate, CanDelete));
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a fixed message; any other API error shows the exception's own message.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view expenses."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load expenses. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Runs after errors, cancellations and stale results too, so the pager and the counts
            // always reflect the current fields.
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
        // The paging and row command gates read fields that no property setter touches, so WPF
        // must be told to re-query CanExecute.
        CommandManager.InvalidateRequerySuggested();
    }

    // --- Detail drawer ---------------------------------------------------

    private ExpenseRow? _selectedRow;
    /// <summary>The list row whose details are open; null when no drawer is showing.</summary>
    public ExpenseRow? SelectedRow
    {
        get => _selectedRow;
        // HasSelection is derived from the selected row, so it is notified together with it.
        private set { if (SetProperty(ref _selectedRow, value)) OnPropertyChanged(nameof(HasSelection)); }
    }
    public bool HasSelection => _selectedRow != null;

    private ExpenseDetail? _detail;
    public ExpenseDetail? Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    private bool _isDetailLoading;
    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set
        {
            // The drawer's content flag and all four action gates depend on the loading state, so
            // each is re-raised whenever it flips.
            if (!SetProperty(ref _isDetailLoading, value)) return;
            OnPropertyChanged(nameof(HasDetailContent));
            OnPropertyChanged(nameof(CanApproveSelected));
            OnPropertyChanged(nameof(CanEditSelected));
            OnPropertyChanged(nameof(CanRequestVoidSelected));
            OnPropertyChanged(nameof(CanApproveVoidSelected));
        }
    }

    private string _detailError = "";
    public string DetailError
    {
        get => _detailError;
        private set
        {
            if (!SetProperty(ref _detailError, value)) return;
            OnPropertyChanged(nameof(HasDetailError));
            OnPropertyChanged(nameof(HasDetailContent));
            OnPropertyChanged(nameof(CanApproveSelected));
            OnPropertyChanged(nameof(CanEditSelected));
            OnPropertyChanged(nameof(CanRequestVoidSelected));
            OnPropertyChanged(nameof(CanApproveVoidSelected));
        }
    }
    public bool HasDetailError => !string.IsNullOrEmpty(_detailError);
    /// <summary>
    /// True only while a row is selected, its detail has finished loading and no error is showing;
    /// every Can*Selected gate starts from this.
    /// </summary>
    public bool HasDetailContent => HasSelection && !IsDetailLoading && !HasDetailError;

    // Approve/Reject buttons only appear on a pending expense.
    public bool CanApproveSelected =>
        HasDetailContent && CanApprove && (_detail?.IsPending ?? false);

    // Same gating as approve/reject — only a pending expense can be edited.
    public bool CanEditSelected =>
        HasDetailContent && CanUpdate && (_detail?.IsPending ?? false);

    // Void buttons depend on where the expense is in its own lifecycle, not just
    // the viewer's permissions: a voidable expense can have a void requested;
    // a pending void request can be approved or rejected.
    public bool CanRequestVoidSelected =>
        HasDetailContent && CanRequestVoid && (_detail?.IsVoidable ?? false);

    /// <summary>
    /// Shared by ApproveVoidCommand and RejectVoidCommand: both need a pending void request and the
    /// void-approve permission.
    /// </summary>
    public bool CanApproveVoidSelected =>
        HasDetailContent && CanApproveVoid && (_detail?.IsVoidPending ?? false);

    /// <summary>Opens the drawer for an expense by id.</summary>
    public Task OpenDetailAsync(string id) =>
        SelectAsync(new ExpenseRow(new Expense { Id = id }, CanUpdate, CanDelete));

    /// <summary>
    /// Owned by the latest SelectAsync; cancelled by the next selection or by ClearSelection.
    /// </summary>
    private CancellationTokenSource? _detailCts;

    private async Task SelectAsync(ExpenseRow? row)
    {
        // A command parameter that is not an ExpenseRow arrives as null and is ignored.
        if (row == null) return;

        // Cancelling the earlier fetch means its late response cannot replace the detail for the
        // new row.
        _detailCts?.Cancel();
        var cts = new CancellationTokenSource();
        _detailCts = cts;

        // Ring the chosen card, ring is gone from whichever one had it before.
        foreach (var r in Rows) r.IsSelected = ReferenceEquals(r, row);
        SelectedRow = row;

        // The old detail and error are cleared before the fetch, so the drawer never shows the
        // previous expense under the new selection.
        Detail      = null;
        DetailError = "";
        IsDetailLoading = true;
        try
        {
            var full = await _api.GetExpenseAsync(row.Expense.Id, cts.Token);
            // A cancelled fetch leaves the drawer state to whichever call cancelled it.
            if (cts.Token.IsCancellationRequested) return;
            Detail = new ExpenseDetail(full);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            DetailError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view this expense."
                : ex.Message;
        }
        catch (Exception)
        {
            DetailError = "Couldn't load the expense details. Check the connection and try again.";
        }
        finally
        {
            // When this fetch was superseded, the newer SelectAsync or ClearSelection owns
            // IsDetailLoading, so it is left alone here.
            if (!cts.Token.IsCancellationRequested)
            {
                IsDetailLoading = false;
                // Detail just got set — approve support is now evaluable.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private void ClearSelection()
    {
        // Cancelling the detail fetch stops its result from landing after the drawer has closed.
        _detailCts?.Cancel();
        ReviewDialog = null;
        foreach (var r in Rows) r.IsSelected = false;
        SelectedRow     = null;
        Detail          = null;
        DetailError     = "";
        IsDetailLoading = false;
    }

    private void EditSelected()
    {
        // Re-checks the gate because Execute can be called without a prior CanExecute check.
        if (_selectedRow is { } row && CanEditSelected)
            OpenFormRequested?.Invoke(row.Expense.Id);
    }

    // --- Approve / Reject / Void dialog ---------------------------------

    private ConfirmDialogViewModel? _reviewDialog;
    /// <summary>
    /// Private; the dialog host reads it through ActiveDialog as an untyped object.
    /// </summary>
    private ConfirmDialogViewModel? ReviewDialog
    {
        get => _reviewDialog;
        set { if (SetProperty(ref _reviewDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    public object? ActiveDialog => _reviewDialog;

    private void OpenApprove()
    {
        // The row is captured by the dialog's closures, so later selection changes do not retarget
        // the action.
        if (_selectedRow is not { } row || !CanApproveSelected) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title            = "Approve expense?",
            Message          = "Marks this expense as approved.",
            InputWatermark   = "Review notes (optional)",
            ConfirmLabel     = "Approve",
        };
        confirm.Cancel  = () => ReviewDialog = null;
        // Review notes are trimmed and may be empty for an approval.
        confirm.Confirm = () => SubmitReviewAsync(confirm, () =>
            _api.ApproveExpenseAsync(row.Expense.Id, confirm.Input.Trim()));
        ReviewDialog = confirm;
    }

    private void OpenReject()
    {
        if (_selectedRow is not { } row || !CanApproveSelected) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title          = "Reject expense?",
            Message        = "Marks this expense as rejected.",
            InputWatermark = "Reason for rejecting (required)",
            RequiresInput  = true,
            ConfirmLabel   = "Reject",
            Destructive    = true,
        };
        confirm.Cancel  = () => ReviewDialog = null;
        confirm.Confirm = () => SubmitReviewAsync(confirm, () =>
            _api.RejectExpenseAsync(row.Expense.Id, confirm.Input.Trim()));
        ReviewDialog = confirm;
    }

    private void OpenRequestVoid()
    {
        if (_selectedRow is not { } row || !CanRequestVoidSelected) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title          = "Request expense void?",
            Message        = "Submits a void request for approval. The expense stays active until approved.",
            InputWatermark = "Reason for voiding (required)",
            RequiresInput  = true,
            ConfirmLabel   = "Request Void",
            Destructive    = true,
        };
        confirm.Cancel  = () => ReviewDialog = null;
        // Goes through SubmitVoidWithReason so a short reason is rejected locally before any
        // request is sent.
        confirm.Confirm = () => SubmitVoidWithReason(confirm, reason =>
            _api.RequestExpenseVoidAsync(row.Expense.Id, reason));
        ReviewDialog = confirm;
    }

    private void OpenApproveVoid()
    {
        if (_selectedRow is not { } row || !CanApproveVoidSelected) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title        = "Approve void?",
            Message      = "Voids this expense. It will no longer count as spend or against the till.",
            ConfirmLabel = "Approve Void",
            Destructive  = true,
        };
        confirm.Cancel  = () => ReviewDialog = null;
        // Approving a void sends no text, so it skips the reason check.
        confirm.Confirm = () => SubmitReviewAsync(confirm, () =>
            _api.ApproveExpenseVoidAsync(row.Expense.Id));
        ReviewDialog = confirm;
    }

    private void OpenRejectVoid()
    {
        if (_selectedRow is not { } row || !CanApproveVoidSelected) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title         = "Reject void request?",
            Message       = "Keeps the expense active. The requester is notified.",
            InputWatermark = "Reason for rejecting (required)",
            RequiresInput = true,
            ConfirmLabel  = "Reject Void",
            Destructive   = true,
        };
        confirm.Cancel  = () => ReviewDialog = null;
        confirm.Confirm = () => SubmitVoidWithReason(confirm, reason =>
            _api.RejectExpenseVoidAsync(row.Expense.Id, reason));
        ReviewDialog = confirm;
    }

    /// <summary>
    /// Shared guard for the two void prompts, both of which require a trimmed
    /// reason of at least <see cref="MinVoidReasonLength"/> characters.
    /// </summary>
    private void SubmitVoidWithReason(ConfirmDialogViewModel confirm, Func<string, Task<Expense>> submit)
    {
        // Worked example: an input of "  ok  " trims to "ok", which is 2 characters against the
        // minimum of 5, so the dialog shows an error and no request is made.
        string reason = confirm.Input.Trim();
        if (reason.Length < MinVoidReasonLength)
        {
            confirm.ErrorMessage = $"Please give a reason of at least {MinVoidReasonLength} characters.";
            return;
        }
        SubmitReviewAsync(confirm, () => submit(reason));
    }

    private const int MinVoidReasonLength = 5;

    /// <summary>
    /// Shared submit path for approve/reject/request-void/void. On success the
    /// dialog closes and the drawer + list re-sync: the drawer first (the one
    /// action the user is looking at), then the list behind it.
    /// </summary>
    private async Task SubmitReviewAsync(ConfirmDialogViewModel confirm, Func<Task<Expense>> submit)
    {
        // Repeated clicks while a request is in flight are ignored.
        if (confirm.IsBusy) return;
        confirm.IsBusy       = true;
        confirm.ErrorMessage = "";

        try
        {
            var updated = await submit();
            // The dialog closes only on success; on failure it stays open and shows ErrorMessage.
            ReviewDialog = null;

            // Refresh the already-open detail drawer first — it's the one
            // action the user is looking at — then the list behind it.
            Detail = new ExpenseDetail(updated);
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            // All validation messages are flattened into one space-separated line, in the order
            // the errors collection enumerates them.
            confirm.ErrorMessage = ex.ValidationErrors is { Count: > 0 } errors
                ? string.Join(" ", errors.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            confirm.ErrorMessage = "Couldn't reach the server. Check the connection and try again.";
        }
        finally
        {
            // Reset even on success, after the dialog has already been detached.
            confirm.IsBusy = false;
        }
    }

    // --- Delete ---------------------------------------------------------

    private ExpenseRow? _deleteTarget;
    /// <summary>Row awaiting delete confirmation; null when none pending.</summary>
    public ExpenseRow? DeleteTarget
    {
        get => _deleteTarget;
        private set
        {
            // A change of target always wipes any earlier delete error and makes the confirm
            // command re-query its gate.
            if (SetProperty(ref _deleteTarget, value))
            {
                OnPropertyChanged(nameof(HasDeleteTarget));
                DeleteError = "";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public bool HasDeleteTarget => _deleteTarget != null;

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

    private void AskDelete(ExpenseRow? row)
    {
        // A null row and a row whose IsDeletable is false both leave the confirmation closed.
        if (row != null && row.IsDeletable) DeleteTarget = row;
    }

    private async Task ConfirmDeleteAsync()
    {
        // Copied to a local so the id stays fixed even if DeleteTarget changes during the await.
        var target = DeleteTarget;
        if (target == null || IsDeleting) return;

        IsDeleting  = true;
        DeleteError = "";

        try
        {
            // On failure DeleteTarget stays set, so the confirmation remains open with DeleteError
            // shown and the user can retry.
            await _api.DeleteExpenseAsync(target.Expense.Id);
            // The confirmation closes before the reload, so it does not linger while the list
            // refreshes.
            DeleteTarget = null;
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            DeleteError = ex.Message;
        }
        catch (Exception)
        {
            DeleteError = "Couldn't reach the server to delete this expense.";
        }
        finally
        {
            IsDeleting = false;
        }
    }
}
