/*
 * Backs a screen that lists discount types from the API client and edits them through callbacks
 * and at most two dialog slots, a create/edit form and a delete confirmation, both exposed through
 * ActiveDialog. LoadAsync fetches the list and rebuilds Rows, then raises the derived flags that
 * don't track Rows on their own. Toggling replaces a single row in place, while create, edit and
 * delete end in a reload. Each mutating method checks CanManage again itself, besides the
 * command's CanExecute, and user feedback leaves through the host-assigned Notify callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

// Discount types management screen: list, create, edit, activate/deactivate
// and delete. Changes require the "settings.manage" permission.
public class DiscountTypesViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public ObservableCollection<DiscountTypeRow> Rows { get; } = new();

    public Action? BackRequested;
    public Action<string>? Notify;

    public DiscountTypesViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        NewCommand = new RelayCommand(
            _ => OpenForm(null),
            _ => CanManage);
        EditCommand = new RelayCommand(
            p => OpenForm(p as DiscountTypeRow),
            _ => CanManage);
        // The command parameter must be the row itself; system types fail CanDelete, so their
        // delete action stays disabled.
        AskDeleteCommand = new RelayCommand(
            p => AskDelete(p as DiscountTypeRow),
            p => CanManage && p is DiscountTypeRow r && r.CanDelete);
        // While any toggle is in flight the command is disabled for every row, so only one
        // active-state change runs at a time.
        ToggleActiveCommand = new RelayCommand(
            async p => await ToggleActiveAsync(p as DiscountTypeRow),
            _ => CanManage && !IsToggling);
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
    }

    /// <summary>
    /// Evaluated on every access, so the commands re-read the user's permission whenever CanExecute
    /// is queried.
    /// </summary>
    public bool CanManage => _user.HasPermission("settings.manage");

    public ICommand BackCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand ToggleActiveCommand { get; }
    public ICommand RefreshCommand { get; }

    private DiscountTypeFormViewModel? _formDialog;
    private DiscountTypeFormViewModel? FormDialog
    {
        get => _formDialog;
        // ActiveDialog has no backing field, so its change is raised here, only when the slot
        // really changed.
        set { if (SetProperty(ref _formDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private ConfirmDialogViewModel? _deleteConfirm;
    private ConfirmDialogViewModel? DeleteConfirm
    {
        get => _deleteConfirm;
        set { if (SetProperty(ref _deleteConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    /// <summary>
    /// The form wins: if both slots were filled, the confirmation stays hidden until the form
    /// closes.
    /// </summary>
    public object? ActiveDialog => (object?)_formDialog ?? _deleteConfirm;

    private void OpenForm(DiscountTypeRow? row)
    {
        if (!CanManage) return;
        // A null record opens the form for creating; the form's IsEdit later picks the
        // notification text.
        var form = new DiscountTypeFormViewModel(_api, row?.Record);
        form.Cancelled = () => FormDialog = null;
        form.Applied = () =>
        {
            FormDialog = null;
            Notify?.Invoke(form.IsEdit ? "Discount type updated." : "Discount type created.");
            // The reload is not awaited; LoadAsync catches its own failures and shows them through
            // LoadError.
            _ = LoadAsync();
        };
        FormDialog = form;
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
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Rows changes don't raise this or CountText, so LoadAsync raises both explicitly.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasLoadError && Rows.Count == 0;
    /// <summary>
    /// Uses the current culture's grouping, e.g. 1 gives "1 record" and 1234 gives "1,234 records"
    /// under an English culture.
    /// </summary>
    public string CountText => $"{Rows.Count:N0} {(Rows.Count == 1 ? "record" : "records")}";

    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = "";
        // Raised at once so the empty state hides while the request runs.
        OnPropertyChanged(nameof(IsEmpty));

        try
        {
            var records = await _api.ListDiscountTypesAsync(ct);
            // A cancelled load leaves the existing rows untouched.
            if (ct.IsCancellationRequested) return;

            // Rows is cleared only after a successful fetch, so a failed load keeps the previous
            // list visible.
            Rows.Clear();
            foreach (var r in records) Rows.Add(new DiscountTypeRow(r));
        }
        catch (OperationCanceledException) { return; }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a fixed permission message; other API errors show the server's own
            // message.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view discount types."
                : ex.Message;
        }
        catch
        {
            LoadError = "Couldn't reach the server to load discount types. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
            // Makes the commands re-query CanExecute against the new rows and the cleared loading
            // state.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private bool _isToggling;
    public bool IsToggling
    {
        get => _isToggling;
        private set { if (SetProperty(ref _isToggling, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private async Task ToggleActiveAsync(DiscountTypeRow? row)
    {
        if (row is null || IsToggling || !CanManage) return;
        // The row's position is looked up again after the await so the replacement keeps the same
        // place in the list. A row that is no longer listed is ignored.
        var index = Rows.IndexOf(row);
        if (index < 0) return;

        IsToggling = true;
        try
        {
            // The request carries the inverse of the row's current state, so a stale row flips to
            // the opposite of what it showed.
            var request = new SetDiscountTypeActiveRequest { IsActive = !row.IsActive };
            var updated = await _api.UpdateDiscountTypeAsync(row.Record.Id, request);
            index = Rows.IndexOf(row);
            // Rows are immutable snapshots, so the server's updated record becomes a new row
            // object at the same index.
            if (index >= 0) Rows[index] = new DiscountTypeRow(updated);
            Notify?.Invoke("Discount type updated.");
        }
        catch (Exception ex)
        {
            index = Rows.IndexOf(row);
            if (index >= 0) Rows[index] = new DiscountTypeRow(row.Record); // revert
            // API errors show the server message; any other failure gets a generic text.
            Notify?.Invoke(ex is SeldarixApiException dex ? dex.Message : "Failed to update discount type.");
        }
        finally
        {
            IsToggling = false;
        }
    }

    private void AskDelete(DiscountTypeRow? row)
    {
        if (row is null || !row.CanDelete || !CanManage) return;

        var confirm = new ConfirmDialogViewModel
        {
            Title = "Delete Discount Type",
            Message = $"Delete \"{row.Name}\"? Existing bills keep their historical discount records.",
            ConfirmLabel = "Delete",
            Destructive = true,
        };
        confirm.Cancel = () => DeleteConfirm = null;
        // Fired without awaiting; DeleteAsync handles its own failures, so nothing escapes the
        // click handler.
        confirm.Confirm = () => _ = DeleteAsync(row, confirm);
        DeleteConfirm = confirm;
    }

    private async Task DeleteAsync(DiscountTypeRow row, ConfirmDialogViewModel confirm)
    {
        // Repeated confirm clicks during a request are dropped by this busy check.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";

        try
        {
            await _api.DeleteDiscountTypeAsync(row.Record.Id);
            // The dialog closes before the reload; on failure it stays open and shows ErrorMessage
            // instead.
            DeleteConfirm = null;
            Notify?.Invoke("Discount type removed.");
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            confirm.ErrorMessage = ex.Message;
        }
        catch
        {
            confirm.ErrorMessage = "Couldn't reach the server to delete this discount type.";
        }
        finally
        {
            confirm.IsBusy = false;
        }
    }
}

/// <summary>
/// Holds a read-only display snapshot of one record, with every text computed once in the
/// constructor; state changes replace the whole row.
/// </summary>
public class DiscountTypeRow
{
    public DiscountTypeRow(DiscountTypeRecord record)
    {
        Record = record;
        // Blank or whitespace names show as a dash.
        Name = string.IsNullOrWhiteSpace(record.Name) ? "—" : record.Name;
        Code = record.Code ?? "";
        Description = record.Description?.Trim() ?? "";

        // server-formatted value when present
        ValueText = record.ValueDisplay ?? record.Value.ToString("0.##");
        TypeLabel = record.TypeLabel ?? record.Type;
        // Philhealth takes precedence over RequiresId; a blank IdLabel shows as "ID number", and
        // neither flag gives a dash.
        RequirementText = record.IsPhilhealth
            ? PhilhealthRequirement
            : record.RequiresId
                ? (string.IsNullOrWhiteSpace(record.IdLabel) ? "ID number" : record.IdLabel)
                : "—";
        VisibleInText = VisibilityLabel(record.ModulesVisibility);
    }

    public DiscountTypeRecord Record { get; }
    public string Name { get; }
    public string Code { get; }
    public bool HasCode => Code.Length > 0;
    public string Description { get; }
    public bool HasDescription => Description.Length > 0;

    public bool IsSystem => Record.IsSystem;
    public bool IsPhilhealth => Record.IsPhilhealth;
    public bool IsActive => Record.IsActive;
    public string StatusLabel => IsActive ? "Active" : "Inactive";
    public string StatusToken => IsActive ? "green" : "neutral";

    /// <summary>
    /// System types are never deletable; both AskDeleteCommand and AskDelete check this.
    /// </summary>
    public bool CanDelete => !IsSystem;

    public string ValueText { get; }
    public string TypeLabel { get; }
    public string RequirementText { get; }
    public string VisibleInText { get; }

    private const string PhilhealthRequirement = "PIN + member/dependent";

    // form's own modules-visibility checklist, reused here for read-back
    private static string VisibilityLabel(List<string>? modules)
    {
        // Null, empty, or any list containing "all" means every module; otherwise each code shows
        // as its ModuleOptionDefs label, or as the code itself when the looked-up label is null.
        if (modules is null || modules.Count == 0 || modules.Contains("all")) return "All modules";
        return string.Join(", ", modules.Select(m =>
            DiscountTypeFormViewModel.ModuleOptionDefs.FirstOrDefault(o => o.Item1 == m).Item2 ?? m));
    }
}
