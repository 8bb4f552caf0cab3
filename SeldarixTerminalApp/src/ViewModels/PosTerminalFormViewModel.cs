/*
 * Backs the create/edit dialog for a POS terminal. The constructor fills the fields from an
 * existing terminal, or for a new one from the client's current branch, then starts loading
 * options without awaiting them. Setting the branch clears the warehouse and reloads that branch's
 * warehouse list, and each load keeps the earlier warehouse pick only if the new list contains it.
 * Changes to name, branch or warehouse re-raise the validation properties so error text and Save
 * stay in step. Save sends one upsert request, to update or create depending on whether a terminal
 * was given, then invokes Applied or sets ErrorMessage.
 */
using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Create/edit modal for a POS terminal (register): name, code, branch, warehouse and active flag.
/// Tenant admins pick the branch from the API's branch list; the warehouse list loads per selected branch.</summary>
public class PosTerminalFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly string? _id;
    public bool IsEdit { get; }
    /// <summary>Only a tenant-wide admin picks the branch client-side; everyone else's
    /// branch is preset to their current or first one.</summary>
    public bool CanPickBranch { get; }
    public string Title => IsEdit ? "Edit Terminal" : "New Terminal";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create";
    public string BusyCaption => IsEdit ? "Saving…" : "Creating…";

    public ObservableCollection<PosNameRef> Branches { get; } = new();
    public ObservableCollection<WarehouseRow> Warehouses { get; } = new();

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public Action? Applied;
    public Action? Cancelled;

    public PosTerminalFormViewModel(SeldarixApiClient api, ApiUser user, PosTerminalRow? terminal)
    {
        _api = api;
        _id = terminal?.Id;
        // Edit mode depends only on whether a terminal was passed in, and its Id is kept for the
        // later update call.
        IsEdit = _id is not null;
        CanPickBranch = user.IsTenantAdmin;

        if (terminal is not null)
        {
            // Fields are written directly rather than through the properties, so no notifications
            // or warehouse reloads fire during construction; the single load at the end of the
            // constructor covers it.
            _name = terminal.Name;
            // Null code, branch and warehouse become empty strings, so the length checks in
            // CanSave and LoadWarehousesAsync never meet null.
            _code = terminal.Code ?? "";
            _isActive = terminal.IsActive;
            _branchId = terminal.BranchId ?? "";
            _warehouseId = terminal.WarehouseId ?? "";
        }
        else
        {
            // The fallback order is the client's current branch, then the user's first branch,
            // then empty. An empty branch keeps CanSave false until a branch is chosen.
            _branchId = api.CurrentBranchId ?? user.Branches.FirstOrDefault()?.Id ?? "";
        }

        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        // The task is not awaited, so the dialog shows before its options arrive; branches load
        // first and warehouses after.
        _ = LoadOptionsAsync();
    }

    // ----- fields ----------------------------------------------------------

    private string _name = "";
    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value)) RaiseValidation();
        }
    }

    private string _code = "";
    public string Code { get => _code; set => SetProperty(ref _code, value); }

    private bool _isActive = true;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    private string _branchId = "";
    /// <summary>Changing the branch clears the warehouse pick and reloads the eligible list.</summary>
    public string BranchId
    {
        get => _branchId;
        set
        {
            // Null is stored as empty. An unchanged value returns early, which keeps the current
            // warehouse pick.
            if (!SetProperty(ref _branchId, value ?? "")) return;
            // The old warehouse belonged to the previous branch, so it is cleared. Because the
            // field is written directly, the change has to be announced by hand.
            _warehouseId = "";
            OnPropertyChanged(nameof(WarehouseId));
            RaiseValidation();
            // Not awaited; LoadWarehousesAsync drops any response for a branch that has since been
            // replaced.
            _ = LoadWarehousesAsync();
        }
    }

    private string _warehouseId = "";
    public string WarehouseId
    {
        get => _warehouseId;
        set { if (SetProperty(ref _warehouseId, value ?? "")) RaiseValidation(); }
    }

    // ----- validation ------------------------------------------------------

    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Name is required." : null;
    public bool HasNameError => NameError is not null;

    /// <summary>A warehouse is required.</summary>
    public string? WarehouseError => string.IsNullOrEmpty(WarehouseId) ? "Warehouse is required." : null;
    public bool HasWarehouseError => WarehouseError is not null;

    /// <summary>
    /// An empty branch disables Save even though it has no error message of its own.
    /// </summary>
    public bool CanSave => !IsSaving && NameError is null && WarehouseError is null && _branchId.Length > 0;

    private void RaiseValidation()
    {
        OnPropertyChanged(nameof(NameError));
        OnPropertyChanged(nameof(HasNameError));
        OnPropertyChanged(nameof(WarehouseError));
        OnPropertyChanged(nameof(HasWarehouseError));
        OnPropertyChanged(nameof(CanSave));
    }

    // ----- state -----------------------------------------------------------

    private bool _isSaving;
    /// <summary>
    /// Re-raising CanSave keeps the Save button disabled while a save is in flight.
    /// </summary>
    public bool IsSaving { get => _isSaving; private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); } }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // ----- options ---------------------------------------------------------

    private async Task LoadOptionsAsync()
    {
        // Only a tenant admin fetches the branch list; other users keep the branch they were
        // preset to.
        if (CanPickBranch)
        {
            try
            {
                var page = await _api.GetBranchesAsync();
                // The selected id is captured before the list is rebuilt and written back
                // afterwards, then announced so the selector can match it against the new items.
                var wanted = _branchId;
                Branches.Clear();
                foreach (var b in page.Data) Branches.Add(new PosNameRef { Id = b.Id, Name = b.Name });
                _branchId = wanted;                 // keep any preselection
                OnPropertyChanged(nameof(BranchId));
            }
            catch (Exception) { /* default branch still loads warehouses below */ }
        }
        // Runs whether or not the branch fetch succeeded, using whatever branch is set.
        await LoadWarehousesAsync();
    }

    /// <summary>Eligible warehouses depend on the selected branch; the current pick is kept
    /// only if it is still in the loaded list.</summary>
    private async Task LoadWarehousesAsync()
    {
        // With no branch there is nothing to query, so the list is emptied and no request is sent.
        if (_branchId.Length == 0)
        {
            Warehouses.Clear();
            return;
        }
        var wanted = _branchId;
        var keep = _warehouseId;
        var list = await _api.ListBranchWarehousesAsync(wanted);
        // Stale-response check: if branch A was requested and the user switched to B before A's
        // list arrived, A's list is dropped and B's own load fills the list.
        if (wanted != _branchId) return;            // a newer load won the race
        Warehouses.Clear();
        foreach (var w in list) Warehouses.Add(w);
        // Example: when editing a terminal with warehouse W, W stays selected if the branch's list
        // contains it. Otherwise the pick is cleared and WarehouseError appears.
        _warehouseId = list.Any(w => w.Id == keep) ? keep : "";
        OnPropertyChanged(nameof(WarehouseId));
        RaiseValidation();
    }

    // ----- save ------------------------------------------------------------

    private async Task SaveAsync()
    {
        // Repeats the command's guard in case SaveAsync runs while saving is not allowed.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            // The name is trimmed, and a blank code is sent as null rather than an empty string.
            var request = new UpsertPosTerminalRequest
            {
                Name = Name.Trim(),
                Code = string.IsNullOrWhiteSpace(Code) ? null : Code.Trim(),
                BranchId = _branchId,
                WarehouseId = _warehouseId,
                IsActive = IsActive,
            };
            // _id is not null here because IsEdit was derived from it.
            if (IsEdit) await _api.UpdatePosTerminalAsync(_id!, request);
            else await _api.CreatePosTerminalAsync(request);
            // Only reached after the API call succeeds; the host uses it to close the dialog.
            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // Every field's messages are flattened into one line joined by spaces; for example,
            // two fields with one message each give "First. Second.".
            ErrorMessage = ex.ValidationErrors is { Count: > 0 }
                ? string.Join(" ", ex.ValidationErrors.SelectMany(kv => kv.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            // Any non-API exception, such as a network failure, gets fixed text.
            ErrorMessage = "Couldn't reach the server to save this terminal.";
        }
        finally { IsSaving = false; }
    }
}
