using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Users and invites. One screen does both the Users and Invites tabs.
/// Invite, Edit, POS PIN and the confirm dialogs run here; the
/// currently-signed-in user can be edited but not deactivated.
/// </summary>
public sealed class UsersViewModel : ViewModelBase, IDialogHost
{
    // Page size shared by both tabs.
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    private SeatInfo _seatInfo;
    private int _total;
    // Each load claims the next version number; a slower earlier load can't
    // land on top of a newer one.
    private int _loadVersion;
    private CancellationTokenSource _searchCts;

    private ReportFilterDropdown _roleFilter;
    // Role and branch options, fetched once and reused.
    private List<UserRoleOption> _roles;
    private List<UserBranchOption> _branches;

    public ReportFilterDropdown RoleFilter
    {
        get => _roleFilter;
        private set => SetProperty(ref _roleFilter, value);
    }

    public System.Action BackRequested;
    public System.Action<string> Notify;

    public ObservableCollection<UserRow> UserRows { get; } = new();
    public ObservableCollection<InviteRow> InviteRows { get; } = new();

    // The Users/Invites tab strip.
    private bool _isUsersTab = true;
    public bool IsUsersTab => _isUsersTab;
    public bool IsInvitesTab => !_isUsersTab;

    private void SwitchTab(bool users)
    {
        if (_isUsersTab == users)
        {
            return;
        }

        _isUsersTab = users;
        _page = 1;
        _lastPage = 1;
        _total = 0;
        OnPropertyChanged(nameof(IsUsersTab));
        OnPropertyChanged(nameof(IsInvitesTab));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        _ = LoadAsync();
    }

    // Copy that changes with the active tab.
    public string Subtitle => _isUsersTab
        ? "Manage the people who can sign in to your business"
        : "Invitations that haven't been accepted yet";
    public string EmptyTitle => _isUsersTab ? "No users found" : "No pending invitations";
    public string EmptyMessage => _isUsersTab
        ? "No users match the current view. Adjust the search or filters."
        : "Invite a teammate to get started.";

    // "3 of 10 seats used" under the title, empty until the first load lands
    // and for an unlimited plan.
    public string SeatText => _seatInfo?.SeatLimit is { } limit
        ? $"{_seatInfo.SeatsUsed} of {limit} seats used"
        : "";
    public bool HasSeatText => SeatText.Length > 0;

    // The status dropdown. The "" key is "All Statuses"; "true"/"false" map
    // to the active/inactive filter.
    public ReportFilterDropdown StatusFilter { get; }

    // Rebuilt whenever the roles lookup resolves, so the menu never names a
    // role the API hasn't told us about.
    private ReportFilterDropdown BuildRoleFilter(IEnumerable<UserRoleOption> roles)
        => new("", new[] { new StatusFilterOption("", "All Roles") }.Concat(
               roles.Select(r => new StatusFilterOption(r.Id, r.Name))),
           OnFilterPicked);

    // Filters reset to first page and refetch.
    private void OnFilterPicked(string key)
    {
        _page = 1;
        OnPropertyChanged(nameof(HasFilters));
        _ = LoadAsync();
    }

    private string _searchText = "";

    // Search debounces 300ms, then restarts the first page.
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value ?? ""))
            {
                return;
            }

            // Clear filters appears the moment the search box has text.
            OnPropertyChanged(nameof(HasFilters));
            DebouncedSearchAsync();
        }
    }

    // Clear filters shows whenever a search, status or role filter is applied.
    public bool HasFilters => _searchText.Length > 0 || StatusFilter.IsActive || RoleFilter.IsActive;

    private void ClearFilters()
    {
        // Options[0] is each dropdown's "no filter" row — its PickCommand is
        // the same pick-it path a mouse click on that row runs, firing
        // OnFilterPicked (which resets the page to 1 and reloads).
        StatusFilter.Options[0].PickCommand?.Execute(null);
        // Each pick fires OnFilterPicked, so clearing both filters and the search can start up to
        // three loads; the version number lets only the last one apply.
        RoleFilter.Options[0].PickCommand?.Execute(null);
        if (_searchText.Length > 0)
        {
            SearchText = "";
        }
    }

    // A newer keystroke cancels the pending search.
    private async Task DebouncedSearchAsync()
    {
        // Cancelling the previous token ends that wait at Task.Delay and stops it from reaching
        // LoadAsync; the load it may already have started bails out after its await.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // Kept as a second check in case the token is cancelled just as the delay completes.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            _page = 1;
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke superseded this one.
        }
    }

    // True while either tab's query is in flight. A versioned load owns the
    // flag (see LoadAsync).
    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    private string _loadError = "";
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

    // Computed only; raised from LoadAsync and RaiseListChanged.
    public bool IsEmpty => !IsLoading && !HasLoadError && _total == 0;

    private void ApplyPaging<T>(Paginated<T> result)
    {
        _total = result.Total;
        // An empty result can report LastPage 0; flooring at 1 keeps the clamp range valid and the
        // pager at a single page.
        _lastPage = Math.Max(1, result.LastPage);
        // The server's page wins when it sends one; a missing or zero CurrentPage keeps the page
        // that was asked for. Either way it is clamped to 1.._lastPage, so asking for page 5 of a
        // list that shrank to 3 pages shows page 3.
        _page = Math.Clamp(result.CurrentPage <= 0 ? _page : result.CurrentPage, 1, _lastPage);
    }

    // 1-based current page. Reset to 1 whenever search or a filter changes.
    private int _page = 1;
    private int _lastPage = 1;

    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    // "Showing 1–15 of 42 results" — the count of whatever tab is showing.
    public string PageInfoText => _total == 0
        ? "No results"
        : $"Showing {(_page - 1) * PageSize + 1:N0}–{(_page - 1) * PageSize + (_isUsersTab ? UserRows.Count : InviteRows.Count):N0} of {_total:N0} results";

    // Page numbers for the ‹ [1] 2 3 … 5 › bar — first, last and a ±1 window,
    // ellipses between separated runs. Refreshed from RaiseListChanged.
    public ObservableCollection<PagerPage> Pages { get; } = new();

    private void RebuildPages()
    {
        Pages.Clear();
        // With last = 10 and current = 5 the kept pages are 1, 4, 5, 6, 10, shown as 1 … 4 5 6 …
        // 10; a gap of exactly one page still gets an ellipsis rather than the page number.
        int last = _lastPage, current = _page;
        var keep = new SortedSet<int>();
        for (int n = 1; n <= last; n++)
        {
            if (n == 1 || n == last || (n >= current - 1 && n <= current + 1)) { keep.Add(n); }
        }

        int? prev = null;
        foreach (var n in keep)
        {
            if (prev is { } p && n - p > 1) { Pages.Add(PagerPage.Ellipsis()); }
            // n is the foreach variable, so each command captures its own page number.
            Pages.Add(new PagerPage(n, n == current, new RelayCommand(_ => GoToPage(n))));
            prev = n;
        }
    }

    // The bar's "{total} records" count.
    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    // ‹/› navigation.
    public System.Windows.Input.ICommand PrevPageCommand { get; }
    public System.Windows.Input.ICommand NextPageCommand { get; }

    private void GoToPage(int page)
    {
        int clamped = Math.Clamp(page, 1, _lastPage);
        if (clamped == _page)
        {
            return;
        }
        _page = clamped;
        _ = LoadAsync();
    }

    // quiet: a failed preload just means a retry at the first form open.
    private async Task<bool> EnsureLookupsAsync(bool quiet = false)
    {
        if (_roles is not null && _branches is not null)
        {
            return true;
        }

        try
        {
            var roles = await _api.ListRolesAsync();
            _roles = roles.Select(r => new UserRoleOption(r.Id, r.Name)).ToList();
            // The role dropdown is swapped for a new instance, so any role picked earlier is
            // dropped from the filter and RoleFilter raises its own change for the view.
            RoleFilter = BuildRoleFilter(_roles);
            OnPropertyChanged(nameof(HasFilters));
            try
            {
                // Only the first 100 branches are fetched for the forms.
                var branches = await _api.ListBranchesAsync(null, true, 1, 100);
                _branches = branches.Data.Select(b => new UserBranchOption(b.Id, b.Name)).ToList();
            }
            catch (SeldarixApiException)
            {
                // Fall back to the signed-in user's own branches if the full
                // list can't be fetched.
                _branches = _user.Branches.Select(b => new UserBranchOption(b.Id, b.Name)).ToList();
            }
            return true;
        }
        catch (Exception ex)
        {
            // Clearing _roles sends the next LoadAsync or form open through the full fetch again.
            // _branches may already be set from an earlier partial run; the early return needs
            // both lists.
            _roles = null;
            if (!quiet)
            {
                Notify?.Invoke(ex is SeldarixApiException dex ? dex.Message : "Couldn't load roles and branches.");
            }
            return false;
        }
    }

    private List<UserRoleOption> RoleOptions(bool includeNoRole)
    {
        if (!includeNoRole)
        {
            // Callers reach this only after EnsureLookupsAsync returned true, so _roles is set
            // here.
            return _roles.ToList();
        }
        // The "" id is the "No role" row, offered only when editing an existing user.
        return new List<UserRoleOption> { new("", "No role") }.Concat(_roles).ToList();
    }

    // A fresh copy of the branch options for each form.
    private List<UserBranchOption> BranchOptions()
        => _branches.Select(b => new UserBranchOption(b.Id, b.Name)).ToList();

    // ── Dialogs ──────────────────────────────────────────────────────────────
    // One dialog at a time: either a user form or a confirmation.

    public object ActiveDialog => _formDialog ?? (object)_confirm;

    // Either branch going null must re-evaluate ActiveDialog, or a stale
    // non-null outlives its own dialog.
    private UserFormBase _formDialog;
    private UserFormBase FormDialog
    {
        get => _formDialog;
        set
        {
            if (SetProperty(ref _formDialog, value))
            {
                OnPropertyChanged(nameof(ActiveDialog));
            }
        }
    }

    private ConfirmDialogViewModel _confirm;
    private ConfirmDialogViewModel Confirm
    {
        get => _confirm;
        set
        {
            if (SetProperty(ref _confirm, value))
            {
                OnPropertyChanged(nameof(ActiveDialog));
            }
        }
    }

    private void ShowForm(UserFormBase vm, string notice)
    {
        // Applied closes the form, shows the notice and reloads, so the list reflects the change
        // the form made.
        vm.Cancelled = () => FormDialog = null;
        vm.Applied = () =>
        {
            FormDialog = null;
            Notify?.Invoke(notice);
            _ = LoadAsync();
        };
        FormDialog = vm;
    }

    private async Task OpenInviteAsync()
    {
        // If the lookups still fail, an error is shown and the dialog is
        // skipped rather than opening with no roles.
        if (!CanManage || !await EnsureLookupsAsync())
        {
            return;
        }

        var vm = new InviteUserFormViewModel(_api, RoleOptions(false), BranchOptions());
        ShowForm(vm, "Invitation sent.");
    }

    private async Task OpenEditAsync(UserRow row)
    {
        if (!CanManage || !await EnsureLookupsAsync())
        {
            return;
        }

        var vm = new EditUserFormViewModel(_api, row.User, RoleOptions(true), BranchOptions());
        ShowForm(vm, "User updated.");
    }

    // POS PIN Set/Edit. No lookups needed.
    private void OpenPosPin(UserRow row)
    {
        if (!CanManage)
        {
            return;
        }

        var vm = new PosPinFormViewModel(_api, row.User);
        ShowForm(vm, row.User.HasPosPin ? "POS PIN updated." : "POS PIN set.");
    }

    // Confirm failures stay open inline.
    private void AskConfirm(string title, string message, string confirmLabel, bool destructive,
        Func<Task> action, string notice)
    {
        var vm = new ConfirmDialogViewModel
        {
            Title = title,
            Message = message,
            ConfirmLabel = confirmLabel,
            Destructive = destructive,
        };
        vm.Cancel = () => Confirm = null;
        // The discard keeps the Confirm callback synchronous; RunAsync handles its own errors, so
        // nothing escapes unobserved.
        vm.Confirm = () => _ = RunAsync(vm, action, notice);
        Confirm = vm;
    }

    private async Task RunAsync(ConfirmDialogViewModel confirm, Func<Task> action, string notice)
    {
        // A second Confirm click while the action is running is ignored, so the API call isn't
        // sent twice.
        if (confirm.IsBusy)
        {
            return;
        }

        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            // The dialog closes only after the action succeeds; on failure it stays open with the
            // message, and IsBusy is cleared so the user can retry.
            await action();
            Confirm = null;
            Notify?.Invoke(notice);
            // A failure in this reload lands in LoadError, not in the dialog, since LoadAsync
            // catches its own errors.
            await LoadAsync();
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

    private void AskToggleActive(UserRow row)
    {
        // The checks mirror the command's CanExecute; they guard a call that arrives without going
        // through it.
        if (!CanManage || row.IsSelf)
        {
            return;
        }

        if (row.User.IsActive)
        {
            AskConfirm("Deactivate User", $"Deactivate {row.Name}? They won't be able to sign in, and their seat is freed.",
                "Deactivate", true, () => _api.DeactivateUserAsync(row.User.Id), "User deactivated.");
        }
        else
        {
            AskConfirm("Reactivate User", $"Reactivate {row.Name}? This uses one seat.",
                "Reactivate", false, () => _api.ReactivateUserAsync(row.User.Id), "User reactivated.");
        }
    }

    private void AskResend(InviteRow row)
    {
        if (!CanManage)
        {
            return;
        }

        AskConfirm("Resend Invitation", $"Send a fresh invitation email to {row.Email}?",
            "Resend", false, () => _api.ResendInvitationAsync(row.Invitation.Id), "Invitation resent.");
    }

    private void AskCancelInvite(InviteRow row)
    {
        if (!CanManage)
        {
            return;
        }

        AskConfirm("Cancel Invitation", $"Cancel the invitation for {row.Email}? The invite link will stop working.",
            "Cancel Invitation", true, () => _api.CancelInvitationAsync(row.Invitation.Id), "Invitation cancelled.");
    }

    public System.Windows.Input.ICommand BackCommand { get; }
    public bool CanManage => _user.IsTenantAdmin || _user.HasPermission("users.manage");
    public System.Windows.Input.ICommand InviteCommand { get; }
    public System.Windows.Input.ICommand EditCommand { get; }
    public System.Windows.Input.ICommand PosPinCommand { get; }
    public System.Windows.Input.ICommand ToggleActiveCommand { get; }
    public System.Windows.Input.ICommand ResendCommand { get; }
    public System.Windows.Input.ICommand CancelInviteCommand { get; }
    // The Users/Invites tab pair.
    public System.Windows.Input.ICommand ShowUsersTabCommand { get; }
    public System.Windows.Input.ICommand ShowInvitesTabCommand { get; }
    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand ClearFiltersCommand { get; }

    public UsersViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        InviteCommand = new RelayCommand(_ => _ = OpenInviteAsync(), _ => CanManage);
        EditCommand = new RelayCommand(p => { if (p is UserRow r) { _ = OpenEditAsync(r); } }, _ => CanManage);
        PosPinCommand = new RelayCommand(p => { if (p is UserRow r) { OpenPosPin(r); } }, _ => CanManage);
        // CanExecute depends on the row, so the signed-in user's own row never offers Deactivate
        // or Reactivate.
        ToggleActiveCommand = new RelayCommand(p => { if (p is UserRow r) { AskToggleActive(r); } },
            p => CanManage && p is UserRow r && !r.IsSelf);
        ResendCommand = new RelayCommand(p => { if (p is InviteRow r) { AskResend(r); } }, _ => CanManage);
        CancelInviteCommand = new RelayCommand(p => { if (p is InviteRow r) { AskCancelInvite(r); } }, _ => CanManage);
        ShowUsersTabCommand = new RelayCommand(_ => SwitchTab(true));
        ShowInvitesTabCommand = new RelayCommand(_ => SwitchTab(false));
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());

        // StatusFilterOption doubles as the ReportFilterDropdown menu-row
        // type; "" is "All Statuses", and "true"/"false" map to the
        // active/inactive filter.
        StatusFilter = new ReportFilterDropdown("",
            new[]
            {
                new StatusFilterOption("", "All Statuses"),
                new StatusFilterOption("true", "Active"),
                new StatusFilterOption("false", "Inactive"),
            },
            OnFilterPicked);

        // Starts with only "All Roles" until the roles lookup replaces it. Set through the field
        // because the constructor runs before any view binds.
        _roleFilter = BuildRoleFilter(Array.Empty<UserRoleOption>());
    }

    // Pre-warm the role/branch option lists, since they're the first hit on
    // opening the Invite or Edit Details form.
    public void PreloadLookups()
        => _ = EnsureLookupsAsync(quiet: true);

    // Dispatches on the active tab. Every reload (refresh, page change,
    // search, filter pick, and every post-action reload) goes through here,
    // and the version number keeps an older query's results from landing on
    // top of a newer one.
    public Task LoadAsync(CancellationToken ct = default)
    {
        // Claiming the version before any await makes this the newest load at once; every older
        // load in flight then sees a mismatch after its own await and drops its results, flags and
        // errors.
        int version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        // Fetch the role and branch options once.
        if (_roles is null)
        {
            // Fire-and-forget so a missing lookup never holds up the list; quiet keeps a failure
            // here from raising a notice.
            _ = EnsureLookupsAsync(quiet: true);
        }
        // The tab is read now; switching tabs mid-load bumps the version, so the old tab's results
        // are dropped.
        return _isUsersTab ? LoadUsersAsync(version, ct) : LoadInvitationsAsync(version, ct);
    }

    private async Task LoadUsersAsync(int version, CancellationToken ct)
    {
        try
        {
            // Whitespace-only search and the "" filter keys become null, which is passed to the
            // API as "no filter".
            string search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            string roleId = string.IsNullOrEmpty(RoleFilter.SelectedKey) ? null : RoleFilter.SelectedKey;
            bool? status = StatusFilter.SelectedKey switch
            {
                "true" => true,
                "false" => false,
                _ => null,
            };

            var page = await _api.ListUsersAsync(search, roleId, status, _page, PageSize, ct);
            // Both checks are needed: a debounced search is cancelled by its own token, while a
            // refresh or page change only bumps the version and never cancels the earlier request.
            if (ct.IsCancellationRequested || version != _loadVersion)
            {
                return;
            }

            // SeatInfo comes only with the users list, so the seat text keeps its last value while
            // the Invites tab is showing.
            _seatInfo = page.SeatInfo;
            OnPropertyChanged(nameof(SeatText));
            OnPropertyChanged("HasSeatText");
            ApplyPaging(page.Data);
            UserRows.Clear();
            foreach (var user in page.Data.Data)
            {
                // The self flag is stored per row so its Deactivate action can be hidden and
                // refused.
                UserRows.Add(new UserRow(user, CanManage, user.Id == _user.Id));
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded; the newer load owns the flags now.
        }
        catch (SeldarixApiException ex)
        {
            if (version != _loadVersion)
            {
                return;
            }

            // A 403 gets a permission message. The invitations list uses the same users wording.
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view users."
                : ex.Message;
        }
        catch (Exception)
        {
            if (version != _loadVersion)
            {
                return;
            }

            LoadError = "Couldn't reach the server to load users. Check the connection and try again.";
        }
        finally
        {
            // A superseded load mustn't reveal stale results over the newer
            // load's spinner; the newer run owns IsLoading now.
            if (version == _loadVersion)
            {
                IsLoading = false;
                RaiseListChanged();
            }
        }
    }

    private async Task LoadInvitationsAsync(int version, CancellationToken ct)
    {
        try
        {
            var page = await _api.ListInvitationsAsync(_page, PageSize, ct);
            if (ct.IsCancellationRequested || version != _loadVersion)
            {
                return;
            }

            ApplyPaging(page);
            InviteRows.Clear();
            foreach (var invite in page.Data)
            {
                InviteRows.Add(new InviteRow(invite, CanManage));
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded; the newer load owns the flags now.
        }
        catch (SeldarixApiException ex)
        {
            if (version != _loadVersion)
            {
                return;
            }

            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view users."
                : ex.Message;
        }
        catch (Exception)
        {
            if (version != _loadVersion)
            {
                return;
            }

            LoadError = "Couldn't reach the server to load users. Check the connection and try again.";
        }
        finally
        {
            if (version == _loadVersion)
            {
                IsLoading = false;
                RaiseListChanged();
            }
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
        // The pager commands' CanExecute depends on _page and _lastPage, which the CommandManager
        // doesn't watch, so it is asked to re-query here.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
}
