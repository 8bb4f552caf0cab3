/*
 * Loads a filtered, paged list of approval requests from the API and exposes rows, per-type
 * summary tiles, a pager, a detail panel and a review dialog for the UI to bind. Only types that
 * the user has both the module and the approve permission for appear, whether as filter options,
 * tiles or rows. Changing the status, type, search or page sets _page and calls LoadAsync. A
 * version counter lets only the newest load apply its results. Approve and reject open a
 * ConfirmDialogViewModel through ActiveDialog, send the review, then reload so that the rows and
 * tile counts change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Approvals queue — one place to review the requests that need the signed-in user's sign-off.</summary>
public sealed class ApprovalsViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// Sent to the API as the page size and used by PageInfoText to work out the first row number
    /// of the page.
    /// </summary>
    private const int PageSize = 20;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    /// <summary>
    /// These types are fixed at construction, so the type options and tiles never change for this
    /// instance.
    /// </summary>
    private readonly List<ApprovalTypeInfo> _enabledTypes;
    /// <summary>
    /// Key set used to drop rows of other types from each response and to check review rights.
    /// </summary>
    private readonly HashSet<string> _enabledKeys;
    /// <summary>
    /// Total reported by the last load that was applied; it drives IsEmpty, CountText and
    /// PageInfoText.
    /// </summary>
    private int _total;

    public Action? BackRequested;
    public Action<string>? Notify;
    public Action? CountsChanged;

    private bool _isLoading;
    /// <summary>
    /// Incremented by every LoadAsync call; a load whose captured number no longer matches is stale
    /// and must not touch state.
    /// </summary>
    private int _loadVersion;
    private int _page = 1;
    private int _lastPage = 1;

    public ApprovalsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        // A type is enabled only when the user has its module and also its approve permission;
        // either one alone is not enough.
        _enabledTypes = ApprovalTypes.All.Where(t => _user.HasModule(t.Module) && _user.HasPermission(t.ApprovePermission)).ToList();
        _enabledKeys = _enabledTypes.Select(t => t.Key).ToHashSet();

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        SearchCommand = new RelayCommand(_ => ApplySearch());

        ViewRowCommand = new RelayCommand(p => SelectRow(p as ApprovalRowViewModel));
        CloseDetailCommand = new RelayCommand(_ => SelectRow(null));
        // The buttons are disabled when the parameter is not a row or the row is not reviewable.
        ApproveCommand = new RelayCommand(p => AskReview(p as ApprovalRowViewModel, approve: true),
            p => (p as ApprovalRowViewModel)?.CanReview ?? false);
        RejectCommand = new RelayCommand(p => AskReview(p as ApprovalRowViewModel, approve: false),
            p => (p as ApprovalRowViewModel)?.CanReview ?? false);

        // These bounds disable the buttons at the first and last page; GoToPage also clamps, so a
        // stray call stays in range.
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        // Starts on "pending". Any pick returns to page 1 before reloading, because the old page
        // number may not exist under the new filter.
        StatusFilter = new ReportFilterDropdown("pending",
        [
            new StatusFilterOption("pending", "Pending"), new StatusFilterOption("approved", "Approved"),
            new StatusFilterOption("rejected", "Rejected"), new StatusFilterOption("all", "All statuses"),
        ], key =>
        {
            _page = 1;
            _ = LoadAsync();
        });

        // Type options only for the types this user may approve; summary tiles are seeded from
        // the same list (zero until the first load reports actual counts).
        var typeOptions = new List<StatusFilterOption> { new("", "All types") };
        typeOptions.AddRange(_enabledTypes.Select(t => new StatusFilterOption(t.Key, t.Label)));
        // The empty key means "All types", which LoadAsync sends as no type filter.
        TypeFilter = new ReportFilterDropdown("", typeOptions, OnTypePicked);

        foreach (var type in _enabledTypes)
        {
            var key = type.Key;
            // Each tile's command toggles the type filter for that tile's key.
            SummaryTiles.Add(new ApprovalSummaryTile(type, new RelayCommand(_ => PickTypeFromTile(key))));
        }
    }

    public ReportFilterDropdown StatusFilter { get; }
    public ReportFilterDropdown TypeFilter { get; }

    private string _searchText = "";
    public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }

    private void OnTypePicked(string key)
    {
        _page = 1;
        RefreshTileActive();
        _ = LoadAsync();
    }

    private void PickTypeFromTile(string key)
    {
        // Tapping the already-active tile drops back to "All types".
        var target = TypeFilter.SelectedKey == key ? "" : key;
        // Selection runs the matching option's PickCommand instead of setting a key here; if no
        // option has the target key, nothing runs.
        TypeFilter.Options.FirstOrDefault(o => o.Key == target)?.PickCommand?.Execute(null);
    }

    /// <summary>Keeps tile selection highlights in step with the type dropdown.</summary>
    private void RefreshTileActive()
    {
        foreach (var tile in SummaryTiles)
        {
            // At most one tile is active; with "All types" (empty key) none match, so all tiles
            // are inactive.
            tile.SetActive(tile.Key == TypeFilter.SelectedKey);
        }
    }

    private string _activeSearch = "";
    private void ApplySearch()
    {
        // Editing SearchText alone never reloads; only this command applies it, trimmed.
        var query = _searchText.Trim();
        // Reapplying the same query is a no-op, e.g. "  abc " after "abc" trims to the same value
        // and does not reload.
        if (query == _activeSearch)
        {
            return;
        }
        _activeSearch = query;
        _page = 1;
        _ = LoadAsync();
    }

    public ObservableCollection<ApprovalSummaryTile> SummaryTiles { get; } = [];
    public bool HasSummaryTiles => SummaryTiles.Count > 0;

    public ObservableCollection<ApprovalRowViewModel> Rows { get; } = [];

    private string _loadError = "";
    public ObservableCollection<PagerPage> Pages { get; } = [];

    // ---- Commands ----

    public ICommand BackCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SearchCommand { get; }

    public ICommand ViewRowCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public RelayCommand ApproveCommand { get; }
    public RelayCommand RejectCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }

    // ---- Detail panel ----

    private ApprovalRowViewModel? _selectedRow;
    /// <summary>Row whose detail panel is open; null = closed.</summary>
    public ApprovalRowViewModel? SelectedRow
    {
        get => _selectedRow;
        private set => SetProperty(ref _selectedRow, value);
    }

    /// <summary>
    /// HasSelection and CanReviewSelected are computed, so SelectRow raises their change
    /// notifications itself.
    /// </summary>
    public bool HasSelection => _selectedRow != null;

    /// <summary>False when no row is open, so the review buttons stay hidden.</summary>
    public bool CanReviewSelected => _selectedRow?.CanReview ?? false;

    private void SelectRow(ApprovalRowViewModel? row)
    {
        SelectedRow = row;
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanReviewSelected));
        // Makes WPF re-query CanExecute so that the review buttons follow the new selection.
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Observable state ----

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Stays false while loading, so the empty state does not flash before results arrive.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    public string CountText => $"{_total:N0} requests";
    public string PageInfoText
    {
        get
        {
            if (_total == 0)
            {
                return "No results";
            }
            // Page 3 with 15 rows and a total of 55 gives start 41 and end 55. The end uses
            // Rows.Count, which counts only the rows kept after the type filter.
            var start = (_page - 1) * PageSize + 1;
            var end = start + Rows.Count - 1;
            return $"Showing {start:N0}–{end:N0} of {_total:N0} requests";
        }
    }

    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var current = _page;
        var numbers = new SortedSet<int>();
        // Keeps the first page, the last page, and the current page with its neighbours. With 10
        // pages and current 5 this yields 1 4 5 6 10; with current 2 it yields 1 2 3 10.
        for (var p = 1; p <= last; p++)
        {
            if (p == 1 || p == last || (p >= current - 1 && p <= current + 1))
            {
                numbers.Add(p);
            }
        }
        int? previous = null;
        foreach (var p in numbers)
        {
            // A gap of more than one between kept numbers becomes an ellipsis, so the example
            // above renders 1 … 4 5 6 … 10.
            if (previous.HasValue && p - previous.Value > 1)
            {
                Pages.Add(PagerPage.Ellipsis());
            }
            // Each button carries its own page number; the current page is flagged for
            // highlighting.
            Pages.Add(new PagerPage(p, p == current, new RelayCommand(_ => GoToPage(p))));
            previous = p;
        }
    }

    private void GoToPage(int page)
    {
        // A request outside 1.._lastPage is clamped first, e.g. 0 becomes 1, and landing on the
        // current page triggers no reload.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page)
        {
            return;
        }
        _page = target;
        _ = LoadAsync();
    }

    // ---- Data loading ----

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // This number is captured before any await so that overlapping loads can tell whether they
        // are still the latest.
        var version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        // IsEmpty depends on IsLoading but is computed, so it is raised here by hand.
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            // A null, empty or "all" status key means no status filter.
            var status = StatusFilter.SelectedKey is null or "" or "all" ? null : StatusFilter.SelectedKey;
            var type = string.IsNullOrEmpty(TypeFilter.SelectedKey) ? null : TypeFilter.SelectedKey;
            var query = string.IsNullOrEmpty(_activeSearch) ? null : _activeSearch;

            // ConfigureAwait(true) resumes on the captured context, which the ObservableCollection
            // and property updates below rely on.
            var list = await _api.GetApprovalsAsync(status, type, query, null, null, null, _page, PageSize, ct).ConfigureAwait(true);
            // A cancelled or superseded call that still returns leaves the previous page, total
            // and rows untouched.
            if (ct.IsCancellationRequested || version != _loadVersion)
            {
                return;
            }

            _total = list.Total;
            // The last page is never below 1. A non-positive CurrentPage from the server keeps the
            // requested page, which is then clamped, e.g. LastPage 0 gives 1 and forces page 1.
            _lastPage = Math.Max(1, list.LastPage);
            _page = Math.Clamp(list.CurrentPage <= 0 ? _page : list.CurrentPage, 1, _lastPage);

            Rows.Clear();
            // Rows of types outside the enabled set are dropped, so a page can show fewer than
            // PageSize rows while _total stays as the server sent it.
            foreach (var item in list.Data.Where(i => _enabledKeys.Contains(i.Type)))
            {
                Rows.Add(new ApprovalRowViewModel(item, CanReviewType(item.Type)));
            }

            // An open detail drops away if its row left the visible page (filter/search/reload).
            if (_selectedRow != null && Rows.All(r => r.Item.Id != _selectedRow.Item.Id || r.Item.Type != _selectedRow.Item.Type))
            {
                SelectRow(null);
            }

            // Tile counts come from the server summary, not from the visible rows.
            UpdateCounts(list.Summary);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SeldarixApiException ex)
        {
            // Only the newest load may report an error; a stale failure must not overwrite the
            // current state.
            if (version == _loadVersion) LoadError = ex.Message;
        }
        catch (Exception)
        {
            // Any other failure gets a fixed connection message instead of the exception text.
            if (version == _loadVersion) LoadError = "Couldn't reach the server to load approvals. Check the connection and try again.";
        }
        finally
        {
            // A superseded load leaves IsLoading and the pager alone, since the newer load will
            // settle them.
            if (version == _loadVersion)
            {
                IsLoading = false;
                RaiseListChanged();
            }
        }
    }

    /// <summary>The signed-in user can take action on this type's module and approve permission.</summary>
    private bool CanReviewType(string type)
    {
        // An unknown type, where Find returns null, is never reviewable.
        var info = ApprovalTypes.Find(type);
        return info != null && _enabledKeys.Contains(type) && _user.HasPermission(info.ApprovePermission);
    }

    private void UpdateCounts(ApprovalCounts counts)
    {
        foreach (var tile in SummaryTiles)
        {
            // Every tile is set, so a type missing from the summary gets whatever ForType returns
            // for it.
            tile.SetCount(counts.ForType(tile.Key));
        }
        CountsChanged?.Invoke();
    }

    private void RaiseListChanged()
    {
        // Rebuilds the pager and raises the computed properties that depend on _page, _lastPage,
        // _total and Rows.
        RebuildPages();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Approve / reject ----

    private object? _activeDialog;
    public object? ActiveDialog { get => _activeDialog; private set => SetProperty(ref _activeDialog, value); }

    /// <summary>Approve asks for confirmation (note optional); reject requires a reason.</summary>
    private void AskReview(ApprovalRowViewModel? row, bool approve)
    {
        // Re-checks the condition used by the commands, because this method can also be reached
        // with a row that is not reviewable.
        if (row == null || !row.CanReview)
        {
            return;
        }

        var typeLabel = row.TypeLabel.ToLowerInvariant();
        var dialog = approve
            ? new ConfirmDialogViewModel
            {
                Title = "Approve " + typeLabel + "?",
                Message = row.ReferenceOrType + " will be approved. This can't be undone.",
                ConfirmLabel = "Approve",
                InputWatermark = "Add a note (optional)…",
            }
            : new ConfirmDialogViewModel
            {
                Title = "Reject " + typeLabel + "?",
                Message = row.ReferenceOrType + " will be rejected. Give a reason.",
                ConfirmLabel = "Reject",
                Destructive = true,
                InputWatermark = "Reason for rejection…",
                RequiresInput = true,
            };
        // Cancel only closes the dialog. Confirm starts the review without awaiting it, and the
        // dialog stays open until the review succeeds.
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => _ = ReviewAsync(row, approve, dialog);
        ActiveDialog = dialog;
    }

    private async Task ReviewAsync(ApprovalRowViewModel row, bool approve, ConfirmDialogViewModel dialog)
    {
        // Rejection needs at least three characters after trimming, so "  ok " fails. An empty
        // approval note is sent as null.
        var notes = dialog.Input.Trim();
        if (!approve && notes.Length < 3)
        {
            dialog.ErrorMessage = "Please give a reason of at least 3 characters.";
            return;
        }

        // IsBusy stays set until the finally block, which runs after the reload on success or
        // after an error.
        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            await _api.ReviewApprovalAsync(row.Item, approve, notes.Length == 0 ? null : notes);
            // On success the dialog and detail panel close before the reload. LoadAsync reports
            // its own failures through LoadError, so the catches below describe the review call.
            ActiveDialog = null;
            SelectRow(null);
            Notify?.Invoke(row.ReferenceOrType + " " + (approve ? "approved" : "rejected"));
            // Reflect the change and refresh the amber badge counts.
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            dialog.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            dialog.ErrorMessage = "Couldn't " + (approve ? "approve" : "reject") + " the request. Try again.";
        }
        finally
        {
            dialog.IsBusy = false;
        }
    }

}

/// <summary>A single approval row plus the review permission it was loaded under.</summary>
public sealed class ApprovalRowViewModel
{
    /// <summary>
    /// Every display string is computed once here from the item. CanReview needs the permission
    /// flag and also a pending item.
    /// </summary>
    public ApprovalRowViewModel(ApprovalItem item, bool canReview)
    {
        Item = item;
        CanReview = canReview && item.IsPending;

        var info = ApprovalTypes.Find(item.Type);
        // The label comes from the known type's label first, then the item's own label, then
        // "Request".
        TypeLabel = info?.Label ?? (string.IsNullOrWhiteSpace(item.TypeLabel) ? "Request" : item.TypeLabel);
        ColorToken = info?.ColorToken ?? "neutral";

        ReferenceNo = item.ReferenceNo?.Trim() ?? "";
        HasReference = ReferenceNo.Length > 0;
        Description = string.IsNullOrWhiteSpace(item.Description) ? "—" : item.Description;
        Detail = item.Detail?.Trim() ?? "";
        HasDetail = Detail.Length > 0;
        // Formatted with the invariant culture, so 1234.5 becomes "₱1,234.50" whatever the
        // machine's locale. A null amount gives "" and HasAmount false.
        AmountText = item.Amount is { } amount
            ? "₱" + amount.ToString("N2", CultureInfo.InvariantCulture)
            : "";
        HasAmount = AmountText.Length > 0;
        BranchName = item.BranchName?.Trim() ?? "";
        HasBranch = BranchName.Length > 0;
        RequestedByText = string.IsNullOrWhiteSpace(item.RequestedBy) ? "—" : item.RequestedBy!.Trim();
        SubmittedText = DateFmt.Date(item.RequestedAt, "—");
        RequestedAtText = DateFmt.DateTime(item.RequestedAt, "—");

        WarehouseName = item.WarehouseName?.Trim() ?? "";
        HasWarehouse = WarehouseName.Length > 0;

        (StatusToken, StatusLabel) = item.Status?.Trim().ToLowerInvariant() switch
        {
            "approved" => ("green", "Approved"),
            "rejected" => ("red", "Rejected"),
            _ => ("amber", "Pending"),
        };

        ReviewedByText = item.ReviewedBy?.Trim() ?? "";
        ReviewedAtText = DateFmt.DateTime(item.ReviewedAt, "");
        ReviewNotes = item.ReviewNotes?.Trim() ?? "";
        HasReviewNotes = ReviewNotes.Length > 0;
        // A review section shows only for non-pending items that have a reviewer, a review time or
        // notes.
        HasReview = !item.IsPending && (ReviewedByText.Length > 0 || ReviewedAtText.Length > 0 || ReviewNotes.Length > 0);
    }

    public ApprovalItem Item { get; }
    public bool CanReview { get; }
    public string TypeLabel { get; }
    public string ColorToken { get; }
    public string ReferenceNo { get; }
    public bool HasReference { get; }
    /// <summary>Confirmation prompts name the doc by reference when there is one.</summary>
    public string ReferenceOrType => HasReference ? ReferenceNo : TypeLabel;
    public string Description { get; }
    public string Detail { get; }
    public bool HasDetail { get; }
    public string AmountText { get; }
    public bool HasAmount { get; }
    public string BranchName { get; }
    public bool HasBranch { get; }
    public string RequestedByText { get; }
    public string SubmittedText { get; }
    public string RequestedAtText { get; }
    public string WarehouseName { get; }
    public bool HasWarehouse { get; }
    public string StatusToken { get; }
    public string StatusLabel { get; }
    public string ReviewedByText { get; }
    public string ReviewedAtText { get; }
    public string ReviewNotes { get; }
    public bool HasReviewNotes { get; }
    public bool HasReview { get; }
}

/// <summary>One of the per-type count tiles below the title: type label, pending count, and a
/// quick filter to that type.</summary>
public sealed class ApprovalSummaryTile : ViewModelBase
{
    private int _count;
    private bool _isActive;

    public ApprovalSummaryTile(ApprovalTypeInfo info, ICommand pickCommand)
    {
        Key = info.Key;
        Label = info.Label;
        ColorToken = info.ColorToken;
        PickCommand = pickCommand;
    }

    public string Key { get; }
    public string Label { get; }
    public string ColorToken { get; }
    public ICommand PickCommand { get; }

    public int Count
    {
        get => _count;
        // CountText is derived from _count, so its change is raised only when the count actually
        // changes.
        private set { if (SetProperty(ref _count, value)) OnPropertyChanged(nameof(CountText)); }
    }
    public string CountText => _count.ToString("N0", CultureInfo.InvariantCulture);

    public bool IsActive { get => _isActive; private set => SetProperty(ref _isActive, value); }

    /// <summary>
    /// These setters are the only way outside code changes a tile; the view model calls them after
    /// each load and type pick.
    /// </summary>
    public void SetCount(int count) => Count = count;
    public void SetActive(bool active) => IsActive = active;
}
