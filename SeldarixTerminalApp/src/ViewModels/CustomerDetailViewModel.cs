using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One customer's detail page. Every customer gets the Information and Addresses tabs.
/// Companies with advanced customers also get the Statement and Credit tabs. The
/// Check payments tab is always shown. The Credit notes, Loyalty and Distribution tabs
/// depend on permissions and modules.
///
/// Collect Payment opens from this page's own button or from an invoice row in the
/// Statement tab.
/// </summary>
public class CustomerDetailViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// The modal dialog shown over this page. This page's own dialogs come first, then any
    /// dialog that the selected tab hosts.
    /// </summary>
    public object ActiveDialog =>
        CollectPayment
        ?? (object)_deleteConfirm
        ?? _hold
        ?? (SelectedTab as IDialogHost)?.ActiveDialog;
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly ISettingsService _settings;
    private readonly IPaymentReceiptPrinter _receiptPrinter;
    private readonly IReceiptPrintService _salesReceiptPrinter;
    private readonly IDeliveryReceiptPrinter _deliveryPrinter;
    private readonly IPreprintedInvoicePrinter _formPrinter;

    public CustomerDetailViewModel(SeldarixApiClient api, ApiUser user, string customerId,
        ISettingsService settings,
        IPaymentReceiptPrinter receiptPrinter, IReceiptPrintService salesReceiptPrinter,
        IDeliveryReceiptPrinter deliveryPrinter, IPreprintedInvoicePrinter formPrinter)
    {
        _api = api;
        _user = user;
        _settings = settings;
        _receiptPrinter = receiptPrinter;
        _salesReceiptPrinter = salesReceiptPrinter;
        _deliveryPrinter = deliveryPrinter;
        _formPrinter = formPrinter;
        CustomerId = customerId;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        EditCommand = new RelayCommand(_ => EditRequested?.Invoke(CustomerId), _ => CanEdit);
        SelectTabCommand = new RelayCommand(p => SelectTab(p as CustomerTabBase));

        // The button stays disabled until the customer has loaded. It also needs the
        // payments.create permission.
        CollectPaymentCommand = new RelayCommand(_ => OpenCollectPayment(), _ => CanCollectPayment && Loaded);
        AskDeleteCommand = new RelayCommand(_ => OpenDelete(), _ => CanDelete);
        ToggleHoldCommand = new RelayCommand(_ => OpenHold(), _ => ShowHoldAction);
    }

    public string CustomerId { get; }

    public bool CanEdit => _user.HasPermission("customers.update");
    public bool CanDelete => _user.HasPermission("customers.delete");
    public bool CanCollectPayment => _user.HasPermission("payments.create");

    /// <summary>Placing / lifting an order-credit hold is the same `customers.update` as editing.</summary>
    public bool CanManageHold => _user.HasPermission("customers.update");

    public ObservableCollection<CustomerTabBase> Tabs { get; } = [];

    public ICommand BackCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand SelectTabCommand { get; }
    public ICommand CollectPaymentCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand ToggleHoldCommand { get; }

    public CustomerTabBase? SelectedTab
    {
        get => _selectedTab;
        private set
        {
            var previous = _selectedTab;
            // SetProperty returns false when the same tab is assigned again. Returning early then
            // keeps the event handler from being attached a second time.
            if (!SetProperty(ref _selectedTab, value)) return;

            // Watch the selected tab for dialog and detail changes. This keeps the overlays
            // on this page in sync.
            if (previous != null) previous.PropertyChanged -= OnSelectedTabPropertyChanged;
            if (value != null) value.PropertyChanged += OnSelectedTabPropertyChanged;
            OnPropertyChanged(nameof(ActiveDialog));
            OnPropertyChanged(nameof(StatementDetail));
            OnPropertyChanged(nameof(HasStatementDetail));
            OnPropertyChanged(nameof(CheckPaymentDetail));
            OnPropertyChanged(nameof(HasCheckPaymentDetail));
            OnPropertyChanged(nameof(HasCheckPaymentContent));
            OnPropertyChanged(nameof(IsCheckPaymentLoading));
            OnPropertyChanged(nameof(CheckPaymentError));
            OnPropertyChanged(nameof(HasCheckPaymentError));
        }
    }
    private CustomerTabBase? _selectedTab;

    /// <summary>
    /// The full invoice-detail dialog, hosted here so it floats over the content column.
    /// It comes from the selected statement tab.
    /// </summary>
    public TransactionDetailViewModel? StatementDetail =>
        (SelectedTab as CustomerStatementTabViewModel)?.Detail;

    public bool HasStatementDetail => StatementDetail != null;

    // The same overlay, for the Details dialog of the Check Payments tab.
    public CheckCollectionRow? CheckPaymentDetail =>
        (SelectedTab as CustomerCheckPaymentsTabViewModel)?.Detail;

    public bool HasCheckPaymentDetail => (SelectedTab as CustomerCheckPaymentsTabViewModel)?.IsDetailOpen ?? false;
    public bool IsCheckPaymentLoading => (SelectedTab as CustomerCheckPaymentsTabViewModel)?.IsDetailLoading ?? false;
    public bool HasCheckPaymentContent => (SelectedTab as CustomerCheckPaymentsTabViewModel)?.HasDetailContent ?? false;
    public string CheckPaymentError => (SelectedTab as CustomerCheckPaymentsTabViewModel)?.DetailError ?? "";
    public bool HasCheckPaymentError => (SelectedTab as CustomerCheckPaymentsTabViewModel)?.HasDetailError ?? false;

    public ICommand CloseCheckPaymentDetailCommand =>
        _closeCheckPaymentDetail ??= new RelayCommand(_ =>
            (SelectedTab as CustomerCheckPaymentsTabViewModel)?.CloseDetail());

    private ICommand? _closeCheckPaymentDetail;

    public ICommand ReprintPaymentCollectionCommand =>
        _reprintPaymentCollection ??= new RelayCommand(
            _ => ReprintCollection(CheckPaymentDetail?.PaymentIds),
            _ => CheckPaymentDetail?.PaymentIds is { Count: > 0 });

    private ICommand? _reprintPaymentCollection;

    /// <summary>
    /// Reprints the saved acknowledgement of a check collection. This is reached from the
    /// Details dialog of the Check Payments tab.
    /// </summary>
    public void ReprintCollection(IReadOnlyList<string>? paymentIds)
    {
        // A collection without payment ids has nothing to reprint.
        if (paymentIds == null || paymentIds.Count == 0) return;
        _ = FetchAndPrintReceiptAsync(paymentIds, "Acknowledgement sent to the printer.",
            "Couldn't print the acknowledgement: ");
    }

    private void OnSelectedTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ActiveDialog):
                OnPropertyChanged(nameof(ActiveDialog));
                break;
            case nameof(CustomerStatementTabViewModel.Detail):
                OnPropertyChanged(nameof(CheckPaymentDetail));
                OnPropertyChanged(nameof(HasCheckPaymentContent));
                break;
            case "HasDetail":
                OnPropertyChanged(nameof(HasCheckPaymentDetail));
                break;
            case nameof(CustomerCheckPaymentsTabViewModel.IsDetailLoading):
                OnPropertyChanged(nameof(IsCheckPaymentLoading));
                OnPropertyChanged(nameof(HasCheckPaymentContent));
                break;
            case nameof(CustomerCheckPaymentsTabViewModel.HasDetailContent):
                OnPropertyChanged(nameof(HasCheckPaymentContent));
                break;
            case nameof(CustomerCheckPaymentsTabViewModel.DetailError):
                OnPropertyChanged(nameof(CheckPaymentError));
                OnPropertyChanged(nameof(HasCheckPaymentError));
                OnPropertyChanged(nameof(HasCheckPaymentContent));
                break;
        }
    }

    // -------- Header facts --------

    public Customer? Customer
    {
        get => _customer;
        private set => SetProperty(ref _customer, value);
    }
    private Customer? _customer;

    /// <summary>True once the customer record has loaded. Commands that need the record check this.</summary>
    public bool Loaded
    {
        get => _loaded;
        private set
        {
            // WPF doesn't watch Loaded for command state. This call makes Collect Payment and the
            // other buttons query CanExecute again once the record arrives.
            if (SetProperty(ref _loaded, value)) CommandManager.InvalidateRequerySuggested();
        }
    }
    private bool _loaded;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }
    private bool _isLoading = true;

    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    private string _loadError = "";

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    public string HeaderName => Customer?.DisplayName ?? "";
    /// <summary>
    /// For example, "maria" gives "M". Before the customer loads, the initial is "?".
    /// </summary>
    public string Initial => string.IsNullOrEmpty(HeaderName)
        ? "?"
        : HeaderName[..1].ToUpperInvariant();

    public string StatusLabel => Customer?.StatusLabel ?? "";
    public string StatusToken => Customer?.StatusToken ?? "active";
    public bool HasHold => Customer?.HasCreditHold ?? false;

    public string OutstandingText =>
        Money(Customer?.OutstandingBalance ?? Customer?.CurrentBalance);
    /// <summary>
    /// A null, zero or negative limit all show "No limit".
    /// </summary>
    public string CreditLimitText =>
        (Customer?.CreditLimit ?? 0) > 0 ? Money(Customer!.CreditLimit) : "No limit";
    public string TermsText => TermsLabel(Customer?.PaymentTerms);
    /// <summary>
    /// For example, 12345 points gives "12,345". A null balance shows "0".
    /// </summary>
    public string LoyaltyText =>
        (Customer?.LoyaltyPointsBalance ?? 0).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    public string PriceLevelText => Customer?.PreferredPriceLevel?.Name ?? "Default";
    public string CustomerNoText => Customer?.CustomerNo ?? "";
    /// <summary>
    /// Only the first letter is capitalised. For example, "retail" gives "Retail".
    /// </summary>
    public string TypeText => string.IsNullOrWhiteSpace(Customer?.Type)
        ? ""
        : char.ToUpperInvariant(Customer!.Type[0]) + Customer.Type[1..];
    /// <summary>
    /// Phone is preferred. When it is blank, Mobile is shown instead.
    /// </summary>
    public string PhoneText => string.IsNullOrWhiteSpace(Customer?.Phone) ? (Customer?.Mobile ?? "") : Customer!.Phone!;

    /// <summary>True when the company uses advanced customers. This adds the Statement and Credit tabs.</summary>
    public bool Advanced { get; private set; }

    /// <summary>The price-levels feature is on. The Information tab gets this value.</summary>
    public bool ShowPriceLevels { get; private set; }

    // -------- Loading --------

    public async Task InitializeAsync()
    {
        IsLoading = true;
        LoadError = "";
        try
        {
            var response = await _api.GetCustomerAsync(CustomerId);
            Customer = response.Data;
            Advanced = response.Features?.AdvancedCustomers ?? false;
            ShowPriceLevels = response.Features?.PriceLevels ?? false;
            // BuildTabs needs Customer and Advanced to be set, so it runs after them. Loaded is
            // set only once the tabs exist.
            BuildTabs();
            Loaded = true;
            // Advanced and ShowPriceLevels have no change notification of their own. They are
            // announced here along with the header.
            RaiseHeaderChanged();
            // Only the first selected tab loads here. The other tabs load when they are first
            // picked.
            if (SelectedTab != null) await SelectedTab.EnsureActivatedAsync();
        }
        catch (SeldarixApiException ex) { LoadError = ex.Message; }
        catch (Exception) { LoadError = "Couldn't reach the server to load this customer."; }
        finally { IsLoading = false; }
    }

    private void BuildTabs()
    {
        Tabs.Clear();

        Tabs.Add(new CustomerInfoTabViewModel(Customer!, Advanced, ShowPriceLevels));
        Tabs.Add(new CustomerAddressesTabViewModel(Customer!));

        if (Advanced)
        {
            // The collect action on an invoice row opens this page's Collect Payment.
            // That invoice is locked in.
            var statement = new CustomerStatementTabViewModel(_api, _user, CustomerId, HeaderName,
                _salesReceiptPrinter, _deliveryPrinter, _formPrinter, _settings);
            statement.Detail.OrderDetailRequested = id => OrderDetailRequested?.Invoke(id);
            statement.InvoiceDetailRequested = id => InvoiceDetailRequested?.Invoke(id);
            // The row's invoice goes in as the locked invoice of the same page-level dialog.
            statement.CollectRequested = invoice => OpenCollectPayment(invoice);
            Tabs.Add(statement);
        }

        // The Credit tab is also only for advanced customers. The credit notes list below
        // has its own permission.
        if (Advanced)
        {
            Tabs.Add(new CustomerCreditTabViewModel(_api, _user, CustomerId,
                onChanged: OnCreditChanged,
                onReprintPayment: ReprintPayment,
                onPrintStatement: PrintStatement,
                notify: ShowToast));
        }

        Tabs.Add(new CustomerCheckPaymentsTabViewModel(_api, CustomerId));

        if (_user.HasPermission("credit_notes.view"))
        {
            Tabs.Add(new CustomerCreditNotesTabViewModel(_api, _user, CustomerId,
                onChanged: OnCreditChanged,
                notify: ShowToast));
        }

        if (_user.HasModule("loyalty") && _user.HasPermission("loyalty.read"))
        {
            Tabs.Add(new CustomerLoyaltyTabViewModel(_api, _user, CustomerId, ShowToast));
        }

        if (_user.HasModule("distribution") && _user.HasPermission("distribution.view"))
        {
            Tabs.Add(new CustomerDistributionTabViewModel(_api, CustomerId));
        }

        // The Information tab is always added first, so it is the tab selected on open.
        SetSelected(Tabs.FirstOrDefault());
    }

    private void SelectTab(CustomerTabBase? tab)
    {
        // Clicking the tab that is already selected does nothing.
        if (tab == null || ReferenceEquals(tab, SelectedTab)) return;
        SetSelected(tab);
        _ = tab.EnsureActivatedAsync();
    }

    private void SetSelected(CustomerTabBase? tab)
    {
        // Exactly one tab ends up with IsSelected true. With a null tab, none do.
        foreach (var candidate in Tabs) candidate.IsSelected = ReferenceEquals(candidate, tab);
        SelectedTab = tab;
    }

    /// <summary>A credit, payment or note change can change the outstanding balance, so the header is refreshed.</summary>
    private async void OnCreditChanged()
    {
        try
        {
            var response = await _api.GetCustomerAsync(CustomerId);
            Customer = response.Data;
            RaiseHeaderChanged();
        }
        catch (Exception) { /* the header refresh is best-effort */ }
    }

    private void RaiseHeaderChanged()
    {
        OnPropertyChanged(nameof(HeaderName));
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusToken));
        OnPropertyChanged(nameof(HasHold));
        OnPropertyChanged(nameof(OutstandingText));
        OnPropertyChanged(nameof(CreditLimitText));
        OnPropertyChanged(nameof(TermsText));
        OnPropertyChanged(nameof(LoyaltyText));
        OnPropertyChanged(nameof(PriceLevelText));
        OnPropertyChanged(nameof(CustomerNoText));
        OnPropertyChanged(nameof(TypeText));
        OnPropertyChanged(nameof(PhoneText));
        OnPropertyChanged(nameof(Advanced));
        OnPropertyChanged(nameof(ShowPriceLevels));
        OnPropertyChanged(nameof(ShowHoldAction));
        OnPropertyChanged(nameof(HoldButtonText));
    }

    // -------- Order credit hold — only for customers without the advanced flow --------

    /// <summary>The modal hold dialog. It is set while the hold/release modal is showing.</summary>
    public HoldViewModel? Hold
    {
        get => _hold;
        private set
        {
            if (SetProperty(ref _hold, value)) OnPropertyChanged(nameof(ActiveDialog));
        }
    }
    private HoldViewModel? _hold;

    /// <summary>The hold/release action only applies to the detail page without the advanced flow.</summary>
    public bool ShowHoldAction => Loaded && !Advanced && CanManageHold;

    /// <summary>Label for the hold/release action. It reflects the customer's current state.</summary>
    public string HoldButtonText => HasHold ? "Lift credit hold" : "Place on credit hold";

    private void OpenHold()
    {
        // Capture the state before the dialog runs. The toast then names the action taken, even
        // after OnCreditChanged replaces Customer.
        bool wasOnHold = HasHold;
        var vm = new HoldViewModel(_api, CustomerId, wasOnHold);
        vm.Cancelled = () => Hold = null;
        vm.Applied = () =>
        {
            Hold = null;
            // The header is reloaded from the server rather than flipped locally, so HasHold and
            // the button label follow the stored state.
            OnCreditChanged();
            ShowToast(wasOnHold ? "Credit hold lifted." : "Credit hold placed.", ToastSeverity.Success);
        };
        Hold = vm;
    }

    // -------- Collect Payment --------

    /// <summary>
    /// The Collect Payment dialog. It is set while the dialog is open, whether it was opened
    /// from this page's button or from an invoice row in the Statement tab.
    /// </summary>
    public CollectPaymentViewModel? CollectPayment
    {
        get => _collectPayment;
        private set
        {
            if (SetProperty(ref _collectPayment, value))
            {
                OnPropertyChanged(nameof(HasCollectPayment));
                OnPropertyChanged(nameof(ActiveDialog));
            }
        }
    }
    private CollectPaymentViewModel? _collectPayment;

    public bool HasCollectPayment => _collectPayment is not null;

    /// <summary>
    /// Opens Collect Payment, either from the page's button or from an invoice row in the
    /// Statement tab. The invoice row passes its invoice as `locked`.
    /// </summary>
    private void OpenCollectPayment(PayableInvoice? locked = null)
    {
        // The opening balance is OutstandingBalance, else CurrentBalance, else 0 when the customer
        // hasn't loaded.
        var vm = new CollectPaymentViewModel(_api, CustomerId,
            Customer?.OutstandingBalance ?? Customer?.CurrentBalance ?? 0, locked, Customer?.DisplayName);
        vm.Cancelled = () => CollectPayment = null;
        vm.Applied = () =>
        {
            // Read the ids before the dialog is cleared. They are still needed for the receipt.
            var paymentIds = vm.PaymentIds;
            CollectPayment = null;
            OnCreditChanged();
            // Tabs load their data once. Reload the statement tab so that the new payment
            // shows at once.
            foreach (var tab in Tabs.OfType<CustomerStatementTabViewModel>()) _ = tab.ReloadAsync();
            ShowToast("Payment collected successfully.", ToastSeverity.Success);
            // Printing starts after the success toast. A print failure then shows its own warning
            // toast, and the payment stays saved.
            _ = PrintPaymentReceiptAsync(paymentIds);
        };
        vm.Failed = message => ShowToast(
            string.IsNullOrWhiteSpace(message) ? "Payment failed." : message, ToastSeverity.Error);
        // The dialog opens at once and fills in while InitializeAsync runs. It is not awaited.
        _ = vm.InitializeAsync();
        CollectPayment = vm;
    }

    /// <summary>
    /// Prints the acknowledgement for the payments that were just saved on the configured
    /// receipt printer. If the print fails, only a toast is shown, because the payment has
    /// already succeeded.
    /// </summary>
    private Task PrintPaymentReceiptAsync(IReadOnlyList<string> paymentIds)
        => FetchAndPrintReceiptAsync(paymentIds, successToast: null, failPrefix: "Payment saved, but the acknowledgement didn't print: ");

    /// <summary>
    /// Reprints the acknowledgement of a payment that is already saved. This is reached from
    /// a payment row in the Credit tab.
    /// </summary>
    public void ReprintPayment(string paymentId)
    {
        if (string.IsNullOrWhiteSpace(paymentId)) return;
        _ = FetchAndPrintReceiptAsync([paymentId], successToast: "Acknowledgement sent to the printer.",
            failPrefix: "Couldn't print the acknowledgement: ");
    }

    /// <summary>
    /// Prints a credit statement for the Credit tab through <see cref="StatementPrinter"/>
    /// and shows the result as a toast.
    /// </summary>
    public void PrintStatement(CreditStatement statement)
    {
        try
        {
            var status = StatementPrinter.Print(statement, HeaderName,
                _settings.Settings.CompanyName, _settings.Settings.BranchName, _settings.Settings.UserFullName);
            ShowToast(status, ToastSeverity.Info);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't print the statement: " + ex.Message, ToastSeverity.Warning);
        }
    }

    /// <summary>
    /// Fetches the print document for one or more payments and sends it to the configured
    /// receipt printer.
    /// </summary>
    private async Task FetchAndPrintReceiptAsync(IReadOnlyList<string> paymentIds, string? successToast, string failPrefix)
    {
        // With no payment ids there is no call and no toast.
        if (paymentIds.Count == 0) return;
        var printer = _settings.ReceiptPrinter;
        // A missing printer is reported before any fetch, so no receipt is requested for nothing.
        if (printer == null)
        {
            ShowToast("No receipt printer is configured (Settings → Printers).", ToastSeverity.Warning);
            return;
        }
        try
        {
            var document = await _api.GetPaymentReceiptAsync(paymentIds);
            // The success toast needs both a successful print and a success message. The
            // post-payment path passes null and stays quiet.
            if (_receiptPrinter.Print(document, printer) && successToast != null)
                ShowToast(successToast, ToastSeverity.Success);
        }
        catch (Exception ex)
        {
            // Fetch and print errors become a warning toast and are never rethrown. Callers
            // discard this task.
            ShowToast(failPrefix + ex.Message, ToastSeverity.Warning);
        }
    }

    // -------- In-app toasts --------

    /// <summary>
    /// In-app notification. It is cleared when `_toastTimer` fires.
    /// </summary>
    public string ToastMessage
    {
        get => _toastMessage;
        set => SetProperty(ref _toastMessage, value);
    }
    private string _toastMessage = "";

    /// <summary>Tone of <see cref="ToastMessage"/>. It sets the banner's color.</summary>
    public ToastSeverity ToastSeverity
    {
        get => _toastSeverity;
        private set => SetProperty(ref _toastSeverity, value);
    }
    private ToastSeverity _toastSeverity = ToastSeverity.Info;

    private DispatcherTimer? _toastTimer;

    private void ShowToast(string message, ToastSeverity severity)
    {
        ToastSeverity = severity;
        ToastMessage = message;
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Remove the handler before adding it. Repeated toasts then never attach OnToastTick
        // twice.
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        // Stop then Start restarts the four seconds. A new toast gets its full time even if an
        // older one was still showing.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e)
    {
        _toastTimer?.Stop();
        ToastMessage = "";
    }

    // -------- Delete customer (light workflow, destructive Confirm) --------

    public ConfirmDialogViewModel? DeleteConfirm
    {
        get => _deleteConfirm;
        private set { if (SetProperty(ref _deleteConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }
    private ConfirmDialogViewModel? _deleteConfirm;

    private void OpenDelete()
    {
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Delete customer?",
            Message = "A customer with any history can't be deleted — set them Inactive instead. This cannot be undone.",
            ConfirmLabel = "Delete",
            Destructive = true,
        };
        confirm.Cancel = () => DeleteConfirm = null;
        confirm.Confirm = () => _ = DeleteAsync(confirm);
        DeleteConfirm = confirm;
    }

    private async Task DeleteAsync(ConfirmDialogViewModel confirm)
    {
        // Ignore a second Confirm while a delete is still in flight.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await _api.DeleteCustomerAsync(CustomerId);
            // The dialog closes only after the server accepts the delete. On failure it stays open
            // with the error inline.
            DeleteConfirm = null;
            (Deleted ?? BackRequested)?.Invoke();
        }
        catch (SeldarixApiException ex) { confirm.ErrorMessage = ex.Message; }
        catch (Exception) { confirm.ErrorMessage = "Couldn't reach the server to delete this customer."; }
        finally { confirm.IsBusy = false; }
    }

    public Action? BackRequested;
    public Action? Deleted;
    public Action<string>? EditRequested;

    /// <summary>
    /// The Statement tab's jumps to the order and invoice detail screens.
    /// </summary>
    public Action<string>? OrderDetailRequested;
    public Action<string>? InvoiceDetailRequested;

    /// <summary>
    /// For example, 1234.5 gives "₱1,234.50" and null gives "₱0.00". Invariant culture keeps the
    /// comma grouping and point decimals fixed.
    /// </summary>
    internal static string Money(decimal? value) =>
        "₱" + (value ?? 0m).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Turns a credit-terms setting into its label.</summary>
    internal static string TermsLabel(string? terms) => (string.IsNullOrWhiteSpace(terms) ? "cod" : terms) switch
    {
        "cod" => "COD",
        "net_15" => "Net 15",
        "net_30" => "Net 30",
        "net_45" => "Net 45",
        "net_60" => "Net 60",
        "net_90" => "Net 90",
        var other => other.ToUpperInvariant(),
    };
}

/// <summary>
/// A tab of the customer detail page. Tabs are lazy: a tab's data loads the first time the
/// tab is selected.
/// </summary>
public abstract class CustomerTabBase : ViewModelBase
{
    public abstract string Title { get; }


    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    private bool _isSelected;

    public bool IsLoading
    {
        get => _isLoading;
        protected set => SetProperty(ref _isLoading, value);
    }
    private bool _isLoading;

    public string Error
    {
        get => _error;
        protected set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }
    private string _error = "";

    public bool HasError => !string.IsNullOrEmpty(_error);

    /// <summary>Runs on the first activation only, so a tab loads its data once.</summary>
    public async Task EnsureActivatedAsync()
    {
        // The flag is set before awaiting, so a second call during the first load does nothing. A
        // failed load is not retried by activation.
        if (_activated) return;
        _activated = true;
        await LoadAsync();
    }

    private bool _activated;

    /// <summary>Fetches this tab's data again, for example after Collect Payment. It does
    /// nothing for tabs that don't override LoadAsync.</summary>
    public async Task ReloadAsync() => await LoadAsync();

    protected virtual Task LoadAsync() => Task.CompletedTask;
}

/// <summary>
/// Shared shape for the in-place dialogs on the customer detail page. Cancel or a
/// successful save closes the dialog.
/// </summary>
public abstract class CustomerDialogBase : ViewModelBase
{
    public Action? Applied;
    public Action? Cancelled;
    private string _errorMessage = "";
    private bool _isSaving;

    public abstract bool CanSave { get; }

    public bool IsSaving
    {
        get => _isSaving;
        protected set { if (SetProperty(ref _isSaving, value)) OnSaveStateChanged(); }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        protected set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    protected virtual void OnSaveStateChanged()
    {
        OnPropertyChanged(nameof(CanSave));
        // IsSaving usually feeds CanSave. Requerying makes bound buttons disable while a save is
        // running.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Runs a save and shows any API error inline. The dialog closes on success.</summary>
    protected async Task RunSaveAsync(Func<Task> save)
    {
        // The CanSave check covers callers that bypass the command's CanExecute.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            await save();
            // Applied runs only after the save completes. A thrown error keeps the dialog open
            // with ErrorMessage set.
            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            var fieldErrors = ex.ValidationErrors;
            // Field errors are flattened into one line. For example, "Name is required." and
            // "Limit must be positive." become a single message joined by a space.
            ErrorMessage = fieldErrors is { Count: > 0 }
                ? string.Join(" ", fieldErrors.SelectMany(kv => kv.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server. Check the connection and try again.";
        }
        finally { IsSaving = false; }
    }

    /// <summary>
    /// Parsing is invariant and allows grouping. For example, "1,234.50" gives 1234.50, "12,5"
    /// gives 125, and blank or non-numeric text gives null.
    /// </summary>
    protected static decimal? ParseDecimal(string? s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
}
