/*
 * Loads one invoice through the API client and turns it into bindable header, amount,
 * progress-step, fact, item and payment properties. It also exposes commands whose availability
 * depends on the loaded invoice, the user's permissions and the settings. InitializeAsync is the
 * entry point, and it runs again after Retry, a collected payment or a void request; a version
 * counter drops the results of any load that a newer one has overtaken. Apply rebuilds every
 * derived value, then raises one blanket property change and a command requery. The
 * collect-payment, confirm-void and page-picker dialogs are nullable fields that the view shows
 * while they are set, and closing one sets it back to null. All toasts share one timer, which
 * clears the message four seconds after the latest toast.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Tracking page for a single invoice: status strip, payment progress, the
/// Items and Payments tabs, and the page-level Collect Payment / Request Void
/// actions.
/// </summary>
public sealed class InvoiceDetailViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly ISettingsService _settings;
    private readonly IPreprintedInvoicePrinter _formPrinter;
    private readonly IPaymentReceiptPrinter _paymentPrinter;
    /// <summary>
    /// Every fetch uses this id, including the fresh copy taken for form printing; the cached
    /// _invoice is not used for printing.
    /// </summary>
    private readonly string _invoiceId;

    /// <summary>
    /// Incremented at the start of each InitializeAsync. A load whose captured value no longer
    /// matches has been overtaken, so it discards its result, its error and its loading-flag
    /// change.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Last invoice that loaded successfully. It is null until the first success, and a later
    /// failed reload leaves the previous value in place.
    /// </summary>
    private Invoice? _invoice;

    /// <summary>Shell wires this to its return-to-list action.</summary>
    public Action? BackRequested;

    /// <summary>Shell wires this to navigate to the customer detail page.</summary>
    public Action<string>? CustomerRequested;

    /// <summary>Shell wires this to navigate to the linked sales order.</summary>
    public Action<string>? OrderRequested;

    /// <summary>
    /// Allows a parent list to refresh itself in the background.
    /// </summary>
    public Action? Refresh;

    public InvoiceDetailViewModel(SeldarixApiClient api, ApiUser user, string invoiceId, ISettingsService settings, IPreprintedInvoicePrinter formPrinter, IPaymentReceiptPrinter paymentPrinter)
    {
        _api = api;
        _user = user;
        _settings = settings;
        _formPrinter = formPrinter;
        _paymentPrinter = paymentPrinter;
        _invoiceId = invoiceId;
        // The order here matters: IsItemsTab, IsPaymentsTab and the retitling in Apply all address
        // the tabs by index 0 and 1.
        Tabs = new ObservableCollection<OrderTab> { new("items", "Items"), new("payments", "Payments") };
        Tabs[0].IsSelected = true;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        SelectTabCommand = new RelayCommand(p => SelectTab(p as OrderTab));
        // These can-execute predicates are only re-evaluated when Apply or SetBusy call
        // CommandManager.InvalidateRequerySuggested, or when WPF requeries on its own.
        CollectPaymentCommand = new RelayCommand(_ => OpenCollectPayment(), _ => CanCollect && !IsBusy);
        RequestVoidCommand = new RelayCommand(_ => OpenRequestVoid(), _ => CanRequestVoid && !IsBusy);
        // Fire-and-forget: PrintFormAsync catches its own failures and reports them as toasts, so
        // nothing is awaited here.
        PrintFormCommand = new RelayCommand(_ => _ = PrintFormAsync(), _ => CanPrintForm && !IsBusy);
        // The condition is checked again at execute time because the predicate result may be
        // stale.
        OpenCustomerCommand = new RelayCommand(_ => { if (CanOpenCustomer) CustomerRequested?.Invoke(CustomerId!); }, _ => CanOpenCustomer);
        OpenOrderCommand = new RelayCommand(_ => { if (HasOrder) OrderRequested?.Invoke(_invoice!.OrderId!); },
            _ => HasOrder);
        // Retry reruns the whole load; repeated taps only supersede the earlier loads through the
        // version counter.
        RetryCommand = new RelayCommand(_ => _ = InitializeAsync());
    }

    #region Commands

    public ICommand BackCommand { get; }
    public ICommand SelectTabCommand { get; }
    public ICommand CollectPaymentCommand { get; }
    public ICommand RequestVoidCommand { get; }
    public ICommand PrintFormCommand { get; }
    public ICommand OpenCustomerCommand { get; }
    public ICommand OpenOrderCommand { get; }
    public ICommand RetryCommand { get; }

    #endregion

    #region Loading

    /// <summary>
    /// Starts true so the first render shows the loading state before InitializeAsync has even run.
    /// </summary>
    private bool _isLoading = true;
    public bool IsLoading
    {
        get => _isLoading;
        // HasContent is derived from this flag, so its change is raised alongside.
        private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(HasContent)); }
    }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) { OnPropertyChanged(nameof(HasLoadError)); OnPropertyChanged(nameof(HasContent)); } }
    }

    public bool HasLoadError => _loadError.Length > 0;
    /// <summary>
    /// A reload error hides the content even when an earlier invoice is still cached, until the
    /// next attempt clears LoadError.
    /// </summary>
    public bool HasContent => !IsLoading && !HasLoadError && _invoice is not null;

    public async Task InitializeAsync()
    {
        int version = ++_loadVersion;
        // The loading state is only shown on the first load; later reloads keep the old content
        // visible while they fetch.
        if (_invoice is null) IsLoading = true;
        LoadError = "";
        try
        {
            Invoice inv = await _api.GetInvoiceAsync(_invoiceId).ConfigureAwait(true);
            // Example: load A captures version 1, and Retry starts load B with version 2. When A
            // finishes last it sees 1 ≠ 2 and returns without touching any state.
            if (version != _loadVersion) return;
            _invoice = inv;
            Apply(inv);
        }
        catch (SeldarixApiException e)
        {
            if (version != _loadVersion) return;
            // A 403 response gets a permission message; any other API error shows the server's own
            // message.
            LoadError = e.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view this invoice."
                : e.Message;
        }
        catch (Exception)
        {
            if (version != _loadVersion) return;
            // Any non-API exception is reported as a connectivity failure.
            LoadError = "Couldn't reach the server to load the invoice. Check the connection and try again.";
        }
        finally
        {
            // Only the newest load clears the loading flag, so an older load finishing cannot end
            // the loading state of a newer one.
            if (version == _loadVersion) IsLoading = false;
        }
    }

    #endregion

    #region Header / amounts

    public string InvoiceNo { get; private set; } = "Invoice";
    public string SubText { get; private set; } = "";
    public string StatusLabel { get; private set; } = "";
    public string StatusToken { get; private set; } = "neutral";
    public bool IsVoid { get; private set; }
    public bool IsVoidPending { get; private set; }
    public bool IsOverdue { get; private set; }

    public ObservableCollection<OrderTrackStep> Steps { get; } = new();
    public ObservableCollection<OrderFact> Facts { get; } = new();

    public ObservableCollection<OrderItemRow> Items { get; } = new();
    public bool HasItems => Items.Count > 0;
    public ObservableCollection<InvoicePaymentRow> Payments { get; } = new();
    public bool HasPayments => Payments.Count > 0;
    public string Notes { get; private set; } = "";
    public bool HasNotes => Notes.Length > 0;

    public string OverdueBannerText { get; private set; } = "";
    public string VoidPendingReason { get; private set; } = "";
    public string VoidPendingRequestedText { get; private set; } = "";
    public bool HasVoidPendingRequestedText => VoidPendingRequestedText.Length > 0;

    /// <summary>"Balance due" / "Voided amount" / "Fully paid".</summary>
    public string BalanceLabel { get; private set; } = "";
    public string BalanceText { get; private set; } = "";
    public string BalanceTone { get; private set; } = "default";
    public string BalanceDueText { get; private set; } = "";
    public string PaidOfTotalText { get; private set; } = "";
    public GridLength PaidLen { get; private set; } = new(0, GridUnitType.Star);
    public GridLength UnpaidLen { get; private set; } = new(1, GridUnitType.Star);

    public string CustomerName { get; private set; } = "";
    public string CustomerInitials { get; private set; } = "";
    public string CustomerMeta { get; private set; } = "";
    public string? CustomerId { get; private set; }
    public bool CanOpenCustomer => _user.HasPermission("customers.read") && !string.IsNullOrEmpty(CustomerId);

    public string GrossText { get; private set; } = "";
    public string LineDiscountText { get; private set; } = "";
    public string OrderDiscountText { get; private set; } = "";
    public string TaxText { get; private set; } = "";
    public string TotalText { get; private set; } = "";
    public string PaidText { get; private set; } = "";
    public string DueText { get; private set; } = "";
    public bool HasLineDiscount { get; private set; }
    public bool HasOrderDiscount { get; private set; }
    public bool HasTax { get; private set; }
    public bool HasDue { get; private set; }

    public string OrderNo { get; private set; } = "";
    public bool HasOrder => !string.IsNullOrEmpty(_invoice?.OrderId);

    public ObservableCollection<OrderTab> Tabs { get; }
    public bool IsItemsTab => Tabs[0].IsSelected;
    public bool IsPaymentsTab => Tabs[1].IsSelected;

    private void SelectTab(OrderTab? tab)
    {
        if (tab is null) return;
        // Exactly one tab ends up selected, matched by reference; a tab object not in Tabs would
        // leave every tab deselected.
        foreach (OrderTab t in Tabs) t.IsSelected = ReferenceEquals(t, tab);
        OnPropertyChanged(nameof(IsItemsTab));
        OnPropertyChanged(nameof(IsPaymentsTab));
    }

    private bool IsLive
    {
        get
        {
            Invoice? inv = _invoice;
            // Status is normalised first. Void and draft are not live, and every other status,
            // including paid, counts as live.
            return inv is not null && Norm(inv.Status) != "void" && Norm(inv.Status) != "draft";
        }
    }

    /// <summary>True once a void request is pending or approved.</summary>
    private bool IsVoidLocked
    {
        get
        {
            Invoice? inv = _invoice;
            if (inv is null) return false;
            string v = Norm(inv.VoidStatus);
            return v == "pending" || v == "approved";
        }
    }

    public bool CanCollect
    {
        get
        {
            Invoice? inv = _invoice;
            // Collecting needs a positive amount due, a live and unpaid invoice, a customer id and
            // the payments.create permission. An invoice with no customer, which shows as Walk-in,
            // cannot collect.
            return inv is not null && inv.AmountDue > 0 && IsLive && Norm(inv.Status) != "paid" &&
                   !string.IsNullOrEmpty(CustomerId) && _user.HasPermission("payments.create");
        }
    }

    public bool CanRequestVoid
    {
        get
        {
            Invoice? inv = _invoice;
            // A void can only be requested when nothing has been paid and no void is already
            // pending or approved.
            return inv is not null && inv.AmountPaid <= 0 && IsLive && !IsVoidLocked &&
                   _user.HasPermission("invoices.void");
        }
    }

    public bool CanPrintForm
    {
        get
        {
            Invoice? inv = _invoice;
            // The setting is read on each evaluation, so toggling preprinted forms takes effect at
            // the next requery.
            return inv is not null && _settings.Settings.InvoicePreprintEnabled && _user.HasPermission("invoices.read");
        }
    }

    /// <summary>
    /// Most targets are auto-properties with a private setter and no notification of their own;
    /// they reach the view through the OnPropertyChanged(string.Empty) at the end.
    /// </summary>
    private void Apply(Invoice inv)
    {
        string status = Norm(inv.Status);
        InvoiceNo = string.IsNullOrWhiteSpace(inv.InvoiceNo) ? "Invoice" : inv.InvoiceNo;
        IsVoid = status == "void";
        IsVoidPending = Norm(inv.VoidStatus) == "pending";
        IsOverdue = InvoiceStatus.IsOverdue(inv);
        StatusLabel = InvoiceStatus.Label(inv);
        StatusToken = InvoiceStatus.Token(inv);
        OrderNo = inv.Order?.OrderNo ?? "";
        string person = inv.CreatedBy?.FullName ?? "";
        // Empty parts are filtered out, while the issue part is always present, with "—" when
        // there is no date. Example: no creator and order SO-12 gives "Issued <date> · Order
        // SO-12".
        SubText = string.Join(" · ",
            new[] { "Issued " + (inv.IssueDate is { } issued ? DateFmt.Date(issued) : "—"), person.Length > 0 ? "by " + person : "", OrderNo.Length > 0 ? "Order " + OrderNo : "" }
                .Where(s => s.Length > 0));

        // The collections are cleared and refilled rather than replaced because the properties are
        // get-only, so bound lists keep the same instances.
        Steps.Clear();
        foreach (OrderTrackStep s in BuildSteps(inv)) Steps.Add(s);
        Facts.Clear();
        foreach (OrderFact f in BuildFacts(inv)) Facts.Add(f);

        Items.Clear();
        foreach (InvoiceItem i in inv.Items) Items.Add(new OrderItemRow(i));
        Payments.Clear();
        foreach (InvoicePayment p in inv.Payments) Payments.Add(new InvoicePaymentRow(p));
        Notes = inv.Notes?.Trim() ?? "";

        Tabs[0].Title = $"Items ({inv.Items.Count})";
        Tabs[1].Title = $"Payments ({inv.Payments.Count})";

        // The overdue banner is suppressed for void invoices even when InvoiceStatus reports them
        // as overdue.
        OverdueBannerText = IsOverdue && !IsVoid ? InvoiceStatus.DueText(inv) + " — " + Money(inv.AmountDue) + " still due." : "";
        VoidPendingReason = inv.VoidReason?.Trim() ?? "";
        VoidPendingRequestedText = inv.VoidRequestedAt is { } requested ? "Requested " + DateFmt.DateTime(requested) : "";

        bool paid = status == "paid";
        BalanceLabel = IsVoid ? "Voided amount" : paid ? "Fully paid" : "Balance due";
        // A void invoice shows its whole total; every other status shows the amount still due.
        BalanceText = Money(IsVoid ? inv.Total : inv.AmountDue);
        // Precedence is void, then paid, then overdue, then default.
        BalanceTone = IsVoid ? "muted" : paid ? "green" : IsOverdue ? "red" : "default";
        BalanceDueText = InvoiceStatus.DueText(inv);
        PaidOfTotalText = Money(inv.AmountPaid) + " paid of " + Money(inv.Total);
        // Example: Total 1000 and paid 250 give 0.25, so the bar splits 0.25* paid to 0.75*
        // unpaid. Overpayment is clamped to 1, and a zero or negative total gives 0 without
        // dividing.
        double frac = inv.Total > 0 ? (double)Math.Min(1m, inv.AmountPaid / inv.Total) : 0;
        PaidLen = new GridLength(frac, GridUnitType.Star);
        UnpaidLen = new GridLength(1 - frac, GridUnitType.Star);

        Customer? customer = inv.Customer;
        CustomerId = customer?.Id;
        // A null or empty DisplayName falls back to "Walk-in".
        CustomerName = customer?.DisplayName is { Length: > 0 } n ? n : "Walk-in";
        CustomerInitials = Initials(CustomerName);
        // Joins the customer number and the terms label, skipping null or blank parts; with no
        // customer the result is empty.
        CustomerMeta = string.Join(" · ",
            new[] { customer?.CustomerNo, customer is null ? null : CustomerDetailViewModel.TermsLabel(customer.PaymentTerms) }
                .Where(s => !string.IsNullOrWhiteSpace(s))!);

        // Gross adds the line discounts back onto Subtotal. Example: Subtotal 900 with two 50 line
        // discounts shows gross ₱1,000.00 and line discount -₱100.00.
        decimal lineDiscrepancy = inv.Items.Sum(i => i.DiscountAmount);
        GrossText = Money(inv.Subtotal + lineDiscrepancy);
        LineDiscountText = "-" + Money(lineDiscrepancy);
        HasLineDiscount = lineDiscrepancy > 0;
        OrderDiscountText = "-" + Money(inv.DiscountAmount);
        HasOrderDiscount = inv.DiscountAmount > 0;
        TaxText = Money(inv.TaxAmount);
        HasTax = inv.TaxAmount > 0;
        TotalText = Money(inv.Total);
        PaidText = Money(inv.AmountPaid);
        DueText = Money(inv.AmountDue);
        HasDue = inv.AmountDue > 0;

        // An empty property name tells WPF that every property changed, and the requery refreshes
        // all command predicates against the new invoice.
        OnPropertyChanged(string.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Checkpoint states: draft → Created checked, Issued in progress;
    /// issued with balance left → Issued checked, Paid in progress;
    /// fully paid → all three checked.
    /// </summary>
    private static IEnumerable<OrderTrackStep> BuildSteps(Invoice inv)
    {
        // Yielded lazily, but Apply enumerates it at once, so the values reflect the invoice
        // passed in.
        string status = Norm(inv.Status);
        bool draft = status == "draft", paid = status == "paid";
        string person = inv.CreatedBy?.FullName ?? "";
        string created = string.Join(" · ", new[] { inv.CreatedAt is { } createdAt ? DateFmt.Date(createdAt) : "", person }.Where(s => s.Length > 0));
        yield return new OrderTrackStep("Created", created.Length > 0 ? created : "—", "done");
        yield return new OrderTrackStep("Issued", draft ? "Not sent" : inv.IssueDate is { } issued ? DateFmt.Date(issued) : "—", draft ? "current" : "done");
        // Takes the last payment in list order that has a date; when none has one, the result is
        // null and the step reads "Settled".
        DateTime? lastPayment = inv.Payments.Select(p => p.PaymentDate).LastOrDefault(p => p.HasValue);
        yield return new OrderTrackStep("Paid",
            paid ? (lastPayment is { } last ? DateFmt.Date(last) : "Settled") : Money(inv.AmountPaid) + " of " + Money(inv.Total),
            paid ? "done" : draft ? "todo" : "current");
    }

    private static IEnumerable<OrderFact> BuildFacts(Invoice inv)
    {
        // Whole days between the calendar dates, ignoring time of day. A 30-day gap gives "Net 30"
        // and equal dates give "Due on receipt". A due date before the issue date gives an empty
        // string, and a missing date falls back to Terms with underscores shown as spaces.
        int? days = inv.IssueDate is { } i && inv.DueDate is { } d ? (d.Date - i.Date).Days : null;
        string terms = days switch
        {
            > 0 => "Net " + days,
            0 => "Due on receipt",
            null => inv.Terms?.Replace('_', ' ') ?? "",
            _ => ""
        };
        yield return new OrderFact("Issued", inv.IssueDate is { } issued ? DateFmt.Date(issued) : "—", terms);
        yield return new OrderFact("Due", inv.DueDate is { } due ? DateFmt.Date(due) : "—", InvoiceStatus.DueText(inv));
        int discounted = inv.Items.Count(x => x.DiscountAmount > 0);
        string person = inv.CreatedBy?.FullName ?? "";
        // The subtitle prefers the count of discounted lines and falls back to the creator's name.
        yield return new OrderFact("Branch", inv.Branch?.Name ?? "—",
            discounted > 0 ? InvoiceStatus.Plural(discounted, "line") + " discounted" : person.Length > 0 ? "by " + person : "");
        // An invoice without an OrderId is labelled as an opening balance or manual invoice.
        yield return new OrderFact("Order", inv.Order?.OrderNo ?? "—", inv.OrderId is null ? "Opening balance / manual" : "");
    }

    #endregion

    #region Dialogs

    private CollectPaymentViewModel? _collect;
    private ConfirmDialogViewModel? _confirm;

    /// <summary>
    /// If both dialogs were ever set, the collect-payment dialog wins.
    /// </summary>
    public object? ActiveDialog => (object?)_collect ?? _confirm;

    private CollectPaymentViewModel? Collect
    {
        get => _collect;
        set { if (SetProperty(ref _collect, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private ConfirmDialogViewModel? Confirm
    {
        get => _confirm;
        set { if (SetProperty(ref _confirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenCollectPayment()
    {
        // The guard runs again here because the command can execute against a stale can-execute
        // result.
        if (!CanCollect || _invoice is not { } inv) return;
        var payable = new PayableInvoice
        {
            Id = inv.Id,
            InvoiceNo = inv.InvoiceNo,
            IssueDate = inv.IssueDate,
            DueDate = inv.DueDate,
            Total = inv.Total,
            AmountPaid = inv.AmountPaid,
            AmountDue = inv.AmountDue,
            Status = inv.Status
        };
        // The dialog gets the customer's outstanding balance when a customer is present, and
        // otherwise this invoice's amount due.
        var vm = new CollectPaymentViewModel(_api, CustomerId!, inv.Customer?.OutstandingBalance ?? inv.AmountDue,
            payable, inv.Customer?.DisplayName);
        vm.Cancelled = () => Collect = null;
        vm.Applied = () =>
        {
            // PaymentIds is read before the dialog is dropped. The reload and the receipt print
            // then both start without being awaited, so they run side by side.
            IReadOnlyList<string> paymentIds = vm.PaymentIds;
            Collect = null;
            ShowToast("Payment collected successfully.", ToastSeverity.Success);
            Refresh?.Invoke();
            _ = InitializeAsync();
            _ = PrintPaymentReceiptAsync(paymentIds);
        };
        // A failure only shows a toast; the dialog stays open so the user can try again.
        vm.Failed = m => ShowToast(string.IsNullOrWhiteSpace(m) ? "Payment failed." : m, ToastSeverity.Error);
        // Started without being awaited, so the dialog appears immediately while it loads.
        vm.InitializeAsync();
        Collect = vm;
    }

    /// <summary>
    /// Auto-prints the saved receipt to the configured receipt printer.
    /// Failure is non-blocking — the payment is already saved.
    /// </summary>
    private async Task PrintPaymentReceiptAsync(IReadOnlyList<string> paymentIds)
    {
        if (paymentIds.Count == 0) return;
        PrinterProfile? printer = _settings.ReceiptPrinter;
        // With no receipt printer the user gets a warning, and the payment stays saved.
        if (printer is null)
        {
            ShowToast("No receipt printer is configured (Settings → Printers).", ToastSeverity.Warning);
            return;
        }
        try
        {
            PaymentReceiptDocument doc = await _api.GetPaymentReceiptAsync(paymentIds).ConfigureAwait(true);
            _paymentPrinter.Print(doc, printer);
        }
        catch (Exception e)
        {
            // Any failure, whether fetching the receipt document or printing it, becomes a warning
            // rather than an error.
            ShowToast("Payment saved, but the acknowledgement didn't print: " + e.Message, ToastSeverity.Warning);
        }
    }

    private void OpenRequestVoid()
    {
        if (!CanRequestVoid) return;
        var dlg = new ConfirmDialogViewModel
        {
            Title = "Request void for " + InvoiceNo + "?",
            Message = "Submits a void request for manager approval. The invoice stays active until approved.",
            InputWatermark = "Reason for voiding (5–500 characters)",
            RequiresInput = true,
            MinInputLength = 5,
            ConfirmLabel = "Request void",
            Destructive = true
        };
        dlg.Cancel = () => Confirm = null;
        dlg.Confirm = () =>
        {
            if (dlg.Input.Trim().Length > 500) { dlg.ErrorMessage = "Keep the reason under 500 characters."; return; }
            // Fire-and-forget: RunDialogAsync catches the errors and shows them inside the dialog.
            _ = RunDialogAsync(dlg, async () =>
            {
                await _api.RequestInvoiceVoidAsync(_invoiceId, new VoidInvoiceRequest { VoidReason = dlg.Input.Trim() }).ConfigureAwait(true);
                ShowToast("Void requested. Waiting for approval.", ToastSeverity.Success);
            });
        };
        Confirm = dlg;
    }

    private async Task RunDialogAsync(ConfirmDialogViewModel dlg, Func<Task> action)
    {
        // The busy flag drops repeated confirms while a request is still in flight.
        if (dlg.IsBusy) return;
        dlg.IsBusy = true;
        dlg.ErrorMessage = "";
        try
        {
            await action().ConfigureAwait(true);
            // The dialog closes only after the action succeeds. The parent refresh and the reload
            // follow, and InitializeAsync reports its own failures through LoadError, so in
            // practice only the action's errors reach the catches below.
            Confirm = null;
            Refresh?.Invoke();
            await InitializeAsync().ConfigureAwait(true);
        }
        catch (SeldarixApiException e)
        {
            // On failure the dialog stays open with the message, so the user can retry with the
            // same input.
            dlg.ErrorMessage = e.Message;
        }
        catch (Exception)
        {
            dlg.ErrorMessage = "Couldn't reach the server. Check the connection and try again.";
        }
        finally
        {
            dlg.IsBusy = false;
        }
    }

    #endregion

    #region Form printing

    private FormPagePickerViewModel? _formPagePicker;
    public FormPagePickerViewModel? FormPagePicker
    {
        get => _formPagePicker;
        private set { if (SetProperty(ref _formPagePicker, value)) OnPropertyChanged(nameof(HasFormPagePicker)); }
    }
    public bool HasFormPagePicker => _formPagePicker is not null;

    private async Task PrintFormAsync()
    {
        if (!CanPrintForm) return;
        // Busy disables Collect, Void and Print through their predicates for the whole operation.
        SetBusy(true);
        try
        {
            // Fetches a fresh invoice instead of using _invoice, so the form reflects the current
            // server state.
            Invoice invoice = await _api.GetInvoiceAsync(_invoiceId).ConfigureAwait(true);
            int pageCount;
            // A page-count failure shows a toast and returns; the finally still clears the busy
            // state.
            try { pageCount = _formPrinter.CountPages(invoice); }
            catch (Exception ex) { ShowToast("Form print failed: " + ex.Message, ToastSeverity.Error); return; }

            // With more than one page a picker opens and the method returns, so busy is cleared
            // while printing waits for the picker's Confirmed callback.
            if (pageCount > 1)
            {
                var picker = new FormPagePickerViewModel(invoice.InvoiceNo, pageCount);
                picker.Confirmed = pages =>
                {
                    FormPagePicker = null;
                    PrintFormPages(invoice, pages);
                };
                picker.Cancelled = () => FormPagePicker = null;
                FormPagePicker = picker;
                return;
            }

            // One page or fewer prints directly, passing null as the page list.
            PrintFormPages(invoice, null);
        }
        catch (SeldarixApiException e)
        {
            ShowToast("Couldn't load the invoice: " + e.Message, ToastSeverity.Error);
        }
        catch (Exception)
        {
            ShowToast("Couldn't load the invoice. Check the connection and try again.", ToastSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void PrintFormPages(Invoice invoice, IReadOnlyList<int>? pageIndices)
    {
        try
        {
            _formPrinter.Print(invoice, false, pageIndices);
            ShowToast("Invoice " + invoice.InvoiceNo + " sent to the form printer.", ToastSeverity.Success);
        }
        catch (Exception ex) { ShowToast("Form print failed: " + ex.Message, ToastSeverity.Error); }
    }

    #endregion

    #region Toast

    private string _toastMessage = "";
    public string ToastMessage
    {
        get => _toastMessage;
        set => SetProperty(ref _toastMessage, value);
    }

    private ToastSeverity _toastSeverity = ToastSeverity.Info;
    public ToastSeverity ToastSeverity
    {
        get => _toastSeverity;
        private set => SetProperty(ref _toastSeverity, value);
    }

    private DispatcherTimer? _toastTimer;

    private void ShowToast(string message, ToastSeverity severity)
    {
        ToastSeverity = severity;
        ToastMessage = message;
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Removing the handler before adding it keeps exactly one handler on the shared timer
        // however many toasts are shown.
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        // Stop then Start restarts the four-second countdown, so each new toast gets its full
        // display time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per toast instead of repeating.
        _toastTimer?.Stop();
        ToastMessage = "";
    }

    #endregion

    #region Helpers

    public bool IsBusy { get; private set; }

    private void SetBusy(bool busy)
    {
        // IsBusy has no notifying setter, so the change is raised manually and the commands are
        // requeried.
        IsBusy = busy;
        OnPropertyChanged(nameof(IsBusy));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Example: null becomes "", and " Paid " becomes "paid".
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Invariant culture keeps the grouping fixed whatever the machine's culture: 1234.5 becomes
    /// "₱1,234.50".
    /// </summary>
    private static string Money(decimal v) => "₱" + v.ToString("N2", CultureInfo.InvariantCulture);

    private static string Initials(string name)
    {
        string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Uses the first letters of the first two words, upper-cased: "north harbor traders" gives
        // "NH", "Walk-in" gives "W", and a blank name gives "?".
        return parts.Length == 0 ? "?" : string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    #endregion
}
