/*
 * Collects a customer payment in a dialog. It can work against one locked invoice, against
 * invoices the cashier ticks, or against the whole outstanding balance, and it can also apply
 * credit notes when exactly one invoice is chosen. The constructor sets up the dialog,
 * InitializeAsync then loads active payment methods and either the payable invoices or the locked
 * invoice's credit notes, and SaveCommand posts the payment. Ticking invoices, toggling credits
 * and typing an amount feed one chain of derived values: the cap, then the applied amount, then
 * change and remaining. Each input raises the notifications for every value that depends on it.
 * Row objects call back into this view model through delegates given at construction, while their
 * silent setters change state without calling back.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Seldarix.Terminal.Core.Api;
namespace Seldarix.Terminal.App.ViewModels;

public partial class CollectPaymentViewModel : CustomerDialogBase
{
    readonly SeldarixApiClient _api;
    readonly string _customerId;
    /// <summary>
    /// The whole customer balance. It is the cap in ApplyAll mode and the base for RemainingAmount
    /// there.
    /// </summary>
    readonly decimal _outstanding;

    /// <summary>
    /// Filled only by SaveImpl after the API call returns. Blank ids are dropped, so this can be
    /// empty even after a save.
    /// </summary>
    public IReadOnlyList<string> PaymentIds { get; private set; } = Array.Empty<string>();
    public ObservableCollection<PaymentMethod> Methods { get; } = new();
    public ObservableCollection<SelectablePayableInvoice> PayableInvoices { get; } = new();

    /// <summary>
    /// Raised after a save attempt that left HasError set, with the error message as its argument.
    /// </summary>
    public System.Action<string>? Failed;

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// Runs SaveImpl through the base class's RunSaveAsync and then reports any resulting error
    /// through Failed. The save command starts this and does not keep the returned task.
    /// </summary>
    async Task SaveAndReportAsync()
    {
        await RunSaveAsync(SaveImpl);
        if (HasError) Failed?.Invoke(ErrorMessage!);
    }
    public string CustomerName { get; }
    public bool HasCustomerName => !string.IsNullOrWhiteSpace(CustomerName);
    /// <summary>
    /// Set only in the constructor, when a locked invoice is passed in. It hides the outstanding
    /// line, the apply-all switch, the invoice label, the selection summary and the instruction.
    /// </summary>
    public bool IsInvoiceLocked { get; }
    public bool ShowOutstanding => !IsInvoiceLocked;
    public bool ShowApplyAll => !IsInvoiceLocked;
    public bool ShowInvoiceLabel => !IsInvoiceLocked;
    /// <summary>
    /// Uses invariant N2 formatting, so an outstanding of 1234.5 shows as "Outstanding balance:
    /// ₱1,234.50".
    /// </summary>
    public string OutstandingText =>
        $"Outstanding balance: ₱{_outstanding.ToString("N2", CultureInfo.InvariantCulture)}";

    public CollectPaymentViewModel(SeldarixApiClient api, string customerId,
        decimal outstanding, PayableInvoice? lockedInvoice = null,
        string? customerName = null)
    {
        CustomerName = customerName ?? "";
        _api = api;
        _customerId = customerId;
        _outstanding = outstanding;
        _amount = "";
        // The payment date starts as today, so the PaymentDate.HasValue check in CanSave passes
        // until the cashier clears it.
        _paymentDate = DateTime.Today;

        // Per-invoice entry (from Pay-now on an invoice row): one locked, ticked
        // invoice, no customer-level list.
        if (lockedInvoice is not null)
        {
            IsInvoiceLocked = true;
            var row = new SelectablePayableInvoice(lockedInvoice, OnSelectionChanged)
            { IsLocked = true };
            // The row is ticked silently so that OnSelectionChanged does not run during
            // construction; that callback would clear Amount and start a credit-note fetch.
            // InitializeAsync starts that fetch instead.
            row.SetSelectedSilently(true);
            PayableInvoices.Add(row);
        }

        // The save command is enabled only while CanSave is true.
        SaveCommand = new RelayCommand(_ => _ = SaveAndReportAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    /// <summary>
    /// Must be called after construction. If fetching methods throws, the exception is caught,
    /// Methods keeps whatever it had, and invoice or credit loading still runs.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var all = await _api.GetPaymentMethodsAsync();
            Methods.Clear();
            // Only active methods are offered.
            foreach (var m in all.Where(m => m.IsActive)) Methods.Add(m);
            // Cash is the core payment method — when present, select it; otherwise
            // fall back to the first available option.
            SelectedMethod = Methods.FirstOrDefault(m => m.Type == "cash") ?? Methods.FirstOrDefault();
        }
        catch (Exception) { }

        // A locked invoice needs no list. Its single ticked row already satisfies SingleInvoice,
        // so credit notes are fetched for it directly.
        if (!IsInvoiceLocked) await LoadInvoicesAsync();
        else SyncCreditNotesAsync();
    }

    bool _isLoadingInvoices;
    public bool IsLoadingInvoices
    {
        get => _isLoadingInvoices;
        private set
        {
            // SetProperty returns false when the value is unchanged, and then no dependent
            // notifications are raised.
            if (!SetProperty(ref _isLoadingInvoices, value)) return;
            OnPropertyChanged(nameof(ShowInvoiceList));
            OnPropertyChanged(nameof(ShowEmptyNote));
        }
    }

    // The selection panel + footer show as soon as "All" is off; the list/empty line
    // wait until the invoices have actually loaded.
    public bool ShowInvoiceList => !ApplyAll;
    /// <summary>
    /// The empty note shows only when invoices are being hand-picked, loading has finished, and no
    /// rows came back.
    /// </summary>
    public bool ShowEmptyNote => !ApplyAll && !IsLoadingInvoices && PayableInvoices.Count == 0;

    async Task LoadInvoicesAsync()
    {
        IsLoadingInvoices = true;
        try
        {
            // On success the result replaces the rows, and each row reports ticks through
            // OnSelectionChanged. If the call throws, Clear is never reached and the previous rows
            // stay.
            var list = await _api.GetPayableInvoicesAsync(_customerId, "", 20);
            PayableInvoices.Clear();
            foreach (var i in list) PayableInvoices.Add(new SelectablePayableInvoice(i, OnSelectionChanged));
        }
        catch (Exception) { }
        finally
        {
            IsLoadingInvoices = false;
            // Safety net: a property-change burst at the await resume point can leave
            // the list-visibility stale — re-raise so it always matches the data.
            OnPropertyChanged(nameof(ShowInvoiceList));
            OnPropertyChanged(nameof(ShowEmptyNote));
        }
    }

    bool _applyAll;
    /// <summary>
    /// Switching to All unticks every row silently and clears Amount, then raises the selection
    /// values once rather than once per row. Because SingleInvoice is null in this mode, that raise
    /// also empties the credit notes. Switching All off leaves the rows unticked.
    /// </summary>
    public bool ApplyAll
    {
        get => _applyAll;
        set
        {
            if (!SetProperty(ref _applyAll, value)) return;
            if (value)  // handing control back to "All" clears any hand-picking
            {
                foreach (var i in PayableInvoices) i.SetSelectedSilently(false);
                Amount = "";
                RaiseSelectionChangedProps();
            }
            OnPropertyChanged(nameof(ShowInvoiceList));
            OnPropertyChanged(nameof(ShowEmptyNote));
            OnPropertyChanged(nameof(InstructionText));
            OnPropertyChanged(nameof(ShowInstruction));
            OnSaveStateChanged();
            OnTenderChanged();   // cap + coverage follow the mode
        }
    }

    // ----- invoice selection (applied → multi-invoice, oldest-first) -----
    List<SelectablePayableInvoice> Checked => PayableInvoices.Where(i => i.IsSelected).ToList();
    /// <summary>
    /// Checked builds a new list on every read, so this always reflects the rows' current ticks.
    /// </summary>
    public decimal CheckedTotal => Checked.Sum(i => i.Invoice.AmountDue);
    public int CheckedCount => Checked.Count;
    public bool ShowSelectionSummary => !IsInvoiceLocked && !ApplyAll && CheckedCount > 0;
    /// <summary>
    /// Reads "1 selected" for one row, and "3 selected" for three.
    /// </summary>
    public string SelectionCountText => CheckedCount == 1 ? "1 selected" : $"{CheckedCount} selected";
    public string SelectedTotalText =>
        $"₱{CheckedTotal.ToString("N2", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Row callback for a user tick or untick. The typed amount is cleared on every selection
    /// change, so the cashier enters it again against the new total.
    /// </summary>
    void OnSelectionChanged()
    {
        Amount = "";                       // reset on any selection change
        RaiseSelectionChangedProps();
    }

    void RaiseSelectionChangedProps()
    {
        OnPropertyChanged(nameof(CheckedTotal));
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(ShowSelectionSummary));
        OnPropertyChanged(nameof(SelectionCountText));
        OnPropertyChanged(nameof(SelectedTotalText));
        OnPropertyChanged(nameof(InstructionText));
        OnPropertyChanged(nameof(ShowInstruction));
        OnSaveStateChanged();
        OnTenderChanged();
        // Starts the credit-note sync without awaiting it. The sync itself returns early when the
        // single invoice has not changed.
        SyncCreditNotesAsync();            // fire-and-forget credit-note refresh
    }

    /// <summary>
    /// Returns an empty string once invoices are ticked, which also makes ShowInstruction false.
    /// </summary>
    public string InstructionText =>
        ApplyAll
            ? "The amount settles open invoices oldest-first; any surplus over the balance is returned as change."
            : (CheckedCount == 0
                ? "Check the invoices to settle — the amount fills them oldest-first."
                : "");
    public bool ShowInstruction => !IsInvoiceLocked && !string.IsNullOrEmpty(InstructionText);

    decimal _balanceDue;
    string _amount;
    string _referenceNo = "";
    string _notes = "";
    string _bankName = "";
    string _accountName = "";
    string _accountNumber = "";
    string _checkNumber = "";
    DateTime? _checkDate;
    DateTime? _paymentDate;
    public string Amount
    {
        get => _amount;
        set
        {
            // no per-keystroke cap mutation — that fought the caret and
            // made digits vanish. The text is left exactly as the cashier typed it.
            if (!SetProperty(ref _amount, value)) return;
            OnSaveStateChanged();
            OnTenderChanged();
        }
    }

    // ----- cash-tendered vs applied math -----
    decimal PayableCap =>
        ApplyAll ? _outstanding
        : Math.Max(0m, CheckedTotal - CreditTotal);      // credits cover the rest
    /// <summary>
    /// With no cap (nothing ticked, or All with a zero outstanding), the whole tendered amount
    /// counts as applied and no change is computed.
    /// </summary>
    bool HasCap => ApplyAll ? _outstanding > 0m : CheckedCount > 0;

    /// <summary>
    /// An empty or unparsable Amount counts as zero.
    /// </summary>
    decimal Tendered => ParseDecimal(Amount) ?? 0m;
    /// <summary>
    /// Example: with a cap of 1,300, tendering 2,000 applies 1,300 with 700 change, while tendering
    /// 1,000 applies 1,000 with no change.
    /// </summary>
    public decimal AppliedAmount => HasCap ? Math.Min(Tendered, PayableCap) : Tendered;
    public decimal ChangeAmount => HasCap ? Math.Max(0m, Tendered - PayableCap) : 0m;
    public bool ShowChange => ChangeAmount > 0m;
    public string ChangeText =>
        $"₱{ChangeAmount.ToString("N2", CultureInfo.InvariantCulture)}";
    public string AppliedText =>
        $"₱{AppliedAmount.ToString("N2", CultureInfo.InvariantCulture)}";
    // money inputs lose the caret when their text is reformatted mid-typing — the
    // cap/change readouts live on these so nothing fights the user's typing.
    void OnTenderChanged()
    {
        OnPropertyChanged(nameof(AppliedAmount));
        OnPropertyChanged(nameof(ChangeAmount));
        OnPropertyChanged(nameof(ShowChange));
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(AppliedText));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(ShowRemaining));
        OnPropertyChanged(nameof(RemainingIsZero));
    }

    // what this payment leaves unpaid on the invoice(s) or the outstanding balance.
    // 0 = fully covered.
    decimal RemainingAmount => Math.Max(0m, (ApplyAll ? _outstanding : CheckedTotal) - CreditTotal - AppliedAmount);
    public string RemainingText => $"₱{RemainingAmount.ToString("N2", CultureInfo.InvariantCulture)}";
    /// <summary>
    /// Remaining and change are never shown together; remaining appears only when a cap exists and
    /// there is no change.
    /// </summary>
    public bool ShowRemaining => HasCap && !ShowChange;
    /// <summary>
    /// Treats anything up to half a centavo as settled.
    /// </summary>
    public bool RemainingIsZero => RemainingAmount <= 0.005m;

    // ----- credit-note lane -----
    // Credits apply against a single invoice, so they're only
    // offered when exactly one invoice is checked. "Fully covered" = the credit
    // notes alone settle it: no payment method, no amount, save with just credits.
    SelectablePayableInvoice? SingleInvoice =>
        !ApplyAll && Checked.Count == 1 ? Checked[0] : null;
    decimal SingleDue => SingleInvoice?.Invoice.AmountDue ?? 0m;

    public ObservableCollection<SelectableCreditNote> CreditNotes { get; } = new();
    /// <summary>
    /// Id of the invoice whose credit notes are currently listed. Async fetches check it to drop
    /// results for a selection that has since moved on.
    /// </summary>
    string? _creditInvoiceId;

    public decimal CreditTotal =>
        CreditNotes.Where(c => c.IsSelected).Sum(c => c.ApplyValue);
    public bool HasCredits => CreditNotes.Count > 0;
    public bool ShowCreditApplied => CreditTotal > 0m;
    public string CreditAppliedText => $"− ₱{CreditTotal.ToString("N2", CultureInfo.InvariantCulture)}";
    /// <summary>
    /// Example: for an invoice due 800, selected credits of 800 make this true. So do credits of
    /// 799.996, because of the 0.005 tolerance.
    /// </summary>
    public bool FullyCovered => SingleInvoice is not null
        && CreditTotal > 0m && CreditTotal >= SingleDue - 0.005m;
    // when credits alone cover the invoice there's no cash tendered — the whole
    // method picker is pointless. Any other payment shows it as usual.
    public bool ShowMethodPicker => !FullyCovered;
    public bool ShowBankDetails => IsBankOrCheck && !FullyCovered;

    /// <summary>
    /// Returns early when the single invoice id matches the last one, including null against null.
    /// Otherwise it clears the list and raises, then fetches. Only notes that are not expired and
    /// still have a remaining amount are kept.
    /// </summary>
    async Task SyncCreditNotesAsync()
    {
        var inv = SingleInvoice?.Invoice.Id;
        if (inv == _creditInvoiceId) return;          // same (or no) single invoice
        _creditInvoiceId = inv;
        CreditNotes.Clear();
        RaiseCreditProps();
        if (inv is null) return;
        try
        {
            var list = await _api.GetInvoiceApplicableCreditsAsync(inv);
            // A newer selection has replaced _creditInvoiceId during the await, so these results
            // are discarded.
            if (_creditInvoiceId != inv) return;      // selection moved on while fetching
            foreach (var c in list.Where(c => !c.IsExpired && c.RemainingAmount > 0))
                CreditNotes.Add(new SelectableCreditNote(c, OnCreditToggled, OnCreditAmountEdited));
        }
        catch (Exception) { }
        RaiseCreditProps();
    }

    /// <summary>
    /// Example: for an invoice due 1,000, with other notes already set to 300 and this note holding
    /// 900, the prefill is min(900, 700) = 700, written as "700.00". The silent setter keeps
    /// OnCreditAmountEdited from running on the prefill.
    /// </summary>
    void OnCreditToggled(SelectableCreditNote note)
    {
        if (note.IsSelected)
        {
            // pre-fill with what's still owed
            var usedByOthers = CreditNotes.Where(c => c != note && c.IsSelected).Sum(c => c.ApplyValue);
            var fill = Math.Min(note.Credit.RemainingAmount, Math.Max(0m, SingleDue - usedByOthers));
            note.SetAmountSilently(fill.ToString("0.00", CultureInfo.InvariantCulture));
        }
        else note.SetAmountSilently("");
        AfterCreditChange();
    }

    /// <summary>
    /// Caps a typed amount at the smaller of the note's remaining value and the invoice due. For
    /// example, typing 1,500 against a due of 500 becomes "500", since the "0.##" format drops
    /// trailing zeros.
    /// </summary>
    void OnCreditAmountEdited(SelectableCreditNote note)
    {
        var max = Math.Min(note.Credit.RemainingAmount, SingleDue);
        if (note.ApplyValue > max)
            note.SetAmountSilently(max.ToString("0.##", CultureInfo.InvariantCulture));
        AfterCreditChange();
    }

    void AfterCreditChange()
    {
        // only the derived credit/coverage values need refreshing.
        RaiseCreditProps();
    }

    /// <summary>
    /// Tender values are refreshed as well, because PayableCap and RemainingAmount both subtract
    /// CreditTotal.
    /// </summary>
    void RaiseCreditProps()
    {
        OnPropertyChanged(nameof(CreditTotal));
        OnPropertyChanged(nameof(HasCredits));
        OnPropertyChanged(nameof(ShowCreditApplied));
        OnPropertyChanged(nameof(CreditAppliedText));
        OnPropertyChanged(nameof(FullyCovered));
        OnPropertyChanged(nameof(ShowMethodPicker));
        OnPropertyChanged(nameof(ShowBankDetails));
        OnSaveStateChanged();
        OnTenderChanged();
    }

    public DateTime? PaymentDate
    {
        get => _paymentDate;
        set { if (SetProperty(ref _paymentDate, value)) OnSaveStateChanged(); }
    }

    PaymentMethod? _selectedMethod;
    /// <summary>
    /// Only ever incremented, and watched by the view to move focus.
    /// </summary>
    int _focusAmount;

    public PaymentMethod? SelectedMethod
    {
        get => _selectedMethod;
        set
        {
            if (!SetProperty(ref _selectedMethod, value)) return;
            OnPropertyChanged(nameof(IsBankOrCheck));
            OnPropertyChanged(nameof(IsCheck));
            OnPropertyChanged(nameof(ShowBankDetails));
            OnPropertyChanged(nameof(RequiresReference));
            OnPropertyChanged(nameof(ShowsReference));
            OnPropertyChanged(nameof(ReferenceLabel));
            OnSaveStateChanged();
            // Picking a method sends the caret to the Amount box, including the first pick made
            // during InitializeAsync.
            FocusAmount++;     // view moves the caret to the Amount box
        }
    }

    // Monotonic counter — the Amount box begins its UI-thread-async focus chain
    // every time it increments. A counter, unlike a bool, has no same-value set
    // to suppress and no dependence on the exact order the view's handlers run.
    public int FocusAmount
    {
        get => _focusAmount;
        set => SetProperty(ref _focusAmount, value);
    }

    /// <summary>
    /// Matches method types "bank" and "check" exactly. A null method matches neither.
    /// </summary>
    public bool IsBankOrCheck => SelectedMethod?.Type is "bank" or "check";
    public bool IsCheck => SelectedMethod?.Type == "check";

    public string ReferenceNo
    {
        get => _referenceNo;
        set { if (SetProperty(ref _referenceNo, value)) OnSaveStateChanged(); }
    }

    /// <summary>
    /// True for any type other than cash or check, including when no method is selected.
    /// </summary>
    public bool ShowsReference => SelectedMethod?.Type is not ("cash" or "check");
    /// <summary>
    /// A reference is required only when some money is applied, so a payment made only with credits
    /// never needs one.
    /// </summary>
    public bool RequiresReference => AppliedAmount > 0m && SelectedMethod?.Type is not ("cash" or "check");
    public string ReferenceLabel => RequiresReference ? "Reference No. *" : "Reference No.";

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }
    public string BankName
    {
        get => _bankName;
        set => SetProperty(ref _bankName, value);
    }
    public string AccountName
    {
        get => _accountName;
        set => SetProperty(ref _accountName, value);
    }
    public string AccountNumber
    {
        get => _accountNumber;
        set => SetProperty(ref _accountNumber, value);
    }
    public string CheckNumber
    {
        get => _checkNumber;
        set => SetProperty(ref _checkNumber, value);
    }
    public DateTime? CheckDate
    {
        get => _checkDate;
        set => SetProperty(ref _checkDate, value);
    }

    /// <summary>
    /// Example: tendering 500 needs a selected method. Tendering nothing is allowed only with
    /// selected credits. A bank transfer with money applied also needs a non-blank reference.
    /// </summary>
    public override bool CanSave =>
        !IsSaving && PaymentDate.HasValue
        && (ApplyAll || CheckedCount > 0)
        && (Tendered > 0m ? SelectedMethod is not null : CreditTotal > 0m)
        && (!RequiresReference || !string.IsNullOrWhiteSpace(ReferenceNo));

    async Task SaveImpl()
    {
        // cash tendered covers the invoice; credits (single-invoice only) cover the
        // rest. Any cash left over after the invoice is settled becomes change —
        // cash_tendered is only sent when there is change and the method is not bank/check.
        decimal? cashTendered = IsBankOrCheck || ChangeAmount <= 0m ? null : Tendered;
        // Bank details are sent only for bank or check payments that apply money, and are null
        // when every field is blank.
        BankDetailsPayload? bank = IsBankOrCheck && AppliedAmount > 0m ? BuildBankDetails() : null;
        var date = PaymentDate?.ToString("yyyy-MM-dd");
        var reference = ShowsReference && !string.IsNullOrWhiteSpace(ReferenceNo)
            ? ReferenceNo.Trim() : null;
        var note = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();

        var chosen = Checked;
        // All mode sends null invoice ids and lets the allocation settle open invoices. Two or
        // more ticked rows send their ids, and no credit applications go on this path.
        if (ApplyAll || chosen.Count > 1)
        {
            // multi-invoice lane: the per-invoice credit rows are single-invoice
            // by contract, so this path sends none.
            var applied = await _api.AllocatePaymentAsync(_customerId, new AllocatePaymentRequest
            {
                Amount = AppliedAmount,
                CashTendered = cashTendered,
                InvoiceIds = ApplyAll ? null : chosen.Select(i => i.Invoice.Id).ToList(),
                PaymentMethodId = SelectedMethod?.Id,
                PaymentDate = date,
                ReferenceNo = reference,
                Notes = note,
                BankDetails = bank,
            });
            // The allocation can return several payments; their non-blank ids become PaymentIds.
            PaymentIds = applied.Select(p => p.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            return;
        }

        // Single-invoice path: only ticked notes with a positive amount are sent, and a null list
        // is sent when there are none.
        var creditApps = CreditNotes
            .Where(c => c.IsSelected && c.ApplyValue > 0)
            .Select(c => new CreditApplicationPayload { CreditNoteId = c.Credit.Id, Amount = c.ApplyValue })
            .ToList();
        var applied2 = await _api.ApplyPaymentAsync(chosen[0].Invoice.Id, new ApplyPaymentRequest
        {
            Amount = AppliedAmount,
            CashTendered = cashTendered,
            CreditApplications = creditApps.Count > 0 ? creditApps : null,
            PaymentMethodId = AppliedAmount > 0m ? SelectedMethod?.Id : null,
            PaymentDate = date,
            ReferenceNo = reference,
            Notes = note,
            BankDetails = bank,
        });
        // Records the one returned id, or nothing when it is blank.
        PaymentIds = !string.IsNullOrWhiteSpace(applied2.Id) ? new[] { applied2.Id } : Array.Empty<string>();
    }

    // Cheque fields count only for cheque payments; an all-blank panel is sent as null.
    BankDetailsPayload? BuildBankDetails()
    {
        var details = new BankDetailsPayload
        {
            BankName = Blank(BankName),
            AccountName = Blank(AccountName),
            AccountNumber = Blank(AccountNumber),
            CheckNumber = IsCheck ? Blank(CheckNumber) : null,
            CheckDate = IsCheck ? CheckDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
        };
        return details.BankName == null && details.AccountName == null && details.AccountNumber == null
               && details.CheckNumber == null && details.CheckDate == null
            ? null
            : details;
    }

    /// <summary>
    /// Maps null, empty or whitespace to null, and trims anything else.
    /// </summary>
    static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}

/// <summary>
/// Wraps a payable invoice as a tickable row. A user tick calls back into the owner only when the
/// value actually changes.
/// </summary>
public class SelectablePayableInvoice : ViewModelBase
{
    readonly Action _onChanged;
    public SelectablePayableInvoice(PayableInvoice invoice, Action onChanged)
    {
        Invoice = invoice;
        _onChanged = onChanged;
    }
    public PayableInvoice Invoice { get; }

    bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (SetProperty(ref _isSelected, value)) _onChanged(); }
    }
    /// <summary>
    /// Changes the tick without calling the owner's callback. It is used for locked rows and for
    /// bulk unticking.
    /// </summary>
    public void SetSelectedSilently(bool value) => SetProperty(ref _isSelected, value);
    public bool IsLocked { get; init; }                          // true → read-only badge, fixed selection
    public bool ShowCheckBox => !IsLocked;
    public string RowTitle => Invoice.InvoiceNo;
    public string RowMeta => Invoice.RowMeta;
    public string DueText => "₱" + Invoice.AmountDue.ToString("N2", CultureInfo.InvariantCulture);
}

/// <summary>
/// Wraps a credit note as a tickable row with an editable amount. Ticking raises ShowAmount before
/// handing the row to the owner's toggle callback.
/// </summary>
public class SelectableCreditNote : ViewModelBase
{
    readonly Action<SelectableCreditNote> _onToggled;
    readonly Action<SelectableCreditNote> _onAmountEdited;
    bool _isSelected;
    string _applyAmount = "";

    public SelectableCreditNote(ApplicableCredit credit,
        Action<SelectableCreditNote> onToggled, Action<SelectableCreditNote> onAmountEdited)
    {
        Credit = credit;
        _onToggled = onToggled;
        _onAmountEdited = onAmountEdited;
    }

    public ApplicableCredit Credit { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (SetProperty(ref _isSelected, value)) { OnPropertyChanged(nameof(ShowAmount)); _onToggled(this); } }
    }
    public bool ShowAmount => _isSelected;

    public string ApplyAmount
    {
        get => _applyAmount;
        // A user edit calls the owner's callback only on a real change. The owner may then rewrite
        // the text through SetAmountSilently, which does not call back.
        set { if (SetProperty(ref _applyAmount, value)) _onAmountEdited(this); }
    }
    public void SetAmountSilently(string value) => SetProperty(ref _applyAmount, value);

    /// <summary>
    /// Parsed with invariant number style, so "1,250.50" gives 1250.50. Empty or unparsable text
    /// counts as zero.
    /// </summary>
    public decimal ApplyValue =>
        decimal.TryParse(_applyAmount, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

    public string RowTitle => Credit.CreditNoteNo ?? "Credit note";
    public string AvailableText => $"Available: ₱{Credit.RemainingAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}";
    /// <summary>
    /// Appends the formatted expiry to the reason when ExpiryDate parses with the invariant
    /// culture; otherwise it shows the reason alone.
    /// </summary>
    public string RowMeta
    {
        get
        {
            var reason = Credit.ReasonLabel ?? "";
            return System.DateTime.TryParse(Credit.ExpiryDate, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.None, out var expiry)
                ? reason + " · Expires " + Seldarix.Terminal.Core.Formatting.DateFmt.Date(expiry)
                : reason;
        }
    }
}
