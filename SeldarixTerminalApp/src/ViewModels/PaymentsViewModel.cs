/*
 * Lists payment collections from the API one page at a time, filtered by search text, a date range
 * and an all-versus-checks toggle, and also shows a detail panel and reprints acknowledgement
 * receipts. Filter, search and page changes set the page number and call LoadAsync, which replaces
 * Rows and the pager state from the server's reply; debounced searches and StartLoad share one
 * cancellation source so a newer request stops an older pending one. The detail panel has its own
 * cancellation source and is closed at the start of every load. Reprinting needs a printer from
 * settings and reports its outcome only through Notify.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Search · date-filter · paginated POS-side view over the payment collections,
/// shown as the receipt numbers on the hard-copy acknowledgement.
///
/// Besides listing, the view offers re-printing a past collection's
/// acknowledgement receipt, and a read-only detail panel with every check of
/// the collection.
/// </summary>
public class PaymentsViewModel : ViewModelBase
{
    /// <summary>
    /// Rows per request; PageInfoText also uses it to work out the displayed range.
    /// </summary>
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly IPaymentReceiptPrinter _receiptPrinter;
    private readonly ISettingsService _settings;

    /// <summary>
    /// Record count from the last successful reply; drives IsEmpty, CountText and PageInfoText.
    /// </summary>
    private int _total;
    /// <summary>
    /// Shared by debounced searches and StartLoad, so starting either cancels whichever of them is
    /// still pending.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _detailCts;

    public Action? BackRequested;

    /// <summary>
    /// UI-triggered status notification (e.g. "Receipt sent to the printer.").
    /// The host (shell) wires this to its notification system.
    /// </summary>
    public Action<string>? Notify;

    /// <summary>
    /// Nothing in this class consults it before loading; a refusal from the server shows up through
    /// LoadError instead.
    /// </summary>
    public bool CanView => _user.HasPermission("payments.read");

    // ==================== View selection ============================
    /// <summary>
    /// "All" vs "Check payments" toggle ("Show all" resets to the unfiltered
    /// default, "Show check payments" asks the server for check payments only).
    /// </summary>
    private bool _isChecksView;
    public bool IsChecksView
    {
        get => _isChecksView;
        private set
        {
            // Dependent texts are re-raised only when the view actually changes.
            if (!SetProperty(ref _isChecksView, value)) return;
            OnPropertyChanged(nameof(IsAllView));
            OnPropertyChanged(nameof(ListTitle));
            OnPropertyChanged(nameof(SearchWatermark));
            OnPropertyChanged(nameof(EmptyMessage));
        }
    }

    public bool IsAllView => !_isChecksView;

    public string ListTitle => _isChecksView ? "Check Payments" : "Payments";

    public string SearchWatermark => _isChecksView
        ? "Search by check no, bank, or customer…"
        : "Search by collection no, payment no, or customer…";

    public string EmptyMessage => _isChecksView
        ? "No bank or check payments recorded yet."
        : "No payments yet.";

    /// <summary>
    /// Both list operations return the same columns; switching is a plain
    /// re-fetch through the shared pagination machinery.
    /// </summary>
    private void SetChecksView(bool checks)
    {
        // Selecting the view that is already shown does nothing, so no repeat fetch is made.
        if (_isChecksView == checks) return;
        IsChecksView = checks;
        _page = 1;
        // Called without a token, so this load sits outside the shared search cancellation source.
        _ = LoadAsync();
    }

    // ==================== Filters ==================================
    private DateTime? _fromDate;
    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            // Returns to page 1 because the old page number may not exist once the date range
            // changes.
            if (SetProperty(ref _fromDate, value)) { _page = 1; StartLoad(); }
        }
    }

    private DateTime? _toDate;
    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (SetProperty(ref _toDate, value)) { _page = 1; StartLoad(); }
        }
    }

    public ObservableCollection<CheckCollectionRow> Rows { get; } = new();

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// Requires loading to have finished, so the empty message does not flash during a fetch.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    // ==================== Pagination ===============================
    public ObservableCollection<PagerPage> Pages { get; } = new();
    private int _page = 1;
    private int _lastPage = 1;
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    /// <summary>
    /// Example: page 3 holding 7 rows of 37 total gives (3−1)×15+1 = 31 and 30+7 = 37, so "Showing
    /// 31–37 of 37 results".
    /// </summary>
    public string PageInfoText => _total == 0
        ? "No results"
        : $"Showing {(_page - 1) * PageSize + 1:N0}–" +
          $"{(_page - 1) * PageSize + Rows.Count:N0} of {_total:N0} results";

    /// <summary>
    /// Pager buttons keep the first page, the last page and the pages next to the current one, with
    /// ellipsis markers wherever numbers are skipped.
    /// </summary>
    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var current = _page;
        var set = new SortedSet<int>();
        for (int p = 1; p <= last; p++)
            if (p == 1 || p == last || (p >= current - 1 && p <= current + 1)) set.Add(p);

        int? prev = null;
        foreach (var p in set)
        {
            // A gap above 1 gets an ellipsis, so the example renders 1 … 4 5 6 … 10, while 1
            // followed by 2 gets none.
            if (prev.HasValue && p - prev.Value > 1) Pages.Add(PagerPage.Ellipsis());
            // The foreach variable is fresh on each iteration, so every button's command goes to
            // its own page.
            Pages.Add(new PagerPage(p, p == current, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

    // ==================== Search ===================================
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // Null is stored as an empty string; each real change restarts the debounce.
        set { if (SetProperty(ref _searchText, value ?? "")) _ = DebouncedSearchAsync(); }
    }

    /// <summary>
    /// Waits 300 ms after the latest change and each new change cancels the previous wait, so
    /// quickly typing "abc" sends a single request for "abc".
    /// </summary>
    private async Task DebouncedSearchAsync()
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // Catches a cancel that lands after the delay finishes but before the load starts.
            if (cts.Token.IsCancellationRequested) return;
            _page = 1;
            // The same token goes to the request, so a later keystroke or StartLoad also abandons
            // this fetch.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    // ==================== Commands ====================================
    public ICommand BackCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand ShowChecksCommand { get; }
    public ICommand ViewCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand ReprintDetailCommand { get; }

    // ==================== Detail panel =================================
    private CheckCollectionRow? _detail;
    public CheckCollectionRow? Detail
    {
        get => _detail;
        private set { if (SetProperty(ref _detail, value)) OnPropertyChanged(nameof(HasDetailContent)); }
    }

    private bool _isDetailOpen;
    public bool IsDetailOpen
    {
        get => _isDetailOpen;
        private set => SetProperty(ref _isDetailOpen, value);
    }

    private bool _isDetailLoading;
    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set { if (SetProperty(ref _isDetailLoading, value)) OnPropertyChanged(nameof(HasDetailContent)); }
    }

    private string _detailError = "";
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
    public bool HasDetailContent => _detail != null && !_isDetailLoading && !HasDetailError;

    public PaymentsViewModel(
        SeldarixApiClient api,
        ApiUser user,
        IPaymentReceiptPrinter receiptPrinter,
        ISettingsService settings)
    {
        _api = api;
        _user = user;
        _receiptPrinter = receiptPrinter;
        _settings = settings;

        // Default range: current month (first of the month → end of the month),
        // so the list never dumps an unbounded history on first open.
        var today = DateTime.Today;
        // Starts on the first of the current month; adding one month and stepping back a day gives
        // that month's last day for any month length, leap-year February included.
        _fromDate = new DateTime(today.Year, today.Month, 1);
        _toDate = _fromDate.Value.AddMonths(1).AddDays(-1);

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        ShowAllCommand = new RelayCommand(_ => SetChecksView(false));
        ShowChecksCommand = new RelayCommand(_ => SetChecksView(true));
        // A parameter that is not a row becomes null, which OpenDetailAsync ignores.
        ViewCommand = new RelayCommand(p => _ = OpenDetailAsync(p as CheckCollectionRow));
        CloseDetailCommand = new RelayCommand(_ => CloseDetail());
        PrintCommand = new RelayCommand(
            p => Reprint((p as CheckCollectionRow)?.PaymentIds),
            p => (p as CheckCollectionRow)?.PaymentIds.Count > 0);
        ReprintDetailCommand = new RelayCommand(
            _ => Reprint(Detail?.PaymentIds),
            _ => HasDetailContent && Detail!.PaymentIds.Count > 0);
    }

    // ==================== Load =====================================
    private void GoToPage(int page)
    {
        // Out-of-range requests are clamped to 1..last, and landing on the current page makes the
        // call a no-op.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page) return;
        _page = target;
        StartLoad();
    }

    private void StartLoad()
    {
        // Cancels any pending load or search so only the newest request updates the list.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        _ = LoadAsync(cts.Token);
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Closes any open detail first, since the row it was opened from may not be on the new
        // page.
        CloseDetail();
        IsLoading = true;
        LoadError = "";
        // Re-raised now so the empty message hides while loading.
        OnPropertyChanged(nameof(IsEmpty));

        try
        {
            // Whitespace-only text is sent as null, meaning no search filter.
            var search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            // Dates go out as yyyy-MM-dd in the invariant culture, so local calendar settings
            // cannot change the format.
            var from = _fromDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var to = _toDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var page = await _api.GetPaymentCollectionsAsync(search, from, to, _isChecksView, _page, PageSize, ct);
            // A superseded request leaves Rows and the counts untouched; the finally block still
            // runs, clearing IsLoading and rebuilding the pager from existing state.
            if (ct.IsCancellationRequested) return;

            _total = page.Total;
            // A reply with LastPage 0 still yields one page, so the clamp bounds below stay valid.
            _lastPage = Math.Max(1, page.LastPage);
            // A CurrentPage of 0 or less keeps the requested page; a reported page past the end is
            // pulled back, so 5 with a last page of 3 becomes 3.
            _page = Math.Clamp(page.CurrentPage <= 0 ? _page : page.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (var c in page.Data) Rows.Add(new CheckCollectionRow(c));
        }
        catch (OperationCanceledException) { return; }
        catch (SeldarixApiException e)
        {
            // A 403 gets a fixed permission message; any other API error shows the server's
            // message as is.
            LoadError = e.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view payments."
                : e.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load payments. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Also runs after errors, when _total and Rows still hold the previous page's values.
            RaiseListChanged();
        }
    }

    private void RaiseListChanged()
    {
        RebuildPages();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        // Makes WPF re-query CanExecute, since the pager commands read _page and _lastPage, which
        // raise no notifications of their own.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    // ==================== View details ==============================
    /// <summary>
    /// The list row doesn't carry the check lines. Without a payment id the
    /// row's own data is shown; otherwise the full picture — every check of
    /// the collection — is fetched for the row's first payment.
    /// </summary>
    private async Task OpenDetailAsync(CheckCollectionRow? row)
    {
        if (row == null) return;

        // Takes the first non-blank id, skipping blank entries.
        var paymentId = row.PaymentIds.FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        if (string.IsNullOrWhiteSpace(paymentId))
        {
            // Cancels any detail fetch still running so its late reply cannot replace this row.
            _detailCts?.Cancel();
            Detail = row;
            DetailError = "";
            IsDetailLoading = false;
            IsDetailOpen = true;
            return;
        }

        _detailCts?.Cancel();
        var cts = new CancellationTokenSource();
        _detailCts = cts;

        // Clears the previous detail so old content is not shown while the new one loads.
        Detail = null;
        DetailError = "";
        IsDetailLoading = true;
        IsDetailOpen = true;

        try
        {
            var collection = await _api.GetPaymentCollectionForPaymentAsync(paymentId, cts.Token);
            // A newer open or CloseDetail cancelled this fetch, so its result is dropped.
            if (cts.Token.IsCancellationRequested) return;
            Detail = new CheckCollectionRow(collection);
        }
        catch (OperationCanceledException) { return; }
        catch (SeldarixApiException e)
        {
            DetailError = e.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view this payment."
                : "Couldn't load the payment details.";
        }
        catch (Exception)
        {
            DetailError = "Couldn't load the payment details. Check the connection and try again.";
        }
        finally
        {
            // Only a fetch that was not superseded clears the loading flag; otherwise the call
            // that cancelled it owns that state.
            if (!cts.Token.IsCancellationRequested)
            {
                IsDetailLoading = false;
                // The reprint command's enabled state depends on HasDetailContent, which has just
                // changed.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public void CloseDetail()
    {
        // Cancelling first makes a pending fetch drop its reply instead of filling Detail after
        // the panel closes.
        _detailCts?.Cancel();
        IsDetailOpen = false;
        IsDetailLoading = false;
        DetailError = "";
        Detail = null;
    }

    // ==================== Re-print =================================
    private void Reprint(IReadOnlyList<string>? paymentIds)
    {
        // A null or empty id list prints nothing and shows no message.
        if (paymentIds == null || paymentIds.Count == 0) return;

        // The printer is read on each reprint, so a changed setting applies without reopening the
        // view.
        var printer = _settings.ReceiptPrinter;
        if (printer == null)
        {
            Notify?.Invoke("No receipt printer is configured (Settings).");
            return;
        }
        // Not awaited; the outcome reaches the user only through Notify.
        _ = ReprintAsync(paymentIds, printer);
    }

    /// <summary>
    /// Rebuilds the ticket on demand from the payments it covered.
    /// A collection row can cover several payment records; they go through
    /// the API as one combined receipt.
    /// </summary>
    private async Task ReprintAsync(IReadOnlyList<string> paymentIds, Seldarix.Terminal.Core.Printing.PrinterProfile printer)
    {
        try
        {
            // All ids go in one call and come back as a single combined document.
            var document = await _api.GetPaymentReceiptAsync(paymentIds);
            // A false result from the printer raises no message here.
            if (_receiptPrinter.Print(document, printer))
                Notify?.Invoke("Acknowledgement sent to the printer.");
        }
        catch (Exception e)
        {
            // Any failure, whether fetching the document or printing it, is shown with the
            // exception's message.
            Notify?.Invoke($"Couldn't print the acknowledgement: {e.Message}");
        }
    }
}
