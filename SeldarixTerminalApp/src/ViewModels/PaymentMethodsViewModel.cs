/*
 * Runs the payment methods screen. It loads the full list in one call and shows one modal at a
 * time through ActiveDialog: either the create and edit form or the delete confirmation. Both
 * modals report back through callbacks set here. A successful save or delete closes the modal,
 * posts a Notify message and reloads the list, while a failure keeps the modal open with its
 * error. Commands are gated by the current user's permissions.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Payment Methods — a flat list module (no pagination). Create / edit is a modal
/// form; delete is a confirm modal. Actions are gated by the `payments.create` and
/// `payments.delete` permissions.
/// </summary>
public class PaymentMethodsViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    public Action? BackRequested;
    public Action<string>? Notify;

    public PaymentMethodsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;
        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        NewMethodCommand = new RelayCommand(_ => OpenForm(null), _ => CanCreate);
        EditCommand = new RelayCommand(p => OpenForm(p as PaymentMethodRow), _ => CanUpdate);
        AskDeleteCommand = new RelayCommand(p => AskDelete(p as PaymentMethodRow), _ => CanDelete);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
    }

    /// <summary>
    /// Editing is gated by the same "payments.create" permission as creating.
    /// </summary>
    public bool CanCreate => _user.HasPermission("payments.create");
    public bool CanUpdate => _user.HasPermission("payments.create");
    public bool CanDelete => _user.HasPermission("payments.delete");

    public ICommand BackCommand { get; }
    public ICommand NewMethodCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand RefreshCommand { get; }

    // ---------------- List ----------------

    public ObservableCollection<PaymentMethodRow> Rows { get; } = new();

    // ---------------- Modal ----------------

    private PaymentMethodFormViewModel? _formDialog;
    /// <summary>
    /// Setting either dialog property also announces ActiveDialog, which the view binds to.
    /// </summary>
    private PaymentMethodFormViewModel? FormDialog
    {
        get => _formDialog;
        set { if (SetProperty(ref _formDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private ConfirmDialogViewModel? _deleteConfirm;
    private ConfirmDialogViewModel? DeleteConfirm
    {
        get => _deleteConfirm;
        set { if (SetProperty(ref _deleteConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    /// <summary>
    /// If both dialogs are set, the form is shown.
    /// </summary>
    public object? ActiveDialog => (object?)FormDialog ?? DeleteConfirm;

    private void OpenForm(PaymentMethodRow? row)
    {
        // A null row opens the form in create mode, while a row passes its method in for editing.
        var form = new PaymentMethodFormViewModel(_api, row?.Method);
        form.Cancelled = () => FormDialog = null;
        form.Applied = () =>
        {
            FormDialog = null;
            // The form is captured here, so the message matches its mode.
            Notify?.Invoke(form.IsEdit ? "Payment method updated" : "Payment method created");
            _ = LoadAsync();
        };
        FormDialog = form;
    }

    private void AskDelete(PaymentMethodRow? row)
    {
        // Permission is checked again here, not only through the command's CanExecute.
        if (row is null || !CanDelete) return;
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Delete payment method?",
            Message = $"Delete {row.Name}? Methods that have been used for payments cannot be deleted — deactivate instead.",
            ConfirmLabel = "Delete",
            Destructive = true,
        };
        confirm.Cancel = () => DeleteConfirm = null;
        // The row and the dialog are captured, so confirming deletes the row that was asked about.
        confirm.Confirm = () => _ = DeleteAsync(row, confirm);
        DeleteConfirm = confirm;
    }

    private async Task DeleteAsync(PaymentMethodRow row, ConfirmDialogViewModel confirm)
    {
        // IsBusy blocks a second delete while the first is still running, such as from a double
        // click on Delete.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await _api.DeletePaymentMethodAsync(row.Method.Id);
            // The dialog closes only after the server accepts the delete; on error it stays open
            // and shows the message.
            DeleteConfirm = null;
            Notify?.Invoke("Payment method deleted");
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            confirm.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            confirm.ErrorMessage = "Couldn't reach the server to delete this payment method.";
        }
        finally
        {
            confirm.IsBusy = false;
        }
    }

    // ---------------- List state ----------------

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    public bool IsEmpty => !IsLoading && !HasLoadError && Rows.Count == 0;
    /// <summary>
    /// The singular form is used only for exactly one: 0 gives "0 records" and 1 gives "1 record".
    /// </summary>
    public string CountText => $"{Rows.Count:N0} record{(Rows.Count == 1 ? "" : "s")}";

    public async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var methods = await _api.GetPaymentMethodsAsync(ct);
            // A cancelled call returns without touching the current rows.
            if (ct.IsCancellationRequested) return;
            // There is no paging, so the whole list replaces Rows on each load.
            Rows.Clear();
            foreach (var m in methods) Rows.Add(new PaymentMethodRow(m));
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A Forbidden reply gets a permission message, and other API errors show the server's
            // message.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view payment methods."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load payment methods. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
            // This makes commands check CanExecute again, including the permission-gated buttons,
            // once loading ends.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
