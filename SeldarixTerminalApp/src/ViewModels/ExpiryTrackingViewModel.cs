/*
 * Drives a two-tab expiry screen: one tab pages through expiring stock batches, filtered by
 * urgency, warehouse and a debounced text search, and the other pages through disposal requests,
 * filtered by status and reason. Each filter pick, search or page change resets or moves a page
 * number and then reloads that tab's page from the API client. After each load the pager buttons
 * and the bound counters are rebuilt. Selecting a row enables actions that open a dialog through
 * ActiveDialog. The dialog's callbacks close it, clear the selection and reload the affected feed
 * and the summary counts. The near-expiry tab uses a sequence number so that only its latest load
 * updates the screen.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Expiry Tracking — a read-only feed of FEFO batches (a tab) and one action: request a disposal (Dispose
/// ... reason, qty). A separate Disposal Requests tab lists and reviews those requests.</summary>
public sealed class ExpiryTrackingViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    /// <summary>
    /// Set before the first warehouse fetch is tried, so the list is requested at most once per
    /// view model, even if that fetch fails.
    /// </summary>
    private bool _warehousesLoaded;
    /// <summary>
    /// Lets SetTab load disposal requests only the first time their tab is opened; later reloads
    /// come from filters, paging, refresh or review actions.
    /// </summary>
    private bool _disposalsLoadedOnce;
    /// <summary>
    /// Token of the pending debounced search; each new keystroke cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _productSearchCts;
    /// <summary>
    /// Incremented by every near-expiry load; a load whose number is no longer the latest discards
    /// its result and leaves the loading flag alone.
    /// </summary>
    private int _neLoadSeq;
    private const int NePageSize = 50;
    private const int DispPageSize = 30;

    /// <summary>
    /// Callbacks set by the hosting screen: BackRequested for leaving the screen, Notify for short
    /// status messages after a submit, approve or decline.
    /// </summary>
    public Action? BackRequested;
    public Action<string>? Notify;

    public ExpiryTrackingViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        // Fire-and-forget reload of whichever tab is showing; errors are turned into the tab's
        // error text inside the load methods.
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ShowNearExpiryTabCommand = new RelayCommand(_ => SetTab("near_expiry"));
        ShowDisposalsTabCommand = new RelayCommand(_ => SetTab("disposals"));

        ViewBatchCommand = new RelayCommand(p => SelectBatch(p as ExpiryBatchRow));
        CloseBatchCommand = new RelayCommand(_ => SelectBatch(null));
        // The second lambda is the can-execute check, so the button is disabled unless a batch is
        // selected that allows a disposal request.
        RequestDisposalCommand = new RelayCommand(_ => OpenRequestDisposal(), _ => CanRequestSelected);
        ClearSearchCommand = new RelayCommand(_ => ClearSearch());
        NePrevPageCommand = new RelayCommand(_ => GoToNePage(_nePage - 1), _ => CanNePrev);
        NeNextPageCommand = new RelayCommand(_ => GoToNePage(_nePage + 1), _ => CanNeNext);

        ViewDisposalCommand = new RelayCommand(p => SelectDisposal(p as DisposalRow));
        CloseDisposalCommand = new RelayCommand(_ => SelectDisposal(null));
        ApproveCommand = new RelayCommand(_ => AskApprove(), _ => CanReviewSelected);
        DeclineCommand = new RelayCommand(_ => AskDecline(), _ => CanReviewSelected);
        DispPrevPageCommand = new RelayCommand(_ => GoToDispPage(_dPage - 1), _ => CanDispPrev);
        DispNextPageCommand = new RelayCommand(_ => GoToDispPage(_dPage + 1), _ => CanDispNext);

        UrgencyOptions = new ObservableCollection<StatusFilterOption>
        {
            new("", "All (≤ 90 days + expired)"), new("expired", "Expired"), new("critical", "Expiring ≤ 7 days"),
            new("warning", "Expiring ≤ 30 days"), new("monitor", "Expiring ≤ 90 days"),
        };
        // Each lambda captures its own loop variable, so every option picks its own key and not
        // the last one.
        foreach (var opt in UrgencyOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickUrgency(opt.Key));
        }
        // Marks the default empty key ("All") as selected before any load.
        RefreshUrgencySelected();

        // Starts with only the "All warehouses" entry; EnsureWarehousesAsync appends the real
        // warehouses on the first near-expiry load.
        WarehouseOptions = new ObservableCollection<CategoryFilterOption> { new("", "All warehouses") };
        foreach (var opt in WarehouseOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickWarehouse(opt.Id));
        }

        StatusOptions = new ObservableCollection<StatusFilterOption>
        {
            new("", "All statuses"), new("pending", "Pending Approval"), new("approved", "Approved"), new("declined", "Declined"),
        };
        foreach (var opt in StatusOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));
        }
        RefreshStatusSelected();

        ReasonOptions = new ObservableCollection<CategoryFilterOption>
        {
            new("", "All reasons"), new("expired", "Expired"), new("near_expiry", "Near Expiry"), new("damaged", "Damaged"),
            new("contaminated", "Contaminated"), new("recalled", "Product Recall"), new("other", "Other"),
        };
        foreach (var opt in ReasonOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickReason(opt.Id));
        }
        RefreshReasonSelected();
    }

    /// <summary>
    /// Permission checks against the signed-in user; CanRequestSelected and CanReviewSelected
    /// combine them with the current selection.
    /// </summary>
    public bool CanView => _user.HasPermission("inventory.read");
    public bool CanRequestDisposal => _user.HasPermission("inventory.dispose");
    public bool CanReview => _user.HasPermission("inventory.approve_disposal");

    public ICommand BackCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ShowNearExpiryTabCommand { get; }
    public ICommand ShowDisposalsTabCommand { get; }

    // ---- panes
    private string _tab = "near_expiry";
    public bool IsNearExpiryTab => _tab == "near_expiry";
    public bool IsDisposalsTab => _tab == "disposals";

    /// <summary>
    /// Raises the tab flags only on an actual change; reselecting the current tab does nothing and
    /// does not reload.
    /// </summary>
    private void SetTab(string tab)
    {
        if (_tab == tab) return;
        _tab = tab;
        OnPropertyChanged(nameof(IsNearExpiryTab));
        OnPropertyChanged(nameof(IsDisposalsTab));
        // Load the disposal requests the first time their tab is opened.
        if (IsDisposalsTab && !_disposalsLoadedOnce) _ = LoadDisposalsAsync();
    }

    // ---- summary cards
    private ExpirySummary _summary = new();
    /// <summary>
    /// Summary counts are formatted with thousands separators, e.g. 1234 becomes "1,234" under an
    /// English culture.
    /// </summary>
    public string ExpiredText => _summary.Expired.ToString("N0");
    public string CriticalText => _summary.Critical.ToString("N0");
    public string WarningText => _summary.Warning.ToString("N0");
    public string PendingText => _summary.PendingApproval.ToString("N0");
    /// <summary>The pending-disposal count, for the inbox badge.</summary>
    public int PendingBadgeCount => _summary.PendingApproval;
    public bool HasPendingBadge => _summary.PendingApproval > 0;

    /// <summary>
    /// Replaces the whole summary and raises every card property, since they all read from the one
    /// _summary object.
    /// </summary>
    private void ApplySummary(ExpirySummary summary)
    {
        _summary = summary;
        OnPropertyChanged(nameof(ExpiredText));
        OnPropertyChanged(nameof(CriticalText));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(PendingText));
        OnPropertyChanged(nameof(PendingBadgeCount));
        OnPropertyChanged(nameof(HasPendingBadge));
    }

    /// <summary>Re-query just the summary card values (the one-row page is discarded).</summary>
    private async Task RefreshSummaryAsync()
    {
        try
        {
            // Asks for page 1 with one row and uses only the Summary part of the response. All
            // filters are null, so the counts come back unfiltered. A failure is swallowed and the
            // old counts stay.
            var r = await _api.ListExpiryBatchesAsync(null, null, null, null, page: 1, perPage: 1);
            ApplySummary(r.Summary);
        }
        catch { /* cards will catch up on the next load */ }
    }

    // ------------------------------------------------------------ Near Expiry tab
    public ICommand ViewBatchCommand { get; }
    public ICommand CloseBatchCommand { get; }
    public RelayCommand RequestDisposalCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand NePrevPageCommand { get; }
    public ICommand NeNextPageCommand { get; }
    /// <summary>
    /// Holds only the current page of batches; it is cleared and refilled on each successful load.
    /// </summary>
    public ObservableCollection<ExpiryBatchRow> Rows { get; } = new();

    private bool _isNeLoading;
    public bool IsNeLoading { get => _isNeLoading; private set => SetProperty(ref _isNeLoading, value); }

    private string _neLoadError = "";
    public string NeLoadError
    {
        get => _neLoadError;
        private set { if (SetProperty(ref _neLoadError, value)) OnPropertyChanged(nameof(HasNeLoadError)); }
    }
    public bool HasNeLoadError => !string.IsNullOrEmpty(_neLoadError);
    private int _neTotal;
    /// <summary>
    /// Reads false while a load runs, so the empty state only shows once a finished load returned
    /// zero batches.
    /// </summary>
    public bool IsNeEmpty => !IsNeLoading && _neTotal == 0;

    private int _nePage = 1;
    private int _neLastPage = 1;

    public bool CanNePrev => _nePage > 1;
    public bool CanNeNext => _nePage < _neLastPage;
    public string NeCountText => _neTotal == 0 ? "0 batches" : $"{_neTotal:N0} batches";
    /// <summary>
    /// Range of row numbers on screen, e.g. page 3 of 50 rows with 20 rows loaded gives "Showing
    /// 101–120 of 120 batches". It uses Rows.Count, so it is only right after the rows are filled.
    /// </summary>
    public string NePageInfoText =>
        _neTotal == 0 ? "No results"
        : $"Showing {(_nePage - 1) * NePageSize + 1:N0}–{(_nePage - 1) * NePageSize + Rows.Count:N0} of {_neTotal:N0} batches";
    public ObservableCollection<PagerPage> NePages { get; } = new();

    // urgency filter
    public ObservableCollection<StatusFilterOption> UrgencyOptions { get; }
    private string _urgencyFilter = "";
    private bool _urgencyFilterOpen;
    public bool UrgencyFilterOpen { get => _urgencyFilterOpen; set => SetProperty(ref _urgencyFilterOpen, value); }
    /// <summary>
    /// Falls back to "All" if the key matches no option.
    /// </summary>
    public string UrgencyFilterLabel => UrgencyOptions.FirstOrDefault(o => o.Key == _urgencyFilter)?.Label ?? "All";
    public bool UrgencyFilterActive => _urgencyFilter != "";

    /// <summary>
    /// Closes the popup even when the same option is picked again. A new key goes back to page 1,
    /// because the filtered result may have fewer pages than the current page number.
    /// </summary>
    private void PickUrgency(string key)
    {
        UrgencyFilterOpen = false;
        if (_urgencyFilter == key) return;
        _urgencyFilter = key;
        OnPropertyChanged(nameof(UrgencyFilterLabel));
        OnPropertyChanged(nameof(UrgencyFilterActive));
        RefreshUrgencySelected();
        _nePage = 1;
        _ = LoadNearExpiryAsync();
    }

    private void RefreshUrgencySelected()
    {
        // Keeps exactly one option flagged as selected, the one whose key equals the active
        // filter.
        foreach (var o in UrgencyOptions) o.IsSelected = o.Key == _urgencyFilter;
    }

    // warehouse filter
    public ObservableCollection<CategoryFilterOption> WarehouseOptions { get; }
    private string _warehouseFilter = "";
    private bool _warehouseFilterOpen;
    public bool WarehouseFilterOpen { get => _warehouseFilterOpen; set => SetProperty(ref _warehouseFilterOpen, value); }
    /// <summary>
    /// Shows the warehouse name once the list is loaded; an id with no matching option falls back
    /// to "All warehouses".
    /// </summary>
    public string WarehouseFilterLabel => WarehouseOptions.FirstOrDefault(o => o.Id == _warehouseFilter)?.Name ?? "All warehouses";
    public bool WarehouseFilterActive => _warehouseFilter != "";

    /// <summary>
    /// Same flow as PickUrgency: close the popup, ignore an unchanged id, reset to page 1 and
    /// reload.
    /// </summary>
    private void PickWarehouse(string id)
    {
        WarehouseFilterOpen = false;
        if (_warehouseFilter == id) return;
        _warehouseFilter = id;
        OnPropertyChanged(nameof(WarehouseFilterLabel));
        OnPropertyChanged(nameof(WarehouseFilterActive));
        RefreshWarehouseSelected();
        _nePage = 1;
        _ = LoadNearExpiryAsync();
    }

    private void RefreshWarehouseSelected()
    {
        foreach (var o in WarehouseOptions) o.IsSelected = o.Id == _warehouseFilter;
    }

    /// <summary>
    /// Appends the active warehouses after the "All" entry. Each new option gets its own pick
    /// command, because these options are created after the constructor's loop ran.
    /// ConfigureAwait(true) resumes on the captured context, so WarehouseOptions is changed where
    /// the bindings expect it.
    /// </summary>
    private async Task EnsureWarehousesAsync(CancellationToken ct)
    {
        if (_warehousesLoaded) return;
        _warehousesLoaded = true;
        try
        {
            var whs = await _api.ListWarehousesAsync(activeOnly: true, ct).ConfigureAwait(true);
            foreach (var w in whs)
            {
                var opt = new CategoryFilterOption(w.Id, w.Name ?? "—");
                opt.PickCommand = new RelayCommand(_ => PickWarehouse(opt.Id));
                WarehouseOptions.Add(opt);
            }
            RefreshWarehouseSelected();
        }
        catch { /* leave the "All warehouses" default */ }
    }

    // search
    private string _query = "";
    public string Query
    {
        get => _query;
        // Null is stored as empty. Only a real change raises HasQuery and starts a debounced
        // search.
        set { if (SetProperty(ref _query, value ?? "")) { OnPropertyChanged(nameof(HasQuery)); QueueSearch(); } }
    }
    /// <summary>
    /// Whitespace-only input counts as no query; the load sends null for it.
    /// </summary>
    public bool HasQuery => _query.Trim().Length > 0;

    private void QueueSearch() => _ = DebouncedSearchAsync();

    /// <summary>
    /// Debounce: each call cancels the previous token and waits 300 ms. The search runs only if no
    /// further keystroke arrived, so typing "milk" quickly sends one request, not four. The same
    /// token is passed to the load, so a later keystroke also abandons a load that has already
    /// started.
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        _productSearchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _productSearchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // Checked again after the delay in case cancellation arrived just as the wait
            // finished.
            if (cts.Token.IsCancellationRequested) return;
            _nePage = 1;
            await LoadNearExpiryAsync(cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    private void ClearSearch()
    {
        // Already empty: nothing to clear and no search to queue. Otherwise the Query setter
        // queues the reload.
        if (_query.Length == 0) return;
        Query = "";
    }

    // selected batch
    private ExpiryBatchRow? _selectedBatch;
    public ExpiryBatchRow? SelectedBatch { get => _selectedBatch; private set => SetProperty(ref _selectedBatch, value); }
    public bool HasBatchSelection => _selectedBatch is not null;

    /// <summary>
    /// True only with the dispose permission and a selected batch that has no pending disposal and
    /// a remaining quantity above zero; with no selection the pattern fails and this is false.
    /// </summary>
    public bool CanRequestSelected =>
        CanRequestDisposal && _selectedBatch is { HasPendingDisposal: false, RemainingQuantity: > 0 };

    /// <summary>
    /// Also raises the derived flags and asks WPF to re-evaluate can-execute states, so the Dispose
    /// button follows the new selection.
    /// </summary>
    private void SelectBatch(ExpiryBatchRow? row)
    {
        SelectedBatch = row;
        OnPropertyChanged(nameof(HasBatchSelection));
        OnPropertyChanged(nameof(CanRequestSelected));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Clamps to 1..last page, e.g. Next on page 4 of 4 stays on 4, and skips the reload when the
    /// page does not change.
    /// </summary>
    private void GoToNePage(int page)
    {
        var target = Math.Clamp(page, 1, _neLastPage);
        if (target == _nePage) return;
        _nePage = target;
        _ = LoadNearExpiryAsync();
    }

    // ------------------------------------------------------------ Disposal Requests tab
    public ICommand ViewDisposalCommand { get; }
    public ICommand CloseDisposalCommand { get; }
    public RelayCommand ApproveCommand { get; }
    public RelayCommand DeclineCommand { get; }
    public ICommand DispPrevPageCommand { get; }
    public ICommand DispNextPageCommand { get; }
    public ObservableCollection<DisposalRow> DispRows { get; } = new();

    private bool _isDispLoading;
    public bool IsDispLoading { get => _isDispLoading; private set => SetProperty(ref _isDispLoading, value); }

    private string _dispLoadError = "";
    public string DispLoadError
    {
        get => _dispLoadError;
        private set { if (SetProperty(ref _dispLoadError, value)) OnPropertyChanged(nameof(HasDispLoadError)); }
    }
    public bool HasDispLoadError => !string.IsNullOrEmpty(_dispLoadError);
    private int _dTotal;
    /// <summary>
    /// Same rule as IsNeEmpty: the empty state shows only after a finished load with zero records.
    /// </summary>
    public bool IsDispEmpty => !IsDispLoading && _dTotal == 0;

    private int _dPage = 1;
    private int _dLastPage = 1;

    public bool CanDispPrev => _dPage > 1;
    public bool CanDispNext => _dPage < _dLastPage;
    public string DispCountText => _dTotal == 0 ? "0 records" : $"{_dTotal:N0} records";
    /// <summary>
    /// Same range formula as the near-expiry pager, with 30 rows per page, e.g. page 2 with 12 rows
    /// gives "Showing 31–42 of 42 records".
    /// </summary>
    public string DispPageInfoText =>
        _dTotal == 0 ? "No results"
        : $"Showing {(_dPage - 1) * DispPageSize + 1:N0}–{(_dPage - 1) * DispPageSize + DispRows.Count:N0} of {_dTotal:N0} records";
    public ObservableCollection<PagerPage> DispPages { get; } = new();

    // status filter
    public ObservableCollection<StatusFilterOption> StatusOptions { get; }
    private string _statusFilter = "";
    private bool _statusFilterOpen;
    public bool StatusFilterOpen { get => _statusFilterOpen; set => SetProperty(ref _statusFilterOpen, value); }
    public string StatusFilterLabel => StatusOptions.FirstOrDefault(o => o.Key == _statusFilter)?.Label ?? "All statuses";
    public bool StatusFilterActive => _statusFilter != "";

    /// <summary>
    /// Close the popup, ignore an unchanged status, go back to page 1 and reload the requests.
    /// </summary>
    private void PickStatus(string key)
    {
        StatusFilterOpen = false;
        if (_statusFilter == key) return;
        _statusFilter = key;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshStatusSelected();
        _dPage = 1;
        _ = LoadDisposalsAsync();
    }

    private void RefreshStatusSelected()
    {
        foreach (var o in StatusOptions) o.IsSelected = o.Key == _statusFilter;
    }

    // reason filter
    public ObservableCollection<CategoryFilterOption> ReasonOptions { get; }
    private string _reasonFilter = "";
    private bool _reasonFilterOpen;
    public bool ReasonFilterOpen { get => _reasonFilterOpen; set => SetProperty(ref _reasonFilterOpen, value); }
    public string ReasonFilterLabel => ReasonOptions.FirstOrDefault(o => o.Id == _reasonFilter)?.Name ?? "All reasons";
    public bool ReasonFilterActive => _reasonFilter != "";

    /// <summary>
    /// Same flow as PickStatus, for the reason filter.
    /// </summary>
    private void PickReason(string id)
    {
        ReasonFilterOpen = false;
        if (_reasonFilter == id) return;
        _reasonFilter = id;
        OnPropertyChanged(nameof(ReasonFilterLabel));
        OnPropertyChanged(nameof(ReasonFilterActive));
        RefreshReasonSelected();
        _dPage = 1;
        _ = LoadDisposalsAsync();
    }

    private void RefreshReasonSelected()
    {
        foreach (var o in ReasonOptions) o.IsSelected = o.Id == _reasonFilter;
    }

    // selected disposal request
    private DisposalRow? _selectedDisposal;
    public DisposalRow? SelectedDisposal { get => _selectedDisposal; private set => SetProperty(ref _selectedDisposal, value); }
    public bool HasDisposalSelection => _selectedDisposal is not null;
    /// <summary>
    /// Review needs the approve permission and a selected request that is still pending; approved
    /// or declined requests cannot be reviewed again.
    /// </summary>
    public bool CanReviewSelected => CanReview && (_selectedDisposal?.IsPending ?? false);

    /// <summary>
    /// Raises the selection flags and requeries can-execute, so Approve and Decline enable or
    /// disable at once.
    /// </summary>
    private void SelectDisposal(DisposalRow? row)
    {
        SelectedDisposal = row;
        OnPropertyChanged(nameof(HasDisposalSelection));
        OnPropertyChanged(nameof(CanReviewSelected));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Same clamp-and-skip rule as GoToNePage, applied to the disposal pager.
    /// </summary>
    private void GoToDispPage(int page)
    {
        var target = Math.Clamp(page, 1, _dLastPage);
        if (target == _dPage) return;
        _dPage = target;
        _ = LoadDisposalsAsync();
    }

    // ------------------------------------------------------------ dialog host
    private object? _activeDialog;
    /// <summary>
    /// The one dialog shown over this screen, bound by the view through IDialogHost; null means no
    /// dialog.
    /// </summary>
    public object? ActiveDialog { get => _activeDialog; private set => SetProperty(ref _activeDialog, value); }

    /// <summary>"Dispose" — open the Dispose Expired Stock dialog; on success close the dialog,
    /// clear the selection, and reload the Near Expiry feed (the batch now shows its pending state).</summary>
    private void OpenRequestDisposal()
    {
        // Checked again here because a command can still arrive after the selection or its state
        // has changed.
        if (_selectedBatch is null || !CanRequestSelected) return;
        var dialog = new DisposeBatchViewModel(_api, _selectedBatch);
        dialog.Cancelled = () => ActiveDialog = null;
        // On commit the dialog closes, the selection clears, the host is notified and the feed
        // reloads, so the batch comes back with its pending state.
        dialog.Committed = () =>
        {
            ActiveDialog = null;
            SelectBatch(null);
            Notify?.Invoke("Disposal request submitted — pending approval.");
            _ = LoadNearExpiryAsync();
        };
        ActiveDialog = dialog;
    }

    private void AskApprove()
    {
        // Takes the selection into a local, so the dialog and the later API call keep this row
        // even if the selection changes meanwhile.
        if (_selectedDisposal is not { } row || !CanReviewSelected) return;
        var dialog = new ConfirmDialogViewModel
        {
            Title = "Approve disposal?",
            Message = $"{row.QtyText} of {row.ProductName} will be deducted from stock. This can't be undone.",
            ConfirmLabel = "Approve & apply",
        };
        dialog.Cancel = () => ActiveDialog = null;
        // Confirm starts the approval without awaiting it; ApproveAsync reports its own errors in
        // the dialog.
        dialog.Confirm = () => _ = ApproveAsync(row, dialog);
        ActiveDialog = dialog;
    }

    /// <summary>
    /// The dialog stays open and busy during the call. On success it closes, and the requests and
    /// then the summary reload so the pending badge drops. On failure the error is shown in the
    /// dialog so the user can retry or cancel.
    /// </summary>
    private async Task ApproveAsync(DisposalRow row, ConfirmDialogViewModel dialog)
    {
        dialog.IsBusy = true; dialog.ErrorMessage = "";
        try
        {
            // A blank or whitespace note is sent as null.
            var note = string.IsNullOrWhiteSpace(dialog.Input) ? null : dialog.Input;
            await _api.ApproveDisposalAsync(row.ProductBatchId, row.Id, note);
            ActiveDialog = null;
            SelectDisposal(null);
            Notify?.Invoke("Disposal approved.");
            await LoadDisposalsAsync();
            await RefreshSummaryAsync();           // the pending count moved
        }
        catch (SeldarixApiException ex) { dialog.ErrorMessage = ex.Message; }
        catch (Exception) { dialog.ErrorMessage = "Couldn't approve the disposal. Try again."; }
        finally { dialog.IsBusy = false; }
    }

    private void AskDecline()
    {
        // Same guard as AskApprove; this dialog requires a typed reason.
        if (_selectedDisposal is not { } row || !CanReviewSelected) return;
        var dialog = new ConfirmDialogViewModel
        {
            Title = "Decline disposal?",
            Message = "Declining cancels this request. No inventory changes will be made. Give a reason.",
            ConfirmLabel = "Decline",
            Destructive = true,
            RequiresInput = true,
            InputWatermark = "Reason for declining…",
        };
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => _ = DeclineAsync(row, dialog);
        ActiveDialog = dialog;
    }

    /// <summary>
    /// The reason is trimmed and checked before the call, e.g. "ab " trims to "ab" (2 characters)
    /// and is rejected. The dialog stays open with the message and is not marked busy.
    /// </summary>
    private async Task DeclineAsync(DisposalRow row, ConfirmDialogViewModel dialog)
    {
        var reason = dialog.Input.Trim();
        if (reason.Length < 3) { dialog.ErrorMessage = "Please give a reason of at least 3 characters."; return; }
        dialog.IsBusy = true; dialog.ErrorMessage = "";
        try
        {
            // On success the same close, reload and summary refresh as approval; API errors show
            // their own message, other errors a generic one.
            await _api.DeclineDisposalAsync(row.ProductBatchId, row.Id, reason);
            ActiveDialog = null;
            SelectDisposal(null);
            Notify?.Invoke("Disposal declined.");
            await LoadDisposalsAsync();
            await RefreshSummaryAsync();
        }
        catch (SeldarixApiException ex) { dialog.ErrorMessage = ex.Message; }
        catch (Exception) { dialog.ErrorMessage = "Couldn't decline the disposal. Try again."; }
        finally { dialog.IsBusy = false; }
    }

    // ------------------------------------------------------------ data
    /// <summary>Loads the current tab's feed.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Reloads only the tab that is showing; the other tab keeps its last page.
        if (IsDisposalsTab) await LoadDisposalsAsync(ct);
        else await LoadNearExpiryAsync(ct);
    }

    /// <summary>Near Expiry feed: summary + paginated batches, with query/urgency/warehouse filters.</summary>
    private async Task LoadNearExpiryAsync(CancellationToken ct = default)
    {
        // Takes a new sequence number before any await, so a later call makes this one stale.
        var seq = ++_neLoadSeq;
        IsNeLoading = true;
        NeLoadError = "";
        // Raised here because IsNeEmpty reads IsNeLoading.
        OnPropertyChanged(nameof(IsNeEmpty));
        try
        {
            // Fetches the warehouse list on the first load only; later calls return at once.
            await EnsureWarehousesAsync(ct);
            // Empty filters and a blank query are sent as null. The query is trimmed before
            // sending.
            var r = await _api.ListExpiryBatchesAsync(
                string.IsNullOrEmpty(_urgencyFilter) ? null : _urgencyFilter,
                string.IsNullOrEmpty(_warehouseFilter) ? null : _warehouseFilter,
                search: string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
                page: _nePage,
                perPage: NePageSize,
                ct: ct).ConfigureAwait(true);
            // A cancelled or stale response is dropped, so out-of-order replies cannot overwrite
            // newer results.
            if (ct.IsCancellationRequested || seq != _neLoadSeq) return;
            ApplySummary(r.Summary);
            var page = r.Data;
            _neTotal = page.Total;
            // At least 1, so clamping and the pager still work when the server reports zero pages
            // for an empty result.
            _neLastPage = Math.Max(1, page.LastPage);
            // Uses the page the server reports, or the requested page when it reports 0 or less,
            // kept within 1..last page.
            _nePage = Math.Clamp(page.CurrentPage <= 0 ? _nePage : page.CurrentPage, 1, _neLastPage);
            Rows.Clear();
            foreach (var b in page.Data) Rows.Add(new ExpiryBatchRow(b));
            // Drops the selection when the selected batch is not on the newly loaded page.
            if (_selectedBatch is not null && Rows.All(r => r.Id != _selectedBatch.Id)) SelectBatch(null);
        }
        catch (OperationCanceledException) { return; }
        catch (SeldarixApiException ex) { NeLoadError = ex.Message; }
        catch (Exception) { NeLoadError = "Couldn't reach the server to load expiring batches. Check the connection and try again."; }
        finally
        {
            // Only the latest load clears the loading flag and rebuilds the pager, so an older
            // load finishing late cannot hide the spinner of a newer one.
            if (seq == _neLoadSeq)
            {
                IsNeLoading = false;
                RaiseNeChanged();
            }
        }
    }

    /// <summary>Disposal Requests feed: paginated requests, filtered by status / reason.</summary>
    private async Task LoadDisposalsAsync(CancellationToken ct = default)
    {
        // Unlike the near-expiry load this has no sequence check; each call sets and clears the
        // loading flag itself.
        IsDispLoading = true;
        DispLoadError = "";
        // Set at the start, so opening the tab during this first load does not start a second one.
        _disposalsLoadedOnce = true;
        OnPropertyChanged(nameof(IsDispEmpty));
        try
        {
            var page = await _api.ListDisposalsAsync(
                status: string.IsNullOrEmpty(_statusFilter) ? null : _statusFilter,
                reason: string.IsNullOrEmpty(_reasonFilter) ? null : _reasonFilter,
                warehouseId: null, page: _dPage, perPage: DispPageSize, ct: ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested) return;
            _dTotal = page.Total;
            // Same rules as the near-expiry load: at least one last page, and the reported page is
            // clamped into range.
            _dLastPage = Math.Max(1, page.LastPage);
            _dPage = Math.Clamp(page.CurrentPage <= 0 ? _dPage : page.CurrentPage, 1, _dLastPage);
            DispRows.Clear();
            foreach (var d in page.Data) DispRows.Add(new DisposalRow(d));
            // Drops the selected request if it is not on the reloaded page, e.g. after an approval
            // moves it out of a "pending" filter.
            if (_selectedDisposal is not null && DispRows.All(r => r.Id != _selectedDisposal.Id)) SelectDisposal(null);
        }
        catch (OperationCanceledException) { return; }
        catch (SeldarixApiException ex) { DispLoadError = ex.Message; }
        catch (Exception) { DispLoadError = "Couldn't reach the server to load disposal requests. Check the connection and try again."; }
        finally
        {
            IsDispLoading = false;
            RaiseDispChanged();
        }
    }

    /// <summary>
    /// Run after each completed near-expiry load: rebuilds the numbered pages and raises every
    /// pager and count property, which depend on _nePage, _neLastPage, _neTotal and Rows.
    /// </summary>
    private void RaiseNeChanged()
    {
        RebuildPages(NePages, _nePage, _neLastPage, GoToNePage);
        OnPropertyChanged(nameof(IsNeEmpty));
        OnPropertyChanged(nameof(CanNePrev));
        OnPropertyChanged(nameof(CanNeNext));
        OnPropertyChanged(nameof(NePageInfoText));
        OnPropertyChanged(nameof(NeCountText));
        // Re-evaluates Prev and Next, whose can-execute checks read the new page numbers.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseDispChanged()
    {
        RebuildPages(DispPages, _dPage, _dLastPage, GoToDispPage);
        OnPropertyChanged(nameof(IsDispEmpty));
        OnPropertyChanged(nameof(CanDispPrev));
        OnPropertyChanged(nameof(CanDispNext));
        OnPropertyChanged(nameof(DispPageInfoText));
        OnPropertyChanged(nameof(DispCountText));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Shows the first page, the last page and the pages next to the current one, with an ellipsis
    /// over each gap. E.g. page 5 of 10 gives 1 … 4 5 6 … 10; page 2 of 3 gives 1 2 3 with no gap.
    /// With last = 1 only page 1 is shown.
    /// </summary>
    private static void RebuildPages(ObservableCollection<PagerPage> pages, int cur, int last, Action<int> go)
    {
        pages.Clear();
        // A sorted set removes duplicates, e.g. when the current page is also the first or last,
        // and keeps pages in ascending order.
        var show = new SortedSet<int>();
        for (int i = 1; i <= last; i++)
            if (i == 1 || i == last || (i >= cur - 1 && i <= cur + 1)) show.Add(i);
        int? prev = null;
        foreach (var p in show)
        {
            // An ellipsis goes in only when the numbers jump by more than one, so 4 after 1 gets
            // one but 2 after 1 does not.
            if (prev is { } pv && p - pv > 1) pages.Add(PagerPage.Ellipsis());
            // Each button captures its own page number; clicking it goes through the pager's GoTo
            // method, which clamps the page and reloads.
            pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => go(p))));
            prev = p;
        }
    }
}
