/*
 * Builds the sales report tab. Each page query fetches the sales summary, a best-effort expense
 * total and one page of transactions, then fills the summary card strings and the row grid. On
 * page 1 it also rebuilds the revenue chart and the payment-method donut when advanced reports are
 * enabled, and always rebuilds the A/R payment list. The filter dropdowns and the detail overlay's
 * refresh callback re-enter through LoadAsync(1), so every fetch uses the same FromParam/ToParam
 * range. A/R payments are downloaded in full into _arAll, and search and paging then run locally
 * without more API calls. Printing and the printable report fetch their own data.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Payments;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Sales Report tab — a date-filtered list of collected POS / AR sales with summary
/// totals (revenue, collected, outstanding, transaction count) plus a Print export.
/// </summary>
public class SalesReportTabViewModel : ReportTabViewModel, IDialogHost
{
    /// <summary>
    /// Page size for the loops that walk every page: the A/R payment fetch and the full transaction
    /// pull in BuildReportAsync.
    /// </summary>
    private const int PrintPageSize = 200;
    /// <summary>
    /// Both permission flags are read once here and passed to every ReportSalesRow, so rows built
    /// later still use these values.
    /// </summary>
    private readonly bool _canViewPos;
    private readonly bool _canViewOrder;

    public ObservableCollection<ReportSalesRow> Rows { get; } = new();

    // Summary cards.
    public string TotalRevenueText { get; private set; } = "—";
    /// <summary>
    /// These card properties use private auto-setters with no notification; QueryPageAsync raises
    /// PropertyChanged for each one after it assigns them.
    /// </summary>
    public string NetProfitText { get; private set; } = "—";
    public bool NetProfitPositive { get; private set; } = true;
    public string NetProfitSubtitle { get; private set; } = "";
    public string TotalCollectedText { get; private set; } = "—";
    public string CollectedSubtitle { get; private set; } = "";
    public string OutstandingText { get; private set; } = "—";
    public string TransactionsText { get; private set; } = "—";
    public string TransactionsSubtitle { get; private set; } = "";

    /// <summary>False on Starter: the chart, payment breakdown, Excel export
    /// and PDF report require the Standard plan.</summary>
    public bool HasAdvancedReports { get; init; } = true;

    // ── Revenue chart (smooth cubic-Bezier area/line paths, in a 1000×260 viewBox) ──
    private const double ChartW = 1000d;
    /// <summary>
    /// Chart coordinate space: X runs from 0 to ChartW across the points, and Y = 0 is the top, so
    /// higher revenue gives a smaller Y.
    /// </summary>
    private const double ChartH = 260d;
    public ObservableCollection<string> ChartXLabels { get; } = new();
    public ObservableCollection<string> ChartYLabels { get; } = new();
    /// <summary>
    /// Sent to the chart API as-is and also passed to FormatPeriod, which reformats labels only for
    /// "daily".
    /// </summary>
    private string _groupBy = "daily";

    // ── Donut + A/R table (optional for devices that don't send them yet) ──
    public ObservableCollection<DonutSegment> DonutSegments { get; } = new();
    public ObservableCollection<PaymentLegendRow> PaymentLegend { get; } = new();
    public string DonutTotalText { get; private set; } = "—";
    public ObservableCollection<ArPaymentRow> ArPayments { get; } = new();
    /// <summary>The full filtered A/R collection; pagination + search run over it.</summary>
    private readonly List<ArPaymentRow> _arAll = new();
    public string ArTotalText { get; private set; } = "—";
    public string ArCountText { get; private set; } = "";
    /// <summary>
    /// Subset of _arAll that matches the current search; RenderArPage slices the visible page from
    /// this list.
    /// </summary>
    private List<ArPaymentRow> _arFiltered = new();
    private const int ArPageSize = 15;
    /// <summary>
    /// One-based current A/R page, always clamped into 1.._arLastPage by RenderArPage and
    /// GoToArPage.
    /// </summary>
    private int _arPage = 1;
    /// <summary>
    /// Refreshed on every RenderArPage call; the Next command's CanExecute and GoToArPage's clamp
    /// read it.
    /// </summary>
    private int _arLastPage = 1;
    public ObservableCollection<PagerPage> ArPages { get; } = new();
    public string ArPageInfoText { get; private set; } = "";
    private string _arSearch = "";

    /// <summary>
    /// Wires the detail overlay, the two filter dropdowns and the commands. Any filter change
    /// reloads from page 1, which also rebuilds the chart, donut and A/R list.
    /// </summary>
    public SalesReportTabViewModel(
        SeldarixApiClient api,
        ReportPrintContext printCtx,
        ApiUser user,
        IReceiptPrintService printer,
        IDeliveryReceiptPrinter deliveryPrinter,
        IPreprintedInvoicePrinter formPrinter,
        ISettingsService settings,
        IPaymentReceiptPrinter paymentReceiptPrinter)
        : base(api, "sales", "Sales", printCtx)
    {
        _canViewPos = user.HasPermission("pos.transactions.read");
        _canViewOrder = user.HasPermission("orders.read");
        _paymentReceiptPrinter = paymentReceiptPrinter;
        _settings = settings;

        // The transaction drill-down overlays this tab; refresh the grid if it
        // changed something (void).
        Detail = new TransactionDetailViewModel(api, user, printer, deliveryPrinter,
                                                formPrinter, settings)
        { Refresh = () => LoadAsync(1) };
        // ActiveDialog only forwards Detail.ActiveDialog, so the overlay's change event must be
        // re-raised here for bindings on this tab to update.
        Detail.ActiveDialogChanged += () => OnPropertyChanged(nameof(ActiveDialog));
        // Clearing the drill-down selection un-highlights the row in the grid.
        Detail.PropertyChanged += (_, e) =>
        {
            // Only the transition to no selection clears the highlights; a new selection is
            // highlighted by OpenDetail itself.
            if (e.PropertyName == nameof(TransactionDetailViewModel.HasSelection)
                && !Detail.HasSelection)
                foreach (var r in Rows) r.IsSelected = false;
        };

        // "all" is sent as no source parameter (see SourceParam), while the status key is always
        // sent as-is.
        SourceFilter = new ReportFilterDropdown("all",
            [new StatusFilterOption("all", "All channels"),
             new StatusFilterOption("pos", "POS"),
             new StatusFilterOption("order", "Order")],
            _ => LoadAsync(1));
        StatusFilter = new ReportFilterDropdown("exclude",
            [new StatusFilterOption("exclude", "Active only"),
             new StatusFilterOption("include", "All statuses"),
             new StatusFilterOption("only", "Voided only")],
            _ => LoadAsync(1));

        SetGroupCommand = new RelayCommand(g => SetGroupBy(g as string));
        ViewCommand = new RelayCommand(p => OpenDetail(p as ReportSalesRow));
        ArViewCommand = new RelayCommand(p => OpenArDetail(p as ArPaymentRow));
        // The CanExecute predicates read paging fields that are not observable; RenderArPage calls
        // InvalidateRequerySuggested so WPF re-checks them.
        ArPrevPageCommand = new RelayCommand(_ => GoToArPage(_arPage - 1), _ => _arPage > 1);
        ArNextPageCommand = new RelayCommand(_ => GoToArPage(_arPage + 1), _ => _arPage < _arLastPage);
        CloseArDetailCommand = new RelayCommand(_ => CloseArDetail());
        // Enabled only when the selected A/R row has at least one payment id. The
        // SelectedArPayment setter forces a requery when the selection changes.
        ReprintArPaymentCommand = new RelayCommand(
            async _ => await ReprintArPaymentAsync(),
            _ => SelectedArPayment is { PaymentIds.Count: > 0 });
    }

    public ReportFilterDropdown SourceFilter { get; }
    public ReportFilterDropdown StatusFilter { get; }

    public ICommand SetGroupCommand { get; }
    public ICommand ViewCommand { get; }
    public ICommand ArViewCommand { get; }

    // ── A/R detail panel ────────────────────────────────────────────────────────
    public ICommand CloseArDetailCommand { get; }
    public ICommand ReprintArPaymentCommand { get; }

    private readonly IPaymentReceiptPrinter _paymentReceiptPrinter;
    private readonly ISettingsService _settings;
    private string _arReprintStatus = "";

    /// <summary>Outcome line shown under the reprint button in the A/R detail panel.</summary>
    public string ArReprintStatus
    {
        get => _arReprintStatus;
        // SetProperty reports whether the value changed; HasArReprintStatus is derived from it, so
        // it needs its own notification.
        private set { if (SetProperty(ref _arReprintStatus, value)) OnPropertyChanged(nameof(HasArReprintStatus)); }
    }
    public bool HasArReprintStatus => !string.IsNullOrEmpty(_arReprintStatus);

    /// <summary>
    /// Re-issue the collection acknowledgement receipt from the receipt printer
    /// configured in Settings → Printers.
    /// Reprinting is just a fresh print — nothing is or needs to be recorded.
    /// </summary>
    private async Task ReprintArPaymentAsync()
    {
        var ids = SelectedArPayment?.PaymentIds;
        // Matches the command's CanExecute guard, for the case where the method runs without a
        // valid selection.
        if (ids is null || ids.Count == 0) return;
        var receipt = _settings.ReceiptPrinter;
        if (receipt is null)
        {
            ArReprintStatus = "No receipt printer is configured (Settings → Printers).";
            return;
        }

        try
        {
            // All payment ids of the selected row go into one request, so a grouped collection
            // reprints as a single document.
            var doc = await Api.GetPaymentReceiptAsync(ids);
            // A false result from Print clears the status line instead of showing a success
            // message.
            ArReprintStatus = _paymentReceiptPrinter.Print(doc, receipt)
                ? "Acknowledgement sent to the printer."
                : "";
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user, and nothing is retried.
            ArReprintStatus = "Couldn't print the acknowledgement: " + ex.Message;
        }
    }

    /// <summary>Transaction detail overlay (View button on a row).</summary>
    public TransactionDetailViewModel Detail { get; }
    public object? ActiveDialog => Detail.ActiveDialog;

    private void OpenDetail(ReportSalesRow? row)
    {
        // Rows flagged as not openable are ignored.
        if (row is null || !row.CanOpenDetail) return;

        // A row that opens the order detail page doesn't highlight in the grid.
        if (Detail.OpensOrderPage(row.Transaction))
        {
            Detail.OpenAsync(row.Transaction);
            return;
        }

        // Single selection: only the clicked row stays highlighted, compared by reference rather
        // than by value.
        foreach (var r in Rows) r.IsSelected = ReferenceEquals(r, row);
        Detail.OpenAsync(row.Transaction);
    }

    /// <summary>
    /// Lets the base class see how many rows the current page holds.
    /// </summary>
    protected override int RowCount => Rows.Count;

    // ── Chart display ───────────────────────────────────────────────────────────
    public bool HasChart { get; private set; }

    /// <summary>
    /// True on the Starter plan: the analytics charts and Excel / PDF exports
    /// are disabled (greyed out) — Standard unlocks them.
    /// </summary>
    public bool IsAdvancedLocked => !HasAdvancedReports;
    /// <summary>
    /// Setting a geometry to null leaves that path with nothing to draw; SetNoChart clears all four
    /// together.
    /// </summary>
    public Geometry? TotalLineGeometry   { get => _totalLine;  private set => SetProperty(ref _totalLine,  value); }
    public Geometry? TotalFillGeometry   { get => _totalFill;  private set => SetProperty(ref _totalFill,  value); }
    public Geometry? OrdersLineGeometry  { get => _ordersLine; private set => SetProperty(ref _ordersLine, value); }
    public Geometry? PosLineGeometry     { get => _posLine;    private set => SetProperty(ref _posLine,    value); }
    private Geometry? _totalLine, _totalFill, _ordersLine, _posLine;

    // Group-by radio state (mirrors _groupBy).
    public bool IsDaily   => _groupBy == "daily";
    public bool IsWeekly  => _groupBy == "weekly";
    public bool IsMonthly => _groupBy == "monthly";

    private void SetGroupBy(string? g)
    {
        // Reload only on a real change.
        if (string.IsNullOrEmpty(g) || g == _groupBy) return;
        _groupBy = g;
        // The three radio flags are derived from _groupBy, so each one must be re-raised after it
        // changes.
        OnPropertyChanged(nameof(IsDaily)); OnPropertyChanged(nameof(IsWeekly)); OnPropertyChanged(nameof(IsMonthly));
        // Starter: the group-by radios are disabled — never fetch or draw the chart.
        if (HasAdvancedReports) _ = BuildChartAsync(CancellationToken.None);
    }

    // ── Donut / A/R visibility ──────────────────────────────────────────────────
    public bool HasDonut { get; private set; }
    public bool HasArPayments { get; private set; }
    public bool ArIsEmpty => !HasArPayments;
    public ICommand ArPrevPageCommand { get; private set; } = null!;
    public ICommand ArNextPageCommand { get; private set; } = null!;

    /// <summary>Free-text search over the loaded A/R payments (date range already applied).</summary>
    public string ArSearchText
    {
        get => _arSearch;
        set
        {
            // A changed search re-filters the full A/R list and resets to page 1; an unchanged
            // value does nothing.
            if (SetProperty(ref _arSearch, value)) ApplyArFilter();
        }
    }

    // ── A/R transaction detail panel ───────────────────────────────────
    private ArPaymentRow? _selectedArPayment;
    public ArPaymentRow? SelectedArPayment
    {
        get => _selectedArPayment;
        private set
        {
            if (SetProperty(ref _selectedArPayment, value))
            {
                OnPropertyChanged(nameof(HasArSelection));
                // Forces the reprint command to re-check CanExecute for the new selection.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public bool HasArSelection => SelectedArPayment is not null;

    private void OpenArDetail(ArPaymentRow? row)
    {
        if (row is null) return;
        // Highlight flags are set across all loaded payments, not only the visible page, so a row
        // on another page loses its stale highlight.
        foreach (var r in _arAll) r.IsSelected = ReferenceEquals(r, row);
        ArReprintStatus = ""; // fresh panel — no stale reprint outcome
        SelectedArPayment = row;
    }

    private void CloseArDetail()
    {
        foreach (var r in _arAll) r.IsSelected = false;
        SelectedArPayment = null;
    }

    /// <summary>
    /// Maps the "all" choice to null so the transaction list request carries no source filter.
    /// </summary>
    private string? SourceParam => SourceFilter.SelectedKey == "all" ? null : SourceFilter.SelectedKey;

    /// <summary>
    /// Called for each grid page. The summary and list calls are required and their failures
    /// propagate, while the expense call is optional. Every await resumes on the calling context
    /// (ConfigureAwait(true)), because the code afterward updates bound collections.
    /// </summary>
    protected override async Task<ReportPageResult> QueryPageAsync(int page, CancellationToken ct)
    {
        var summary = await Api.GetSalesReportSummaryAsync(FromParam, ToParam, ct).ConfigureAwait(true);

        // Net profit = collected revenue − business expenses. Fetched
        // best-effort: a failure shouldn't blank out the whole sales report, so a
        // missing figure just falls back to treating net as gross (expenses = 0 below).
        var expenses = 0m;
        try
        {
            // Cancellation is rethrown so a superseded load stops. Other failures leave expenses
            // at 0, so the net figure equals collected.
            expenses = (await Api.GetExpenseReportSummaryAsync(FromParam, ToParam, ct: ct).ConfigureAwait(true)).TotalAmount;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { /* best-effort */ }

        var list = await Api.ListSalesTransactionsAsync(
            FromParam, ToParam, Search, SourceParam, StatusFilter.SelectedKey, page, PageSize, ct).ConfigureAwait(true);

        // When the load was superseded, nothing bound is touched and the newer load fills the tab.
        if (ct.IsCancellationRequested) return default;

        // Summary (the A/R collection transparency figures — collected =
        // AR collections + POS sales, never clamped down by outstanding).
        var s = summary.Summary;
        // Example: collected 50,000 and expenses 12,000 give net 38,000, shown as positive;
        // expenses of 60,000 would give -10,000 and NetProfitPositive false.
        var net = s.Collected - expenses;
        // Example: 12 invoices and 30 POS sales show "42" with the subtitle "12 invoices | 30
        // POS".
        var transactionCount = s.TotalInvoices + s.TotalPos;
        TotalRevenueText   = Money(s.GrossRevenue);
        NetProfitText      = Money(net);
        NetProfitPositive  = net >= 0m;
        NetProfitSubtitle  = "After " + Money(expenses) + " expenses";
        TotalCollectedText = Money(s.Collected);
        // Credit note and loyalty point segments are appended only when their totals are above
        // zero, so the subtitle is usually just "AR … | POS …".
        CollectedSubtitle  = "AR " + Money(s.Breakdown.ArCollections)
                           + " | POS " + Money(s.Breakdown.Pos)
                           + (s.CreditNotesRedeemed.Total > 0
                               ? " | Credit notes " + Money(s.CreditNotesRedeemed.Total) + " (non-cash)"
                               : "")
                           + (s.LoyaltyPointsRedeemed > 0
                               ? " | Points " + Money(s.LoyaltyPointsRedeemed) + " (non-cash)"
                               : "");
        OutstandingText    = Money(s.Outstanding);
        TransactionsText   = Int(transactionCount);
        TransactionsSubtitle = $"{s.TotalInvoices} invoices | {s.TotalPos} POS";
        OnPropertyChanged(nameof(TotalRevenueText));
        OnPropertyChanged(nameof(NetProfitText));
        OnPropertyChanged(nameof(NetProfitPositive));
        OnPropertyChanged(nameof(NetProfitSubtitle));
        OnPropertyChanged(nameof(TotalCollectedText));
        OnPropertyChanged(nameof(CollectedSubtitle));
        OnPropertyChanged(nameof(OutstandingText));
        OnPropertyChanged(nameof(TransactionsText));
        OnPropertyChanged(nameof(TransactionsSubtitle));

        // Date / filter changed → close any open transaction detail or A/R detail.
        Detail.Close();
        CloseArDetail();

        Rows.Clear();
        // Each row gets the permission flags captured in the constructor.
        foreach (var t in list.Data) Rows.Add(new ReportSalesRow(t, _canViewPos, _canViewOrder));

        // The chart, donut and A/R list depend only on the date range, not the grid page, so
        // moving to later pages does not refetch them. They run in sequence after the grid is
        // filled.
        if (page == 1)
        {
            if (HasAdvancedReports)
            {
                await BuildChartAsync(ct).ConfigureAwait(true);
                await BuildDonutAsync(ct).ConfigureAwait(true);
            }
            // The A/R list is built even when advanced reports are off.
            await BuildArPaymentsAsync(ct).ConfigureAwait(true);
        }

        return ReportPageResult.From(list.Meta);
    }

    private async Task BuildChartAsync(CancellationToken ct)
    {
        try
        {
            // The current _groupBy is read at call time, so a group-by change followed by this
            // fetch draws the new grouping.
            var points = await Api.GetSalesChartAsync(FromParam, ToParam, _groupBy, ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested) return;
            RenderChart(points);
        }
        catch (OperationCanceledException) { /* superseded */ }
        catch (Exception) { SetNoChart(); }
    }

    private void RenderChart(List<SalesChartPoint> points)
    {
        ChartXLabels.Clear();
        ChartYLabels.Clear();

        // A curve needs two points, and with one point the X step would divide by zero.
        if (points.Count < 2) { SetNoChart(); return; }

        // One max across all three series puts total, orders and POS on a shared vertical scale.
        decimal max = points.Max(p => Math.Max(p.TotalRevenue, Math.Max(p.OrdersRevenue, p.PosRevenue)));
        // An all-zero range would divide by zero in Y(), so the chart is hidden instead.
        if (max <= 0m) { SetNoChart(); return; }

        const double W = ChartW, H = ChartH;
        // Example: 8 points give step 1000/7 ≈ 142.9; a value of max/2 maps to Y = 130, the
        // vertical middle.
        double step = W / (points.Count - 1);
        double X(int i) => i * step;
        double Y(decimal v) => H * (1d - (double)(v / max));

        var total  = new Point[points.Count];
        var orders = new Point[points.Count];
        var pos    = new Point[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            total[i]  = new Point(X(i), Y(points[i].TotalRevenue));
            orders[i] = new Point(X(i), Y(points[i].OrdersRevenue));
            pos[i]    = new Point(X(i), Y(points[i].PosRevenue));
        }

        TotalLineGeometry  = SmoothLine(total);
        TotalFillGeometry  = SmoothFill(total, W, H);
        OrdersLineGeometry = SmoothLine(orders);
        PosLineGeometry    = SmoothLine(pos);

        // Y-axis labels: max … 0 (5 rows); X-axis: up to 7 sampled period labels.
        for (int k = 0; k < 5; k++)
            ChartYLabels.Add(MoneyShort(max * (4 - k) / 4m));
        int labelCount = Math.Min(7, points.Count);
        for (int k = 0; k < labelCount; k++)
        {
            // Spreads labels evenly and always includes the first and last point: 31 points with 7
            // labels pick indexes round(k·30/6) = 0, 5, 10 … 30.
            int idx = labelCount == 1 ? 0 : (int)Math.Round(k * (points.Count - 1d) / (labelCount - 1));
            ChartXLabels.Add(FormatPeriod(points[idx].Period, _groupBy));
        }

        HasChart = true; OnPropertyChanged(nameof(HasChart));
    }

    private void SetNoChart()
    {
        TotalLineGeometry = TotalFillGeometry = OrdersLineGeometry = PosLineGeometry = null;
        HasChart = false; OnPropertyChanged(nameof(HasChart));
    }

    private async Task BuildDonutAsync(CancellationToken ct)
    {
        try
        {
            var data = await Api.GetSalesPaymentMethodsAsync(FromParam, ToParam, ct).ConfigureAwait(true);
            if (ct.IsCancellationRequested) return;
            RenderDonut(data);
        }
        catch (OperationCanceledException) { /* superseded */ }
        catch (Exception)
        {
            // On failure only HasDonut is cleared, which hides the donut; the segment collections
            // are left as they were.
            HasDonut = false; OnPropertyChanged(nameof(HasDonut));
        }
    }

    /// <summary>
    /// Brushes are frozen and shared by every instance; a ninth payment method reuses the first
    /// color through i % Length.
    /// </summary>
    private static readonly Brush[] DonutPalette =
    {
        Brush("#6366F1"), Brush("#22C55E"), Brush("#F59E0B"),
        Brush("#EF4444"), Brush("#3B82F6"), Brush("#A855F7"),
        Brush("#14B8A6"), Brush("#EC4899"),
    };

    private void RenderDonut(SalesPaymentMethodsResponse data)
    {
        DonutSegments.Clear();
        PaymentLegend.Clear();

        // Drop zero-amount methods: a 0% wedge adds nothing,
        // and with small amounts it printed as a stray "0%".
        var methods = data.Methods.Where(m => m.TotalAmount > 0).ToList();

        // The center text shows the server's total, not the sum of the kept methods.
        DonutTotalText = Money(data.Total);
        OnPropertyChanged(nameof(DonutTotalText));

        HasDonut = methods.Count > 0;
        OnPropertyChanged(nameof(HasDonut));
        if (!HasDonut) return;

        decimal sum = methods.Sum(m => m.TotalAmount);
        // Safety net: never divide by a zero sum.
        if (sum <= 0m) sum = 1m;

        double start = -90d;                 // start at 12 o'clock
        for (int i = 0; i < methods.Count; i++)
        {
            var m = methods[i];
            // Example: 3,000 of a 12,000 sum gives a 90° sweep; wedges follow one another
            // clockwise from the top.
            double sweep = (double)(m.TotalAmount / sum) * 360d;
            var color = DonutPalette[i % DonutPalette.Length];
            // Small inset between wedges keeps thin (~1%) slices separated.
            DonutSegments.Add(new DonutSegment(
                DonutSlice(100, 100, 92, 56, start + 0.6, start + sweep - 0.6), color));
            // Blank method names show as "Other". The percentage comes from the server and is
            // formatted with at most one decimal, e.g. 33.33 shows as "33.3%".
            PaymentLegend.Add(new PaymentLegendRow(
                string.IsNullOrWhiteSpace(m.PaymentMethodName) ? "Other" : m.PaymentMethodName,
                Money(m.TotalAmount),
                m.Percentage.ToString("0.#", CultureInfo.InvariantCulture) + "%",
                color));
            start += sweep;
        }
    }

    // ── A/R collection payments (collection history, not previous sales) ──

    private async Task BuildArPaymentsAsync(CancellationToken ct)
    {
        // Fetch EVERY page (API caps at 200 per request) — stopping at the first
        // page undercounted the total and the "All payments" list.
        try
        {
            // The full list is rebuilt from scratch on every page-1 load.
            _arAll.Clear();
            int page = 1;
            while (true)
            {
                // No search is sent to the API; ArSearchText filters locally over the downloaded
                // rows.
                var list = await Api.ListArPaymentsAsync(FromParam, ToParam, null, page, PrintPageSize, ct).ConfigureAwait(true);
                // A cancelled fetch returns without rendering and leaves the newer load to refill
                // the list.
                if (ct.IsCancellationRequested) return;
                foreach (var p in list.Data) _arAll.Add(new ArPaymentRow(p));
                // Stops at the reported last page, or on an empty page in case the page count is
                // off.
                if (page >= list.Meta.LastPage || list.Data.Count == 0) break;
                page++;
            }
            ApplyArFilter();
        }
        catch (OperationCanceledException) { /* superseded */ }
        catch (Exception)
        {
            // Any failure shows the list as empty instead of partial.
            _arAll.Clear();
            ApplyArFilter();
        }
    }

    /// <summary>Re-filters and re-paginates the full A/R collection by the search text.</summary>
    private void ApplyArFilter()
    {
        // Whitespace-only search counts as no search. Otherwise a row matches when its reference,
        // customer, applied-to or method text contains the query, ignoring case.
        var q = _arSearch.Trim();
        IEnumerable<ArPaymentRow> filtered = _arAll;
        if (q.Length > 0)
            filtered = _arAll.Where(r =>
                r.Reference.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.Customer.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.AppliedTo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.Method.Contains(q, StringComparison.OrdinalIgnoreCase));
        // Materialized once so paging and totals don't re-run the filter.
        _arFiltered = filtered.ToList();
        _arPage = 1;
        RenderArPage();
    }

    private void RenderArPage()
    {
        int n = _arFiltered.Count;
        // Example: 33 payments give ceil(33/15) = 3 pages; zero payments still give one page, so
        // the clamp range is never empty.
        int last = Math.Max(1, (int)Math.Ceiling(n / (double)ArPageSize));
        _arPage = Math.Clamp(_arPage, 1, last);

        ArPayments.Clear();
        foreach (var p in _arFiltered.Skip((_arPage - 1) * ArPageSize).Take(ArPageSize))
            ArPayments.Add(p);

        // The total and count cover every filtered payment, not just the visible page.
        ArTotalText  = Money(_arFiltered.Sum(p => p.Amount));
        ArCountText  = $"{n:N0} {(n == 1 ? "payment" : "payments")}";
        HasArPayments = n > 0;

        // "Showing X-Y of Z results" — matches the transactions grid.
        if (n == 0)
        {
            ArPageInfoText = "No results";
        }
        else
        {
            // Example: page 3 of 33 results gives first = 31 and three visible rows, so "Showing
            // 31–33 of 33 results".
            int first = (_arPage - 1) * ArPageSize + 1;
            ArPageInfoText = $"Showing {first:N0}–{first + ArPayments.Count - 1:N0} of {n:N0} results";
        }

        // Compact page-number strip ("‹ 1 … 4 5 6 … 33 ›"), same as Transaction History's and
        // the Users & Roles list. Prev/next are enabled-checked by the bindings.
        ArPages.Clear();
        var nums = new SortedSet<int>();
        for (int i = 1; i <= last; i++)
            if (i == 1 || i == last || (i >= _arPage - 1 && i <= _arPage + 1)) nums.Add(i);
        int? prev = null;
        foreach (var pn in nums)
        {
            // An ellipsis marks each gap wider than one, so the example shows "1 … 4 5 6 … 33".
            if (prev is int prevVal && pn - prevVal > 1) ArPages.Add(PagerPage.Ellipsis());
            // Each page button's command captures its own page number.
            int target = pn;
            ArPages.Add(new PagerPage(pn, pn == _arPage, new RelayCommand(_ => GoToArPage(target))));
            prev = pn;
        }
        // Assigned after the strip is built, for GoToArPage and the Next command's CanExecute.
        _arLastPage = last;

        OnPropertyChanged(nameof(ArTotalText));
        OnPropertyChanged(nameof(ArCountText));
        OnPropertyChanged(nameof(HasArPayments));
        OnPropertyChanged(nameof(ArIsEmpty));
        OnPropertyChanged(nameof(ArPageInfoText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void GoToArPage(int page)
    {
        // Out-of-range requests snap to the nearest valid page, and re-selecting the current page
        // skips the re-render.
        int target = Math.Clamp(page, 1, _arLastPage);
        if (target == _arPage) return;
        _arPage = target;
        RenderArPage();
    }

    // ── Chart geometry helpers ──────────────────────────────────────────────────

    /// <summary>
    /// Catmull-Rom smoothing expressed as cubic Bezier segments (clamped tangents,
    /// no overshoot past the endpoints) — the smooth curved-line look over the
    /// straight zig-zag segments a plain LineSegment chain draws.
    /// </summary>
    private static PathGeometry SmoothLine(IReadOnlyList<Point> pts)
    {
        // Requires at least one point; the renderer only calls it with two or more.
        var fig = new PathFigure { StartPoint = pts[0], IsClosed = false, IsFilled = false };
        AppendSmooth(fig.Segments, pts);
        // Freezing makes the geometry read-only, which lets WPF render it without tracking
        // changes.
        var g = new PathGeometry(); g.Figures.Add(fig); g.Freeze(); return g;
    }

    /// <summary>The same smooth curve, closed down to the baseline (gradient area fill).</summary>
    private static PathGeometry SmoothFill(IReadOnlyList<Point> pts, double width, double baseline)
    {
        // The fill starts at the bottom-left corner and climbs to the first point, which always
        // has X = 0.
        var fig = new PathFigure { StartPoint = new Point(0, baseline), IsClosed = true, IsFilled = true };
        // The connecting edges are added with isStroked false, so only the curve would be stroked.
        fig.Segments.Add(new LineSegment(pts[0], false));
        AppendSmooth(fig.Segments, pts);
        // The last point sits at X = width, so this drops straight down to the bottom-right
        // corner, and closing the figure returns along the baseline.
        fig.Segments.Add(new LineSegment(new Point(width, baseline), false));
        var g = new PathGeometry(); g.Figures.Add(fig); g.Freeze(); return g;
    }

    /// <summary>Converts Catmull-Rom tangents into cubic Bezier control points.</summary>
    private static void AppendSmooth(PathSegmentCollection segs, IReadOnlyList<Point> pts)
    {
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // At the ends the missing neighbor is replaced by the endpoint itself, which gives the
            // one-sided tangents that keep the curve from overshooting there.
            var p0 = pts[i == 0 ? 0 : i - 1];
            var p1 = pts[i];
            var p2 = pts[i + 1];
            var p3 = pts[i + 2 < pts.Count ? i + 2 : i + 1];
            // Each control point lies one sixth of the neighbor difference away from its point.
            // Example: X values 0, 100, 200 put c1 at 100 + 200/6 ≈ 133.3.
            var c1 = new Point(p1.X + (p2.X - p0.X) / 6d, p1.Y + (p2.Y - p0.Y) / 6d);
            var c2 = new Point(p2.X - (p3.X - p1.X) / 6d, p2.Y - (p3.Y - p1.Y) / 6d);
            segs.Add(new BezierSegment(c1, c2, p2, true));
        }
    }

    /// <summary>
    /// Donut wedge as an actual ring-sector PathGeometry (outer arc → inner arc),
    /// so no background-colored separator lines are needed between slices —
    /// separators looked like missing wedges.
    /// </summary>
    private static PathGeometry DonutSlice(double cx, double cy, double rOuter, double rInner,
                                           double a0Deg, double a1Deg)
    {
        Point P(double r, double deg)
        {
            // Angles are in degrees. Screen Y grows downward, so increasing angles turn clockwise
            // and -90° is straight up.
            double t = deg * Math.PI / 180d;
            return new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t));
        }

        // The large-arc flag is needed once a wedge covers more than half the ring, or WPF would
        // draw the short way round.
        bool large = a1Deg - a0Deg > 180d;
        var fig = new PathFigure { StartPoint = P(rOuter, a0Deg), IsClosed = true, IsFilled = true };
        // Traces the outer arc clockwise, steps in to the inner radius, returns counterclockwise
        // along the inner arc, and closing the figure joins it back to the start.
        fig.Segments.Add(new ArcSegment(P(rOuter, a1Deg), new Size(rOuter, rOuter), 0,
                                        large, SweepDirection.Clockwise, true));
        fig.Segments.Add(new LineSegment(P(rInner, a1Deg), true));
        fig.Segments.Add(new ArcSegment(P(rInner, a0Deg), new Size(rInner, rInner), 0,
                                        large, SweepDirection.Counterclockwise, true));
        var g = new PathGeometry(); g.Figures.Add(fig); g.Freeze();
        return g;
    }

    private static Brush Brush(string hex)
    {
        // Parses the hex text into a frozen brush for the static palette.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Example: 12,500 gives "₱12.5k", 1,000 gives "₱1k", and 999 gives "₱999".
    /// </summary>
    private static string MoneyShort(decimal v) =>
        v >= 1000m ? "₱" + (v / 1000m).ToString("0.#", CultureInfo.InvariantCulture) + "k"
                   : "₱" + v.ToString("0", CultureInfo.InvariantCulture);

    private static string FormatPeriod(string period, string groupBy)
    {
        // Only daily periods that parse as dates become MM/dd; other groupings and unparsable text
        // pass through unchanged, and null becomes "".
        if (string.Equals(groupBy, "daily", StringComparison.OrdinalIgnoreCase) &&
            DateTime.TryParse(period, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("MM/dd", CultureInfo.InvariantCulture);
        return period ?? "";
    }

    // ── Print ───────────────────────────────────────────────────────────────────

    protected override async Task<string?> PrintCoreAsync(CancellationToken ct)
    {
        // The print path sends only the date range; the search and the source and status filters
        // are not passed.
        var data = await Api.GetSalesPrintDataAsync(FromParam, ToParam, ct).ConfigureAwait(true);
        return ReportPrinter.PrintSalesReport(data, PrintCtx.Company, PrintCtx.Branch, PrintCtx.GeneratedBy);
    }

    protected override async Task<PrintableReport?> BuildReportAsync(CancellationToken ct)
    {
        // Uses the same filters as the grid, but walks every page at PrintPageSize per request
        // until the last page or an empty page.
        var summary = (await Api.GetSalesReportSummaryAsync(FromParam, ToParam, ct).ConfigureAwait(true)).Summary;

        var all = new List<SalesTransaction>();
        int page = 1;
        while (true)
        {
            var list = await Api.ListSalesTransactionsAsync(
                FromParam, ToParam, Search, SourceParam, StatusFilter.SelectedKey, page, PrintPageSize, ct).ConfigureAwait(true);
            all.AddRange(list.Data);
            if (page >= list.Meta.LastPage || list.Data.Count == 0) break;
            page++;
        }

        // The seven cells line up with the seven columns below. A missing reference or branch
        // shows "—" and a blank customer shows "Walk-in".
        var rows = all.Select(t => new[]
        {
            t.ReferenceNo ?? "—",
            Core.Formatting.DateFmt.DateTime(t.TransactedAt, "—"),
            string.IsNullOrWhiteSpace(t.CustomerName) ? "Walk-in" : t.CustomerName!,
            t.BranchName ?? "—",
            ReportSalesRow.SourceText(t.Source),
            Money(t.TotalAmount),
            ReportSalesRow.StatusText(t.Status),
        }).ToList();

        // The footer total is summed from the fetched rows, so it follows the active filters
        // rather than the summary's figures.
        decimal total = all.Sum(t => t.TotalAmount);
        return new PrintableReport
        {
            ReportTitle = "SALES REPORT",
            PeriodText  = RangePeriodText,
            TableTitle  = "SALES TRANSACTIONS",
            Summary = new List<PrintKv>
            {
                new("Collected Revenue",  Money(summary.Collected),                true),
                new("    AR Collections", Money(summary.Breakdown.ArCollections),  false),
                new("    POS Sales",      Money(summary.Breakdown.Pos),            false),
                new("Outstanding A/R",    Money(summary.Outstanding),              false),
                new("Invoices",           Int(summary.TotalInvoices),                        false),
                new("POS Transactions",   Int(summary.TotalPos),                             false),
            },
            Columns = new List<PrintColumn>
            {
                new("Reference",  1.3),
                new("Date / Time",1.5),
                new("Customer",   1.6),
                new("Branch",     1.2),
                new("Source",     0.9),
                new("Amount",     1.1, TextAlignment.Right),
                new("Status",     1.0),
            },
            Rows     = rows,
            TotalRow = new[] { "TOTAL", "", "", "", "", Money(total), $"{all.Count:N0} txns" },
        };
    }
}
