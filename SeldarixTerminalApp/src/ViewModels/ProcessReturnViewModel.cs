/*
 * Runs a three-step return wizard for an order or a POS transaction. Returnable lines are fetched
 * from the API as soon as the view model is built. In step 1 the user ticks lines and edits each
 * line's quantity, condition and restock flag; in step 2 the user picks a reason and, for orders
 * only, a credit action; step 3 shows the server's result. The two public constructors share one
 * private constructor that wires the commands and starts loading, and the order constructor then
 * filters the credit-action catalog by invoice status. Each ReturnLineItem reports ticks back
 * through a callback, and submission uses the snapshot of lines taken when leaving step 1.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Drives the 3-step "Process Return" wizard: pick returnable items → reason /
/// credit handling → processed, with the return number and any credit note shown.
/// Credit handling applies to orders only; POS transactions use no credit action.
/// </summary>
public class ProcessReturnViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly bool _isPos;
    private readonly string _sourceId;

    /// <summary>
    /// Closed is raised by CloseCommand (and so also by CancelCommand); Completed is raised only
    /// after a successful submit, just before switching to step 3.
    /// </summary>
    public System.Action? Closed;
    public System.Action? Completed;

    private ProcessReturnViewModel(SeldarixApiClient api, bool isPos, string sourceId,
                                   string referenceKind, string referenceNo)
    {
        _api = api;
        _isPos = isPos;
        _sourceId = sourceId;
        ReferenceKind = referenceKind;
        ReferenceNo = referenceNo;

        // Back is allowed only from step 2 and never while a submit is running; Submit needs a
        // non-empty reason.
        NextCommand = new RelayCommand(_ => GoNext(), _ => CanProceed);
        BackCommand = new RelayCommand(_ => Step = 1, _ => Step == 2 && !IsSubmitting);
        SubmitCommand = new AsyncRelayCommand(_ => SubmitAsync(), _ => CanProceedStep2 && !IsSubmitting);
        CloseCommand = new RelayCommand(_ => Closed?.Invoke(), _ => !IsSubmitting);

        // Fire-and-forget load: LoadItemsAsync catches its own exceptions, so a failure ends up in
        // LoadError rather than being thrown here.
        _ = LoadItemsAsync();
    }

    public ProcessReturnViewModel(SeldarixApiClient api, Order order)
        : this(api, false, order.Id, "Order", string.IsNullOrWhiteSpace(order.OrderNo) ? "" : order.OrderNo)
    {
        // Credits need an issued invoice (not draft or void); the default
        // credit handling is chosen from the invoice status.
        var invoiceStatus = order.Invoice?.Status?.Trim().ToLowerInvariant();
        // Status is trimmed and lower-cased first, so " Paid " counts as "paid"; a missing invoice
        // or a draft or void one means no issued invoice.
        HasIssuedInvoice = order.Invoice is not null && invoiceStatus is not ("draft" or "void");
        // "paid" or "partial" is a single pattern, so a null status matches neither and leaves the
        // invoice adjustable.
        bool invoiceCanBeAdjusted = order.Invoice is not null
            && invoiceStatus is "paid" or "partial";
        bool invoicePaid = order.Invoice is not null && invoiceStatus == "paid";
        // Worked cases: with a paid invoice, adjust_invoice is dropped and refund is kept; with a
        // partial one, both are dropped; with a draft invoice or none, adjust_invoice stays and
        // refund is dropped.
        foreach (var option in CreditActionCatalog)
        {
            // Reducing / voiding the invoice is not offered once it is paid or partially paid.
            if (invoiceCanBeAdjusted && option.Value == "adjust_invoice") continue;
            // Cash refund is offered only for a paid invoice.
            if (option.Value == "refund" && !invoicePaid) continue;
            CreditActions.Add(option);
        }
        // The default is always in the filtered list: refund is picked only when paid, which is
        // exactly when it survives, and account_credit and none are never filtered out.
        var defaultCredit = HasIssuedInvoice
            ? (invoicePaid ? "refund" : "account_credit")
            : "none";   // credits require an issued (and not void) invoice
        // The backing field is set directly, so the SelectedCreditAction setter does not run;
        // CreditAction is therefore assigned explicitly on the next line.
        _selectedCreditAction = CreditActions.FirstOrDefault(a => a.Value == defaultCredit);
        CreditAction = defaultCredit;
    }

    public ProcessReturnViewModel(SeldarixApiClient api, PosTransaction transaction)
        : this(api, true, transaction.Id, "Transaction",
               string.IsNullOrWhiteSpace(transaction.TransactionNo) ? "" : transaction.TransactionNo)
    {
        // POS returns carry no invoice and no credit handling.
        HasIssuedInvoice = false;
        // CreditActions stays empty and SelectedCreditAction stays null for POS; the POS request
        // has no credit-action field at all.
        CreditAction = "none";
    }

    public string ReferenceKind { get; } = "Order";
    public string ReferenceNo { get; } = "";

    // ── Wizard navigation ──
    private int _step = 1;
    public int Step
    {
        get => _step;
        private set
        {
            // Dependent step flags are re-raised only when the step actually changes, which keeps
            // the panels and the Next button in sync.
            if (!SetProperty(ref _step, value)) return;
            OnPropertyChanged(nameof(IsStep1));
            OnPropertyChanged(nameof(IsStep2));
            OnPropertyChanged(nameof(IsStep3));
            OnPropertyChanged(nameof(ShowSteps));
            OnPropertyChanged(nameof(CanProceed));
        }
    }
    public bool IsStep1 => _step == 1;
    public bool IsStep2 => _step == 2;
    public bool IsStep3 => _step == 3;
    public bool ShowSteps => _step < 3;

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand SubmitCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand CancelCommand => CloseCommand;

    // ── Step 1: returnable items ──
    public ObservableCollection<ReturnLineItem> Items { get; } = new();
    /// <summary>
    /// Filled by GoNext from the ticked Items; steps 2 and 3 and the submit request read this copy,
    /// not Items.
    /// </summary>
    public ObservableCollection<ReturnLineItem> SelectedLines { get; } = new();

    private bool _isLoadingItems;
    public bool IsLoadingItems
    {
        get => _isLoadingItems;
        private set { if (SetProperty(ref _isLoadingItems, value)) { OnPropertyChanged(nameof(HasNoItems)); OnPropertyChanged(nameof(HasItems)); } }
    }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) { OnPropertyChanged(nameof(HasLoadError)); OnPropertyChanged(nameof(HasNoItems)); } }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
    /// <summary>
    /// Separates "loaded but nothing returnable" from "still loading" and from "load failed", so
    /// only one of these messages shows.
    /// </summary>
    public bool HasNoItems => !IsLoadingItems && Items.Count == 0 && !HasLoadError;
    public bool HasItems => !IsLoadingItems && Items.Count > 0;
    public bool CanProceedStep1 => Items.Any(i => i.IsSelected);

    private async Task LoadItemsAsync()
    {
        IsLoadingItems = true;
        LoadError = "";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound Items collection
            // is modified there rather than on a pool thread.
            var lines = _isPos
                ? await _api.GetPosReturnableItemsAsync(_sourceId).ConfigureAwait(true)
                : await _api.GetReturnableItemsAsync(_sourceId).ConfigureAwait(true);
            Items.Clear();
            foreach (var item in lines)
                Items.Add(new ReturnLineItem(item, () => OnPropertyChanged(nameof(CanProceedStep1))));
        }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a fixed permission message; other API errors show the server's message as
            // is.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to load this order's items."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't load the returnable items. Check the connection and try again.";
        }
        finally
        {
            IsLoadingItems = false;
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(CanProceedStep1));
            // Asks WPF to re-query CanExecute, since the load completes outside any user input
            // that would trigger it.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    // ── Step 2: reason + credit handling ──
    public bool HasIssuedInvoice { get; }
    public ObservableCollection<ReturnOption> ReasonOptions { get; } = new()
    {
        new("wrong_item", "Wrong Item"), new("damaged", "Damaged"), new("defective", "Defective"),
        new("expired", "Expired"), new("excess_quantity", "Excess Quantity"),
        new("customer_changed_mind", "Customer Changed Mind"), new("quality_issue", "Quality Issue"),
        new("other", "Other")
    };
    public ObservableCollection<ReturnOption> ConditionOptions { get; } = new()
    {
        new("good", "Good"), new("damaged", "Damaged"), new("expired", "Expired"), new("opened", "Opened")
    };

    private string _reason = "";
    private string _notes = "";
    public string Reason 
    { 
        get => _reason; 
        // Null is stored as an empty string, which keeps CanProceedStep2 false.
        set { if (SetProperty(ref _reason, value ?? "")) OnPropertyChanged(nameof(CanProceedStep2)); } 
    }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? ""); }

    public ObservableCollection<CreditActionOption> CreditActions { get; } = new();
    public string CreditAction { get; private set; }   // raw value
    private CreditActionOption? _selectedCreditAction;
    public CreditActionOption? SelectedCreditAction
    {
        get => _selectedCreditAction;
        // Clearing the selection to null leaves the last CreditAction value in place.
        set { if (SetProperty(ref _selectedCreditAction, value) && value is not null) CreditAction = value.Value; }
    }
    public bool CanProceedStep2 => _reason.Length > 0;

    private void GoNext()
    {
        // Next only acts from step 1; the command's CanExecute also requires at least one ticked
        // line.
        if (Step != 1) return;
        SelectedLines.Clear();
        // Rebuilt on every advance, so going Back, changing ticks and pressing Next again reflects
        // the new selection.
        foreach (var line in Items.Where(i => i.IsSelected)) SelectedLines.Add(line);
        Step = 2;
    }

    public bool CanProceed => IsStep1 && CanProceedStep1;

    // ── Submit ──
    private bool _isSubmitting;
    public bool IsSubmitting { get => _isSubmitting; private set => SetProperty(ref _isSubmitting, value); }

    private string? _idempotencyKey;

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private async Task SubmitAsync()
    {
        IsSubmitting = true;
        ErrorMessage = "";
        try
        {
            // Blank or whitespace-only notes are sent as null; otherwise they are sent trimmed.
            var notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim();
            // The key is generated once for this wizard and reused on every click of Submit, so a
            // retry after an error is recognised by the server as the same request.
            string idempotencyKey = _idempotencyKey ??= Guid.NewGuid().ToString();
            // For POS returns, the line's OrderItemId holds the POS transaction item id. An empty
            // batch id is sent as null in both request shapes.
            ProcessReturnResult result = _isPos
                ? await _api.ProcessPosReturnAsync(_sourceId, new ProcessPosReturnRequest
                {
                    Reason = _reason,
                    Notes = notes,
                    Items = SelectedLines.Select(l => new ProcessPosReturnItem
                    {
                        PosTransactionItemId = l.OrderItemId,
                        ProductBatchId = string.IsNullOrEmpty(l.ProductBatchId) ? null : l.ProductBatchId,
                        QuantityReturned = l.ReturnQuantity,
                        Condition = l.Condition,
                        IsRestockable = l.IsRestockable
                    }).ToList()
                }, idempotencyKey).ConfigureAwait(true)
                : await _api.ProcessReturnAsync(_sourceId, new ProcessReturnRequest
                {
                    Reason = _reason,
                    Notes = notes,
                    CreditAction = CreditAction,
                    Items = SelectedLines.Select(l => new ProcessReturnItem
                    {
                        OrderItemId = l.OrderItemId,
                        ProductBatchId = string.IsNullOrEmpty(l.ProductBatchId) ? null : l.ProductBatchId,
                        QuantityReturned = l.ReturnQuantity,
                        Condition = l.Condition,
                        IsRestockable = l.IsRestockable
                    }).ToList()
                }, idempotencyKey).ConfigureAwait(true);

            // ApplyResult, Completed and the step change run only if the call succeeds; on any
            // exception the wizard stays on step 2 with ErrorMessage set.
            ApplyResult(result);
            Completed?.Invoke();
            Step = 3;
        }
        catch (SeldarixApiException ex)
        {
            // Show the backend's reason inline.
            ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't process the return. Check the connection and try again.";
        }
        finally
        {
            // Runs on success and on failure, re-enabling Submit, Back and Close.
            IsSubmitting = false;
        }
    }

    // ── Step 3: result ──
    private bool _isPendingResult;
    private string _resultReturnNo = "";
    private bool _hasCreditNote;
    private string _creditNoteNo = "";
    private string _totalReturnValueText = "";

    private void ApplyResult(ProcessReturnResult result)
    {
        // A "pending" approval status is matched case-insensitively, so "PENDING" also counts.
        IsPendingResult = string.Equals(result.ApprovalStatus, "pending", StringComparison.OrdinalIgnoreCase);
        // A missing return number shows as "—".
        ResultReturnNo = string.IsNullOrWhiteSpace(result.ReturnNo) ? "—" : result.ReturnNo;
        // The flag comes from CreditNoteId, while the number comes from the nested CreditNote, so
        // the flag can be true with an empty number.
        HasCreditNote = !string.IsNullOrEmpty(result.CreditNoteId);
        CreditNoteNo = result.CreditNote?.CreditNoteNo ?? "";
        TotalReturnValueText = Money(result.TotalReturnValue);
    }

    public bool IsPendingResult { get => _isPendingResult; private set => SetProperty(ref _isPendingResult, value); }
    public string ResultReturnNo { get => _resultReturnNo; private set => SetProperty(ref _resultReturnNo, value); }
    public bool HasCreditNote { get => _hasCreditNote; private set => SetProperty(ref _hasCreditNote, value); }
    public string CreditNoteNo { get => _creditNoteNo; private set => SetProperty(ref _creditNoteNo, value); }
    public string TotalReturnValueText { get => _totalReturnValueText; private set => SetProperty(ref _totalReturnValueText, value); }

    /// <summary>
    /// Formats with invariant culture and two decimals, for example 1234.5 becomes "₱1,234.50".
    /// </summary>
    internal static string Money(decimal value) => "₱" + value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// The array order is the display order; the order constructor copies it into CreditActions,
    /// skipping options the invoice status rules out.
    /// </summary>
    private static readonly CreditActionOption[] CreditActionCatalog =
    {
        new("adjust_invoice", "Reduce / Void Invoice",
            "Reduce the invoice to the remaining items — or void it if everything is returned — and adjust the balance accordingly"),
        new("account_credit", "Deduct from Account",
            "Reduce the customer's balance by the returned value; any excess becomes a credit note"),
        new("credit_note", "Issue Credit Note", "Creates a credit note for the returned value"),
        new("refund", "Cash Refund", "Refund the customer in cash. The paid invoice stays on record; the refund is deducted from the day's sales."),
        new("replacement", "Replacement", "Replace with equivalent goods"),
        new("none", "No Credit / Refund", "No financial action required")
    };
}

/// <summary>
/// One returnable line with an editable quantity / condition / restockable flag.
/// </summary>
public class ReturnLineItem : ViewModelBase
{
    private readonly Action _selectionChanged;
    private bool _isSelected;
    private decimal _returnQuantity;
    /// <summary>
    /// Each line starts as good condition and restockable.
    /// </summary>
    private string _condition = "good";
    private bool _isRestockable = true;

    public ReturnLineItem(ReturnableItem item, Action selectionChanged)
    {
        _selectionChanged = selectionChanged;
        OrderItemId = item.Id;
        ProductBatchId = item.ProductBatchId;
        ReturnableQuantity = item.ReturnableQuantity;
        UnitPrice = item.UnitPrice;
        Unit = item.Unit;
        // The return quantity starts at the full returnable quantity.
        _returnQuantity = item.ReturnableQuantity;

        // A missing or blank product name falls back to "Item".
        var productName = string.IsNullOrWhiteSpace(item.Product?.Name) ? "Item" : item.Product!.Name!.Trim();
        ProductName = productName;
        VariantName = string.IsNullOrWhiteSpace(item.Variant?.Name) ? "" : item.Variant!.Name!.Trim();
        HasVariant = VariantName.Length > 0;
        LotText = string.IsNullOrWhiteSpace(item.Batch?.LotNumber) ? "" : "Lot: " + item.Batch!.LotNumber!.Trim();
        HasLot = LotText.Length > 0;

        // The unit gets a leading space only when present, so quantity 2 with unit "kg" gives
        // "Ordered: 2.00 kg", and with no unit gives "Ordered: 2.00".
        var unit = string.IsNullOrWhiteSpace(Unit) ? "" : " " + Unit;
        OrderedText = "Ordered: " + item.Quantity.ToString("N2", CultureInfo.InvariantCulture) + unit;
        ReturnableText = "Returnable: " + ReturnableQuantity.ToString("N2", CultureInfo.InvariantCulture) + unit;
        UnitPriceText = ProcessReturnViewModel.Money(UnitPrice) + " each";
    }

    public string OrderItemId { get; }
    public string? ProductBatchId { get; }
    public decimal ReturnableQuantity { get; }
    public decimal UnitPrice { get; }
    public string Unit { get; }
    public string ProductName { get; }
    public string VariantName { get; }
    public bool HasVariant { get; }
    public string LotText { get; }
    public bool HasLot { get; }
    public string OrderedText { get; }
    public string ReturnableText { get; }
    public string UnitPriceText { get; }

    public bool IsSelected
    {
        get => _isSelected;
        // Notifies the parent only when the tick really flips, so setting the same value does not
        // re-raise CanProceedStep1.
        set { if (SetProperty(ref _isSelected, value)) _selectionChanged(); }
    }

    public decimal ReturnQuantity
    {
        get => _returnQuantity;
        // Out-of-range input is clamped rather than rejected: with 3 returnable, 5 becomes 3 and
        // -1 becomes 0.
        set => SetProperty(ref _returnQuantity, Math.Clamp(value, 0m, ReturnableQuantity));
    }
    public string Condition { get => _condition; set => SetProperty(ref _condition, value ?? "good"); }
    public bool IsRestockable { get => _isRestockable; set => SetProperty(ref _isRestockable, value); }

    /// <summary>
    /// For example, a product with variant "Blue" and quantity 2 reads "Shirt — Blue (2.00 units)";
    /// without a variant, the dash part is left out.
    /// </summary>
    public string ConditionHeader => (HasVariant
        ? ProductName + " — " + VariantName
        : ProductName) + " (" + ReturnQuantity.ToString("N2", CultureInfo.InvariantCulture) + " units)";
}

/// <summary>Value/Label pair for the reason, condition, and credit-action pickers.</summary>
public record ReturnOption(string Value, string Label);

/// <summary>A credit/refund action offered on the process-return screen.</summary>
public record CreditActionOption(string Value, string Label, string Description);
