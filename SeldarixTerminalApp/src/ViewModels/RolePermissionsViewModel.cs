/*
 * Edits one role's permissions by keeping two id sets: `_base`, the visible permissions the role
 * held at load or at the last save, and `_sel`, the working selection. `InitializeAsync` must run
 * first. It fetches roles and permission definitions together, drops definitions the user's module
 * switches hide, and builds the row, preset, tab and bar child view models. Each edit
 * (`SetAction`, `ApplyLevel`, `ApplyPreset`, `Discard`) ends in `AfterEdit`, which refreshes the
 * children, diff, risk list and footer. The query, changed-only and area filters rebuild `Areas`
 * from cached rows. `SaveAsync` sends the selection plus the hidden held ids, then makes the sent
 * set the new base.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Roles;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Fine-grained permissions editor for one role — the desktop counterpart of
/// /settings/roles/[id] on the web app.
///
/// This is NOT a dialog — it takes over the content area.
///
/// Permissions the role holds but this screen doesn't show are kept in
/// <see cref="_hiddenHeld"/> and merged back in on save, so a save never
/// silently strips them.
/// </summary>
public sealed class RolePermissionsViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    /// <summary>
    /// The role is found by this id in the full role list fetched by `InitializeAsync`.
    /// </summary>
    private readonly string _roleId;

    /// <summary>Loaded in <see cref="InitializeAsync"/>.</summary>
    private AdminRole? _role;

    /// <summary>
    /// Module key of the one expanded row, or null when none is open; only `ToggleOpen` changes it.
    /// </summary>
    private string? _openKey;

    /// <summary>Wired by the parent — pop back to the role list.</summary>
    public Action? BackRequested;

    /// <summary>Parent surfaces the saved-confirmation toast.</summary>
    public Action<string>? Notify;

    /// <summary>Preset buttons, in display order. Bound by <c>ItemsControl</c>.</summary>
    public ObservableCollection<PresetItemViewModel> Presets { get; } = [];

    /// <summary>Area tab strip, "All areas" first. Bound by <c>ItemsControl</c>.</summary>
    public ObservableCollection<AreaTabViewModel> AreaTabs { get; } = [];

    /// <summary>The areas shown, in server order. Bound by <c>ItemsControl</c>.</summary>
    public ObservableCollection<AreaGroupViewModel> Areas { get; } = [];

    /// <summary>Legend tally rows, one per area. Bound by <c>ItemsControl</c>.</summary>
    public ObservableCollection<AreaBarViewModel> AreaBars { get; } = [];

    /// <summary>Human-readable diff, regrouped area by area.</summary>
    public ObservableCollection<DiffLine> Changes { get; } = [];

    /// <summary>
    /// Grants that give sensitive control of the practice, grouped by area.
    /// Policy lives in <see cref="RolePermissionModel"/>.
    /// </summary>
    public ObservableCollection<RiskLine> Risky { get; } = [];

    // ── loaded state ──────────────────────────────────────────────────────

    private PermModel _model = new([], [], []);
    private List<PermPreset> _presetDefs = [];

    /// <summary>
    /// Keys the role already holds but that aren't shown on this client.
    /// Merged back in on save so checking anything doesn't silently revoke them.
    /// </summary>
    private List<string> _hiddenHeld = [];

    /// <summary>
    /// Only ids in the visible model appear here, so the diff, `DiffCount` and `ModuleChanged`
    /// never count hidden permissions.
    /// </summary>
    private HashSet<string> _base = [];
    /// <summary>
    /// `ApplyLevel`, `ApplyPreset`, `Discard` and `InitializeAsync` replace this set outright, so
    /// children read it through `Selection` each time instead of keeping a reference.
    /// </summary>
    private HashSet<string> _sel = [];

    // Rows persist across re-filters so _openKey and checkbox state survive a
    // search change.
    private readonly Dictionary<string, ModuleRowViewModel> _rows = [];

    /// <summary>
    /// Only wires commands and loads nothing. Until `InitializeAsync` sets `_role`, `IsEditable` is
    /// false, so `Save` and `Discard` are disabled and every edit method returns early.
    /// </summary>
    public RolePermissionsViewModel(SeldarixApiClient api, ApiUser user, string roleId)
    {
        _api = api;
        _user = user;
        _roleId = roleId;

        BackCommand = new RelayCommand(_ => RequestBack());
        // The task is discarded; `SaveAsync` catches API and other exceptions itself and reports
        // them through `ErrorMessage`.
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        DiscardCommand = new RelayCommand(_ => Discard(), _ => IsEditable && IsDirty && !IsSaving);
    }

    // ── Commands ──────────────────────────────────────────────────────────

    public RelayCommand BackCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand DiscardCommand { get; }

    public string Title => _role is not null ? $"Permissions for {_role.Name}" : "Role permissions";

    public string Subtitle
    {
        get
        {
            if (_role is null) return "";
            // For example, `UsersCount` 1 gives "1 staff member has this role", and 1234 gives
            // "1,234 staff members have this role" under en-US grouping.
            var (kept, total) = RolePermissionModel.CountIn(_model.Modules, _sel);
            var count = _role.UsersCount == 1
                ? "1 staff member has this role"
                : $"{_role.UsersCount:N0} staff members have this role";
            return $"{(_role.IsSystem ? "System role" : "Custom role")} · {count} · {kept} of {total} permissions";
        }
    }

    public bool IsOwner => _role?.IsOwner == true;
    public bool CanUpdateRoles => _user.HasPermission("roles.update");
    /// <summary>
    /// Before load both `IsReadOnly` and `IsEditable` are false. The owner role is read-only even
    /// for users who hold `roles.update`.
    /// </summary>
    public bool IsReadOnly => _role is not null && (IsOwner || !CanUpdateRoles);
    public bool IsEditable => _role is not null && !IsReadOnly;

    public string ReadOnlyTitle => IsOwner ? "Owner role" : "View only";
    public string ReadOnlyNotice => IsOwner
        ? "The owner always has full access, so its permissions can't be changed."
        : "You don't have permission to change roles, so this role is shown read-only.";

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    private bool _loadFailed;
    public bool LoadFailed
    {
        get => _loadFailed;
        private set => SetProperty(ref _loadFailed, value);
    }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            // `CanSave` depends on `IsSaving`, so it is raised only when the value actually
            // changed.
            if (SetProperty(ref _isSaving, value))
                OnPropertyChanged(nameof(CanSave));
        }
    }

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public async Task InitializeAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            try
            {
                // Both requests start before either is awaited, so they run concurrently. If
                // either faults, `WhenAll` throws and the catches below handle it.
                var rolesTask = _api.ListRolesAsync();
                var permsTask = _api.ListPermissionsAsync();
                await Task.WhenAll(rolesTask, permsTask);
                var roles = await rolesTask;
                var perms = await permsTask;

                // A missing role ends loading early. The `finally` still clears `IsLoading`, and
                // no children are built.
                _role = roles.FirstOrDefault(r => r.Id == _roleId);
                if (_role is null)
                {
                    LoadFailed = true;
                    ErrorMessage = "That role no longer exists.";
                    return;
                }

                _model = RolePermissionModel.BuildModel(perms.Where(IsPermissionVisible));

                var visibleIds = new HashSet<string>(_model.AllIds);
                // For example, if the role holds a, b and c and only a and b are visible, this is
                // [c], which `SaveAsync` appends to every save.
                _hiddenHeld = _role.Permissions.Select(p => p.Id).Where(id => !visibleIds.Contains(id)).ToList();

                // Held keys are captured now, before the user ticks anything —
                // `_base` is the role's current state.
                _base = new HashSet<string>(_role.Permissions.Select(p => p.Id).Where(visibleIds.Contains));
                _sel = new HashSet<string>(_base);
                _presetDefs = RolePermissionModel.BuildPresets(_model.Modules);

                // Rows are rebuilt here and then reused by every `RebuildAreas`, keyed by module
                // key.
                _rows.Clear();
                foreach (var module in _model.Modules)
                    _rows[module.Key] = new ModuleRowViewModel(this, module);

                Presets.Clear();
                foreach (var preset in _presetDefs)
                    Presets.Add(new PresetItemViewModel(this, preset));

                AreaTabs.Clear();
                // The id "all" is the sentinel that `RebuildAreas` and `HasFilters` treat as no
                // area filter.
                AreaTabs.Add(new AreaTabViewModel(this, "all", "All areas", _model.Modules));
                foreach (var area in _model.Areas)
                    AreaTabs.Add(new AreaTabViewModel(this, area.Id, area.Label, area.Modules));

                AreaBars.Clear();
                foreach (var area in _model.Areas)
                    AreaBars.Add(new AreaBarViewModel(area));

                // `RebuildAreas` runs before `RefreshAll` so the new area groups are refreshed
                // too. `RaiseRoleChanged` comes last because `_role` has only just been set.
                RebuildAreas();
                RefreshAll();
                RaiseRoleChanged();
            }
            catch (SeldarixApiException ex)
            {
                // API errors show the server's message; any other failure falls through to the
                // generic message below.
                LoadFailed = true;
                ErrorMessage = ex.Message;
            }
            catch (Exception)
            {
                LoadFailed = true;
                ErrorMessage = "Couldn't load this role's permissions. Check the connection and try again.";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Re-raises every property that reads `_role`, including the `IsEditable` state mirrored by
    /// each row and preset.
    /// </summary>
    private void RaiseRoleChanged()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(IsOwner));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(ReadOnlyTitle));
        OnPropertyChanged(nameof(ReadOnlyNotice));
        OnPropertyChanged(nameof(SecondaryText));
        foreach (var row in _rows.Values) row.RaiseEditable();
        foreach (var p in Presets) p.RaiseEditable();
    }

    /// <summary>
    /// Features this workspace can't use, hidden the way the web hides them.
    /// An empty module map shows every feature.
    /// </summary>
    private bool IsPermissionVisible(PermissionDef p)
    {
        // An empty module map turns every feature on. Otherwise a listed key uses its value and an
        // unlisted key uses the default. With {pharmacy: false}, pharmacy is hidden, orders
        // (unlisted, default true) is shown, and pos (unlisted, default false) is hidden.
        bool On(string key, bool dflt) =>
            _user.Modules.Count == 0 || (_user.Modules.TryGetValue(key, out var on) ? on : dflt);

        // Only the text before the first dot picks the switch, so "pharmacy.stock" maps to
        // "pharmacy". A null module becomes "" and falls to the visible default.
        var top = (p.Module ?? "").Split('.')[0];
        return top switch
        {
            // Owned by a module switch.
            "abc" => On("animal_bite_center", false),
            "pharmacy" => On("pharmacy", false),
            "pos" => On("pos", false),
            "distribution" => On("distribution", false),
            "loyalty" => On("loyalty", false),
            // Care screens share the animal bite center switch.
            "patients" or "clinic_staff" => On("animal_bite_center", false),
            // Core BIR / money screens — on unless switched off.
            "orders" => On("orders", true),
            "quotations" => On("quotations", true),
            "invoices" => On("invoices", true),
            "credit_notes" => On("credit_notes", true),
            "customers" => On("customers", true),
            "expenses" => On("expenses", true),
            "reports" => On("reports", true),
            "inventory" => On("inventory", true),
            _ => true,
        };
    }

    // ── Selection (called by the row view models) ────────────────────────

    internal bool IsSelected(string id) => _sel.Contains(id);
    internal bool WasSelected(string id) => _base.Contains(id);
    internal ISet<string> Selection => _sel;

    internal bool IsOpen(string key) => _openKey == key;
    internal bool AreaTabIsActive(string id) => _area == id;

    internal void SetAction(string id, bool on)
    {
        if (!IsEditable) return;
        // `Add` returns false when the id is already present and `Remove` returns false when it is
        // absent, so a no-op toggle skips the refresh.
        if (on ? !_sel.Add(id) : !_sel.Remove(id)) return;
        AfterEdit();
    }

    /// <summary>View, or View + manage on every writable screen of the given modules.</summary>
    internal void ApplyLevel(IEnumerable<PermModule> mods, string level)
    {
        if (!IsEditable) return;
        // The set `WithLevel` returns replaces the selection wholesale for the given modules.
        _sel = RolePermissionModel.WithLevel(_sel, mods, level);
        AfterEdit();
    }

    /// <summary>Replaces the whole selection — presets only cover visible keys.</summary>
    internal void ApplyPreset(PermPreset preset)
    {
        if (!IsEditable) return;
        // The preset ids are copied, so later edits never change the preset itself. Hidden held
        // ids still survive because `SaveAsync` adds them back.
        _sel = new HashSet<string>(preset.Ids);
        AfterEdit();
    }

    /// <summary>
    /// Clicking the open row closes it; clicking another row moves the expansion there. Only the
    /// two affected rows are re-raised. This is not gated by `IsEditable`, so read-only viewers can
    /// expand rows.
    /// </summary>
    internal void ToggleOpen(string key)
    {
        var prev = _openKey;
        _openKey = prev == key ? null : key;
        if (prev is not null && _rows.TryGetValue(prev, out var old)) old.RaiseOpen();
        if (_openKey is not null && _rows.TryGetValue(_openKey, out var cur)) cur.RaiseOpen();
    }

    private void Discard()
    {
        // A copy is taken so later edits to `_sel` cannot alter the base.
        _sel = new HashSet<string>(_base);
        JustSaved = false;
        AfterEdit();
    }

    /// <summary>
    /// With changed-only on, a row that returns to its saved state must drop out of the list. The
    /// rebuild is queued on the dispatcher so it runs after the current input handling returns, and
    /// it is skipped when there is no application.
    /// </summary>
    private void AfterEdit()
    {
        JustSaved = false;
        RefreshAll();
        if (_changedOnly)
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RebuildAreas));
    }

    // ── Footer / diff ─────────────────────────────────────────────────────

    public int DiffCount => _model.AllIds.Count(id => _sel.Contains(id) != _base.Contains(id));
    public bool IsDirty => DiffCount > 0;
    public bool CanSave => IsEditable && IsDirty && !IsSaving;

    /// <summary>
    /// For example, 2 differences give "Save 2 changes"; with none the label stays generic.
    /// </summary>
    public string PrimaryActionText => IsDirty ? $"Save {Plural(DiffCount, "change")}" : "Save changes";
    public string SecondaryText => IsEditable ? "Discard" : "";

    public string DirtyText => $"{Plural(DiffCount, "unsaved change")} · {Plural(Changes.Count, "area")}";

    private bool _justSaved;
    /// <summary>True until the next edit — drives the "Saved" pill copy.</summary>
    public bool JustSaved
    {
        get => _justSaved;
        // The footer flags depend on `JustSaved`, so a real change re-raises them all.
        private set { if (SetProperty(ref _justSaved, value)) RaiseFooter(); }
    }

    /// <summary>
    /// `ShowSaved` and `ShowClean` are mutually exclusive and both false while dirty, giving three
    /// footer states.
    /// </summary>
    public bool ShowSaved => !IsDirty && JustSaved;
    public bool ShowClean => !IsDirty && !JustSaved;

    public string SavedText => _role is not null
        ? $"Saved · {Plural(_role.UsersCount, "staff member")} updated"
        : "Saved";
    public string CleanText => JustSaved ? "All changes saved." : "Nothing changed since the last save.";

    private void RaiseFooter()
    {
        OnPropertyChanged(nameof(DiffCount));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(DirtyText));
        OnPropertyChanged(nameof(ShowSaved));
        OnPropertyChanged(nameof(ShowClean));
        OnPropertyChanged(nameof(CleanText));
        // Asks WPF to re-query `CanExecute` for commands hooked to `CommandManager`, so the `Save`
        // and `Discard` buttons follow the new dirty state.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// For example, (1, "area") gives "1 area", and (1200, "change") gives "1,200 changes" under
    /// en-US grouping.
    /// </summary>
    private static string Plural(int n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    // ── Filtering ─────────────────────────────────────────────────────────

    private string _query = "";
    /// <summary>Case-insensitive match over module name, key, action label and action.</summary>
    public string Query
    {
        get => _query;
        set
        {
            // A null value is stored as "", so the `Trim` calls elsewhere never see null.
            if (SetProperty(ref _query, value ?? ""))
            {
                OnPropertyChanged(nameof(HasFilters));
                RebuildAreas();
            }
        }
    }

    private bool _changedOnly;
    /// <summary>When on, rows unchanged since the last save are hidden.</summary>
    public bool ChangedOnly
    {
        get => _changedOnly;
        set
        {
            if (SetProperty(ref _changedOnly, value))
            {
                OnPropertyChanged(nameof(HasFilters));
                RebuildAreas();
            }
        }
    }

    /// <summary>
    /// A whitespace-only query does not count as a filter.
    /// </summary>
    public bool HasFilters => _query.Trim().Length > 0 || _changedOnly || _area != "all";

    private string _area = "all";

    internal void SetArea(string id)
    {
        // Re-selecting the active tab is a no-op and skips the rebuild.
        if (_area == id) return;
        _area = id;
        foreach (var tab in AreaTabs) tab.RaiseActive();
        OnPropertyChanged(nameof(HasFilters));
        RebuildAreas();
    }

    private RelayCommand? _clearFilters;
    /// <summary>
    /// Writes the backing fields directly so the areas are rebuilt once, instead of once per
    /// property setter, and then raises the notifications by hand.
    /// </summary>
    public ICommand ClearFiltersCommand => _clearFilters ??= new RelayCommand(_ =>
    {
        _query = "";
        _changedOnly = false;
        _area = "all";
        OnPropertyChanged(nameof(Query));
        OnPropertyChanged(nameof(ChangedOnly));
        OnPropertyChanged(nameof(HasFilters));
        foreach (var tab in AreaTabs) tab.RaiseActive();
        RebuildAreas();
    });

    /// <summary>
    /// The caller passes a trimmed query; an empty query matches every module.
    /// </summary>
    private static bool Matches(PermModule m, string q) =>
        q.Length == 0
        || m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
        || m.Key.Contains(q, StringComparison.OrdinalIgnoreCase)
        || m.Actions.Any(a => a.Label.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || a.Action.Contains(q, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A module counts as changed when any of its actions differs between the selection and the
    /// base.
    /// </summary>
    private bool ModuleChanged(PermModule m) => m.Actions.Any(a => _sel.Contains(a.Id) != _base.Contains(a.Id));

    /// <summary>True when the search or a filter hides every area.</summary>
    public bool HasNoResults => !LoadFailed && Areas.Count == 0;

    /// <summary>
    /// The "Nothing changed yet" title is used only when changed-only is the sole text-free filter;
    /// any query text is quoted in the other title.
    /// </summary>
    public string NoResultsTitle => _changedOnly && _query.Trim().Length == 0
        ? "Nothing changed yet"
        : $"No areas match \"{_query.Trim()}\"";

    /// <summary>
    /// Areas pass the tab filter first, then their modules pass the query and changed-only filters;
    /// areas left empty are omitted. Cached rows are reused, so checkbox and expanded state
    /// survive. Every module listed under an area must also be in `_model.Modules`, or the `_rows`
    /// lookup throws.
    /// </summary>
    private void RebuildAreas()
    {
        Areas.Clear();
        var q = _query.Trim();
        foreach (var area in _model.Areas)
        {
            if (_area != "all" && _area != area.Id) continue;
            var mods = area.Modules
                .Where(m => Matches(m, q) && (!_changedOnly || ModuleChanged(m)))
                .Select(m => _rows[m.Key])
                .ToList();
            if (mods.Count > 0) Areas.Add(new AreaGroupViewModel(this, area, mods));
        }
        OnPropertyChanged(nameof(HasNoResults));
        OnPropertyChanged(nameof(NoResultsTitle));
    }

    // ── Derived totals / diff ─────────────────────────────────────────────

    private void RefreshAll()
    {
        foreach (var row in _rows.Values) row.Refresh();
        foreach (var area in Areas) area.Refresh();
        foreach (var tab in AreaTabs) tab.Refresh();
        foreach (var p in Presets) p.Refresh();
        foreach (var bar in AreaBars) bar.Refresh(_sel);

        Changes.Clear();
        foreach (var line in RolePermissionModel.DiffLines(_model.Modules, _sel, _base)) Changes.Add(line);

        Risky.Clear();
        foreach (var line in RolePermissionModel.RiskyLines(_model.Modules, _sel)) Risky.Add(line);

        var (kept, total) = RolePermissionModel.CountIn(_model.Modules, _sel);
        // `TotalText` is a plain stored property, so its change is raised by hand.
        TotalText = $"{kept} / {total}";
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(RiskyCountText));
        OnPropertyChanged(nameof(HasRisky));
        OnPropertyChanged(nameof(NoRisky));
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(NoChanges));
        RaiseFooter();
    }

    public string TotalText { get; private set; } = "";
    public string RiskyCountText => $"{Risky.Count} {(Risky.Count == 1 ? "area" : "areas")}";
    public bool HasRisky => Risky.Count > 0;
    public bool NoRisky => Risky.Count == 0;
    public bool HasChanges => Changes.Count > 0;
    public bool NoChanges => Changes.Count == 0;

    // ── Save ──────────────────────────────────────────────────────────────

    private async Task SaveAsync()
    {
        // Rechecks `CanSave`, so a second click while a save is in flight does nothing.
        if (!CanSave || _role is null) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            // The selection is snapshotted before the await, so edits made while saving are not
            // folded into the new base and stay dirty.
            var sent = new HashSet<string>(_sel);
            // For example, selection {a, b} with hidden [c] sends [a, b, c]; `Distinct` drops any
            // overlap.
            var save = sent.Concat(_hiddenHeld).Distinct().ToList();
            await _api.UpdateRolePermissionsAsync(_role.Id, save);
            _base = sent;
            // Right after a save nothing differs from the base, so leaving changed-only on would
            // hide every row.
            _changedOnly = false;
            OnPropertyChanged(nameof(ChangedOnly));
            OnPropertyChanged(nameof(HasFilters));
            RebuildAreas();
            RefreshAll();
            JustSaved = true;
            Notify?.Invoke($"Permissions for {_role.Name} saved.");
        }
        catch (SeldarixApiException ex)
        {
            // Validation errors are flattened into one line, with every message of every field
            // joined by spaces.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } v
                ? string.Join(" ", v.SelectMany(kv => kv.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save these permissions.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    // ── Leaving with unsaved edits ────────────────────────────────────────
    private ConfirmDialogViewModel? _leaveConfirm;

    /// <summary>
    /// Exposed for the dialog host; null means no dialog is shown.
    /// </summary>
    public object? ActiveDialog => _leaveConfirm;

    private void RequestBack()
    {
        if (IsSaving) return;
        // Leaving is immediate when nothing is unsaved or the role cannot be edited.
        if (!IsDirty || !IsEditable)
        {
            BackRequested?.Invoke();
            return;
        }
        // Both buttons close the dialog through `SetLeaveConfirm`. Confirm leaves without saving
        // or resetting the selection.
        _leaveConfirm = new ConfirmDialogViewModel
        {
            Title = "Discard unsaved changes?",
            Message = $"You have {Plural(DiffCount, "unsaved change")} to {_role?.Name}. Leaving now will lose them.",
            ConfirmLabel = "Discard and leave",
            Destructive = true,
            Cancel = () => SetLeaveConfirm(null),
            Confirm = () => { SetLeaveConfirm(null); BackRequested?.Invoke(); },
        };
        SetLeaveConfirm(_leaveConfirm);
    }

    private void SetLeaveConfirm(ConfirmDialogViewModel? value)
    {
        _leaveConfirm = value;
        OnPropertyChanged(nameof(ActiveDialog));
    }
}

/// <summary>One preset button. Mirrors the web <c>presets</c> array.</summary>
public sealed class PresetItemViewModel : ViewModelBase
{
    private readonly RolePermissionsViewModel _owner;
    private readonly PermPreset _preset;

    public PresetItemViewModel(RolePermissionsViewModel owner, PermPreset preset)
    {
        _owner = owner;
        _preset = preset;
        // Presets are only clickable when the owner is editable; `ApplyPreset` checks this again
        // itself.
        ApplyCommand = new RelayCommand(_ => _owner.ApplyPreset(_preset), _ => _owner.IsEditable);
    }

    public string Label => _preset.Label;
    public string Desc => _preset.Desc;
    /// <summary>
    /// Counts every id in the preset, whatever the current selection.
    /// </summary>
    public string CountText => $"{_preset.Ids.Count} permissions";

    /// <summary>
    /// Lights up only when the selection holds exactly the preset's ids; `RefreshAll` re-raises it
    /// after each edit.
    /// </summary>
    public bool IsActive => RolePermissionModel.SameSet(_preset.Ids, _owner.Selection);
    public bool IsEditable => _owner.IsEditable;
    public ICommand ApplyCommand { get; }

    public void Refresh() => OnPropertyChanged(nameof(IsActive));
    public void RaiseEditable() => OnPropertyChanged(nameof(IsEditable));
}

/// <summary>One tab in the area strip. "All areas" has <see cref="Id"/> = "all".</summary>
public sealed class AreaTabViewModel : ViewModelBase
{
    private readonly RolePermissionsViewModel _owner;
    private readonly IReadOnlyList<PermModule> _mods;

    public AreaTabViewModel(RolePermissionsViewModel owner, string id, string label, IReadOnlyList<PermModule> mods)
    {
        _owner = owner;
        _mods = mods;
        Id = id;
        Label = label;
        // No `canExecute` is given, so tabs stay usable for read-only viewers as well.
        Command = new RelayCommand(_ => _owner.SetArea(Id), null);
    }

    public string Id { get; }
    public string Label { get; }
    public ICommand Command { get; }

    /// <summary>Granted/total in the "80/180" shape.</summary>
    public string CountText
    {
        get
        {
            // Counts granted ids against all ids across this tab's modules; the "all" tab covers
            // every module, giving something like "80/180".
            var (kept, total) = RolePermissionModel.CountIn(_mods, _owner.Selection);
            return $"{kept}/{total}";
        }
    }

    public bool IsActive => _owner.AreaTabIsActive(Id);

    public void Refresh() => OnPropertyChanged(nameof(CountText));
    public void RaiseActive() => OnPropertyChanged(nameof(IsActive));
}
