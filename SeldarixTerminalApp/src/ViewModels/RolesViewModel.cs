using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The Roles screen's list — rows come from the API. It opens the role form
/// and the delete confirmation, and hands off to the Permissions screen for
/// a role.
/// </summary>
public sealed class RolesViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    /// <summary>
    /// Return to whatever the user came from — the shell settles the nav.
    /// </summary>
    public System.Action? BackRequested;

    /// <summary>
    /// Hand off to the Permissions screen for one role. Also fired right after
    /// a role has been created.
    /// </summary>
    public System.Action<string>? OpenPermissionsRequested;

    /// <summary>
    /// Tell the shell to surface a transient confirmation message.
    /// </summary>
    public System.Action<string>? Notify;

    private bool _isLoading;

    /// <summary>Whether the signed-in user can create roles.</summary>
    public bool CanCreate => _user.HasPermission("roles.create");
    /// <summary>Whether the signed-in user can update and delete roles.</summary>
    public bool CanUpdate => _user.HasPermission("roles.update");

    /// <summary>This screen's own dialogs, mutually exclusive — the shell
    /// renders whichever one is non-null over the list.</summary>
    private RoleFormViewModel? _formDialog;
    private ConfirmDialogViewModel? _deleteConfirm;

    public RolesViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;
        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        NewRoleCommand = new RelayCommand(_ => OpenForm(), _ => CanCreate);
        PermissionsCommand = new RelayCommand(p =>
        {
            if (p is RoleRow row) OpenPermissionsRequested?.Invoke(row.Id);
        });
        AskDeleteCommand = new RelayCommand(p =>
        {
            if (p is RoleRow row) OpenDelete(row);
        }, _ => CanUpdate);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
    }

    public ObservableCollection<RoleRow> Rows { get; } = new();

    /// <summary>
    /// The message for this screen's last failed fetch, cleared at the start
    /// of each attempt.
    /// </summary>
    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }
    public bool IsEmpty => !IsLoading && !HasLoadError && Rows.Count == 0;

    /// <summary>How many roles are loaded, as an "N records" footer.</summary>
    public string CountText => Rows.Count == 1 ? "1 record" : $"{Rows.Count:N0} records";

    public ICommand BackCommand { get; }
    public ICommand NewRoleCommand { get; }
    public ICommand PermissionsCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand RefreshCommand { get; }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var roles = await _api.ListRolesAsync(ct);
            // A cancellation after the fetch has finished leaves the current rows as they are
            // instead of replacing them.
            if (ct.IsCancellationRequested) return;
            // The list is cleared only after a successful fetch, so a failed reload keeps the rows
            // already shown.
            Rows.Clear();
            // CanUpdate is read once per row here, so a row built earlier keeps its delete button
            // until the next load.
            foreach (var role in roles) Rows.Add(new RoleRow(role, CanUpdate));
        }
        catch (OperationCanceledException)
        {
            // User already moved off this screen — leave the old list untouched.
        }
        catch (SeldarixApiException ex)
        {
            // A 403 gets its own wording; any other API error shows the server's message.
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view roles."
                : ex.Message;
        }
        catch (Exception)
        {
            // Connectivity, a malformed response, a timeout.
            LoadError = "Couldn't reach the server to load roles. Check the connection and try again.";
        }
        finally
        {
            // The finally block always runs, so IsEmpty and CountText are re-read whether the load
            // succeeded, failed or was cancelled.
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
            // Asks WPF to re-query the CanExecute of every command once the load has settled.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private RoleFormViewModel? FormDialog
    {
        get => _formDialog;
        set { if (SetProperty(ref _formDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private ConfirmDialogViewModel? DeleteConfirm
    {
        get => _deleteConfirm;
        set { if (SetProperty(ref _deleteConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    /// <summary>The open dialog for this screen, or null.</summary>
    public object? ActiveDialog => (object?)_formDialog ?? _deleteConfirm;

    private void OpenForm()
    {
        // This is checked again here as well as in CanExecute, because OpenForm can be reached
        // without going through the command.
        if (!CanCreate) return;
        var dialog = new RoleFormViewModel(_api);
        dialog.Cancelled = () => FormDialog = null;
        dialog.Applied = role =>
        {
            FormDialog = null;
            Notify?.Invoke("Role " + role.Name + " created.");
            // A freshly created role goes straight to its Permissions screen —
            // the very next thing is almost certainly to fill it in.
            OpenPermissionsRequested?.Invoke(role.Id);
        };
        FormDialog = dialog;
    }

    private void OpenDelete(RoleRow target)
    {
        // System roles can't be deleted — see RoleRow.ShowDelete.
        if (!CanUpdate || !target.ShowDelete) return;
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Delete Role",
            Message = $"Delete {target.Name}? Users with this role will lose their permissions.",
            ConfirmLabel = "Delete Role",
            Destructive = true,
        };
        confirm.Cancel = () => DeleteConfirm = null;
        // The delete is fire-and-forget; its errors are caught inside DeleteAsync and shown on the
        // dialog.
        confirm.Confirm = () => _ = DeleteAsync(target, confirm);
        DeleteConfirm = confirm;
    }

    private async Task DeleteAsync(RoleRow target, ConfirmDialogViewModel confirm)
    {
        // A second Confirm while a delete is in flight is ignored, so the role is deleted only
        // once.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await _api.DeleteRoleAsync(target.Id);
            // The dialog closes before the reload, and only once the server has accepted the
            // delete. On failure it stays open showing the error.
            DeleteConfirm = null;
            // A failure while reloading is reported through LoadError, not on the dialog, which is
            // already closed.
            await LoadAsync();
            Notify?.Invoke("Role " + target.Name + " deleted.");
        }
        catch (SeldarixApiException ex)
        {
            // The API's own message, surfaced as is.
            confirm.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            confirm.ErrorMessage = "Couldn't reach the server to delete this role.";
        }
        finally
        {
            confirm.IsBusy = false;
        }
    }
}

/// <summary>
/// One role's row. Plain data resolved once when the row is built —
/// ShowDelete combines the update permission and the system-role check.
/// </summary>
public class RoleRow(AdminRole role, bool canUpdate)
{
    public string Id { get; } = role.Id;
    public string Name { get; } = role.Name;
    public bool IsOwner { get; } = role.IsOwner;
    /// <summary>Any non-system role can be deleted; system roles can't.</summary>
    public bool ShowDelete { get; } = canUpdate && !role.IsSystem;
    public string TypeLabel { get; } = role.IsSystem ? "System" : "Custom";
    public string TypeToken { get; } = role.IsSystem ? "blue" : "neutral";
    public string PermissionsText { get; } = role.Permissions.Count.ToString("N0");
    public string UsersText { get; } = role.UsersCount.ToString("N0");
}
