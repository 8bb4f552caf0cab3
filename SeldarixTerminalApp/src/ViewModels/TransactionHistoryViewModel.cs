/*
 * Lists sales cached in the offline store one page at a time, filtered by search text, source kind
 * and an inclusive date range that starts at today. Changing any filter property re-counts the
 * matches, returns to the first page and reloads the rows, and loading a page always clears the
 * detail panel. Selecting a row copies its parsed transaction into the detail collections and text
 * properties, and reprint hands the row to a view callback. Printing reads every filtered sale,
 * not just the visible page, folds them into a report with totals per source and per payment
 * method, and shows whatever message the view's print delegate returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.Core.Offline;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Sales history with pagination (50/page), search, source filter, and date-range filter
/// (default: today's sales).
/// </summary>
public class TransactionHistoryViewModel : ViewModelBase
{
    /// <summary>
    /// Serves as both the row limit and the offset multiplier in store queries.
    /// </summary>
    private const int PageSize = 50;

    public ObservableCollection<HistoryRow> Rows { get; } = new();
    private readonly OfflineStore _store;
    private int _total;
    /// <summary>
    /// Kept between 0 and TotalPages - 1: Reload resets it to 0 and GoToPage clamps it.
    /// </summary>
    private int _page;          // zero-based

    public TransactionHistoryViewModel(OfflineStore store)
    {
        _store = store;
        CloseCommand = new RelayCommand(_ => Cancelled?.Invoke());
        SelectRowCommand = new RelayCommand(p => Select(p as HistoryRow));
        CloseDetailCommand = new RelayCommand(_ => ClearSelection());
        // These can-execute checks are re-evaluated when LoadPage and RaiseSelectionChanged call
        // CommandManager.InvalidateRequerySuggested.
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        ReprintCommand = new RelayCommand(_ => Reprint(), _ => SelectedTransaction != null);
        PrintCommand = new RelayCommand(_ => RequestPrint(), _ => _total > 0);
        // The backing fields are assigned instead of the FromDate/ToDate setters, so Reload does
        // not run once per assignment; the count and first page are loaded once below.
        _fromDate = DateTime.Today;
        _toDate = DateTime.Today;
        // The count must come before LoadPage, because the paging and count texts raised there are
        // derived from _total.
        _total = _store.TransactionCount(SearchArg, KindArg, FromArg, ToArg);
        LoadPage();
    }

    public Action? Cancelled { get; set; }
    public Action<HistoryRow>? ReprintRequested { get; set; }

    /// <summary>
    /// View delegate that prints the report built from the current result set and returns a
    /// status message.
    /// </summary>
    public Func<HistoryReport, string>? PrintListRequested { get; set; }

    public ICommand CloseCommand { get; }
    public ICommand SelectRowCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand ReprintCommand { get; }
    public ICommand PrintCommand { get; }

    public bool IsEmpty => _total == 0;

    /// <summary>
    /// An empty result still reports one page so the label reads "Page 1 of 1"; for example, 120
    /// matches give Ceiling(2.4) = 3 pages.
    /// </summary>
    public int TotalPages => _total == 0 ? 1 : (int)Math.Ceiling(_total / (double)PageSize);
    public bool CanPrevPage => _page > 0;
    public bool CanNextPage => _page < TotalPages - 1;
    public bool HasPages => TotalPages > 1;
    public string PageInfoText => $"Page {_page + 1} of {TotalPages}";
    /// <summary>
    /// Example with 120 matches: page index 1 shows "51–100 of 120" and page index 2 shows "101–120
    /// of 120", because the upper bound is capped at _total.
    /// </summary>
    public string CountText =>
        _total == 0 ? "0 of 0" : $"{_page * PageSize + 1}–{Math.Min((_page + 1) * PageSize, _total)} of {_total}";

    private string _printStatus = "";
    public string PrintStatus
    {
        get => _printStatus;
        private set
        {
            // HasPrintStatus is computed from the same field, so it is announced only when the
            // status text actually changes.
            if (SetProperty(ref _printStatus, value))
            {
                OnPropertyChanged(nameof(HasPrintStatus));
            }
        }
    }

    public bool HasPrintStatus => !string.IsNullOrEmpty(_printStatus);

    private string _searchText = "";
    private string _sourceFilter = "";

    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null value is stored as "", so the field is never null, and the list reloads only
            // when the text really changes.
            if (SetProperty(ref _searchText, value ?? ""))
            {
                Reload();
            }
        }
    }

    /// <summary>"" = both, "pos" = POS only, "order" = Orders only.</summary>
    public string SourceFilter
    {
        get => _sourceFilter;
        set
        {
            // A value of "" reaches the store as a null kind (see KindArg), which means no source
            // filter.
            if (SetProperty(ref _sourceFilter, value ?? ""))
            {
                Reload();
            }
        }
    }

    private DateTime? _fromDate;
    private DateTime? _toDate;

    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            // Any date change re-queries the store and jumps back to the first page.
            if (SetProperty(ref _fromDate, value)) Reload();
        }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (SetProperty(ref _toDate, value)) Reload();
        }
    }

    /// <summary>
    /// Whitespace-only search text counts as no search; other text is passed to the store as typed,
    /// without trimming.
    /// </summary>
    private string? SearchArg => string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
    private string? KindArg => string.IsNullOrEmpty(_sourceFilter) ? null : _sourceFilter;
    /// <summary>
    /// The start bound is midnight of the chosen day. With the upper bound below, a To date at any
    /// time of day becomes the following midnight, so that whole day is included.
    /// </summary>
    private DateTime? FromArg => _fromDate?.Date;
    // Half-open upper bound: include the whole selected "to" day.
    private DateTime? ToArg => _toDate?.Date.AddDays(1);

    /// <summary>
    /// The count is refreshed first because TotalPages and the paging texts depend on it, and the
    /// page resets to 0 because the old page index may lie past the new last page.
    /// </summary>
    private void Reload()
    {
        _total = _store.TransactionCount(SearchArg, KindArg, FromArg, ToArg);
        _page = 0;
        LoadPage();
    }

    private void GoToPage(int page)
    {
        // With 3 pages, a request for index 3 clamps to 2. If that is already the current page,
        // nothing reloads, so the current selection is kept.
        int clamped = Math.Clamp(page, 0, TotalPages - 1);
        if (clamped == _page)
        {
            return;
        }
        _page = clamped;
        LoadPage();
    }

    private void LoadPage()
    {
        // Runs before Rows.Clear so the outgoing rows lose IsSelected and the detail panel never
        // shows a sale from a previous page.
        ClearSelection();
        Rows.Clear();
        // The offset is _page * PageSize, so page index 2 skips 100 rows.
        foreach (CachedTransaction tx in _store.RecentTransactions(
            PageSize, _page * PageSize, SearchArg, KindArg, FromArg, ToArg))
        {
            Rows.Add(new HistoryRow(tx));
        }
        // These are computed properties with no backing field, so the view learns they changed
        // only through these explicit notifications.
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsEmpty));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- detail panel for the selected row ----

    private HistoryRow? _selectedRow;
    public HistoryRow? SelectedRow
    {
        get => _selectedRow;
        private set
        {
            if (SetProperty(ref _selectedRow, value)) OnPropertyChanged(nameof(HasSelection));
        }
    }

    public bool HasSelection => _selectedRow != null;
    /// <summary>
    /// Its setter raises no notification; RaiseSelectionChanged announces it together with the
    /// texts derived from it.
    /// </summary>
    public PosTransaction? SelectedTransaction { get; private set; }
    public ObservableCollection<PosTransactionItem> SelectedItems { get; } = new();
    public ObservableCollection<TransactionAmountRow> SelectedPayments { get; } = new();
    private bool _hasSelectedChange;

    public string SelectedChangeText
    {
        get => _selectedChangeText;
        private set => SetProperty(ref _selectedChangeText, value);
    }

    public bool HasSelectedChange
    {
        get => _hasSelectedChange;
        private set => SetProperty(ref _hasSelectedChange, value);
    }
    private string _selectedChangeText = "";

    /// <summary>
    /// With no selection these return "0.00", because Money treats null as zero.
    /// </summary>
    public string SelectedSubtotalText => Money(SelectedTransaction?.Subtotal);
    public string SelectedDiscountText => Money(SelectedTransaction?.DiscountAmount);
    public bool HasSelectedDiscount => (SelectedTransaction?.DiscountAmount ?? 0m) > 0;
    public string SelectedTotalText => Money(SelectedTransaction?.TotalAmount);
    public string SelectedPaymentsText =>
        SelectedTransaction == null ? ""
        : string.Join(", ", SelectedTransaction.Payments.Select(p =>
            (p.PaymentMethod?.Name ?? "Payment") + " " + Money(p.Amount)));
    /// <summary>
    /// True only when a transaction is selected and its Payments list is non-null with at least one
    /// entry.
    /// </summary>
    public bool HasSelectedPayments => SelectedTransaction?.Payments is { Count: > 0 };
    public bool HasSelectedCredit => (SelectedTransaction?.CreditNoteAmount ?? 0m) > 0;
    public string SelectedCreditAppliedText => Money(SelectedTransaction?.CreditNoteAmount);
    public string SelectedCreditText =>
        SelectedTransaction == null ? ""
        : string.Join(", ", SelectedTransaction.CreditNoteApplications.Select(a =>
            (a.CreditNote?.CreditNoteNo ?? "Credit note") + " " + Money(a.AmountApplied)));

    /// <summary>Selects the row with the given reference if it is on the current page.</summary>
    public void TryOpenDetail(string reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return;
        }
        // Only the current page is searched, and the first row whose reference matches exactly is
        // opened; a reference that is on another page is ignored.
        HistoryRow? row = Rows.FirstOrDefault(r => r.Reference == reference);
        if (row != null)
        {
            Select(row);
        }
    }

    private void Select(HistoryRow? row)
    {
        // ReferenceEquals marks only the given instance, so passing null deselects every row.
        foreach (HistoryRow r in Rows)
        {
            r.IsSelected = ReferenceEquals(r, row);
        }
        SelectedRow = row;
        SelectedItems.Clear();
        SelectedPayments.Clear();
        // A row whose payload could not be parsed has a null Transaction and falls through to the
        // else branch, which blanks the change text.
        SelectedTransaction = row?.Transaction;
        if (SelectedTransaction != null)
        {
            foreach (PosTransactionItem line in SelectedTransaction.Items)
            {
                SelectedItems.Add(line);
            }
            foreach (PosTransactionPayment payment in SelectedTransaction.Payments)
            {
                SelectedPayments.Add(new TransactionAmountRow(
                    payment.PaymentMethod?.Name ?? "Payment",
                    Money(payment.Amount)));
            }
            // Recorded change, or derived from the tendered amount when none was recorded.
            decimal change = SelectedTransaction.ChangeGiven > 0
                ? SelectedTransaction.ChangeGiven
                : Math.Max(0m, SelectedTransaction.AmountTendered - SelectedTransaction.TotalAmount);
            // Example: with no recorded change, 50.00 tendered against a 42.50 total gives 7.50;
            // an underpayment gives 0, which hides the change line.
            SelectedChangeText = Money(change);
            HasSelectedChange = change > 0;
        }
        else
        {
            SelectedChangeText = "";
            HasSelectedChange = false;
        }
        // The collections raise their own change events, but the computed texts do not, so they
        // are announced here.
        RaiseSelectionChanged();
    }

    private void ClearSelection()
    {
        foreach (HistoryRow r in Rows)
        {
            r.IsSelected = false;
        }
        // The SelectedRow setter also raises HasSelection.
        SelectedRow = null;
        SelectedItems.Clear();
        SelectedPayments.Clear();
        SelectedTransaction = null;
        SelectedChangeText = "";
        HasSelectedChange = false;
        RaiseSelectionChanged();
    }

    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedTransaction));
        OnPropertyChanged(nameof(SelectedSubtotalText));
        OnPropertyChanged(nameof(SelectedDiscountText));
        OnPropertyChanged(nameof(HasSelectedDiscount));
        OnPropertyChanged(nameof(SelectedTotalText));
        OnPropertyChanged(nameof(SelectedPaymentsText));
        OnPropertyChanged(nameof(HasSelectedPayments));
        OnPropertyChanged(nameof(HasSelectedCredit));
        OnPropertyChanged(nameof(SelectedCreditAppliedText));
        OnPropertyChanged(nameof(SelectedCreditText));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Formats with group separators and two decimals in the invariant culture, so 1234.5 becomes
    /// "1,234.50", and null becomes "0.00".
    /// </summary>
    private static string Money(decimal? value) =>
        (value ?? 0m).ToString("N2", CultureInfo.InvariantCulture);

    private void Reprint()
    {
        // Only rows with a parsed transaction are passed on, matching the SelectedTransaction
        // check in ReprintCommand's can-execute.
        HistoryRow? row = SelectedRow;
        if (row != null && row.Transaction != null)
        {
            ReprintRequested?.Invoke(row);
        }
    }

    private void RequestPrint()
    {
        if (PrintListRequested == null)
        {
            return;
        }

        // When nothing matches, a status message is set and the print delegate is never called.
        if (_total == 0)
        {
            PrintStatus = "Nothing to print for the current filters.";
            return;
        }

        // Snapshot the whole filtered set (not just the visible page).
        List<CachedTransaction> all = _store.RecentTransactions(
            Math.Max(_total, 1), 0, SearchArg, KindArg, FromArg, ToArg);

        // The report covers all _total matches from offset 0 (Math.Max keeps the limit at least
        // 1). The delegate's returned text becomes PrintStatus, and HasPrintStatus then makes it
        // visible.
        PrintStatus = PrintListRequested(BuildReport(all));
    }

    private HistoryReport BuildReport(IReadOnlyList<CachedTransaction> all)
    {
        var rows = new List<HistoryReportRow>(all.Count);
        // Keys are compared case-insensitively, so "Card" and "card" add up under one entry.
        var methods = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        decimal posSales = 0m, arPayments = 0m, totalInvoiced = 0m;
        int posCount = 0, invoiceCount = 0;

        foreach (CachedTransaction tx in all)
        {
            PosTransaction? parsed = null;
            // If the payload cannot be parsed, parsed stays null, the payment list is empty, and
            // the stored TotalAmount is still counted.
            try
            {
                parsed = System.Text.Json.JsonSerializer.Deserialize<PosTransaction>(
                    tx.PayloadJson, ApiJson.Options);
            }
            catch
            {
                // Keep the row with its stored totals even when the payload can't be read back.
            }

            // Only the kind "order" counts as an invoice; every other kind, including null, counts
            // as a POS sale.
            bool isOrder = tx.Kind == "order";
            decimal total = tx.TotalAmount;
            var payments = parsed?.Payments ?? new List<PosTransactionPayment>();
            string paymentName = payments.FirstOrDefault()?.PaymentMethod?.Name ?? "";

            if (isOrder)
            {
                // Paid is the sum of the order's payments. With a total of 100, paid 40 gives
                // "partially paid", paid 0 gives "unpaid", and paid 100 or more gives "paid".
                decimal paid = payments.Sum(p => p.Amount);
                totalInvoiced += total;
                arPayments += paid;
                invoiceCount++;
                // Each payment counts under its own method name, with a missing name falling back
                // to "Cash"; AddMethod drops amounts of zero or less.
                foreach (PosTransactionPayment p in payments)
                    AddMethod(methods, p.PaymentMethod?.Name ?? "Cash", p.Amount);

                rows.Add(new HistoryReportRow
                {
                    Reference = tx.Reference,
                    CreatedLocal = tx.CreatedAtUtc.ToLocalTime(),
                    Customer = string.IsNullOrWhiteSpace(tx.CustomerName) ? "Walk-in" : tx.CustomerName,
                    Source = "Invoice",
                    Cashier = tx.Cashier ?? "",
                    PaymentMethod = paid > 0 ? paymentName : "",
                    Amount = total,
                    Paid = paid,
                    PaymentStatus = paid <= 0 ? "unpaid"
                        : paid >= total ? "paid" : "partially paid"
                });
            }
            else
            {
                // A POS sale is treated as fully paid at its stored total, and the whole amount
                // goes to the first payment's method, or "Cash" when that name is blank.
                posSales += total;
                posCount++;
                decimal paid = total;
                AddMethod(methods, paymentName, total);

                rows.Add(new HistoryReportRow
                {
                    Reference = tx.Reference,
                    CreatedLocal = tx.CreatedAtUtc.ToLocalTime(),
                    Customer = string.IsNullOrWhiteSpace(tx.CustomerName) ? "Walk-in" : tx.CustomerName,
                    Source = "POS",
                    Cashier = tx.Cashier ?? "",
                    PaymentMethod = string.IsNullOrWhiteSpace(paymentName) ? "Cash" : paymentName,
                    Amount = total,
                    Paid = paid,
                    PaymentStatus = "paid"
                });
            }
        }

        // Shares are taken from the sum across all methods and sorted largest first; Cash 75 and
        // Card 25 give 75% and 25%. With a zero sum, every share is 0.
        decimal methodTotal = methods.Values.Sum();
        var paymentMethods = methods
            .OrderByDescending(m => m.Value)
            .Select(m => new HistoryReportPaymentMethod
            {
                Name = m.Key,
                Amount = m.Value,
                Percent = methodTotal > 0 ? (double)(m.Value / methodTotal) * 100.0 : 0.0
            })
            .ToList();

        // When no date filter is set, the report range falls back to the local dates of the
        // earliest and latest rows, and it is null when there are no rows.
        DateTime? from = _fromDate ?? (rows.Count > 0 ? rows.Min(r => r.CreatedLocal).Date : (DateTime?)null);
        DateTime? to = _toDate ?? (rows.Count > 0 ? rows.Max(r => r.CreatedLocal).Date : (DateTime?)null);

        // Outstanding is invoiced minus collected on invoices, and collected adds POS sales to
        // invoice payments; for example, POS 200, invoiced 300 and paid 120 give outstanding 180
        // and collected 320.
        return new HistoryReport
        {
            Rows = rows,
            FromLocal = from,
            ToLocal = to,
            PosSales = posSales,
            ArPayments = arPayments,
            TotalInvoiced = totalInvoiced,
            OutstandingAr = totalInvoiced - arPayments,
            TotalCollected = posSales + arPayments,
            PosCount = posCount,
            InvoiceCount = invoiceCount,
            PaymentMethods = paymentMethods
        };
    }

    /// <summary>
    /// Amounts of zero or less are skipped. Names are trimmed, and a blank name is counted as
    /// "Cash".
    /// </summary>
    private static void AddMethod(Dictionary<string, decimal> methods, string? name, decimal amount)
    {
        if (amount <= 0)
        {
            return;
        }
        string key = string.IsNullOrWhiteSpace(name) ? "Cash" : name.Trim();
        methods[key] = methods.GetValueOrDefault(key) + amount;
    }
}

/// <summary>One listed sale, tagged as a POS sale or an order and synced/pending.</summary>
public class HistoryRow : ViewModelBase
{
    /// <summary>
    /// Stored JSON is parsed once here, so the detail panel and reprint read typed objects without
    /// re-parsing.
    /// </summary>
    public HistoryRow(CachedTransaction source)
    {
        Reference = source.Reference;
        SourceLabel = source.Kind == "order" ? "Order" : "POS";
        IsSynced = source.Synced;
        CustomerName = string.IsNullOrWhiteSpace(source.CustomerName) ? "Walk-in" : source.CustomerName;
        TotalText = source.TotalAmount.ToString("N2", CultureInfo.InvariantCulture);
        // The invariant culture keeps month names and AM/PM markers in English whatever the
        // machine's locale.
        TimeText = source.CreatedAtUtc.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.InvariantCulture);
        DateText = DateFmt.DateTime(source.CreatedAtUtc);
        IsOrder = source.Kind == "order";
        // If parsing fails, Transaction stays null, so ItemCount is 0, the detail panel stays
        // empty and reprint is disabled.
        try
        {
            Transaction = System.Text.Json.JsonSerializer.Deserialize<PosTransaction>(
                source.PayloadJson, ApiJson.Options);
        }
        catch
        {
            // Reprint/details degrade gracefully if the payload can't be read back.
        }
        // The delivery and invoice copies are parsed only when their JSON is non-empty, and
        // unreadable JSON leaves them null.
        if (!string.IsNullOrEmpty(source.DeliveryJson))
        {
            try
            {
                Delivery = System.Text.Json.JsonSerializer.Deserialize<Seldarix.Terminal.Core.Documents.DeliveryReceiptModel>(
                    source.DeliveryJson, ApiJson.Options);
            }
            catch
            {
                Delivery = null;
            }
        }

        if (!string.IsNullOrEmpty(source.InvoiceJson))
        {
            try
            {
                Invoice = System.Text.Json.JsonSerializer.Deserialize<Seldarix.Terminal.Core.Api.Invoice>(
                    source.InvoiceJson, ApiJson.Options);
            }
            catch
            {
                Invoice = null;
            }
        }
        ItemCount = Transaction?.Items.Count ?? 0;
        ItemCountText = ItemCount.ToString(CultureInfo.InvariantCulture);
    }

    public bool IsOrder { get; }

    /// <summary>Stored delivery copy, if any.</summary>
    public Seldarix.Terminal.Core.Documents.DeliveryReceiptModel? Delivery { get; }

    /// <summary>Stored invoice copy, if any.</summary>
    public Seldarix.Terminal.Core.Api.Invoice? Invoice { get; }

    public string Reference { get; }

    public string SourceLabel { get; }
    public bool IsSynced { get; }
    public string CustomerName { get; }
    public string TotalText { get; }
    public string TimeText { get; }
    public string DateText { get; }
    public int ItemCount { get; }
    public string ItemCountText { get; }
    public PosTransaction? Transaction { get; }

    private bool _isSelected;
    /// <summary>
    /// Set by the view model's Select and ClearSelection so the list can highlight the open row.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
