/*
 * Loads one customer's statement through the API client, formats its three totals and wraps each
 * invoice in a StatementInvoiceRow. Filtering and paging then happen in memory. LoadAsync fills
 * _all. Every filter change (debounced search, date range, status dropdown) rebuilds _filtered
 * through ApplyFilters. ShowPage copies one slice of _filtered into Invoices and rebuilds the
 * pager buttons. Viewing and collecting are only raised through the InvoiceDetailRequested and
 * CollectRequested delegates for the host to act on, while the embedded TransactionDetailViewModel
 * supplies ActiveDialog and reloads the tab on refresh.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Microsoft.Extensions.DependencyInjection;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// A customer → Statement tab: totals + that customer's invoices.
/// </summary>
public class CustomerStatementTabViewModel : CustomerTabBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly string _customerId;
    private readonly string _customerName;
    private readonly bool _canViewInvoice;
    private readonly bool _canCollect;
    private const int PageSize = 20;
    /// <summary>
    /// _all holds every loaded row, while _filtered is replaced wholesale on each filter pass and
    /// is the sole source for paging, pager text and counts; _page is 1-based.
    /// </summary>
    private readonly List<StatementInvoiceRow> _all = new();
    private List<StatementInvoiceRow> _filtered = new();
    private int _page = 1;

    public Action<string>? InvoiceDetailRequested;
    public Action<PayableInvoice>? CollectRequested;

    public ObservableCollection<PagerPage> Pages { get; } = new();
    /// <summary>
    /// Ceiling of count over page size, floored at 1 so the clamp in ShowPage always has a valid
    /// range: 45 rows gives ceil(2.25) = 3, and 0 rows still gives 1.
    /// </summary>
    private int LastPage =>
        Math.Max(1, (int)Math.Ceiling(_filtered.Count / (double)PageSize));

    private string _searchText = "";
    private System.Threading.CancellationTokenSource? _searchCts;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value ?? "")) DebouncedSearchAsync();
        }
    }

    /// <summary>
    /// Each keystroke cancels the previous delay, so only the call still alive 300 ms after the
    /// last change runs ApplyFilters. A cancelled call returns without clearing IsLoading because
    /// the newer call that cancelled it has set it and will clear it.
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        _searchCts?.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        _searchCts = cts;

        IsLoading = true;
        try { await Task.Delay(300, cts.Token); }
        catch (TaskCanceledException) { return; }
        IsLoading = false;

        ApplyFilters();
    }
    private DateTime? _fromDate;
    private DateTime? _toDate;

    public DateTime? FromDate { get => _fromDate;
        set { if (SetProperty(ref _fromDate, value)) ApplyFilters(); } }
    public DateTime? ToDate { get => _toDate;
        set { if (SetProperty(ref _toDate, value)) ApplyFilters(); } }
    public ReportFilterDropdown StatusFilter { get; }

    public bool HasFilters =>
        _searchText.Trim().Length > 0 || StatusFilter.IsActive || _fromDate.HasValue || _toDate.HasValue;

    public ICommand ClearFiltersCommand { get; }

    private bool Matches(StatementInvoiceRow r)
    {
        var term = _searchText.Trim();
        if (term.Length > 0 && !r.InvoiceNo.Contains(term,
                StringComparison.OrdinalIgnoreCase)) return false;
        // "overdue" is not a Status value: it keeps rows with IsPastDue. An empty key keeps all
        // rows, and any other key must equal Status ignoring case.
        var sel = StatusFilter.SelectedKey;
        if (sel == "overdue" ? !r.IsPastDue
            : sel.Length > 0 && !string.Equals(r.Status, sel, StringComparison.OrdinalIgnoreCase))
            return false;
        // Both bounds are inclusive and compared by calendar day. A row with no issue date is
        // dropped as soon as either bound is set. A To date of 5 March 14:00 becomes 5 March, so
        // invoices issued that day stay.
        if (_fromDate is { } f && !(r.IssuedOn is { } io && io >= f.Date)) return false;
        if (_toDate is { } t && !(r.IssuedOn is { } io2 && io2 <= t.Date)) return false;
        return true;
    }

    private void ApplyFilters(bool keepPage = false)
    {
        _filtered = _all.Where(Matches).ToList();
        // keepPage is used after a reload so the user stays on the same page, and ShowPage clamps
        // it if the filtered list has shrunk.
        ShowPage(keepPage ? _page : 1);
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
    }

    private void ClearFilters()
    {
        // An unfinished debounce would land after the reset — wrong results.
        _searchCts?.Cancel();
        // Backing fields are written directly so the setters don't each start a filter pass or a
        // new debounce; a single pass runs at the end.
        IsLoading = false;
        _searchText = "";
        _fromDate = null;
        _toDate = null;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));
        // Resets Status through its slot (its PickCommand re-filters).
        if (StatusFilter.IsActive)
            StatusFilter.Options[0].PickCommand?.Execute(null);
        else
            ApplyFilters();
    }

    public CustomerStatementTabViewModel(
        SeldarixApiClient api, ApiUser user,
        string customerId, string customerName,
        Services.IReceiptPrintService printer,
        Services.IDeliveryReceiptPrinter deliveryPrinter,
        Services.IPreprintedInvoicePrinter formPrinter,
        Services.ISettingsService settings)
    {
        _api = api;
        _customerId = customerId;
        _customerName = customerName;
        _canViewInvoice = user.HasPermission("invoices.read");
        _canCollect = user.HasPermission("payments.create");
        // The detail's Refresh starts a full reload of this tab without awaiting it.
        Detail = new TransactionDetailViewModel(
                api, user, printer, deliveryPrinter, formPrinter, settings)
            { Refresh = () => _ = ReloadAsync() };
        Detail.ActiveDialogChanged += () => OnPropertyChanged(nameof(ActiveDialog));
        // When the detail loses its selection, the rows' checkboxes are cleared too.
        Detail.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Detail.HasSelection) && !Detail.HasSelection)
                foreach (var row in Invoices) row.IsSelected = false;
        };
        ViewCommand = new RelayCommand(
            p => OpenDetail(p as StatementInvoiceRow));
        CollectCommand = new RelayCommand(p =>
        {
            if (p is StatementInvoiceRow r && r.CanCollect) CollectRequested?.Invoke(r.ToPayable());
        });
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // Option 0 must stay the empty-key "All" entry, since ClearFilters resets the status by
        // executing its PickCommand.
        StatusFilter = new ReportFilterDropdown("", new[]
        {
            new StatusFilterOption("", "All Statuses"),
            new StatusFilterOption("overdue", "Overdue"),
            new StatusFilterOption("sent", "Sent"),
            new StatusFilterOption("partial", "Partial"),
            new StatusFilterOption("paid", "Paid"),
            new StatusFilterOption("draft", "Draft"),
            new StatusFilterOption("void", "Void"),
        }, _ => ApplyFilters());

        // These CanExecute checks are re-evaluated through the InvalidateRequerySuggested call at
        // the end of ShowPage.
        PrevPageCommand = new RelayCommand(_ => ShowPage(_page - 1),
            _ => _page > 1);
        NextPageCommand = new RelayCommand(_ => ShowPage(_page + 1),
            _ => _page < LastPage);
    }

    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }

    /// <summary>
    /// The upper bound uses the rows actually shown, so page 3 of 45 reads 41–45 of 45.
    /// </summary>
    public string PageInfoText => _filtered.Count == 0 ? "No results"
        : $"Showing {(_page - 1) * PageSize + 1:N0}–{(_page - 1) * PageSize + Invoices.Count:N0} of {_filtered.Count:N0} results";

    private void ShowPage(int page)
    {
        _page = Math.Clamp(page, 1, LastPage);
        Invoices.Clear();
        foreach (var inv in _filtered.Skip((_page - 1) * PageSize).Take(PageSize))
            Invoices.Add(inv);

        Pages.Clear();
        int? prev = null;
        for (int p = 1; p <= LastPage; p++)
        {
            // Pages 1, the last page, and the current page ±1 are kept, and any gap becomes an
            // ellipsis. For 10 pages on page 5 this gives 1 … 4 5 6 … 10.
            if (p != 1 && p != LastPage && (p < _page - 1 || p > _page + 1))
                continue;
            if (prev is { } last && p - last > 1) Pages.Add(PagerPage.Ellipsis());
            // A per-iteration copy, so each button's command jumps to its own page.
            var target = p;
            Pages.Add(new PagerPage(p, p == _page, new RelayCommand(_ => ShowPage(target))));
            prev = p;
        }

        OnPropertyChanged(nameof(PageInfoText));
        CommandManager.InvalidateRequerySuggested();
    }

    public override string Title => "Sales";

    public ObservableCollection<StatementInvoiceRow> Invoices { get; } = new();
    public string TotalInvoiced { get; private set; } = "₱0.00";
    public string TotalPaid { get; private set; } = "₱0.00";
    public string Balance { get; private set; } = "₱0.00";
    public bool IsEmpty =>
        _filtered.Count == 0 && !IsLoading && !HasError;
    public string CountText => HasFilters
        ? $"{_filtered.Count:N0} of {_all.Count:N0} records"
        : $"{_all.Count:N0} records";
    // ---- statement transactions & invoice detail ----

    public TransactionDetailViewModel Detail { get; }
    public ICommand ViewCommand { get; }
    public ICommand CollectCommand { get; }
    public object? ActiveDialog => Detail.ActiveDialog;

    /// <summary>Opens the full read-only detail modal for a row.</summary>
    private void OpenDetail(StatementInvoiceRow? row)
    {
        if (row is null || !row.CanOpenDetail) return;
        InvoiceDetailRequested?.Invoke(row.InvoiceId);
    }

    protected override async Task LoadAsync()
    {
        // Any open detail is closed before the rows it may refer to are replaced.
        Detail.Close();
        IsLoading = true; Error = "";
        try
        {
            var s = await _api.GetCustomerStatementAsync(_customerId);
            TotalInvoiced = CustFmt.Money(s.TotalInvoiced);
            TotalPaid = CustFmt.Money(s.TotalPaid);
            Balance = CustFmt.Money(s.Balance);
            _all.Clear();
            foreach (var inv in s.Invoices) _all.Add(new StatementInvoiceRow(inv, _canViewInvoice, _customerName, _canCollect));
            ApplyFilters(keepPage: true);

            OnPropertyChanged(nameof(TotalInvoiced));
            OnPropertyChanged(nameof(TotalPaid));
            OnPropertyChanged(nameof(Balance));
        }
        catch (SeldarixApiException ex) { Error = ex.Message; }
        catch (Exception)
        { Error = "Couldn't load the statement."; }
        finally
        {
            // Runs on success and failure alike, so IsEmpty and CountText are re-read once
            // IsLoading is false.
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
        }
    }
}

/// <summary>Observable wrapper around an <see cref="Invoice"/>
/// exposing the selection checkbox.</summary>
public class StatementInvoiceRow : ViewModelBase
{
    private readonly Invoice _invoice;
    public SalesTransaction Transaction { get; }
    public string InvoiceId { get; }
    public bool CanOpenDetail { get; }
    public bool CanCollect { get; }
    public string DaysPastDue { get; }
    public bool IsPastDue { get; }
    private bool _isSelected;

    public StatementInvoiceRow(Invoice inv, bool canViewInvoice = false,
                          string customerName = "", bool canCollect = false)
    {
        _invoice = inv;
        // Collecting needs the permission, a positive amount due and an invoice id, because
        // ToPayable carries that id.
        CanCollect = canCollect && inv.AmountDue > 0 && !string.IsNullOrEmpty(inv.Id);
        // Days past due counts only unpaid invoices with a due date. Due 1 March and today 4 March
        // gives 3. Due today, or no balance, gives 0 and is not past due.
        var days = inv.AmountDue > 0 && inv.DueDate is { } d
            ? (DateTime.Today - d.Date).Days : 0;
        IsPastDue = days > 0;
        DaysPastDue = IsPastDue
            ? $"{days:N0} {(days == 1 ? "day" : "days")}" : "—";
        InvoiceId = inv.Id;
        InvoiceNo = inv.InvoiceNo ?? "—";
        // Only the date part is kept, which the inclusive day comparison in Matches relies on.
        IssuedOn = inv.IssueDate?.Date;
        IssueDate = CustFmt.Date(inv.IssueDate);
        Total = CustFmt.Money(inv.Total);
        AmountDue = CustFmt.Money(inv.AmountDue);
        Status = inv.Status ?? "";
        StatusToken = InvoiceStatus.Token(inv);
        StatusLabel = InvoiceStatus.Label(inv);
        CanOpenDetail = canViewInvoice && !string.IsNullOrEmpty(inv.Id);
        // The transaction points at the invoice's order and has source "order", with the invoice
        // number as its reference.
        Transaction = new SalesTransaction
        {
            Id = inv.OrderId, Source = "order", ReferenceNo = inv.InvoiceNo,
            TransactedAt = inv.IssueDate, CustomerName = customerName,
            TotalAmount = inv.Total, Status = inv.Status,
        };
    }

    /// <summary>
    /// Amounts are copied as numbers from the wrapped invoice rather than from this row's formatted
    /// strings.
    /// </summary>
    public PayableInvoice ToPayable() => new()
    {
        Id = _invoice.Id,
        InvoiceNo = _invoice.InvoiceNo,
        IssueDate = _invoice.IssueDate,
        DueDate = _invoice.DueDate,
        Total = _invoice.Total,
        AmountPaid = _invoice.AmountPaid,
        AmountDue = _invoice.AmountDue,
        Status = _invoice.Status,
    };
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string InvoiceNo { get; }
    public string IssueDate { get; }
    /// <summary>Calendar day for date-range filtering.</summary>
    public DateTime? IssuedOn { get; }
    public string Total { get; }
    public string AmountDue { get; }
    public string Status { get; }
    /// <summary>Full status signal — see <see cref="InvoiceStatus.Token"/>.</summary>
    public string StatusToken { get; }
    public string StatusLabel { get; }
}
