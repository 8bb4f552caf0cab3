using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Documents;
using Seldarix.Terminal.Core.EscPos;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>The "View Order Details" page:
/// one transaction's header, line items, and payment summary, with reprint and
/// permission-gated void/return actions. Opened from a Sales Report row; Close
/// returns to the report.
/// </summary>
/// <remarks>
/// Detail is fetched on Open rather than carried on the list row, so the same page
/// serves a row whose detail arrives a beat late. Each fetch gets its own
/// cancellation, so a slow detail call can't land after the operator has moved on.
/// </remarks>
public class TransactionDetailViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly IReceiptPrintService _printer;
    private readonly IDeliveryReceiptPrinter _deliveryPrinter;
    private readonly IPreprintedInvoicePrinter _formPrinter;
    private readonly ISettingsService _settings;

    // A fresh token per detail fetch; cancelling it on the next Open or on Close
    // abandons a fetch whose result has gone stale, so a scan-away can't pile up
    // in-flight detail calls.
    private CancellationTokenSource? _detailCts;

    /// <summary>Raised after a completed return.</summary>
    public Action? Refresh;

    /// <summary>Raised with an order's id when its row opens, instead of in the
    /// transaction modal (orders get a dedicated page).
    /// </summary>
    public Action<string>? OrderDetailRequested;

    private SalesTransaction? _txn;
    private bool _isDetailLoading;
    private bool _hasDetailDiscount, _hasDetailShipping, _hasDetailTax, _hasDetailChange, _hasDetailBalance;

    private PosTransaction? _detailPos;
    private Order? _detailOrder;

    private ProcessReturnViewModel? _processReturn;
    private ConfirmDialogViewModel? _voidConfirm;

    /// <summary>Picks the printer to reprint to. Null while no choice is offered —
    /// Reprint then sends straight to the sale printer.
    /// </summary>
    private PrinterPickerViewModel? _printerPicker;

    /// <summary>Picks which pages of a multi-page invoice's comparison form to print.
    /// Null while a single-page form prints without a choice.
    /// </summary>
    private FormPagePickerViewModel? _formPagePicker;

    public event Action? ActiveDialogChanged;

    /// <summary>True when the row should open on the dedicated order page rather
    /// than in this modal.</summary>
    public bool OpensOrderPage(SalesTransaction txn)
        => OrderDetailRequested is not null
           && !string.IsNullOrEmpty(txn.Id)
           && string.Equals(txn.Source?.Trim(), "order", StringComparison.OrdinalIgnoreCase);

    public Order? DetailOrder => _detailOrder;

    // ---- summary header (seeded from the row; shown while detail is in flight) ----

    // Public by design — these back the detail page's bindings. The unused-member
    // heuristic can't see binding sites in the view, so it lists them as "unused".
    public string ReferenceNo { get; private set; } = "";
    public string DateText { get; private set; } = "";
    public string CustomerName { get; private set; } = "";
    public string BranchName { get; private set; } = "";
    public string SourceLabel { get; private set; } = "";
    public string StatusLabel { get; private set; } = "";
    public string StatusToken { get; private set; } = "neutral";

    public ObservableCollection<TransactionDetailLine> DetailItems { get; } = new();
    public ObservableCollection<TransactionAmountRow> DetailPayments { get; } = new();
    public ObservableCollection<ReturnHistoryRow> ReturnHistory { get; } = new();

    /// <summary>Return records for an invoiced order — fed into the delivery-receipt
    /// reprint's credit-back back-page. Kept alongside <see cref="ReturnHistory"/>
    /// (which is UI-only) so the reprint path doesn't have to reconstruct them from display
    /// rows; cleared by <see cref="ResetDetail"/>.</summary>
    private readonly List<OrderReturnRecord> _returnRecords = new();

    private string _detailError = "";
    private string _detailSubtotalText = "";
    private string _detailDiscountText = "";
    private string _detailCreatedBy = "";
    private string _detailDiscountLabel = "Discount";
    private string _detailShippingText = "", _detailTaxText = "", _detailTotalText = "";
    private string _detailChangeText = "", _detailPaidText = "", _detailBalanceText = "";
    private string _returnSummaryText = "";
    private string _reprintStatus = "";

    public TransactionDetailViewModel(SeldarixApiClient api, ApiUser user, IReceiptPrintService printer,
        IDeliveryReceiptPrinter deliveryPrinter, IPreprintedInvoicePrinter formPrinter,
        ISettingsService settings)
    {
        _api = api;
        _user = user;
        _printer = printer;
        _deliveryPrinter = deliveryPrinter;
        _formPrinter = formPrinter;
        _settings = settings;
        CloseCommand = new RelayCommand(_ => Close());
        ReprintCommand = new RelayCommand(_ => Reprint(), _ => CanReprint);
        ProcessReturnCommand = new RelayCommand(_ => OpenProcessReturn(), _ => CanProcessReturn);
        RequestVoidCommand = new RelayCommand(_ => OpenRequestVoid(), _ => CanRequestVoid);
    }

    // The operator's own permission set, gating each action button — the user
    // endpoint already returns it, so no extra call.
    private bool CanReturn => _user.HasPermission("orders.return");
    private bool CanReturnPos => _user.HasPermission("pos.transactions.return");
    private bool CanVoidInvoice => _user.HasPermission("invoices.void");
    private bool CanVoidPos => _user.HasPermission("pos.transactions.void");
    private bool CanViewInvoice => _user.HasPermission("invoices.read");

    public ICommand CloseCommand { get; }
    public ICommand ReprintCommand { get; }
    public ICommand ProcessReturnCommand { get; }
    public ICommand RequestVoidCommand { get; }
    public bool HasSelection => _txn is not null;

    private void RaiseHeaderChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ReferenceNo));
        OnPropertyChanged(nameof(DateText));
        OnPropertyChanged(nameof(CustomerName));
        OnPropertyChanged(nameof(BranchName));
        OnPropertyChanged(nameof(SourceLabel));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusToken));
    }

    /// <summary>While the detail fetch is in flight; the body swaps to a spinner
    /// (the header already shows what the operator clicked).
    /// </summary>
    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set
        {
            if (!SetProperty(ref _isDetailLoading, value)) return;
            OnPropertyChanged(nameof(HasDetailContent));
            RaiseActionGates();
        }
    }

    public string DetailError
    {
        get => _detailError;
        private set
        {
            if (!SetProperty(ref _detailError, value)) return;
            OnPropertyChanged(nameof(HasDetailError));
            OnPropertyChanged(nameof(HasDetailContent));
            RaiseActionGates();
        }
    }

    public bool HasDetailError => !string.IsNullOrEmpty(_detailError);

    public bool HasDetailContent => HasSelection && !IsDetailLoading && !HasDetailError;

    public string DetailSubtotalText { get => _detailSubtotalText; private set => SetProperty(ref _detailSubtotalText, value); }
    public string DetailDiscountText { get => _detailDiscountText; private set => SetProperty(ref _detailDiscountText, value); }
    public string DetailCreatedBy { get => _detailCreatedBy; private set => SetProperty(ref _detailCreatedBy, value); }

    /// <summary>SC/PWD when the sale has a seeded DiscountType, else Discount —
    /// the detail summary reads the same as the printed receipt.</summary>
    public string DetailDiscountLabel { get => _detailDiscountLabel; private set => SetProperty(ref _detailDiscountLabel, value); }
    public bool HasDetailDiscount { get => _hasDetailDiscount; private set => SetProperty(ref _hasDetailDiscount, value); }
    public string DetailShippingText { get => _detailShippingText; private set => SetProperty(ref _detailShippingText, value); }
    public bool HasDetailShipping { get => _hasDetailShipping; private set => SetProperty(ref _hasDetailShipping, value); }
    public string DetailTaxText { get => _detailTaxText; private set => SetProperty(ref _detailTaxText, value); }
    public bool HasDetailTax { get => _hasDetailTax; private set => SetProperty(ref _hasDetailTax, value); }
    public string DetailTotalText { get => _detailTotalText; private set => SetProperty(ref _detailTotalText, value); }
    public string DetailChangeText { get => _detailChangeText; private set => SetProperty(ref _detailChangeText, value); }
    public bool HasDetailChange { get => _hasDetailChange; private set => SetProperty(ref _hasDetailChange, value); }
    public string DetailPaidText { get => _detailPaidText; private set => SetProperty(ref _detailPaidText, value); }
    public string DetailBalanceText { get => _detailBalanceText; private set => SetProperty(ref _detailBalanceText, value); }
    public bool HasDetailBalance { get => _hasDetailBalance; private set => SetProperty(ref _hasDetailBalance, value); }

    /// <summary>"2 returns · ₱1,200.00 returned", shown above the history on an
    /// order that's been through at least one return.
    /// </summary>
    public string ReturnSummaryText { get => _returnSummaryText; private set => SetProperty(ref _returnSummaryText, value); }
    public bool HasReturnHistory => ReturnHistory.Count > 0;

    /// <summary>Opens the detail for a report row: seeds the header from the row,
    /// then fetches the full items and payments.
    /// </summary>
    public async Task OpenAsync(SalesTransaction txn)
    {
        // An invoiced order gets its own page.
        if (OrderDetailRequested is not null && OpensOrderPage(txn))
        {
            // The id is non-null here because OpensOrderPage rejected a null or empty id.
            OrderDetailRequested(txn.Id!);
            return;
        }

        // Cancelling the previous token makes an earlier fetch either throw
        // OperationCanceledException or skip its finally block, so it can never clear
        // IsDetailLoading or fill the lists after this Open has reset them.
        _detailCts?.Cancel();
        // The source is held in a local rather than read back from _detailCts, because a later
        // Open replaces the field before this call's awaits finish.
        CancellationTokenSource cts = new();
        _detailCts = cts;
        _txn = txn;
        ReferenceNo = string.IsNullOrWhiteSpace(txn.ReferenceNo) ? "—" : txn.ReferenceNo;
        CustomerName = string.IsNullOrWhiteSpace(txn.CustomerName) ? "Walk-in" : txn.CustomerName;
        BranchName = string.IsNullOrWhiteSpace(txn.BranchName) ? "—" : txn.BranchName;
        DateText = Core.Formatting.DateFmt.DateTime(txn.TransactedAt, "—");
        SourceLabel = ReportSalesRow.SourceText(txn.Source);
        string raw = txn.Status?.Trim().ToLowerInvariant() ?? "";
        StatusLabel = ReportSalesRow.StatusText(txn.Status);
        StatusToken = raw switch
        {
            "voided" or "cancelled" => "red",
            "delivered" or "completed" or "paid" => "green",
            "confirmed" or "pending" or "shipped" or "processing" => "blue",
            _ => "neutral",
        };
        RaiseHeaderChanged();
        ResetDetail();
        IsDetailLoading = true;

        try
        {
            string source = txn.Source?.Trim().ToLowerInvariant() ?? "";
            string? id = txn.Id;
            // The id check comes inside the try so the finally still clears the loading flag when
            // this path returns early.
            if (string.IsNullOrEmpty(id))
            {
                // A queued txn has no server record yet — riding the API client with
                // an empty id just 404s with no useful message; say what's actually
                // going on instead.
                DetailError = "This transaction can't be opened.";
                return;
            }

            if (source == "pos")
            {
                PosTransaction t = await _api.GetPosTransactionAsync(id, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                PopulateFromPos(t);
                // The history loads fire-and-forget, so the body shows without waiting for it. It
                // shares the detail token, so a later Open or Close drops its result.
                _ = LoadReturnHistoryAsync(t, cts.Token);
            }
            else if (source == "order")
            {
                Order o = await _api.GetOrderAsync(id, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                PopulateFromOrder(o);
                _ = LoadReturnHistoryAsync(o, cts.Token);
            }
            else
            {
                DetailError = "Details aren't available for this channel.";
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by the next Open, or Close — nothing to show.
        }
        catch (SeldarixApiException ex)
        {
            // A 403 gets its own wording. Other API errors pass the server's message through
            // unchanged.
            DetailError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view this transaction."
                : ex.Message;
        }
        catch (Exception)
        {
            DetailError = "Couldn't load the transaction details. Check the connection and try again.";
        }
        finally
        {
            // Only the fetch that still owns the page clears the spinner. A superseded call leaves
            // IsDetailLoading alone, since the newer Open has already set it to true.
            if (!cts.Token.IsCancellationRequested)
            {
                IsDetailLoading = false;
                // WPF re-queries RelayCommand CanExecute only on input events, so without this
                // nudge the action buttons would stay greyed after an idle fetch ends.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Returns to the Sales Report, dropping any open action dialog and
    /// clearing the selection.
    /// </summary>
    public void Close()
    {
        _detailCts?.Cancel();
        PrinterPicker = null;
        FormPagePicker = null;
        ProcessReturn = null;
        VoidConfirm = null;
        _txn = null;
        IsDetailLoading = false;
        ResetDetail();
        RaiseHeaderChanged();
    }

    // ---- detail population ----

    private void PopulateFromPos(PosTransaction t)
    {
        _detailPos = t;
        foreach (PosTransactionItem it in t.Items)
            DetailItems.Add(new TransactionDetailLine(LineName(it.ProductName, it.VariantName), it.Quantity, it.UnitPrice, it.LineTotal, lotNumber: it.LotNumber, expiryDate: it.ExpiryDate));
        DetailSubtotalText = Money(t.Subtotal);
        DetailDiscountText = Money(t.DiscountAmount);
        DetailDiscountLabel = EscPosReceiptBuilder.DiscountCaption(t);
        string? poscashier = t.Cashier?.FullName;
        DetailCreatedBy = poscashier is { Length: > 0 } ? $"Created by {poscashier}" : "";
        HasDetailDiscount = t.DiscountAmount > 0;
        DetailTotalText = Money(t.TotalAmount);
        // A POS sale paid with credit notes: the amount applied is part of the
        // TotalAmount above, shown as its own reference row.
        foreach (CreditNoteApplication ca in t.CreditNoteApplications)
            DetailPayments.Add(new TransactionAmountRow(
                ca.CreditNote?.CreditNoteNo is { Length: > 0 } cnNo ? $"Credit note {cnNo}" : "Credit note",
                Money(ca.AmountApplied)));
        foreach (PosTransactionPayment pay in t.Payments)
            DetailPayments.Add(new TransactionAmountRow(pay.PaymentMethod?.Name ?? "Payment", Money(pay.Amount)));
        // A recorded ChangeGiven wins. Otherwise change is derived from the tender and clamped at
        // zero. Example: tendered 500, total 437.50, no ChangeGiven gives 62.50. An under-tender
        // gives 0, not a negative amount.
        decimal change = t.ChangeGiven > 0 ? t.ChangeGiven : Math.Max(0, t.AmountTendered - t.TotalAmount);
        DetailChangeText = Money(change);
        HasDetailChange = change > 0;
        RaiseVoidState();
    }

    private void PopulateFromOrder(Order o)
    {
        _detailOrder = o;
        foreach (OrderItem it in o.Items)
            DetailItems.Add(new TransactionDetailLine(
                LineName(it.Product?.Name, it.Variant?.Name), it.Quantity, it.UnitPrice, it.LineTotal,
                batchNo: it.Batch?.BatchNo, lotNumber: it.Batch?.LotNumber, expiryDate: it.Batch?.ExpiryDate));
        DetailSubtotalText = Money(o.Subtotal);
        DetailDiscountText = Money(o.DiscountAmount);
        DetailDiscountLabel = "Discount";
        // Order detail doesn't carry an item-discount breakdown — at most the order-wide
        // discount shows, which is the same on every line and not a per-line discount.
        string? ordercashier = o.CreatedBy?.FullName;
        DetailCreatedBy = ordercashier is { Length: > 0 } ? $"Created by {ordercashier}" : "";
        HasDetailDiscount = o.DiscountAmount > 0;
        DetailShippingText = Money(o.ShippingAmount);
        HasDetailShipping = o.ShippingAmount > 0;
        DetailTaxText = Money(o.TaxAmount);
        HasDetailTax = o.TaxAmount > 0;
        DetailTotalText = Money(o.Total);
        // A paid invoice's credit-note applications — one row per credit-note line.
        foreach (InvoiceCreditApplication ca in o.Invoice?.CreditNoteApplications ?? new List<InvoiceCreditApplication>())
            DetailPayments.Add(new TransactionAmountRow(
                ca.CreditNote?.CreditNoteNo is { Length: > 0 } cnNo ? $"Credit note {cnNo}" : "Credit note",
                Money(ca.AmountApplied)));
        var orderpayments = o.Invoice?.Payments ?? new List<InvoicePayment>();
        foreach (InvoicePayment payment in orderpayments)
            DetailPayments.Add(new TransactionAmountRow(
                payment.PaymentMethod?.Name ?? "Payment",
                Money(payment.CashTendered ?? payment.Amount)));
        decimal change = orderpayments.Sum(p => p.ChangeAmount ?? 0m);
        DetailChangeText = Money(change);
        HasDetailChange = change > 0;
        DetailPaidText = Money(o.AmountPaid);
        DetailBalanceText = Money(o.AmountDue);
        // Balance always shows for an order, even at zero. POS sales never set it, so it stays
        // false from ResetDetail.
        HasDetailBalance = true;
        RaiseVoidState();
    }

    /// <summary>Fills the return-history section. The fetch is skipped
    /// when the return status alone rules out any history.
    /// </summary>
    private System.Threading.Tasks.Task LoadReturnHistoryAsync(Order order, CancellationToken ct)
        => LoadReturnHistoryAsync(order.ReturnStatus, () => _api.ListOrderReturnsAsync(order.Id!, ct), ct);

    private System.Threading.Tasks.Task LoadReturnHistoryAsync(PosTransaction txn, CancellationToken ct)
        => LoadReturnHistoryAsync(txn.ReturnStatus, () => _api.ListPosReturnsAsync(txn.Id!, ct), ct);

    private async System.Threading.Tasks.Task LoadReturnHistoryAsync(
        string? returnStatus, Func<System.Threading.Tasks.Task<OrderReturnListResponse>> fetch,
        CancellationToken ct)
    {
        // Only a partial or full return can have records, so every other status skips the network
        // call and the section stays hidden.
        if (returnStatus?.Trim().ToLowerInvariant() is not ("partially_returned" or "fully_returned"))
            return;
        try
        {
            OrderReturnListResponse list = await fetch();
            // Checked after the await because fetch() might return normally after cancellation.
            // Without the check, a stale history could land on the next transaction's page.
            if (ct.IsCancellationRequested) return;
            ReturnHistory.Clear();
            _returnRecords.Clear();
            foreach (OrderReturnRecord r in list.Data)
            {
                ReturnHistory.Add(new ReturnHistoryRow(r));
                _returnRecords.Add(r);
            }
            // The summary line is set only when the server reports at least one return. With a
            // zero or missing summary it stays at the empty value from ResetDetail. Example:
            // ReturnCount 2 and TotalReturnedValue 1200 give "2 returns · ₱1,200.00 returned".
            if (list.Summary is { ReturnCount: > 0 } summary)
                ReturnSummaryText = $"{summary.ReturnCount} return{(summary.ReturnCount == 1 ? "" : "s")} · {Money(summary.TotalReturnedValue)} returned";
            OnPropertyChanged(nameof(HasReturnHistory));
        }
        catch (OperationCanceledException)
        {
            // Superseded with the rest of the detail fetch.
        }
        catch (Exception)
        {
            // A blind history is a lesser gap than invented data on a fiscal
            // screen — the section simply stays off.
        }
    }

    // ---- action gating ----

    /// <summary>The two states in which an invoice can't be voided — the invoice has
    /// already been voided or never finalized.
    /// </summary>
    private static bool IsVoidBlockingStatus(string? status)
        => string.Equals(status, "void", StringComparison.OrdinalIgnoreCase)
           || string.Equals(status, "draft", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the order has at least one recorded return — voiding such an
    /// order would strand the return (a return is suggested instead).
    /// </summary>
    private static bool HasReturns(string? returnStatus)
        => string.Equals(returnStatus, "partially_returned", StringComparison.OrdinalIgnoreCase)
           || string.Equals(returnStatus, "fully_returned", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An invoice counts as closed to returns while it is void or draft, or while a void is pending
    /// or approved. A return here would race the void.
    /// </summary>
    private bool IsOrderVoidedOrVoidPending
        => _detailOrder?.Invoice is { } inv
           && (IsVoidBlockingStatus(inv.Status)
               || string.Equals(inv.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase)
               || string.Equals(inv.VoidStatus, "approved", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The order's status is lower-cased before the lookup, because ReturnableStatuses holds
    /// lower-case values and Contains compares ordinally.
    /// </summary>
    private bool CanProcessReturnOrder =>
        _detailOrder is { } o && CanReturn
        && ReturnableStatuses.Contains(o.Status?.Trim().ToLowerInvariant())
        && !string.Equals(o.ReturnStatus, "fully_returned", StringComparison.OrdinalIgnoreCase)
        && !IsOrderVoidedOrVoidPending;

    /// <summary>
    /// A POS sale takes returns only when completed, not fully returned and with no void pending.
    /// Its gate ignores an approved void status, unlike the order gate.
    /// </summary>
    private bool CanProcessReturnPos =>
        _detailPos is { } t && CanReturnPos
        && string.Equals(t.Status, "completed", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(t.ReturnStatus, "fully_returned", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(t.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All gates also require HasDetailContent, so no action is offered while the body is loading
    /// or in error. RaiseActionGates re-raises them when either state changes.
    /// </summary>
    public bool CanProcessReturn => HasDetailContent && (CanProcessReturnOrder || CanProcessReturnPos);

    /// <summary>
    /// Every condition must hold: permission, a finalised and non-void invoice, no void pending or
    /// approved, no recorded returns and nothing paid. The null-forgiving use of _detailOrder
    /// relies on the Invoice pattern match before it.
    /// </summary>
    private bool CanRequestOrderVoid =>
        _detailOrder?.Invoice is { } inv
        && CanVoidInvoice
        && !IsVoidBlockingStatus(inv.Status)
        && !string.Equals(inv.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(inv.VoidStatus, "approved", StringComparison.OrdinalIgnoreCase)
        && !HasReturns(_detailOrder!.ReturnStatus)
        // Void is blocked once the invoice has a recorded payment (AmountPaid > 0).
        && inv.AmountPaid <= 0;

    private bool CanRequestPosVoid =>
        _detailPos is { } t
        && CanVoidPos
        && string.Equals(t.Status, "completed", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(t.VoidStatus, "pending", StringComparison.OrdinalIgnoreCase)
        && !HasReturns(t.ReturnStatus);

    public bool CanRequestVoid => HasDetailContent && (CanRequestOrderVoid || CanRequestPosVoid);

    /// <summary>True while a void request on this sale awaits manager approval.
    /// </summary>
    public bool IsVoidPending =>
        HasDetailContent
        && (string.Equals(_detailOrder?.Invoice?.VoidStatus,
                "pending", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_detailPos?.VoidStatus,
                "pending", StringComparison.OrdinalIgnoreCase));

    /// <summary>The pending void request's reason, or empty when there is none.</summary>
    public string VoidPendingReason => _detailPos?.VoidReason ?? _detailOrder?.Invoice?.VoidReason ?? "";

    public string VoidPendingRequestedText
    {
        get
        {
            DateTime? at = _detailPos?.VoidRequestedAt ?? _detailOrder?.Invoice?.VoidRequestedAt;
            return at is { } stamp ? $"Requested {Core.Formatting.DateFmt.DateTime(stamp)}" : "";
        }
    }

    public bool HasVoidPendingRequestedText => VoidPendingRequestedText.Length > 0;

    public bool CanReprint => HasDetailContent && (_detailPos is not null || _detailOrder is not null);

    private void RaiseVoidState()
    {
        OnPropertyChanged(nameof(CanRequestVoid));
        OnPropertyChanged(nameof(IsVoidPending));
        OnPropertyChanged(nameof(VoidPendingReason));
        OnPropertyChanged(nameof(VoidPendingRequestedText));
        OnPropertyChanged(nameof(HasVoidPendingRequestedText));
    }

    /// <summary>Re-evaluates the command gates and the void-pending banner whenever
    /// the loading or error state changes, since both feed every gate.</summary>
    private void RaiseActionGates()
    {
        OnPropertyChanged(nameof(CanProcessReturn));
        OnPropertyChanged(nameof(CanRequestVoid));
        OnPropertyChanged(nameof(CanReprint));
        OnPropertyChanged(nameof(IsVoidPending));
        OnPropertyChanged(nameof(VoidPendingReason));
        OnPropertyChanged(nameof(VoidPendingRequestedText));
        OnPropertyChanged(nameof(HasVoidPendingRequestedText));
    }

    // ---- action sheets ----

    public object? ActiveDialog => (object?)_processReturn ?? _voidConfirm;

    private ProcessReturnViewModel? ProcessReturn
    {
        get => _processReturn;
        set
        {
            if (!SetProperty(ref _processReturn, value)) return;
            OnPropertyChanged(nameof(ActiveDialog));
            ActiveDialogChanged?.Invoke();
        }
    }

    private ConfirmDialogViewModel? VoidConfirm
    {
        get => _voidConfirm;
        set
        {
            if (!SetProperty(ref _voidConfirm, value)) return;
            OnPropertyChanged(nameof(ActiveDialog));
            ActiveDialogChanged?.Invoke();
        }
    }

    private void OpenProcessReturn()
    {
        ProcessReturnViewModel sheet;
        // A POS sale is used only when its own return gate passes. The order branch does not
        // re-check its gate and relies on the command's CanExecute.
        if (_detailPos is { } pos && CanProcessReturnPos)
            sheet = new ProcessReturnViewModel(_api, pos);
        else if (_detailOrder is { } order)
            sheet = new ProcessReturnViewModel(_api, order);
        else
            return;

        // Refresh fires only after a successful return — dismissing without
        // completing changes nothing, so nothing to reload.
        bool completed = false;
        sheet.Completed = () => completed = true;
        // Closed fires whether or not the return finished. The captured flag keeps Refresh to
        // completed returns only.
        sheet.Closed = () =>
        {
            ProcessReturn = null;
            if (completed) Refresh?.Invoke();
        };
        ProcessReturn = sheet;
    }

    private void OpenRequestVoid()
    {
        Func<string, System.Threading.Tasks.Task>? submit = null;
        // An invoiced order takes priority. An order with no invoice falls through to a null
        // submit, and the dialog then never opens.
        if (_detailOrder?.Invoice is { } inv)
            submit = reason => _api.RequestInvoiceVoidAsync(
                inv.Id!, new VoidInvoiceRequest { VoidReason = reason });
        else if (_detailPos is { } pos)
            submit = reason => _api.RequestPosVoidAsync(
                pos.Id!, new VoidInvoiceRequest { VoidReason = reason });
        if (submit is null) return;

        ConfirmDialogViewModel confirm = new()
        {
            Title = "Request void?",
            Message = "Submits a void request for manager approval. The transaction stays active until approved.",
            InputWatermark = "Reason for voiding (required)",
            RequiresInput = true,
            ConfirmLabel = "Request Void",
            Destructive = true,
        };
        confirm.Cancel = () => VoidConfirm = null;
        // The confirm handler discards the task. SubmitVoidAsync catches its own errors so none go
        // unobserved, and the IsBusy guard drops double-clicks while a request is in flight.
        confirm.Confirm = () => _ = SubmitVoidAsync(confirm, submit);
        VoidConfirm = confirm;
    }

    private async System.Threading.Tasks.Task SubmitVoidAsync(
        ConfirmDialogViewModel confirm, Func<string, System.Threading.Tasks.Task> submit)
    {
        if (confirm.IsBusy) return;
        string reason = confirm.Input.Trim();
        // The reason is trimmed before the length check, so five spaces around a short word still
        // fail. The server is never called with a reason under 5 characters.
        if (reason.Length < 5)
        {
            confirm.ErrorMessage = "Enter a reason of at least 5 characters.";
            return;
        }

        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await submit(reason);
            // The dialog closes before the re-fetch. A failure in OpenAsync shows on the page, not
            // in the closed dialog.
            VoidConfirm = null;
            // Re-fetch so the Void button disables (void_status is now pending).
            if (_txn is { } txn) await OpenAsync(txn);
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

    // ---- printer selection ----

    public PrinterPickerViewModel? PrinterPicker
    {
        get => _printerPicker;
        private set
        {
            if (SetProperty(ref _printerPicker, value))
                OnPropertyChanged(nameof(HasPrinterPicker));
        }
    }

    public bool HasPrinterPicker => _printerPicker is not null;

    public string ReprintStatus
    {
        get => _reprintStatus;
        private set
        {
            if (SetProperty(ref _reprintStatus, value))
                OnPropertyChanged(nameof(HasReprintStatus));
        }
    }

    public bool HasReprintStatus => !string.IsNullOrEmpty(_reprintStatus);

    /// <summary>Picks which pages of a multi-page invoice's form print.
    /// Null when the form is a single page — Print form prints immediately then.
    /// </summary>
    public FormPagePickerViewModel? FormPagePicker
    {
        get => _formPagePicker;
        private set
        {
            if (SetProperty(ref _formPagePicker, value))
                OnPropertyChanged(nameof(HasFormPagePicker));
        }
    }

    public bool HasFormPagePicker => _formPagePicker is not null;

    private void Reprint()
    {
        ReprintStatus = "";
        bool isOrder = _detailOrder is not null;
        DeliveryReceiptModel? delivery = null;
        PosTransaction? txn;
        if (_detailPos is { } pos) txn = pos;
        else if (_detailOrder is { } order)
        {
            // An order is reprinted as a synthesised PosTransaction so the same receipt printer
            // path serves both sources. The delivery-receipt model rides along for document-mode
            // printers.
            txn = BuildReceiptFromOrder(order);
            delivery = BuildDeliveryReceipt(order);
        }
        else return;
        if (txn is null) return;

        // A sale counts as cash when any tender was recorded or any payment method has type
        // "cash". Mixed tenders therefore print as cash.
        bool isCash = txn.CashTendered > 0
                      || txn.Payments.Any(p => p.PaymentMethod?.Type == "cash");
        TerminalSettings settings = _settings.Settings;
        PrinterProfile? fallback = isOrder ? _settings.OrderReceiptPrinter : _settings.PosReceiptPrinter;
        // Whether to offer a per-print header choice comes from the saved settings,
        // separately for orders and POS sales.
        bool offerHeaderChoice = isOrder
            ? settings.OfferOrderHeaderChoice
            : settings.OfferPosHeaderChoice;

        // Offer the preprinted form only for an invoiced order, with preprinting
        // enabled and permission to read the invoice.
        string? invoiceId = _detailOrder?.Invoice?.Id;
        bool offerFormDrop = isOrder
            && settings.InvoicePreprintEnabled
            && CanViewInvoice
            && !string.IsNullOrEmpty(invoiceId);

        // An explicit operator action: confirm the target printer here (settings mark
        // exactly which ones are this till's, device-local), only when there's an
        // actual choice — with one candidate the dialog would add a click for nothing.
        if ((offerHeaderChoice || offerFormDrop
                || (settings.AskPrinterAfterSale && settings.Printers.Count > 1))
            && settings.Printers.Count > 0)
        {
            PrinterPickerViewModel picker = new(txn.TransactionNo, settings.Printers, fallback,
                offerHeaderChoice, offerFormDrop);
            if (offerHeaderChoice)
            {
                picker.IncludeHeader = settings.ShowReceiptHeader;
                if (!isOrder)
                    picker.HeaderChoiceNote =
                        "Off prints the receipt with no company or branch name at the top.";
            }
            // The local copy gives the lambda a non-null variable to capture, because txn itself
            // is a nullable local.
            PosTransaction capturedTxn = txn;
            picker.Confirmed = profile => { PrinterPicker = null; Dispatch(capturedTxn, delivery, isCash, profile,
                offerHeaderChoice ? picker.IncludeHeader : null); };
            picker.Skipped = () => { PrinterPicker = null; ReprintStatus = "Receipt not printed."; };
            if (offerFormDrop)
                picker.FormRequested = () => { PrinterPicker = null; _ = OpenOrderFormAsync(invoiceId!); };
            PrinterPicker = picker;
        }
        else
        {
            Dispatch(txn, delivery, isCash, fallback, null);
        }
    }

    /// <summary>Prints the invoice's preprinted comparison form (the server's
    /// <c>?format=preprinted</c> response), after loading the invoice itself. Shows
    /// a page-chooser first when the form document has more than one page.
    /// </summary>
    private async System.Threading.Tasks.Task OpenOrderFormAsync(string invoiceId)
    {
        Invoice invoice;
        try
        {
            invoice = await _api.GetInvoiceAsync(invoiceId);
        }
        catch (SeldarixApiException ex)
        {
            ReprintStatus = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to print this invoice form."
                : $"Couldn't load the invoice: {ex.Message}";
            return;
        }
        catch (Exception)
        {
            ReprintStatus = "Couldn't load the invoice. Check the connection and try again.";
            return;
        }

        int pages;
        try
        {
            pages = _formPrinter.CountPages(invoice);
        }
        catch (Exception ex)
        {
            ReportFormPrintError(ex);
            return;
        }

        // A single-page form, or a page count of zero or less, prints straight away with null
        // indices, meaning every page.
        if (pages > 1)
        {
            var picker = new FormPagePickerViewModel(invoice.InvoiceNo, pages);
            picker.Confirmed = indices =>
            {
                FormPagePicker = null;
                PrintOrderFormPages(invoice, indices);
            };
            picker.Cancelled = () => FormPagePicker = null;
            FormPagePicker = picker;
        }
        else
        {
            PrintOrderFormPages(invoice, null);
        }
    }

    private void PrintOrderFormPages(Invoice invoice, IReadOnlyList<int>? pageIndices)
    {
        try
        {
            _formPrinter.Print(invoice, calibration: false, pageIndices);
            ReprintStatus = $"Invoice {invoice.InvoiceNo} sent to the form printer.";
        }
        catch (Exception ex)
        {
            ReportFormPrintError(ex);
        }
    }

    private void ReportFormPrintError(Exception ex)
        => ReprintStatus = $"Form print failed: {ex.Message}";

    private void Dispatch(PosTransaction txn, DeliveryReceiptModel? delivery, bool isCash,
        PrinterProfile? profile, bool? headerChoice)
    {
        try
        {
            if (delivery is not null)
            {
                // Per-print head off the head on the delivery receipt.
                DeliveryReceiptModel doc = headerChoice is { } h && !h
                    ? delivery with { ShowHeader = false, ShowBirNotice = false }
                    : delivery;
                // A document-mode profile gets the full delivery receipt. Any other mode, or no
                // profile, falls back to the thermal receipt built from the same order.
                if (profile?.Mode == PrintMode.Driver)
                    _deliveryPrinter.Print(doc, profile);
                else if (profile is null)
                    _printer.PrintReceipt(txn, isCash);
                else
                    _printer.PrintReceipt(txn, isCash, profile, headerChoice);
            }
            else if (profile is null)
                _printer.PrintReceipt(txn, isCash);
            else
                _printer.PrintReceipt(txn, isCash, profile, headerChoice);
            // Success is reported once the print call returns. A failure from either printer
            // replaces this with its message.
            ReprintStatus = profile is null
                ? "Receipt sent to the printer."
                : $"Receipt sent to {profile.Label}.";
        }
        catch (Exception ex)
        {
            ReprintStatus = $"Couldn't print the receipt: {ex.Message}";
        }
    }

    private DeliveryReceiptModel BuildDeliveryReceipt(Order o)
    {
        TerminalSettings settings = _settings.Settings;
        DeliveryReceiptHeader head = PrintHeaderResolver.Resolve(settings);

        // An Invoice whose only populated fields are what DeliveryReceiptBuilder reads
        // — its source is Order, not an invoice, so there's no other Invoice to pass.
        Invoice i = new()
        {
            InvoiceNo = o.Invoice?.InvoiceNo,
            Subtotal = o.Subtotal,
            DiscountAmount = o.DiscountAmount,
            TaxAmount = o.TaxAmount,
            Total = o.Total,
            AmountPaid = o.AmountPaid,
            AmountDue = o.AmountDue,
            CreditNoteApplications = o.Invoice?.CreditNoteApplications ?? new List<InvoiceCreditApplication>(),
        };
        List<InvoiceItem> items = o.Items.Select(it => new InvoiceItem
        {
            Quantity = it.Quantity,
            Unit = it.Unit,
            UnitPrice = it.UnitPrice,
            DiscountAmount = it.DiscountAmount,
            LineTotal = it.LineTotal,
            Product = it.Product,
            Variant = it.Variant,
            Batch = it.Batch,
            LotNumber = it.Batch?.LotNumber,
            ExpiryDate = it.Batch?.ExpiryDate,
        }).ToList();
        string customerName = o.Customer?.DisplayName is { Length: > 0 } dn ? dn : CustomerName;
        // An issue date with no time of day is taken as date-only. The row's timestamp is used
        // instead so the receipt shows a real time, and the current time is the last fallback.
        DateTime issueDate = o.Invoice?.IssueDate is { } id && id.TimeOfDay != TimeSpan.Zero
            ? id
            : _txn?.TransactedAt?.ToLocalTime() ?? DateTime.Now;

        var invoicepayments = o.Invoice?.Payments ?? new List<InvoicePayment>();
        // Tendered is the sum of cash handed over, or the applied amount for non-cash lines.
        // Example: cash 1,000 plus card 200 gives 1,200.
        decimal amountTendered = invoicepayments.Sum(p => p.CashTendered ?? p.Amount);
        decimal changeAmount = invoicepayments.Sum(p => p.ChangeAmount ?? 0m);
        // Only the first payment's method and reference reach the delivery receipt, so a split
        // payment prints one method.
        InvoicePayment? first = invoicepayments.FirstOrDefault();

        return DeliveryReceiptBuilder.Build(
            o, i, items,
            customerName: customerName,
            orderDate: issueDate,
            header: head,
            showBirNotice: settings.DocShowBirNotice,
            footerText: settings.DocFooter,
            amountTendered: amountTendered,
            changeGiven: changeAmount,
            paymentMethodName: first?.PaymentMethod?.Name,
            paymentReference: first?.ReferenceNo,
            receivedBy: o.CreatedBy?.FullName,
            deliveryAddress: o.Customer?.AddressLine,
            contactPerson: o.Customer?.Phone ?? o.Customer?.Mobile,
            email: o.Customer?.Email,
            returns: _returnRecords);
    }

    private static PosTransaction BuildReceiptFromOrder(Order o)
    {
        var payments = o.Invoice?.Payments ?? new List<InvoicePayment>();
        return new PosTransaction
        {
            TransactionNo = o.Invoice?.InvoiceNo ?? o.OrderNo ?? "",
            TransactedAt = o.Invoice?.IssueDate ?? DateTime.Now,
            Subtotal = o.Subtotal,
            DiscountAmount = o.DiscountAmount,
            TaxAmount = o.TaxAmount,
            TotalAmount = o.Total,
            AmountTendered = payments.Sum(p => p.CashTendered ?? p.Amount),
            ChangeGiven = payments.Sum(p => p.ChangeAmount ?? 0m),
            Items = o.Items.Select(it => new PosTransactionItem
            {
                ProductName = it.Product?.Name ?? "Item",
                VariantName = it.Variant?.Name,
                Quantity = it.Quantity,
                Unit = it.Unit,
                UnitPrice = it.UnitPrice,
                DiscountAmount = it.DiscountAmount,
                LineTotal = it.LineTotal,
            }).ToList(),
            Payments = payments.Select(p => new PosTransactionPayment
            {
                Amount = p.CashTendered ?? p.Amount,
                PaymentMethod = p.PaymentMethod,
            }).ToList(),
        };
    }

    // ---- formatting ----

    private static string LineName(string? product, string? variant)
    {
        string name = string.IsNullOrWhiteSpace(product) ? "Item" : product.Trim();
        // Example: " Shirt " and "Large" give "Shirt · Large". A blank product shows as "Item".
        return string.IsNullOrWhiteSpace(variant) ? name : $"{name} · {variant.Trim()}";
    }

    private void ResetDetail()
    {
        DetailItems.Clear();
        DetailPayments.Clear();
        // Clearing the error before the flags lets HasDetailContent go true again once loading
        // ends on a reopened page.
        DetailError = "";
        DetailSubtotalText = "";
        DetailCreatedBy = "";
        DetailDiscountText = "";
        HasDetailDiscount = false;
        DetailShippingText = "";
        HasDetailShipping = false;
        DetailTaxText = "";
        HasDetailTax = false;
        DetailTotalText = "";
        DetailChangeText = "";
        HasDetailChange = false;
        DetailPaidText = "";
        DetailBalanceText = "";
        HasDetailBalance = false;
        _detailPos = null;
        _detailOrder = null;
        ReprintStatus = "";
        ReturnHistory.Clear();
        _returnRecords.Clear();
        ReturnSummaryText = "";
        OnPropertyChanged(nameof(HasReturnHistory));
    }

    /// <summary>
    /// InvariantCulture pins the separators, so 1234.5 always renders "₱1,234.50" whatever the
    /// till's locale.
    /// </summary>
    private static string Money(decimal value) => $"₱{value.ToString("N2", CultureInfo.InvariantCulture)}";

    /// <summary>Order statuses whose invoice can hold a return — every step past
    /// pending. The return picker's own empty state is the signal that nothing is
    /// left to return.</summary>
    private static readonly string[] ReturnableStatuses
        = { "confirmed", "shipped", "delivered", "returned" };
}
