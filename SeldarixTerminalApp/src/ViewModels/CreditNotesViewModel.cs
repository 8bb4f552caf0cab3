/*
 * Loads a paged, filtered list of credit notes from the API client and exposes rows, summary
 * texts, pager buttons and filter dropdowns for binding. Every load goes through LoadAsync, which
 * reads the shared search, status, reason and page fields and stamps a version number so only the
 * newest response is applied. RaiseListChanged then rebuilds the pager and re-notifies the derived
 * properties. Filter picks, search typing and a finished issue all set the page to 1 before
 * loading. The picker, create and void dialogs are nullable child view models: ActiveDialog
 * returns the first non-null one, and each dialog's callbacks clear it and reload on success.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Credit Notes index: page-number pagination (15 per page) with a search box and
/// status / reason dropdown filters (debounced, resets to page 1). The summary cards show the
/// record count, the sum of amounts on the loaded page, and the remaining balance of the usable
/// notes on the loaded page. Row actions: Issue (customer picker, then the create wizard), Void,
/// and a context menu with View Customer. CanIssue / CanVoid gate the toolbar buttons and
/// record-row actions in XAML.</summary>
public sealed class CreditNotesViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// Sent as the per-page count on every request and used by PageInfoText to work out the first
    /// row number.
    /// </summary>
    private const int PageSize = 15;
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public System.Action? BackRequested;

    public CreditNotesViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        // These can-execute checks read _page and _lastPage, and are re-evaluated when
        // RaiseListChanged calls CommandManager.InvalidateRequerySuggested after a load.
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        // The returned task is discarded; LoadAsync handles its own errors and reports them
        // through LoadError.
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ToggleStatusFilterCommand = new RelayCommand(_ => StatusFilterOpen = !StatusFilterOpen);
        ToggleReasonFilterCommand = new RelayCommand(_ => ReasonFilterOpen = !ReasonFilterOpen);
        IssueCommand = new RelayCommand(_ => OpenPicker(), _ => CanCreate);
        // Parameters that are not a CreditNoteRow are ignored; OpenVoid applies the permission
        // checks.
        AskVoidCommand = new RelayCommand(p => { if (p is CreditNoteRow r) OpenVoid(r); });
        ViewCustomerCommand = new RelayCommand(
            p => { if (p is CreditNoteRow r && !string.IsNullOrEmpty(r.CustomerId)) OpenCustomerRequested?.Invoke(r.CustomerId); });

        // An empty key means no filter, and LoadAsync sends null for it.
        StatusOptions =
        [
            new StatusFilterOption("", "All Statuses"),
            new StatusFilterOption("active", "Active"),
            new StatusFilterOption("partially_applied", "Partially Applied"),
            new StatusFilterOption("fully_applied", "Fully Applied"),
            new StatusFilterOption("expired", "Expired"),
            new StatusFilterOption("voided", "Voided"),
        ];
        foreach (var opt in StatusOptions)
        {
            // The foreach variable is a fresh variable on each pass, so every option's command
            // passes its own key.
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));
        }

        // "All Reasons" comes first, followed by the entries of CreditNoteReasons.All in their
        // listed order.
        ReasonOptions = [new StatusFilterOption("", "All Reasons")];
        foreach (var r in CreditNoteReasons.All)
        {
            ReasonOptions.Add(new StatusFilterOption(r.Value, r.Label));
        }
        foreach (var opt in ReasonOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickReason(opt.Key));
        }

        // Both filters start empty, so this marks the two "All" options as selected.
        RefreshFilterSelected();
    }

    // Gated on credit_notes.create / credit_notes.void so a user without the permission isn't shown
    // controls that would only fail server-side.
    public bool CanCreate => _user.HasPermission("credit_notes.create");
    public bool CanVoid => _user.HasPermission("credit_notes.void");
    public bool CanViewCustomer => _user.HasPermission("customers.read");

    public ICommand BackCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ToggleStatusFilterCommand { get; }
    public ICommand ToggleReasonFilterCommand { get; }
    public ICommand IssueCommand { get; }
    public ICommand AskVoidCommand { get; }
    public ICommand ViewCustomerCommand { get; }

    /// <summary>
    /// Formats the server total across all pages; for example 1234 becomes "1,234".
    /// </summary>
    public string ActiveCreditsText => _total.ToString("N0");
    /// <summary>
    /// Sums only the rows on the loaded page, so changing page changes this figure.
    /// </summary>
    public string TotalIssuedText => CustFmt.Money(System.Linq.Enumerable.Sum(Rows, r => r.AmountValue));
    public string TotalRemainingText => CustFmt.Money(System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(Rows, r => r.IsUsable), r => r.RemainingValue));

    public ObservableCollection<StatusFilterOption> StatusOptions { get; }

    private string _statusFilter = "";
    private string _reasonFilter = "";

    private bool _statusFilterOpen;
    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }
    /// <summary>
    /// If no option matches the current key, the label falls back to the first option.
    /// </summary>
    public string StatusFilterLabel => System.Linq.Enumerable.FirstOrDefault(StatusOptions, o => o.Key == _statusFilter)?.Label ?? StatusOptions[0].Label;
    public bool StatusFilterActive => _statusFilter.Length > 0;

    /// <summary>
    /// The dropdown closes before the equality check, so picking the current value still closes it,
    /// but it does not reload.
    /// </summary>
    private void PickStatus(string key)
    {
        StatusFilterOpen = false;
        if (_statusFilter == key) return;
        _statusFilter = key;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshFilterSelected();
        // The page is reset because the old page number may lie past the last page of the new
        // filtered result.
        _page = 1;
        _ = LoadAsync();
    }

    public ObservableCollection<StatusFilterOption> ReasonOptions { get; }

    private bool _reasonFilterOpen;
    public bool ReasonFilterOpen
    {
        get => _reasonFilterOpen;
        set => SetProperty(ref _reasonFilterOpen, value);
    }
    public string ReasonFilterLabel => System.Linq.Enumerable.FirstOrDefault(ReasonOptions, o => o.Key == _reasonFilter)?.Label ?? ReasonOptions[0].Label;
    public bool ReasonFilterActive => _reasonFilter.Length > 0;

    private void PickReason(string key)
    {
        ReasonFilterOpen = false;
        if (_reasonFilter == key) return;
        _reasonFilter = key;
        OnPropertyChanged(nameof(ReasonFilterLabel));
        OnPropertyChanged(nameof(ReasonFilterActive));
        RefreshFilterSelected();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshFilterSelected()
    {
        foreach (var o in StatusOptions) o.IsSelected = o.Key == _statusFilter;
        foreach (var o in ReasonOptions) o.IsSelected = o.Key == _reasonFilter;
    }

    public ObservableCollection<CreditNoteRow> Rows { get; } = [];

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
            // HasLoadError is raised only when the text actually changes.
            if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError));
        }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Reports false while a load runs, so the empty state is hidden during loading even when the
    /// previous total was zero.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Incremented by each LoadAsync call; a response is applied only if its stamp is still the
    /// latest.
    /// </summary>
    private int _loadVersion;
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;
    public string PageInfoText
    {
        get
        {
            if (_total == 0) return "No results";
            // For example, page 3 with 7 rows and a total of 37 gives from 31 and to 37: "Showing
            // 31–37 of 37 results".
            var from = (_page - 1) * PageSize + 1;
            var to = from + Rows.Count - 1;
            return $"Showing {from:N0}–{to:N0} of {_total:N0} results";
        }
    }

    public ObservableCollection<PagerPage> Pages { get; } = [];

    /// <summary>
    /// Shows the first page, the last page and the pages next to the current one. For example, last
    /// 10 and page 5 gives {1,4,5,6,10}, rendered as 1 … 4 5 6 … 10.
    /// </summary>
    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var page = _page;
        var comparer = System.Collections.Generic.Comparer<int>.Default;
        // A sorted set dedupes the range so a small last page can't repeat a number.
        var show = new System.Collections.Generic.SortedSet<int>(comparer) { 1, last };
        for (var p = page - 1; p <= page + 1; p++)
            if (p >= 1 && p <= last) show.Add(p);

        int? prev = null;
        foreach (var p in show)
        {
            // An ellipsis goes into any gap wider than one; 1 then 3 still gets one, even though
            // only page 2 is left out.
            if (prev is int pp && p - pp > 1) Pages.Add(PagerPage.Ellipsis());
            // p is a per-iteration variable, so each button's command goes to its own page number.
            Pages.Add(new PagerPage(p, p == page, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    private int _total;
    public string CountText => $"{_total:N0} records";

    private CancellationTokenSource? _searchCts;
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as "". The debounce task is started without being awaited.
            if (SetProperty(ref _searchText, value ?? "")) DebouncedSearchAsync();
        }
    }

    /// <summary>
    /// Each keystroke cancels the previous token, so only text left unchanged for 300 ms triggers a
    /// load. The cancelled delay throws OperationCanceledException, which the catch below swallows.
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // This covers a cancel that arrives after the delay has already finished.
            if (cts.Token.IsCancellationRequested) return;
            _page = 1;
            // The token is passed on, so a newer keystroke also discards this load's result.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    private void GoToPage(int page)
    {
        // For example, page 0 becomes 1. A target equal to the current page causes no reload.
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
        // The IsLoading setter does not raise IsEmpty, so it is raised here.
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            // Whitespace-only search text is sent as no search.
            var search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            string? status = _statusFilter.Length > 0 ? _statusFilter : null;
            string? reason = _reasonFilter.Length > 0 ? _reasonFilter : null;
            var result = await _api.ListCreditNotesAsync(search, status, reason, _page, PageSize, ct);
            // A cancelled or superseded response leaves the list state untouched, but the finally
            // block still clears IsLoading and raises the list notifications.
            if (ct.IsCancellationRequested || version != _loadVersion) return;
            _total = result.Total;
            // An empty result reporting last page 0 becomes 1, which keeps the clamp range below
            // valid.
            _lastPage = Math.Max(1, result.LastPage);
            // A missing CurrentPage (zero or less) keeps the requested page. The server's page is
            // clamped too; for example, current 4 with last 3 gives 3.
            _page = Math.Clamp(result.CurrentPage <= 0 ? _page : result.CurrentPage, 1, _lastPage);
            // Rows are replaced only after a successful response; on an error the previous rows
            // stay shown.
            Rows.Clear();
            foreach (var c in result.Data) Rows.Add(new CreditNoteRow(c));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a fixed permission message; other API errors show the server's message.
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view credit notes."
                : ex.Message;
        }
        catch (Exception)
        {
            // Any other failure is reported as a connection problem.
            LoadError = "Couldn't reach the server to load credit notes. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            RaiseListChanged();
        }
    }

    private void RaiseListChanged()
    {
        // The summary and pager properties are computed, so they update only when raised here.
        RebuildPages();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(ActiveCreditsText));
        OnPropertyChanged(nameof(TotalIssuedText));
        OnPropertyChanged(nameof(TotalRemainingText));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    // MARK: - Dialogs

    public object? ActiveDialog => (object?)_picker ?? (object?)_create ?? _voidConfirm;

    private CustomerPickerViewModel? _picker;
    /// <summary>
    /// Setting any dialog property also raises ActiveDialog so the host swaps the visible dialog.
    /// </summary>
    private CustomerPickerViewModel? Picker
    {
        get => _picker;
        set { if (SetProperty(ref _picker, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private CreateCreditNoteViewModel? _create;
    private CreateCreditNoteViewModel? Create
    {
        get => _create;
        set { if (SetProperty(ref _create, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenPicker()
    {
        var picker = new CustomerPickerViewModel(_api, null, false);
        picker.Cancelled = () => Picker = null;
        picker.Applied = customer =>
        {
            Picker = null;
            // The picker is cleared before Create is set, so ActiveDialog moves from the picker to
            // the wizard. A null customer just closes the picker.
            if (customer is not null) OpenCreate(customer.Id);
        };
        Picker = picker;
    }

    private void OpenCreate(string customerId)
    {
        var create = new CreateCreditNoteViewModel(_api, customerId);
        create.Cancelled = () => Create = null;
        // After a successful issue the wizard closes and page 1 reloads, and the toast fires only
        // after that reload.
        create.Applied = async () =>
        {
            Create = null;
            _page = 1;
            await LoadAsync();
            Notify?.Invoke("Credit note issued.");
        };
        Create = create;
    }

    /// <summary>Toast / non-blocking confirmation callback. Set by the host.</summary>
    public System.Action<string>? Notify;

    /// <summary>Raised by the per-row "View Customer" menu item.</summary>
    public System.Action<string>? OpenCustomerRequested;

    private ConfirmDialogViewModel? _voidConfirm;
    private ConfirmDialogViewModel? VoidConfirm
    {
        get => _voidConfirm;
        set { if (SetProperty(ref _voidConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenVoid(CreditNoteRow target)
    {
        // Both the user's permission and the row's own CanVoid must hold; otherwise no dialog
        // opens.
        if (!CanVoid || !target.CanVoid) return;
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Void credit note?",
            Message = "This voids the note and reverses all of its applications. This cannot be undone.",
            InputWatermark = "Reason for voiding (min. 5 characters)",
            RequiresInput = true,
            MinInputLength = 5,
            ConfirmLabel = "Void",
            Destructive = true,
        };
        confirm.Cancel = () => VoidConfirm = null;
        // The closure captures this row and this dialog, so the confirmation voids the note it was
        // opened for.
        confirm.Confirm = () => _ = VoidAsync(target, confirm);
        VoidConfirm = confirm;
    }

    private async Task VoidAsync(CreditNoteRow target, ConfirmDialogViewModel confirm)
    {
        // IsBusy blocks a second confirm while a request is still running.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            // The reason is trimmed before sending. The 5-character minimum is set on the dialog
            // above.
            await _api.VoidCreditNoteAsync(target.Id, new VoidCreditNoteRequest { VoidReason = confirm.Input.Trim() });
            // The dialog closes only after the server accepts the void; on failure it stays open
            // with the error shown.
            VoidConfirm = null;
            await LoadAsync();
            Notify?.Invoke($"Credit note {target.CreditNoteNo} voided.");
        }
        catch (SeldarixApiException ex)
        {
            confirm.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            confirm.ErrorMessage = "Couldn't void that credit note.";
        }
        finally
        {
            // IsBusy is reset even when the dialog was already closed.
            confirm.IsBusy = false;
        }
    }
}
