/*
 * Backs the unit-of-measure settings screen with three types: a list view model that loads units
 * from the API, a form view model that creates or edits one unit, and a row wrapper that
 * precomputes display text. The list opens either the form or a delete confirmation by setting one
 * of two private properties, which the view sees together through ActiveDialog. Every successful
 * save, toggle or delete reports through Notify and then calls LoadAsync, which rebuilds all rows
 * from the server so labels follow the stored state. Every mutating command is gated on the
 * settings.manage permission of the user passed at construction.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Add / edit form for one unit of measure: its name, default content unit
/// and whether it is active.
/// </summary>
public class MeasurementUnitFormViewModel : ViewModelBase
{
    /// Unit labels ride on products table columns and order receipts.
    public const int MaxNameLength = 20;

    private readonly SeldarixApiClient _api;

    /// <summary>
    /// A null unit means create mode with an empty name, empty content unit and IsActive true.
    /// IsEdit depends on a non-empty Id, so a unit whose Id is empty opens as a new one.
    /// </summary>
    public MeasurementUnitFormViewModel(SeldarixApiClient api, MeasurementUnit? unit)
    {
        _api = api;
        Id = unit?.Id;
        IsEdit = !string.IsNullOrEmpty(Id);
        IsSystem = unit?.IsSystem ?? false;
        if (unit != null)
        {
            _name = unit.Name ?? "";
            _defaultContentUnit = unit.DefaultContentUnit ?? "";
            _isActive = unit.IsActive;
        }

        // CanSave turns false while a save is running or the name is blank, so a second click
        // cannot start a parallel request.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), null);
    }

    public string? Id { get; }
    public bool IsEdit { get; }
    public bool IsSystem { get; }
    public string Title => IsEdit ? "Edit Unit" : "Add Unit";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create Unit";

    public Action? Applied;
    public Action? Cancelled;
    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    private string _name = "";
    /// <summary>
    /// NameError, HasNameError and CanSave are all derived from Name, so each must be raised here
    /// or the validation text and the Save button would go stale.
    /// </summary>
    public string Name { get => _name; set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(NameError)); OnPropertyChanged(nameof(HasNameError)); OnPropertyChanged(nameof(CanSave)); } } }
    private string _defaultContentUnit = "";
    public string DefaultContentUnit { get => _defaultContentUnit; set => SetProperty(ref _defaultContentUnit, value); }
    private bool _isActive = true;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    /// <summary>
    /// A whitespace-only name such as "  " counts as missing.
    /// </summary>
    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Unit name is required." : null;
    public bool HasNameError => NameError is not null;
    public bool CanSave => !IsSaving && NameError is null;

    private bool _isSaving;
    public bool IsSaving { get => _isSaving; private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); } }
    public string BusyCaption => IsEdit ? "Saving…" : "Creating…";

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // Re-checked here because the command can be executed without consulting CanExecute first.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            // Name and content unit are both trimmed and lower-cased, so " Box " and " PCS " are
            // sent as "box" and "pcs". A blank content unit is sent as null rather than as an
            // empty string.
            var content = DefaultContentUnit.Trim().ToLowerInvariant();

            var request = new UpsertMeasurementUnitRequest
            {
                Name = Name.Trim().ToLowerInvariant(),
                DefaultContentUnit = content.Length == 0 ? null : content,
                IsActive = IsActive,
            };

            // Id is non-null here because IsEdit requires a non-empty Id.
            if (IsEdit) await _api.UpdateMeasurementUnitAsync(Id!, request);
            else await _api.CreateMeasurementUnitAsync(request);
            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // Every message from every validation entry is joined with spaces; for example, two
            // fields with one message each give "msgA msgB". The exception message is used only
            // when there are no validation entries.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errs ? string.Join(" ", errs.SelectMany(e => e.Value)) : ex.Message;
        }
        catch
        {
            ErrorMessage = "Couldn't reach the server to save this unit.";
        }
        finally
        {
            // Runs on failure as well, so the form can be edited and saved again after an error.
            IsSaving = false;
        }
    }
}

/// <summary>Settings → Unit of Measure list: Name / Content / Type / Status plus pagination.</summary>
public class MeasurementUnitsViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public MeasurementUnitsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        NewUnitCommand = new RelayCommand(_ => OpenForm(null), _ => CanManage);
        EditCommand = new RelayCommand(p => OpenForm(p as MeasurementUnitRow), _ => CanManage);
        // Only one toggle may run at a time across all rows; any non-null TogglingId disables the
        // command on every row.
        ToggleCommand = new RelayCommand(p => _ = ToggleAsync(p as MeasurementUnitRow), p => CanManage && p is MeasurementUnitRow && TogglingId == null);
        // Only rows with CanDelete, meaning non-system units, can be deleted.
        AskDeleteCommand = new RelayCommand(p => AskDelete(p as MeasurementUnitRow), p => CanManage && p is MeasurementUnitRow { CanDelete: true });
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
    }
    // Changing units needs the settings permission.
    public bool CanManage => _user.HasPermission("settings.manage");

    public Action? BackRequested;
    public Action<string>? Notify;

    public ObservableCollection<MeasurementUnitRow> Rows { get; } = new();

    public ICommand BackCommand { get; }
    public ICommand NewUnitCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand ToggleCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand RefreshCommand { get; }

    private MeasurementUnitFormViewModel? _formDialog;
    private MeasurementUnitFormViewModel? FormDialog { get => _formDialog; set { if (SetProperty(ref _formDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); } }
    private ConfirmDialogViewModel? _deleteConfirm;
    private ConfirmDialogViewModel? DeleteConfirm { get => _deleteConfirm; set { if (SetProperty(ref _deleteConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); } }
    /// <summary>
    /// If both dialogs were set, the form would be shown in preference to the confirmation.
    /// </summary>
    public object? ActiveDialog => (object?)_formDialog ?? _deleteConfirm;

    private void OpenForm(MeasurementUnitRow? row)
    {
        if (!CanManage) return;
        // A null row opens the form in create mode.
        var vm = new MeasurementUnitFormViewModel(_api, row?.Unit);
        vm.Cancelled = () => FormDialog = null;
        // Closes the dialog, picks the message from the form's own mode, and starts a reload
        // without awaiting it.
        vm.Applied = () =>
        {
            FormDialog = null;
            Notify?.Invoke(vm.IsEdit ? "Unit updated" : "Unit created");
            _ = LoadAsync();
        };
        FormDialog = vm;
    }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    private string _loadError = "";
    public string LoadError { get => _loadError; private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); } }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
    /// <summary>
    /// True only after a load has succeeded with zero rows. It has no setter of its own, so
    /// LoadAsync raises it explicitly before and after the fetch.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasLoadError && Rows.Count == 0;

    public string CountText
    {
        get
        {
            // Derived from the loaded rows; for example, 5 system rows out of 8 gives "5 default ·
            // 3 custom". LoadAsync raises it when a load finishes.
            var defaults = Rows.Count(r => r.IsSystem);
            var custom = Rows.Count - defaults;
            return $"{defaults:N0} default · {custom:N0} custom";
        }
    }

    /// <summary>
    /// Rows are cleared only after the fetch succeeds, so a failed load leaves the previous list in
    /// place next to the error. System units come first and custom units after; within each group
    /// the server's order is kept.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var all = await _api.ListMeasurementUnitsAsync(ct);
            // A cancellation that arrives after the response has come back leaves the existing
            // rows untouched.
            if (ct.IsCancellationRequested) return;
            Rows.Clear();
            // Defaults first, then custom.
            foreach (var u in all.Where(u => u.IsSystem).Concat(all.Where(u => !u.IsSystem)))
                Rows.Add(new MeasurementUnitRow(u));
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a permission message; any other API error shows the server's message.
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to manage units of measure."
                : ex.Message;
        }
        catch
        {
            LoadError = "Couldn't reach the server to load units. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
            // Makes WPF re-evaluate CanExecute on every command, since toggle and delete
            // availability depend on the rebuilt rows.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    // Enable / disable.
    private string? _togglingId;
    public string? TogglingId { get => _togglingId; private set { if (SetProperty(ref _togglingId, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); } }

    /// <summary>
    /// The new state is the opposite of the row's IsActive from the last load. Failures go to
    /// Notify rather than LoadError, and the reload's own errors are handled inside LoadAsync.
    /// </summary>
    private async Task ToggleAsync(MeasurementUnitRow? row)
    {
        if (row == null || TogglingId != null || !CanManage) return;
        TogglingId = row.Unit.Id;
        try
        {
            var enable = !row.Unit.IsActive;
            await _api.UpdateMeasurementUnitAsync(row.Unit.Id, new SetMeasurementUnitActiveRequest { IsActive = enable });
            Notify?.Invoke(enable ? "Unit enabled" : "Unit disabled");
            // Reload so the list shows the new status.
            await LoadAsync();
        }
        catch (SeldarixApiException ex) { Notify?.Invoke(ex.Message); }
        catch { Notify?.Invoke("Couldn't reach the server to update this unit."); }
        finally { TogglingId = null; }
    }

    /// <summary>
    /// The confirmation's callbacks capture both the row and the dialog, so DeleteAsync can write
    /// its busy state and any error back onto that same dialog.
    /// </summary>
    private void AskDelete(MeasurementUnitRow? row)
    {
        if (row == null || !row.CanDelete || !CanManage) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title = "Delete unit?",
            Message = $"Delete \"{row.Name}\"? Existing products keep the unit they were saved with.",
            ConfirmLabel = "Delete",
            Destructive = true,
        };
        confirm.Cancel = () => DeleteConfirm = null;
        confirm.Confirm = () => _ = DeleteAsync(row, confirm);
        DeleteConfirm = confirm;
    }

    /// <summary>
    /// The IsBusy check ignores repeated confirm clicks. On success the dialog closes before the
    /// reload starts; on failure it stays open with the error so the user can retry or cancel.
    /// </summary>
    private async Task DeleteAsync(MeasurementUnitRow row, ConfirmDialogViewModel confirm)
    {
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await _api.DeleteMeasurementUnitAsync(row.Unit.Id);
            DeleteConfirm = null;
            Notify?.Invoke("Unit removed");
            await LoadAsync();
        }
        catch (SeldarixApiException ex) { confirm.ErrorMessage = ex.Message; }
        catch { confirm.ErrorMessage = "Couldn't reach the server to delete this unit."; }
        finally { confirm.IsBusy = false; }
    }
}

/// <summary>
/// Labels and colour tokens are computed once from the unit passed in; a change in status only
/// shows after a reload rebuilds the row.
/// </summary>
public class MeasurementUnitRow
{
    public MeasurementUnitRow(MeasurementUnit unit)
    {
        Unit = unit;
        Name = string.IsNullOrWhiteSpace(unit.Name) ? "—" : unit.Name;
        ContentText = string.IsNullOrWhiteSpace(unit.DefaultContentUnit) ? "—" : $"contains {unit.DefaultContentUnit}";
        TypeLabel = unit.IsSystem ? "System default" : "Custom";
        TypeToken = unit.IsSystem ? "neutral" : "blue";
        StatusLabel = unit.IsActive ? "Active" : "Disabled";
        StatusToken = unit.IsActive ? "green" : "neutral";
        // Uses the substituted Name, so a unit with a blank name gets the tooltip "Disable —".
        ToggleTip = unit.IsActive ? $"Disable {Name}" : $"Enable {Name}";
    }
    public MeasurementUnit Unit { get; }
    public string Name { get; }
    public string ContentText { get; }
    public bool IsSystem => Unit.IsSystem;
    public bool IsActive => Unit.IsActive;
    public bool CanDelete => !Unit.IsSystem;      // defaults can be disabled, not deleted
    public string TypeLabel { get; }
    public string TypeToken { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    // Computed once — the button's tooltip only changes when a reload rebuilds the row.
    public string ToggleTip { get; }
}
