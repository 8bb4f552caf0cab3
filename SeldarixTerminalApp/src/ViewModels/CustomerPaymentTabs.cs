/*
 * Maps payment, check-collection, credit-log and credit-note DTOs into immutable display rows,
 * using "—" where a value is missing. It also hosts two customer tabs built on those rows. The
 * payments tab lists the first 15 check collections and opens a detail panel. That panel refetches
 * the full collection by its first payment id, and each new open or close cancels any earlier
 * fetch. The credit-notes tab lists notes with an available balance and shows either a create
 * dialog or a void confirmation through ActiveDialog. After a successful create or void it reloads
 * and then calls the owner's onChanged callback.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Payment row with check details. Shared domain display logic, so it lives in the
/// App layer rather than in Views (row models must not expose Core.Api types or
/// compute domain text in code-behind).
/// </summary>
public class PaymentRow
{
    public PaymentRow(Payment p)
    {
        Id = p.Id;
        PaymentNo = p.PaymentNo ?? "—";
        InvoiceNo = p.Invoice?.InvoiceNo ?? "—";
        Amount = CustFmt.Money(p.Amount);
        Method = p.PaymentMethod?.Name ?? "—";
        ReferenceNo = string.IsNullOrWhiteSpace(p.ReferenceNo) ? "—" : p.ReferenceNo;
        Date = CustFmt.Date(p.PaymentDate);
        Status = p.Status ?? "";
        BankName = p.CheckPayment?.BankName ?? "—";
        AccountName = p.CheckPayment?.AccountName ?? "—";
        AccountNumber = p.CheckPayment?.AccountNumber ?? "—";
        CheckNumber = p.CheckPayment?.CheckNumber ?? "—";
        // The pattern binds the check date only when it is non-null; otherwise the placeholder is
        // shown.
        CheckDate = p.CheckPayment?.CheckDate is DateTime checkDate ? CustFmt.Date(checkDate) : "—";
        var applied = p.Amount;
        var checkAmount = p.CheckPayment?.CheckAmount;
        // HasCheckAmount is true only for a positive check amount, so null or zero hides it.
        // CheckAmount text still formats a zero amount and uses "—" only for null.
        HasCheckAmount = checkAmount is > 0m;
        CheckAmount = checkAmount is decimal amount ? CustFmt.Money(amount) : "—";
        // Change is the check amount minus the applied amount, floored at zero. For example, a
        // check of 5,000 applied as 4,200 gives 800 and HasChange true, while a payment with no
        // check gives 0 − amount, which is negative, so Change formats 0.
        var change = (checkAmount ?? 0m) - applied;
        HasChange = change > 0m;
        Change = CustFmt.Money(change > 0m ? change : 0m);
    }

    public string Id { get; }
    public string PaymentNo { get; }
    public string InvoiceNo { get; }
    public string Amount { get; }
    public string Method { get; }
    public string ReferenceNo { get; }
    public string Date { get; }
    public string Status { get; }
    public string BankName { get; }
    public string AccountName { get; }
    public string AccountNumber { get; }
    public string CheckNumber { get; }
    public string CheckDate { get; }
    public string CheckAmount { get; }
    public bool HasCheckAmount { get; }
    public string Change { get; }
    public bool HasChange { get; }
}

/// <summary>Credit-note history row. Mapped here so the view never formats domain dates.</summary>
public class CreditLogRow
{
    public CreditLogRow(CreditLog l)
    {
        // Unlike the value fields, a missing field name or changer becomes an empty string rather
        // than "—".
        Field = l.FieldChanged ?? "";
        OldValue = l.OldValue ?? "—";
        NewValue = l.NewValue ?? "—";
        Reason = string.IsNullOrWhiteSpace(l.Reason) ? "—" : l.Reason;
        ChangedBy = l.ChangedBy?.FullName ?? "";
        Date = CustFmt.DateTime(l.CreatedAt);
    }

    public string Field { get; }
    public string OldValue { get; }
    public string NewValue { get; }
    public string Reason { get; }
    public string ChangedBy { get; }
    public string Date { get; }
}

/// <summary>
/// Payments tab — check collections with a detail panel.
/// </summary>
public class CustomerCheckPaymentsTabViewModel : CustomerTabBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _customerId;
    /// <summary>
    /// Token source of the latest detail fetch. OpenDetail replaces it whenever it fetches, and
    /// both a newer OpenDetail and CloseDetail cancel it.
    /// </summary>
    private CancellationTokenSource? _detailCts;

    public ObservableCollection<CheckCollectionRow> Rows { get; } = new();

    private CheckCollectionRow? _detail;
    private bool _isDetailOpen;
    private bool _isDetailLoading;
    private string _detailError = "";

    public CustomerCheckPaymentsTabViewModel(SeldarixApiClient api, string customerId)
    {
        _api = api;
        _customerId = customerId;
        ViewCommand = new RelayCommand(p => OpenDetail(p as CheckCollectionRow));
        CloseDetailCommand = new RelayCommand(_ => CloseDetail());
    }

    public override string Title => "Payments";

    /// <summary>
    /// Computed from Rows and the loading and error state, and never notified by Rows changes, so
    /// LoadAsync raises it explicitly once loading ends.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && !IsLoading && !HasError;

    public CheckCollectionRow? Detail
    {
        get => _detail;
        private set
        {
            if (SetProperty(ref _detail, value))
                OnPropertyChanged(nameof(HasDetailContent));
        }
    }

    public bool IsDetailOpen
    {
        get => _isDetailOpen;
        private set
        {
            if (SetProperty(ref _isDetailOpen, value))
                OnPropertyChanged(nameof(HasDetail));
        }
    }

    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set
        {
            if (SetProperty(ref _isDetailLoading, value))
                OnPropertyChanged(nameof(HasDetailContent));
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
        }
    }

    public bool HasDetailError => _detailError.Length > 0;
    public bool HasDetail => _isDetailOpen; // shell's "any detail" signal — open covers loading + content
    /// <summary>
    /// True only when a row is present, loading has finished and there is no error; each of the
    /// three setters raises this property so the panel switches correctly.
    /// </summary>
    public bool HasDetailContent => _detail is not null && !_isDetailLoading && !HasDetailError;

    public ICommand ViewCommand { get; }
    public ICommand CloseDetailCommand { get; }

    /// <summary>
    /// async void because a command calls it; every failure is caught inside, so nothing escapes to
    /// the dispatcher.
    /// </summary>
    private async void OpenDetail(CheckCollectionRow? row)
    {
        if (row is null) return;

        // When the row has no usable payment id, the list row itself is shown as the detail
        // without a fetch, and any earlier pending fetch is left running.
        var paymentId = row.PaymentIds.FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        if (string.IsNullOrWhiteSpace(paymentId))
        {
            Detail = row;
            DetailError = "";
            IsDetailLoading = false;
            IsDetailOpen = true;
            return;
        }

        // The previous fetch is cancelled before a new source is made. The local cts is what the
        // await and the finally block check, so a stale call tests its own token rather than the
        // field.
        _detailCts?.Cancel();
        var cts = new CancellationTokenSource();
        _detailCts = cts;

        // Detail is cleared so the panel shows the loading state instead of the previously viewed
        // collection.
        Detail = null;
        DetailError = "";
        IsDetailLoading = true;
        IsDetailOpen = true;

        try
        {
            var full = await _api.GetPaymentCollectionForPaymentAsync(paymentId, cts.Token);
            // Drops a result that arrives after cancellation, so a slower older request can never
            // overwrite a newer detail or a closed panel.
            if (cts.Token.IsCancellationRequested) return;
            Detail = new CheckCollectionRow(full);
        }
        catch (OperationCanceledException)
        {
            /* superseded by a newer View or navigation */
        }
        catch (SeldarixApiException ex)
        {
            DetailError = ex.Message;
        }
        catch (Exception)
        {
            DetailError = "Couldn't load the payment details.";
        }
        finally
        {
            // A cancelled fetch leaves IsDetailLoading to whatever cancelled it: a newer
            // OpenDetail has already set it true, and CloseDetail sets it false.
            if (!cts.Token.IsCancellationRequested)
            {
                IsDetailLoading = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public void CloseDetail()
    {
        // Cancelling makes any pending fetch skip both its result and its finally-block updates,
        // so closing cannot be undone by a late response.
        _detailCts?.Cancel();
        IsDetailOpen = false;
        IsDetailLoading = false;
        DetailError = "";
        Detail = null;
    }

    protected override async Task LoadAsync()
    {
        // Each load closes the panel first so it never shows a collection from the previous list.
        CloseDetail();
        IsLoading = true;
        Error = "";
        try
        {
            var page = await _api.GetCustomerPaymentCollectionsAsync(_customerId, 1, 15);
            Rows.Clear();
            foreach (var c in page.Data) Rows.Add(new CheckCollectionRow(c));
        }
        catch (SeldarixApiException ex)
        {
            Error = ex.Message;
        }
        catch (Exception)
        {
            Error = "Couldn't load payments.";
        }
        finally
        {
            IsLoading = false;
            // IsEmpty depends on IsLoading, so it is raised after IsLoading is set false, on
            // success and on failure alike.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }
}

/// Grouped payment row for check collections.
public class CheckCollectionRow
{
    public CheckCollectionRow(CheckCollection c)
    {
        BankName = string.IsNullOrWhiteSpace(c.BankName) ? "—" : c.BankName;
        AccountName = string.IsNullOrWhiteSpace(c.AccountName) ? "—" : c.AccountName;
        AccountNumber = string.IsNullOrWhiteSpace(c.AccountNumber) ? "—" : c.AccountNumber;
        CheckNumber = string.IsNullOrWhiteSpace(c.CheckNumber) ? "—" : c.CheckNumber;
        CheckDate = c.CheckDate is DateTime checkDate ? CustFmt.Date(checkDate) : "—";
        Date = CustFmt.Date(c.PaymentDate);
        CreatedAt = CustFmt.DateTime(c.CreatedAt);
        Method = c.PaymentMethod?.Name ?? "—";
        // Company name wins. Otherwise first and last name are joined and trimmed, and a null part
        // joins as an empty string, so FirstName "A" with LastName null gives "A"; both missing
        // gives "—".
        CustomerName = !string.IsNullOrWhiteSpace(c.Customer?.CompanyName)
            ? c.Customer!.CompanyName!
            : ((c.Customer?.FirstName + " " + c.Customer?.LastName).Trim() is { Length: > 0 } n ? n : "—");
        // Falls back to the first allocation's payment number when the collection has no number of
        // its own.
        CollectionRef = !string.IsNullOrWhiteSpace(c.CollectionNo)
            ? c.CollectionNo!
            : (c.Allocations.Count > 0 && !string.IsNullOrWhiteSpace(c.Allocations[0].PaymentNo)
                ? c.Allocations[0].PaymentNo!
                : "—");
        // Any one of check number, bank or account number is enough; account name alone does not
        // count as check detail.
        HasCheckDetail = !string.IsNullOrWhiteSpace(c.CheckNumber)
                         || !string.IsNullOrWhiteSpace(c.BankName)
                         || !string.IsNullOrWhiteSpace(c.AccountNumber);
        CheckTotal = CustFmt.Money(c.CheckTotal);
        AppliedTotal = CustFmt.Money(c.AppliedTotal);
        Change = CustFmt.Money(c.Change);
        HasChange = c.Change > 0m;
        HasCredit = c.CreditNoteTotal > 0m;
        CashTotal = CustFmt.Money(c.CashTotal);
        CreditNoteTotal = CustFmt.Money(c.CreditNoteTotal);
        // Blank note numbers are skipped, so numbers "CN-1", null and "CN-2" give "CN-1, CN-2".
        CreditNoteRefs = string.Join(", ", c.CreditNotes.Select(n => n.Number).Where(n => !string.IsNullOrWhiteSpace(n)));
        InvoiceCount = c.InvoiceCount;
        InvoiceLabel = c.InvoiceCount == 1 ? "1 invoice" : $"{c.InvoiceCount} invoices";
        // The service's id list is used when non-empty; otherwise non-blank allocation payment ids
        // are used. OpenDetail fetches by the first non-blank entry.
        PaymentIds = c.PaymentIds.Count > 0
            ? c.PaymentIds
            : c.Allocations.Select(a => a.PaymentId).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();

        foreach (var a in c.Allocations)
            Allocations.Add(new CheckAllocationRow(a));
    }

    public ObservableCollection<CheckAllocationRow> Allocations { get; } = new();

    public IReadOnlyList<string> PaymentIds { get; }
    public string CollectionRef { get; }

    public bool HasCheckDetail { get; }
    public string BankName { get; }
    public string AccountName { get; }
    public string AccountNumber { get; }
    public string CheckNumber { get; }
    public string CheckDate { get; }
    public string Date { get; }
    public string CreatedAt { get; }
    public string Method { get; }
    public string CustomerName { get; }
    public string CheckTotal { get; }
    public string AppliedTotal { get; }
    public string Change { get; }
    public bool HasChange { get; }
    public bool HasCredit { get; }
    public string CashTotal { get; }
    public string CreditNoteTotal { get; }
    public string CreditNoteRefs { get; }
    public int InvoiceCount { get; }
    public string InvoiceLabel { get; }
}

public class CheckAllocationRow
{
    public CheckAllocationRow(CheckAllocation a)
    {
        // An allocation with no invoice number is labelled "On-account".
        InvoiceNo = string.IsNullOrWhiteSpace(a.InvoiceNo) ? "On-account" : a.InvoiceNo;
        PaymentNo = string.IsNullOrWhiteSpace(a.PaymentNo) ? "—" : a.PaymentNo;
        Date = CustFmt.Date(a.PaymentDate);
        Amount = CustFmt.Money(a.Amount);
    }

    public string InvoiceNo { get; }
    public string PaymentNo { get; }
    public string Date { get; }
    public string Amount { get; }
}

/// <summary>Credit notes shell — list + create flow + void confirmation.</summary>
public class CustomerCreditNotesTabViewModel : CustomerTabBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly string _customerId;
    /// <summary>
    /// Invoked after a successful create or void, once this tab's own reload has completed.
    /// </summary>
    private readonly Action _onChanged;
    private readonly Action<string, ToastSeverity>? _notify;

    public ObservableCollection<CreditNoteRow> Rows { get; } = new();
    public string AvailableBalance { get; private set; } = "₱0.00";

    public CustomerCreditNotesTabViewModel(SeldarixApiClient api, ApiUser user, string customerId,
        Action onChanged, Action<string, ToastSeverity>? notify = null)
    {
        _api = api; _user = user; _customerId = customerId; _onChanged = onChanged; _notify = notify;
        // Gated only by the "credit_notes.create" permission; unlike the loyalty adjust command it
        // does not wait for data.
        CreateCommand = new RelayCommand(_ => OpenCreate(), _ => CanCreate);
        // No CanExecute, so the command is always enabled; parameters other than a CreditNoteRow
        // are ignored.
        AskVoidCommand = new RelayCommand(p =>
        {
            if (p is CreditNoteRow r) OpenVoid(r);
        });
    }

    public override string Title => "Credit Notes";
    public bool CanCreate => _user.HasPermission("credit_notes.create");

    /// <summary>
    /// The create dialog takes precedence when both dialogs are set.
    /// </summary>
    public object? ActiveDialog => (object?)_create ?? _voidConfirm;

    public ICommand CreateCommand { get; }
    public ICommand AskVoidCommand { get; }
    public int Count { get; private set; }
    public bool IsEmpty => Rows.Count == 0 && !IsLoading && !HasError;

    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";
        try
        {
            var resp = await _api.GetCustomerCreditNotesAsync(_customerId);
            Rows.Clear();
            foreach (var n in resp.Data) Rows.Add(new CreditNoteRow(n));
            Count = resp.Data.Count;
            // Prefers the service's summary total. Without a summary it sums RemainingValue over
            // usable rows only, so an active note with 500 left plus an expired note with 300 left
            // gives 500.
            AvailableBalance = CustFmt.Money(resp.Summary?.TotalAvailable
                                             ?? Rows.Where(r => r.IsUsable).Sum(r => r.RemainingValue));
            OnPropertyChanged(nameof(AvailableBalance));
            OnPropertyChanged(nameof(Count));
        }
        catch (SeldarixApiException ex) { Error = ex.Message; }
        catch (Exception) { Error = "Couldn't load credit notes."; }
        finally { IsLoading = false; OnPropertyChanged(nameof(IsEmpty)); }
    }

    // ── Create ──
    private CreateCreditNoteViewModel? _create;
    public CreateCreditNoteViewModel? Create
    {
        get => _create;
        private set { if (SetProperty(ref _create, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenCreate()
    {
        var vm = new CreateCreditNoteViewModel(_api, _customerId);
        vm.Cancelled = () => { Create = null; };
        vm.Applied = async () =>
        {
            Create = null;
            await ReloadAsync();
            _onChanged();
            _notify?.Invoke("Credit note issued.", ToastSeverity.Success);
        };
        Create = vm;
    }

    // ── Void confirmation (reusable shell) ──
    private ConfirmDialogViewModel? _voidConfirm;
    public ConfirmDialogViewModel? VoidConfirm
    {
        get => _voidConfirm;
        private set { if (SetProperty(ref _voidConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenVoid(CreditNoteRow target)
    {
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Void credit note?",
            Message = "This voids the note and reverses all of its applications. This cannot be undone.",
            InputWatermark = "Reason for voiding (min. 5 characters)",
            RequiresInput = true,
            MinInputLength = 5,
            ConfirmLabel = "Void",
            Destructive = true
        };
        confirm.Cancel = () => { VoidConfirm = null; };
        // The task is discarded deliberately; VoidAsync catches its own failures and reports them
        // on the dialog.
        confirm.Confirm = () => _ = VoidAsync(target, confirm);
        VoidConfirm = confirm;
    }

    private async Task VoidAsync(CreditNoteRow target, ConfirmDialogViewModel confirm)
    {
        // The busy flag drops repeated confirm clicks while a void request is still pending.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            // Sends the trimmed reason text. On failure the dialog stays open with the error
            // message so the user can retry.
            await _api.VoidCreditNoteAsync(target.Id,
                new VoidCreditNoteRequest { VoidReason = confirm.Input.Trim() });
            VoidConfirm = null;
            await ReloadAsync();
            _onChanged();
        }
        catch (SeldarixApiException ex) { confirm.ErrorMessage = ex.Message; }
        catch (Exception) { confirm.ErrorMessage = "Couldn't void that credit note."; }
        finally { confirm.IsBusy = false; }
    }
}

/// Credit note display row — mapped once from the DTO; UI binds to these strings/props.
public class CreditNoteRow
{
    public CreditNoteRow(CreditNote c)
    {
        Id = c.Id;
        CreditNoteNo = string.IsNullOrWhiteSpace(c.CreditNoteNo) ? "—" : c.CreditNoteNo;
        // Falls back to the nested customer's id, then to an empty string.
        CustomerId = c.CustomerId ?? c.Customer?.Id ?? "";
        CustomerName = c.Customer?.DisplayName is { Length: > 0 } name ? name : "—";
        // Normalised to trimmed lower case so the status comparisons below match regardless of
        // case or padding.
        Status = c.Status?.Trim().ToLowerInvariant() ?? "";
        // The service's expiry flag wins over a status that still reads active.
        IsExpired = c.IsExpired || Status == "expired";
        // Expiry overrides every status except voided, so an "active" note flagged expired shows
        // "Expired". Unknown statuses get a blue token with the first letter capitalised and
        // underscores spaced, so "on_hold" becomes "On hold".
        var shown = IsExpired && Status != "voided" ? "expired" : Status;
        (StatusLabel, StatusTitle, StatusToken) = shown switch
        {
            "active" => ("Active", "Active", "green"),
            "partially_applied" => ("Partial", "Partially Applied", "amber"),
            "fully_applied" => ("Applied", "Fully Applied", "neutral"),
            "expired" => ("Expired", "Expired", "neutral"),
            "voided" => ("Voided", "Voided", "red"),
            "" => ("—", "—", "neutral"),
            _ => (char.ToUpperInvariant(shown[0]) + shown[1..].Replace('_', ' '),
                  char.ToUpperInvariant(shown[0]) + shown[1..].Replace('_', ' '), "blue"),
        };
        AmountValue = c.Amount;
        RemainingValue = c.RemainingAmount;
        Reason = CreditNoteReasons.Label(c.Reason ?? "");
        IssueDate = CustFmt.Date(c.IssueDate);
        HasExpiry = c.ExpiryDate.HasValue;
        ExpiryDate = CustFmt.Date(c.ExpiryDate);
        Amount = CustFmt.Money(c.Amount);
        Remaining = CustFmt.Money(c.RemainingAmount);
        HasRemaining = c.RemainingAmount > 0;
        // Only an unexpired active or partly applied note with money left can still be applied.
        IsUsable = !IsExpired && Status is ("active" or "partially_applied") && HasRemaining;
        // Any note not already voided can be voided, including expired and fully applied ones.
        CanVoid = Status != "voided";
    }

    public string Id { get; }
    public string CreditNoteNo { get; }
    public string CustomerId { get; }
    public string CustomerName { get; }
    public string Status { get; }
    public string StatusLabel { get; }
    public string StatusTitle { get; }
    public string StatusToken { get; }
    /// <summary>Numeric amount, for sorting/highlighting — `Amount` is money-formatted.</summary>
    public decimal AmountValue { get; }
    public decimal RemainingValue { get; }
    public string Reason { get; }
    public string IssueDate { get; }
    public bool HasExpiry { get; }
    public string ExpiryDate { get; }
    public string Amount { get; }
    public string Remaining { get; }
    public bool HasRemaining { get; }
    public bool IsExpired { get; }
    public bool IsUsable { get; }
    public bool CanVoid { get; }
}
