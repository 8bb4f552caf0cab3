/*
 * Shows the tenant's POS terminals one page at a time and hosts the create/edit form and the
 * delete confirmation as a single active dialog. LoadAsync fetches the current page, wraps each
 * terminal in a PosTerminalListRow, and hands totals to the paging base. Each row computes its
 * labels, tints and button visibility once, in its constructor. OpenForm and AskDelete install a
 * dialog through SetDialogs. The dialog's callbacks close it, post a Notify message and reload the
 * list after a successful change.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>The tenant's POS terminal registry: paginated list with manage (create / edit / delete).
/// Manage actions are gated client-side on <c>pos.terminals.manage</c>.
/// Delete is blocked for a terminal with a live session, surfacing that up front — the
/// confirmation itself still reports the API's reason on failure.</summary>
public sealed class PosTerminalsViewModel : PagedListBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public ObservableCollection<PosTerminalListRow> Rows { get; } = new();

    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand RefreshCommand { get; }

    public Action? BackRequested;

    public PosTerminalsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        // All three manage commands use the permission check as their CanExecute, and the handlers
        // check it again.
        NewCommand = new RelayCommand(_ => OpenForm(null), _ => CanManage);
        EditCommand = new RelayCommand(p => OpenForm(p as PosTerminalListRow), _ => CanManage);
        AskDeleteCommand = new RelayCommand(p => AskDelete(p as PosTerminalListRow), _ => CanManage);
        // Refresh is not permission-gated. The task is discarded because LoadAsync catches its own
        // errors.
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
    }

    /// <summary>
    /// Evaluated on each access rather than cached.
    /// </summary>
    public bool CanManage => _user.HasPermission("pos.terminals.manage");

    public override async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var result = await _api.ListPosTerminalsAsync(Page, PageSize, ct);
            // A cancellation noticed after the fetch returns before Rows is touched, so the
            // previous page stays visible; the finally block still runs.
            if (ct.IsCancellationRequested) return;
            Rows.Clear();
            foreach (var pos in result.Data)
                Rows.Add(new PosTerminalListRow(pos, CanManage));
            // Paging takes the server's total, last page and current page, plus the number of rows
            // actually shown.
            ApplyPaging(result.Total, result.LastPage, result.CurrentPage, Rows.Count);
        }
        catch (OperationCanceledException) { /* superseded by a newer load */ }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a permission message; other API errors show the server's message.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view terminals."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load terminals. Check the connection and try again.";
        }
        finally
        {
            // Runs on success, error and cancellation alike, so the loading state is always
            // cleared.
            IsLoading = false;
            RaisePagingChanged();
        }
    }

    // ----- dialogs ---------------------------------------------------------

    public object? ActiveDialog => (object?)_form ?? _deleteConfirm;
    /// <summary>
    /// Every SetDialogs call passes at most one non-null dialog, so ActiveDialog yields whichever
    /// one is open, or null.
    /// </summary>
    PosTerminalFormViewModel? _form;
    ConfirmDialogViewModel? _deleteConfirm;

    /// <summary>Transient feedback (e.g. "Terminal deleted"); the shell turns it into a toast.</summary>
    public Action<string>? Notify;

    /// <summary>
    /// Assigning both fields together means opening one dialog closes the other.
    /// </summary>
    void SetDialogs(PosTerminalFormViewModel? form, ConfirmDialogViewModel? confirm)
    {
        _form = form;
        _deleteConfirm = confirm;
        OnPropertyChanged(nameof(ActiveDialog));
    }

    /// <summary>Null opens the create form; a row opens it editing that terminal.</summary>
    void OpenForm(PosTerminalListRow? row)
    {
        // Checked again because the command's CanExecute may not be consulted before Execute.
        if (!CanManage) return;
        // A null row gives a null terminal, which puts the form in create mode.
        var vm = new PosTerminalFormViewModel(_api, _user, row?.Terminal);
        vm.Cancelled = () => SetDialogs(null, null);
        // Closes the form, picks the message from the form's own IsEdit, and starts a reload
        // without awaiting it.
        vm.Applied = () =>
        {
            SetDialogs(null, null);
            Notify?.Invoke(vm.IsEdit ? "Terminal updated" : "Terminal created");
            _ = LoadAsync();
        };
        SetDialogs(vm, null);
    }

    void AskDelete(PosTerminalListRow? row)
    {
        // A null row, a missing permission or an open session does nothing, which matches
        // ShowDelete being false for such rows.
        if (row is null || !CanManage || row.HasOpenSession) return;
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Delete terminal?",
            Message = $"Delete {row.Name}? This cannot be undone.",
            ConfirmLabel = "Delete",
            Destructive = true,
        };
        confirm.Cancel = () => SetDialogs(null, null);
        // Confirming starts the delete but leaves the dialog open, so a failure is shown inside
        // it.
        confirm.Confirm = () => _ = DeleteAsync(row, confirm);
        SetDialogs(null, confirm);
    }

    async Task DeleteAsync(PosTerminalListRow row, ConfirmDialogViewModel confirm)
    {
        // Repeat Confirm clicks are ignored while a delete is running.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await _api.DeletePosTerminalAsync(row.Terminal.Id);
            // The dialog closes only after the API call succeeds. The reload is then awaited so
            // the deleted row disappears.
            SetDialogs(null, null);
            Notify?.Invoke("Terminal deleted");
            await LoadAsync();
        }
        catch (SeldarixApiException ex) { confirm.ErrorMessage = ex.Message; }
        catch (Exception) { confirm.ErrorMessage = "Couldn't reach the server to delete this terminal."; }
        finally { confirm.IsBusy = false; }
    }
}

/// <summary>A POS terminal (register) row.</summary>
public class PosTerminalListRow
{
    public PosTerminalListRow(PosTerminalRow terminal, bool canManage)
    {
        Terminal = terminal;
        Name = terminal.Name;
        // A blank code becomes empty, and HasCode is derived from that.
        CodeText = string.IsNullOrWhiteSpace(terminal.Code) ? "" : terminal.Code!;
        HasCode = CodeText.Length > 0;
        // A missing branch or warehouse is shown as an em dash.
        BranchText = terminal.Branch?.Name ?? "—";
        WarehouseText = terminal.Warehouse?.Name ?? "—";
        HasOpenSession = terminal.ActiveSession is not null;

        var cashier = terminal.ActiveSession?.Cashier?.FullName;
        // No session gives "Closed". A session whose cashier name is X gives "Open · X". A blank
        // or missing name gives just "Open".
        SessionLabel = !HasOpenSession
            ? "Closed"
            : string.IsNullOrWhiteSpace(cashier) ? "Open" : $"Open · {cashier}";
        SessionToken = HasOpenSession ? "green" : "neutral";

        StatusLabel = terminal.IsActive ? "Active" : "Inactive";
        // An inactive terminal is tinted red, whereas a closed session is only neutral.
        StatusToken = terminal.IsActive ? "green" : "red";

        ShowEdit = canManage;
        // A terminal with a live session can't be deleted — reflect that up front.
        ShowDelete = canManage && !HasOpenSession;
    }

    public PosTerminalRow Terminal { get; }
    public string Name { get; }
    public string CodeText { get; }
    public bool HasCode { get; }
    public string BranchText { get; }
    public string WarehouseText { get; }
    public bool HasOpenSession { get; }
    public string SessionLabel { get; }
    public string SessionToken { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public bool ShowEdit { get; }
    public bool ShowDelete { get; }
}
