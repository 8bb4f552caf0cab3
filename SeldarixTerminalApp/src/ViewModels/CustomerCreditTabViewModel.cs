/*
 * Backs a customer's credit and receivables tab. LoadAsync fetches the credit account and recent
 * ledger entries, formats the summary, aging and ledger values, then raises their change
 * notifications in one batch. Payments, logs and the date-ranged statement load lazily the first
 * time their sub-tab is chosen. The edit-credit, hold, adjustment and reversal actions each open
 * their own dialog view model, exposed through ActiveDialog. After a successful apply the dialog
 * closes, the tab reloads and the owner's onChanged callback runs. Statement loads carry a request
 * counter so that only the newest response is applied. LedgerRow turns each ledger entry into
 * display strings once, at construction.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Credit & AR pane: limit, usage, aging, credit hold, ledger with reversal.</summary>
public class CustomerCreditTabViewModel : CustomerTabBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly string _customerId;

    public override string Title => "Credit & AR";
    /// <summary>
    /// Checked on every call rather than cached, and used by the CanExecute of the edit, hold and
    /// adjust commands.
    /// </summary>
    public bool CanManage => _user.HasPermission("customers.update");

    // Summary
    public string OutstandingText { get; private set; } = "";
    public string CreditLimitText { get; private set; } = "";
    public string AvailableCreditText { get; private set; } = "";
    public string TermsText { get; private set; } = "";
    public string InterestText { get; private set; } = "";
    public bool OnHold { get; private set; }
    /// <summary>
    /// Has no notification of its own; RaiseSummaryChanged raises it next to OnHold so the button
    /// label flips with the hold state.
    /// </summary>
    public string HoldButtonText => OnHold ? "Lift credit hold" : "Place on credit hold";
    private bool _manageMenuOpen;
    public bool ManageMenuOpen
    {
        get => _manageMenuOpen;
        set => SetProperty(ref _manageMenuOpen, value);
    }
    /// <summary>
    /// Percentage of the credit limit in use, clamped to 0–100. For example, balance 750 and limit
    /// 1000 give 75, and balance 1200 gives 100. When there is no limit (limit 0 or less) the value
    /// is 0.
    /// </summary>
    public double CreditUsage { get; private set; }

    // Aging
    public string AgingCurrent { get; private set; } = "";
    public string Aging1To30 { get; private set; } = "";
    public string Aging31To60 { get; private set; } = "";
    public string Aging61To90 { get; private set; } = "";
    public string AgingOver90 { get; private set; } = "";
    /// <summary>
    /// Every weight starts at one star so the aging bar splits evenly until CustFmt.Weight replaces
    /// the weights after a load.
    /// </summary>
    public GridLength AgingCurrentWeight { get; private set; } = new GridLength(1, GridUnitType.Star);
    public GridLength Aging1To30Weight { get; private set; } = new GridLength(1, GridUnitType.Star);
    public GridLength Aging31To60Weight { get; private set; } = new GridLength(1, GridUnitType.Star);
    public GridLength Aging61To90Weight { get; private set; } = new GridLength(1, GridUnitType.Star);
    public GridLength AgingOver90Weight { get; private set; } = new GridLength(1, GridUnitType.Star);

    // Sub-tabs
    private string _subTab = "ledger";
    public string SubTab
    {
        get => _subTab;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the current sub-tab
            // again neither re-raises the visibility flags nor triggers a load.
            if (!SetProperty(ref _subTab, value)) return;
            OnPropertyChanged(nameof(ShowLedger));
            OnPropertyChanged(nameof(ShowAging));
            OnPropertyChanged(nameof(ShowStatement));
            OnPropertyChanged(nameof(ShowPayments));
            OnPropertyChanged(nameof(ShowLogs));
            // These loads are not awaited, and each loader catches its own exceptions. Payments
            // and logs load only while their list is empty, so a filled list is not refreshed by
            // switching tabs. The statement loads only if it is neither loaded nor already
            // loading.
            if (value == "payments" && Payments.Count == 0) LoadPaymentsAsync();
            if (value == "logs" && Logs.Count == 0) LoadLogsAsync();
            if (value == "statement" && !StatementLoaded && !IsStatementLoading) LoadStatementAsync();
        }
    }
    public bool ShowLedger => _subTab == "ledger";
    public bool ShowAging => _subTab == "aging";
    public bool ShowStatement => _subTab == "statement";
    public bool ShowPayments => _subTab == "payments";
    public bool ShowLogs => _subTab == "logs";

    // Ledger
    public ObservableCollection<LedgerRow> Ledger { get; } = new();
    /// <summary>
    /// Includes HasError so that an error message is not paired with an empty-state placeholder.
    /// LoadAsync's finally raises this flag because it depends on IsLoading and HasError.
    /// </summary>
    public bool IsLedgerEmpty => Ledger.Count == 0 && !IsLoading && !HasError;

    // Payments (received)
    public ObservableCollection<PaymentRow> Payments { get; } = new();
    public bool IsPaymentsEmpty => Payments.Count == 0 && !IsPaymentsLoading && !HasError;
    private bool _isPaymentsLoading;
    public bool IsPaymentsLoading
    {
        get => _isPaymentsLoading;
        private set
        {
            // Raises IsPaymentsEmpty here because that flag depends on this loading state.
            if (SetProperty(ref _isPaymentsLoading, value)) OnPropertyChanged(nameof(IsPaymentsEmpty));
        }
    }

    // Logs
    public ObservableCollection<CreditLogRow> Logs { get; } = new();
    public bool IsLogsEmpty => Logs.Count == 0 && !IsLogsLoading && !HasError;
    private bool _isLogsLoading;
    public bool IsLogsLoading
    {
        get => _isLogsLoading;
        private set
        {
            if (SetProperty(ref _isLogsLoading, value)) OnPropertyChanged(nameof(IsLogsEmpty));
        }
    }

    /// <summary>
    /// Callbacks supplied by the owner. onChanged runs after each successful mutation, and notify
    /// is optional, so every call to it is null-conditional.
    /// </summary>
    private readonly Action _onChanged;
    private readonly Action<string> _onReprintPayment;
    private readonly Action<CreditStatement> _onPrintStatement;
    private readonly Action<string, ToastSeverity>? _notify;
    /// <summary>
    /// Stays null until the first successful load. The manage commands' CanExecute checks it, which
    /// is what lets OpenEditCredit dereference it.
    /// </summary>
    private CreditAccount? _account;
    private CreditStatement? _statement;

    public ICommand EditCreditCommand { get; }
    public ICommand ReprintPaymentCommand { get; }
    public ICommand HoldCommand { get; }
    public ICommand AdjustCommand { get; }
    public ICommand SelectSubTabCommand { get; }
    public ICommand AskReverseCommand { get; }
    public ICommand StatementPresetCommand { get; }
    public ICommand PrintStatementCommand { get; }

    public CustomerCreditTabViewModel(
        SeldarixApiClient api,
        ApiUser user,
        string customerId,
        Action onChanged,
        Action<string> onReprintPayment,
        Action<CreditStatement> onPrintStatement,
        Action<string, ToastSeverity>? notify = null)
    {
        _api = api;
        _user = user;
        _customerId = customerId;
        _onChanged = onChanged;
        _onReprintPayment = onReprintPayment;
        _onPrintStatement = onPrintStatement;
        _notify = notify;
        // Each manage command closes the manage menu before opening its dialog, so the menu and
        // the dialog never show together.
        EditCreditCommand = new RelayCommand(_ => { ManageMenuOpen = false; OpenEditCredit(); }, _ => _account != null && CanManage);
        ReprintPaymentCommand = new RelayCommand(p =>
        {
            if (p is PaymentRow row) _onReprintPayment(row.Id);
        });
        HoldCommand = new RelayCommand(_ => { ManageMenuOpen = false; OpenHold(); }, _ => _account != null && CanManage);
        AdjustCommand = new RelayCommand(_ => { ManageMenuOpen = false; OpenAdjustment(); }, _ => _account != null && CanManage);
        // A null or non-string parameter falls back to the ledger sub-tab.
        SelectSubTabCommand = new RelayCommand(p => SubTab = p as string ?? "ledger");
        AskReverseCommand = new RelayCommand(p =>
        {
            if (p is LedgerRow row) OpenReverse(row);
        });
        // Any key that ApplyStatementPreset doesn't recognise, including the fallback here,
        // produces the this-month range.
        StatementPresetCommand = new RelayCommand(p => ApplyStatementPreset(p as string ?? "this_month"));
        // Printing needs a statement that has been fetched and is not being reloaded, plus the
        // customers.read permission.
        PrintStatementCommand = new RelayCommand(_ =>
        {
            if (_statement != null) _onPrintStatement(_statement);
        }, _ => _statement != null && !IsStatementLoading && _user.HasPermission("customers.read"));
    }

    /// <summary>
    /// The summary properties have private setters that raise no notifications. They are assigned
    /// quietly here and announced together by RaiseSummaryChanged. If the load fails, the earlier
    /// values stay on screen.
    /// </summary>
    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";
        try
        {
            var data = await _api.GetCreditAsync(_customerId);
            _account = data.Account;
            OutstandingText = CustFmt.Money(data.Account.Balance);
            // A limit of zero or less is shown as "No limit" rather than a money value.
            CreditLimitText = data.Account.CreditLimit > 0 ? CustFmt.Money(data.Account.CreditLimit) : "No limit";
            AvailableCreditText = CustFmt.Money(data.Account.AvailableCredit);
            TermsText = CustomerDetailViewModel.TermsLabel(data.Account.PaymentTerms);
            // The invariant culture keeps a dot separator, and "0.##" drops trailing zeros: 1.5
            // becomes "1.5%/mo" and 2 becomes "2%/mo".
            InterestText = data.Account.InterestRate.ToString("0.##", CultureInfo.InvariantCulture) + "%/mo";
            OnHold = data.Account.CreditHold;
            // The decimal ratio is computed first and then cast to double. Checking for a positive
            // limit beforehand keeps the division from ever dividing by zero.
            CreditUsage = data.Account.CreditLimit > 0
                ? Math.Clamp((double)(data.Account.Balance / data.Account.CreditLimit) * 100, 0, 100)
                : 0;

            // Aging can be null; every bucket is then passed to CustFmt as null.
            var aging = data.Account.Aging;
            AgingCurrent = CustFmt.Money(aging?.Current);
            Aging1To30 = CustFmt.Money(aging?.Days1To30);
            Aging31To60 = CustFmt.Money(aging?.Days31To60);
            Aging61To90 = CustFmt.Money(aging?.Days61To90);
            AgingOver90 = CustFmt.Money(aging?.Over90);
            AgingCurrentWeight = CustFmt.Weight(aging?.Current);
            Aging1To30Weight = CustFmt.Weight(aging?.Days1To30);
            Aging31To60Weight = CustFmt.Weight(aging?.Days31To60);
            Aging61To90Weight = CustFmt.Weight(aging?.Days61To90);
            AgingOver90Weight = CustFmt.Weight(aging?.Over90);

            // The ledger is replaced wholesale, so rows from an earlier load never mix with new
            // ones.
            Ledger.Clear();
            foreach (var e in data.RecentEntries) Ledger.Add(new LedgerRow(e));

            RaiseSummaryChanged();
        }
        catch (SeldarixApiException ex)
        {
            // API errors show the server's message; any other exception gets a generic message.
            Error = ex.Message;
        }
        catch (Exception)
        {
            Error = "Couldn't load credit information.";
        }
        finally
        {
            // Runs on both success and failure, so the loading flag always clears and the three
            // empty-state flags are re-evaluated.
            IsLoading = false;
            OnPropertyChanged(nameof(IsLedgerEmpty));
            OnPropertyChanged(nameof(IsPaymentsEmpty));
            OnPropertyChanged(nameof(IsLogsEmpty));
        }
    }

    private void RaiseSummaryChanged()
    {
        // One notification per summary property, because none of their setters raise one.
        foreach (var p in new[] { nameof(OutstandingText), nameof(CreditLimitText), nameof(AvailableCreditText),
            nameof(TermsText), nameof(InterestText), nameof(OnHold), nameof(HoldButtonText), nameof(CreditUsage),
            nameof(AgingCurrent), nameof(Aging1To30), nameof(Aging31To60), nameof(Aging61To90), nameof(AgingOver90),
            nameof(AgingCurrentWeight), nameof(Aging1To30Weight), nameof(Aging31To60Weight),
            nameof(Aging61To90Weight), nameof(AgingOver90Weight) })
            OnPropertyChanged(p);
        // Makes WPF re-query CanExecute, so the commands that depend on _account enable once it is
        // set.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task LoadPaymentsAsync()
    {
        IsPaymentsLoading = true;
        try
        {
            // Requests the first page, with a page size of 15.
            var data = await _api.GetCustomerPaymentsAsync(_customerId, false, 1, 15);
            Payments.Clear();
            foreach (var p in data.Data) Payments.Add(new PaymentRow(p));
        }
        catch (Exception)
        {
            // keep existing list
        }
        finally
        {
            IsPaymentsLoading = false;
            OnPropertyChanged(nameof(IsPaymentsEmpty));
        }
    }

    private async Task LoadLogsAsync()
    {
        IsLogsLoading = true;
        try
        {
            // On failure the catch below leaves Error unset, so a failed logs load shows the empty
            // state rather than an error.
            var logs = await _api.GetCreditLogsAsync(_customerId);
            Logs.Clear();
            foreach (var l in logs) Logs.Add(new CreditLogRow(l));
        }
        catch (Exception)
        {
            // keep existing list
        }
        finally
        {
            IsLogsLoading = false;
            OnPropertyChanged(nameof(IsLogsEmpty));
        }
    }

    // ------------------------------------------------------------- statement
    private DateTime? _statementFrom, _statementTo;
    public DateTime? StatementFrom
    {
        get => _statementFrom;
        // Both dates go through SetStatementDate; a null date is sent to the API as an open bound.
        set => SetStatementDate(ref _statementFrom, value);
    }
    public DateTime? StatementTo
    {
        get => _statementTo;
        set => SetStatementDate(ref _statementTo, value);
    }

    private string? _statementPreset;
    private bool _applyingPreset;
    public bool IsThisMonthPreset => _statementPreset == "this_month";
    public bool IsLastMonthPreset => _statementPreset == "last_month";
    public bool IsLast90Preset => _statementPreset == "last_90";
    public bool IsThisYearPreset => _statementPreset == "this_year";

    /// <summary>
    /// CallerMemberName supplies the property name. The _applyingPreset guard stops a preset's own
    /// date assignments from clearing the preset or starting one reload per date.
    /// </summary>
    private void SetStatementDate(ref DateTime? field, DateTime? value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name) || _applyingPreset) return;
        // A manual date change invalidates any quick-range preset.
        SetStatementPreset(null);
        // Only refetches when a statement is shown or already loading, so editing dates before the
        // first view does not fetch.
        if (StatementLoaded || IsStatementLoading) LoadStatementAsync();
    }

    /// <summary>
    /// Ranges are inclusive and relative to today. last_month runs from the 1st of the previous
    /// month to the day before this month's 1st. last_90 runs from today minus 89 days to today,
    /// which is 90 days. this_year runs from 1 January to today. The default is this month's 1st to
    /// today.
    /// </summary>
    private void ApplyStatementPreset(string key, bool load = true)
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var (from, to) = key switch
        {
            "last_month" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "last_90" => (today.AddDays(-89), today),
            "this_year" => (new DateTime(today.Year, 1, 1), today),
            _ => (monthStart, today),
        };
        // The finally clears the flag even if a setter throws, so later manual edits still reset
        // the preset.
        _applyingPreset = true;
        try
        {
            StatementFrom = from;
            StatementTo = to;
        }
        finally
        {
            _applyingPreset = false;
        }
        // The key is set after the dates, so the highlight flags end on this preset rather than
        // being cleared by the date changes.
        SetStatementPreset(key);
        // load = false lets a caller set the range without fetching; the command path always
        // loads.
        if (load) LoadStatementAsync();
    }

    private void SetStatementPreset(string? key)
    {
        _statementPreset = key;
        OnPropertyChanged(nameof(IsThisMonthPreset));
        OnPropertyChanged(nameof(IsLastMonthPreset));
        OnPropertyChanged(nameof(IsLast90Preset));
        OnPropertyChanged(nameof(IsThisYearPreset));
    }

    public ObservableCollection<LedgerRow> StatementEntries { get; } = new();
    public string StatementOpening { get; private set; } = "";
    public string StatementClosing { get; private set; } = "";
    public string StatementTotalCharges { get; private set; } = "";
    public string StatementTotalPayments { get; private set; } = "";
    public string StatementPeriodLabel => $"{StatementFromLabel} – {StatementToLabel}";
    public string StatementFromLabel { get; private set; } = "";
    public string StatementToLabel { get; private set; } = "";
    public bool StatementLoaded { get; private set; }

    private bool _isStatementLoading;
    public bool IsStatementLoading
    {
        get => _isStatementLoading;
        private set
        {
            if (!SetProperty(ref _isStatementLoading, value)) return;
            OnPropertyChanged(nameof(HasNoStatementEntries));
            OnPropertyChanged(nameof(ShowStatementResult));
        }
    }
    public bool IsStatementEmpty => false;
    /// <summary>
    /// True only after a finished load that returned no rows, so the "no entries" message never
    /// shows during loading.
    /// </summary>
    public bool HasNoStatementEntries => StatementLoaded && !IsStatementLoading && StatementEntries.Count == 0;
    public bool ShowStatementResult => IsStatementLoading || StatementLoaded;
    public bool HasStatementCharges => (_statement?.Summary.TotalCharges ?? 0) > 0;
    public bool HasStatementPayments => (_statement?.Summary.TotalPayments ?? 0) > 0;
    public bool HasStatementClosingDue => (_statement?.ClosingBalance ?? 0) > 0;
    public bool ShowPrintStatement => StatementLoaded && _user.HasPermission("customers.read");
    /// <summary>
    /// Incremented on each statement load. Only the response whose number still matches is applied.
    /// </summary>
    private int _statementRequest;

    private async Task LoadStatementAsync()
    {
        // For example, request 1 is in flight when a preset starts request 2. When request 1
        // returns, 1 != 2, so its result is dropped.
        var request = ++_statementRequest;
        IsStatementLoading = true;
        try
        {
            var statement = await _api.GetCreditStatementAsync(
                _customerId, StatementFrom?.ToString("yyyy-MM-dd"), StatementTo?.ToString("yyyy-MM-dd"));
            if (request != _statementRequest) return;
            _statement = statement;
            StatementOpening = CustFmt.Money(statement.OpeningBalance);
            StatementClosing = CustFmt.Money(statement.ClosingBalance);
            StatementTotalCharges = CustFmt.Money(statement.Summary.TotalCharges);
            StatementTotalPayments = CustFmt.Money(statement.Summary.TotalPayments);
            StatementEntries.Clear();
            foreach (var e in statement.Entries) StatementEntries.Add(new LedgerRow(e));
            // Without an explicit From date, the label uses the first entry's date, or "—" if
            // there are no entries. The To label uses the last entry in the same way.
            StatementFromLabel = StatementFrom is DateTime from
                ? DateFmt.Date(from)
                : DateFmt.Date(statement.Entries.FirstOrDefault()?.TransactionDate, "—");
            StatementToLabel = StatementTo is DateTime to
                ? DateFmt.Date(to)
                : DateFmt.Date(statement.Entries.LastOrDefault()?.TransactionDate, "—");
            StatementLoaded = true;
            foreach (var p in new[] { nameof(StatementOpening), nameof(StatementClosing), nameof(StatementTotalCharges),
                nameof(StatementTotalPayments), nameof(StatementFromLabel), nameof(StatementToLabel), nameof(StatementPeriodLabel),
                nameof(HasStatementCharges), nameof(HasStatementPayments), nameof(HasStatementClosingDue), nameof(StatementLoaded),
                nameof(ShowStatementResult), nameof(HasNoStatementEntries), nameof(ShowPrintStatement) })
                OnPropertyChanged(p);
        }
        catch (SeldarixApiException ex)
        {
            // Statement errors go to the tab's shared Error property.
            Error = ex.Message;
        }
        catch (Exception)
        {
            Error = "Couldn't generate the statement.";
        }
        finally
        {
            // Only the newest request clears the loading flag, so an older request that finishes
            // first cannot hide the spinner of a newer one.
            if (request == _statementRequest) IsStatementLoading = false;
            // Re-evaluates PrintStatementCommand, whose CanExecute reads _statement and
            // IsStatementLoading.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // ------------------------------------------------------------ dialogs
    private EditCreditViewModel? _editCredit;
    public EditCreditViewModel? EditCredit
    {
        get => _editCredit;
        // Each dialog setter raises ActiveDialog, so the host view picks up the opening or closing
        // of this dialog.
        private set { if (SetProperty(ref _editCredit, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private HoldViewModel? _hold;
    public HoldViewModel? Hold
    {
        get => _hold;
        private set { if (SetProperty(ref _hold, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private AdjustmentViewModel? _adjustment;
    public AdjustmentViewModel? Adjustment
    {
        get => _adjustment;
        private set { if (SetProperty(ref _adjustment, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenEditCredit()
    {
        // The null-forgiving operator relies on the command's CanExecute having required _account.
        var vm = new EditCreditViewModel(_api, _customerId, _account!);
        vm.Cancelled = () => EditCredit = null;
        // The dialog is closed first, then the reload is awaited before the owner is told and the
        // toast shown.
        vm.Applied = async () =>
        {
            EditCredit = null;
            await ReloadAsync();
            _onChanged();
            _notify?.Invoke("Credit settings updated.", ToastSeverity.Success);
        };
        EditCredit = vm;
    }

    private void OpenHold()
    {
        // Captured before the change because the reload updates OnHold, and the toast must
        // describe the transition.
        var wasOnHold = OnHold;
        var vm = new HoldViewModel(_api, _customerId, OnHold);
        vm.Cancelled = () => Hold = null;
        vm.Applied = async () =>
        {
            Hold = null;
            await ReloadAsync();
            _onChanged();
            _notify?.Invoke(wasOnHold ? "Credit hold lifted." : "Credit hold placed.", ToastSeverity.Success);
        };
        Hold = vm;
    }

    private void OpenAdjustment()
    {
        var vm = new AdjustmentViewModel(_api, _customerId);
        vm.Cancelled = () => Adjustment = null;
        vm.Applied = async () =>
        {
            Adjustment = null;
            await ReloadAsync();
            _onChanged();
            _notify?.Invoke("Adjustment posted.", ToastSeverity.Success);
        };
        Adjustment = vm;
    }

    public ConfirmDialogViewModel? ReverseConfirm
    {
        get => _reverseConfirm;
        private set { if (SetProperty(ref _reverseConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }
    private ConfirmDialogViewModel? _reverseConfirm;

    private void OpenReverse(LedgerRow target)
    {
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Reverse ledger entry?",
            Message = "This posts a reversing entry. Enter a reason.",
            InputWatermark = "Reason for reversal",
            RequiresInput = true,
            ConfirmLabel = "Reverse",
        };
        confirm.Cancel = () => ReverseConfirm = null;
        // The confirm callback keeps the target row and this dialog instance for ReverseAsync.
        confirm.Confirm = () => ReverseAsync(target, confirm);
        ReverseConfirm = confirm;
    }

    private async Task ReverseAsync(LedgerRow target, ConfirmDialogViewModel confirm)
    {
        // The IsBusy guard ignores repeated confirms while a reversal request is pending.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            // The reason is trimmed before it is sent as the reversing entry's description.
            await _api.ReverseEntryAsync(_customerId, target.Id, new ReverseRequest { Description = confirm.Input.Trim() });
            // The dialog closes only on success. On failure it stays open with ErrorMessage set,
            // so the user can retry.
            ReverseConfirm = null;
            await ReloadAsync();
            _onChanged();
        }
        catch (SeldarixApiException ex)
        {
            confirm.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            confirm.ErrorMessage = "Couldn't reverse that entry.";
        }
        finally
        {
            confirm.IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the first open dialog in the order edit, hold, adjustment, reversal, or null when
    /// none is open.
    /// </summary>
    public object? ActiveDialog => (object?)_editCredit ?? _hold ?? _adjustment ?? (object?)_reverseConfirm;
}

/// <summary>One ledger line with display-ready strings.</summary>
public class LedgerRow
{
    /// <summary>
    /// Every string is computed once here; a row never changes after construction.
    /// </summary>
    public LedgerRow(ArLedgerEntry e)
    {
        Id = e.Id;
        // A missing entry number is shown as a dash.
        EntryNo = e.EntryNo ?? "—";
        EntryType = e.EntryType ?? "";
        EntryTypeLabel = Label(e.EntryType);
        Date = CustFmt.Date(e.TransactionDate);
        DateTime = CustFmt.DateTime(e.TransactionDate);
        Description = e.Description ?? "";
        // For example, description "Invoice" with reference "R1" gives "Invoice (R1)"; a blank or
        // whitespace reference leaves the description unchanged.
        DescriptionWithRef = string.IsNullOrWhiteSpace(e.ReferenceNo)
            ? Description
            : $"{Description} ({e.ReferenceNo})";
        // Zero or negative amounts show a dash, so each row shows money in at most the debit or
        // the credit column.
        Debit = e.DebitAmount > 0 ? CustFmt.Money(e.DebitAmount) : "—";
        Credit = e.CreditAmount > 0 ? CustFmt.Money(e.CreditAmount) : "—";
        Balance = CustFmt.Money(e.RunningBalance);
        IsVoid = e.IsVoid;
        // Voided entries and reversal entries cannot themselves be reversed.
        CanReverse = !e.IsVoid && e.EntryType != "reversal";
    }

    public string Id { get; }
    public string EntryNo { get; }
    public string EntryType { get; }
    public string EntryTypeLabel { get; }
    public string Date { get; }
    public string DateTime { get; }
    public string Description { get; }
    public string DescriptionWithRef { get; }
    public string Debit { get; }
    public string Credit { get; }
    public string Balance { get; }
    public bool IsVoid { get; }
    public bool CanReverse { get; }

    /// <summary>
    /// Known type codes map to display labels. An unknown code is shown as it stands, and null
    /// becomes an empty string.
    /// </summary>
    private static string Label(string? t) => t switch
    {
        "charge" => "Charge",
        "payment" => "Payment",
        "credit_note" => "Credit Note",
        "adjustment" => "Adjustment",
        "interest" => "Interest",
        "opening_balance" => "Opening",
        "reversal" => "Reversal",
        _ => t ?? "",
    };
}
