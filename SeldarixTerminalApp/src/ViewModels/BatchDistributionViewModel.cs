/*
 * Loads the distribution trace for one stock batch from the Seldarix API and turns it into view
 * state for a batch detail screen. That state covers headline figures, a stock-flow bar, a ledger
 * with running balances, per-recipient totals, facts and a timeline. InitializeAsync fetches the
 * trace, keeps it in _trace and calls Build, which fills every bound collection and text property.
 * Print, CSV export and recall all work from that stored trace or the batch id. A confirmed recall
 * reloads everything through InitializeAsync, so the screen re-renders in its recalled state.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Microsoft.Win32;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Commands, properties and the recall dialog are all driven from a single loaded trace; most
/// properties are plain auto-properties that only refresh through the blanket change notification
/// at the end of InitializeAsync.
/// </summary>
public sealed class BatchDistributionViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// Minimum length of the trimmed recall reason; it is passed to the dialog as MinInputLength
    /// and quoted in its message.
    /// </summary>
    private const int RecallMinChars = 20;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly ISettingsService _settings;
    private readonly string _batchId;

    /// <summary>
    /// Last successfully loaded trace; PrintReport and OpenRecall do nothing while it is null, and
    /// the export file name falls back to "batch" without it.
    /// </summary>
    private DistributionBatchTrace? _trace;
    public Action? BackRequested;
    public Action<string>? Notify;
    private bool _loaded, _isBusy;
    private ConfirmDialogViewModel? _recallDialog;

    public string Title { get; private set; } = "";
    public string Subtitle { get; private set; } = "";
    public string LotBadge { get; private set; } = "";
    public string StatusLabel { get; private set; } = "";
    public string StatusToken { get; private set; } = "neutral";
    public string RecallBannerTitle { get; private set; } = "";
    public string RecallNotes { get; private set; } = "";
    public string ReceivedText { get; private set; } = "0";
    public string NetDistributedText { get; private set; } = "0";
    public string RemainingText { get; private set; } = "0";
    public string RecipientsText { get; private set; } = "0";
    public string RecipientsSub { get; private set; } = "";
    public string UnitText { get; private set; } = "";
    public string DistributedPctText { get; private set; } = "";
    public ObservableCollection<BatchFlowSegment> Segments { get; } = new();
    public ObservableCollection<BatchTab> Tabs { get; } = new();
    /// <summary>
    /// Key of the visible tab; it survives reloads because Build recreates the tabs with IsSelected
    /// taken from it.
    /// </summary>
    private string _selectedKey = "records";
    public ObservableCollection<BatchRecordRow> Records { get; } = new();
    public ObservableCollection<BatchRecipientRow> Recipients { get; } = new();
    public string RecordsFooterLabel { get; private set; } = "";
    public string FooterNetText { get; private set; } = "";
    public string FooterBalanceText { get; private set; } = "";
    public ObservableCollection<BatchFact> Facts { get; } = new();
    public ObservableCollection<BatchTimelineEvent> Timeline { get; } = new();

    /// <summary>
    /// Only stores dependencies and wires commands; no data is fetched until InitializeAsync is
    /// called.
    /// </summary>
    public BatchDistributionViewModel(SeldarixApiClient api, ApiUser user,
        ISettingsService settings, string batchId)
    {
        _api = api;
        _user = user;
        _settings = settings;
        _batchId = batchId;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        SelectTabCommand = new RelayCommand(p => SelectTab(p as BatchTab));
        OpenCallListCommand = new RelayCommand(_ =>
            SelectTab(Tabs.FirstOrDefault(t => t.Key == "recipients")));
        // Print requires a loaded trace, and export also requires the export permission and no
        // export in flight. Because IsBusy invalidates requery, the export button disables while a
        // file is being written.
        PrintCommand = new RelayCommand(_ => PrintReport(), _ => Loaded);
        ExportCommand = new RelayCommand(async _ => await ExportCsvAsync(),
            _ => CanExport && Loaded && !IsBusy);
        RecallCommand = new RelayCommand(_ => OpenRecall(), _ => CanRecall);
    }

    public ICommand BackCommand { get; }
    public ICommand SelectTabCommand { get; }
    public ICommand OpenCallListCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand RecallCommand { get; }

    public bool CanExport => _user.HasPermission("distribution.export");
    /// <summary>
    /// Recall is offered only to users with the recall permission, after a load, on a batch not
    /// already recalled and with at least one distribution record.
    /// </summary>
    public bool CanRecall => _user.HasPermission("distribution.recall") && Loaded
        && !IsRecalled && Records.Count > 0;
    public bool ShowRecall => CanRecall;

    // True while the batch being pinned down is still on its way.
    private bool _isLoading = true;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    public bool Loaded { get => _loaded; private set => SetProperty(ref _loaded, value); }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        // Raises HasLoadError alongside, since that property is derived from this field.
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => _loadError.Length > 0;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsRecalled { get; private set; }
    public bool HasRecallNotes => RecallNotes.Length > 0;
    public bool HasRecipientsSub => RecipientsSub.Length > 0;
    public bool HasFlow { get; private set; }
    public bool ShowRecords => _selectedKey == "records";
    public bool ShowRecipients => _selectedKey == "recipients";

    /// <summary>
    /// Null is ignored, which covers OpenCallListCommand when no "recipients" tab exists yet.
    /// </summary>
    private void SelectTab(BatchTab? tab)
    {
        if (tab is null) return;
        _selectedKey = tab.Key;
        foreach (var t in Tabs) t.IsSelected = t.Key == _selectedKey;
        OnPropertyChanged(nameof(ShowRecords));
        OnPropertyChanged(nameof(ShowRecipients));
    }

    /// <summary>
    /// Used for the first load and again after a recall. A trace without a batch, an API error and
    /// any other exception each set a different LoadError, and Loaded is only set after Build
    /// succeeds.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        LoadError = "";
        try
        {
            var trace = await _api.GetDistributionByBatchAsync(_batchId);
            if (trace.Batch is null)
            {
                LoadError = "Batch not found.";
                return;
            }
            _trace = trace;
            Build(trace);
            Loaded = true;
        }
        catch (SeldarixApiException ex)
        {
            LoadError = "Couldn't load this batch. " + ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load this batch. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // An empty property name tells bindings that every property changed. This is needed
            // because Build sets many auto-properties that raise no notification of their own.
            OnPropertyChanged(string.Empty);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Formats the magnitude with thousands separators and up to four decimals, then prefixes a
    /// typographic minus for negatives, e.g. -1234.5 becomes "−1,234.5" and 12.3400 becomes
    /// "12.34".
    /// </summary>
    private static string Q(decimal v)
    {
        var s = Math.Abs(v).ToString("#,0.####", CultureInfo.InvariantCulture);
        return v < 0 ? "−" + s : s;
    }

    /// <summary>
    /// Looks a brush up in the application resources and falls back to gray when there is no
    /// application or no matching key.
    /// </summary>
    private static System.Windows.Media.Brush Res(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush
        ?? System.Windows.Media.Brushes.Gray;

    /// <summary>
    /// Derives every display value from the trace. Quantities of returns are negative, so net is
    /// the signed sum of all records and returned is the sum of the negative ones' magnitudes.
    /// </summary>
    private void Build(DistributionBatchTrace t)
    {
        var b = t.Batch;
        var dists = t.Distributions;

        // The unit label comes from the first distribution only; with no distributions it stays
        // empty and no suffix is appended.
        var unit = dists.FirstOrDefault()?.Unit?.Trim() ?? "";
        UnitText = unit;
        var u = unit.Length > 0 ? " " + unit : "";

        var received = b.ReceivedQuantity;
        var remaining = b.RemainingQuantity;
        decimal net = 0;
        foreach (var d in dists) net += d.Quantity;
        decimal returned = 0;
        // Example: records of 30, 20 and −5 give net 45 and returned 5.
        foreach (var d in dists) if (d.Quantity < 0) returned -= d.Quantity;

        IsRecalled = t.Recall != null;

        var variant = b.Variant?.Name;
        Title = (b.Product?.Name ?? "Batch")
            + (string.IsNullOrWhiteSpace(variant) ? "" : " · " + variant);
        Subtitle = string.Join(" · ", new[] { b.Product?.GenericName, b.CategoryName, b.Supplier }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        LotBadge = b.LotNumber ?? b.BatchNo ?? "";

        var status = BatchStatus(b, IsRecalled, u);
        StatusToken = status.token;
        StatusLabel = status.label;

        var recips = BuildRecipients(dists);
        if (t.Recall is { } rc)
        {
            var rdate = rc.RecalledAt is { } ra ? DateFmt.Date(ra.ToLocalTime()) : "";
            RecallBannerTitle = $"Recalled {rdate} — {recips.Count:N0} recipient{(recips.Count == 1 ? "" : "s")} to notify.";
            RecallNotes = rc.RecallNotes?.Trim() ?? "";
        }
        else { RecallBannerTitle = ""; RecallNotes = ""; }

        ReceivedText = Q(received);
        NetDistributedText = Q(net);
        RemainingText = Q(remaining);
        HasFlow = received > 0;
        DistributedPctText = HasFlow
            ? (net / received * 100m).ToString("0.0", CultureInfo.InvariantCulture).Replace(".0", "") + "% of received stock is out"
              + (returned > 0 ? " · " + Q(returned) + u + " returned" : "")
            : "";

        Segments.Clear();
        // Sums signed quantities for the given lowercased channels, so returns (channel "return")
        // reduce the net orders segment.
        decimal seg(string[] ch) => dists.Where(d => ch.Contains((d.Channel ?? "").ToLowerInvariant()))
                                         .Sum(d => d.Quantity);
        // Whatever left the batch that neither the records nor the remaining quantity explain;
        // e.g. received 100, net 45, remaining 50 leaves 5 disposed or adjusted.
        var disposed = received - net - remaining;
        // Each segment is a star-sized column weighted by its share of received stock;
        // the small floor keeps the column weight positive.
        void add(string label, decimal qty, string brushKey, bool isRemaining = false)
        {
            // Zero or negative segments are skipped entirely, so a channel whose returns exceed
            // its outflow draws no column.
            if (qty <= 0) return;
            var pctD = (double)Pct(qty);
            Segments.Add(new BatchFlowSegment(label, Q(qty),
                pctD.ToString("0.0", CultureInfo.InvariantCulture).Replace(".0", "") + "%",
                new System.Windows.GridLength(Math.Max(pctD, 0.0001), System.Windows.GridUnitType.Star),
                Res(brushKey), isRemaining));
        }
        decimal Pct(decimal q) => received > 0 ? q / received * 100m : 0;
        add("Orders (net)", seg(new[] { "order", "invoice", "return" }), "BlueBrush");
        add("Transfers", seg(new[] { "transfer" }), "Text3Brush");
        add("Dispensing", seg(new[] { "dispensing" }), "AccentBrush");
        add("POS", seg(new[] { "pos" }), "GreenBrush");
        add("ABC Vaccine", seg(new[] { "abc_session" }), "RedBrush");
        // Differences at or below 0.0001 are treated as rounding and produce no segment.
        add("Disposed / adjusted", disposed > 0.0001m ? disposed : 0, "AmberBrush");
        add("Remaining", remaining, "Card3Brush", isRemaining: true);

        // Ledger: newest first with the running balance.
        Records.Clear();
        // The balance starts at the received quantity and drops by each record's signed quantity
        // in list order. Each row holds the balance after it, and the final value, received minus
        // net, becomes the footer balance.
        decimal running = received;
        var rows = new List<BatchRecordRow>();
        foreach (var d in dists) { running -= d.Quantity; rows.Add(new BatchRecordRow(d, running, IsRecalled)); }
        // Reversing after the balances are computed keeps each row's balance tied to the order the
        // records arrived in.
        rows.Reverse();
        foreach (var r in rows) Records.Add(r);
        RecordsFooterLabel = $"Net distributed · {Records.Count:N0} record{(Records.Count == 1 ? "" : "s")}";
        FooterNetText = Q(net) + u;
        FooterBalanceText = Q(running) + u;

        Recipients.Clear();
        foreach (var r in recips) Recipients.Add(r);
        // Counts recipient rows flagged internal, which BuildRecipients sets for the transfer
        // channel, and labels them as branches.
        var customers = recips.Count(r => r.IsInternal);
        RecipientsText = recips.Count.ToString("N0", CultureInfo.InvariantCulture);
        RecipientsSub = customers > 0 ? $"incl. {customers} branch{(customers == 1 ? "" : "es")}" : "";

        Tabs.Clear();
        // Tabs are recreated on every build so their counts stay current, with the selection
        // restored from _selectedKey.
        Tabs.Add(new BatchTab("records", $"Records ({Records.Count:N0})") { IsSelected = _selectedKey == "records" });
        Tabs.Add(new BatchTab("recipients", $"Recipients ({Recipients.Count:N0})") { IsSelected = _selectedKey == "recipients" });

        Facts.Clear();
        Facts.Add(new BatchFact("Lot no.", b.LotNumber ?? "—", true));
        Facts.Add(new BatchFact("Batch no.", b.BatchNo ?? "—", true));
        Facts.Add(new BatchFact("Expiry",
            b.ExpiryDate is null ? "—" : DateFmt.Date(b.ExpiryDate, "—"), false,
            b.ExpiryDate is null ? "" : DistributionListRow.ExpiryTokenFor(b.ExpiryDate)));
        Facts.Add(new BatchFact("Supplier", b.Supplier ?? "—", false));
        Facts.Add(new BatchFact("Received", b.ReceivedDate is null ? "—" : DateFmt.Date(b.ReceivedDate, "—"), false));
        Facts.Add(new BatchFact("Warehouse", b.Warehouse?.Name ?? "—", false));

        Timeline.Clear();
        if (b.ReceivedDate is { } rd)
            Timeline.Add(new BatchTimelineEvent("Received " + Q(received) + u,
                string.Join(" · ", new[] { DateFmt.Date(rd, "—"), b.Supplier }
                    .Where(s => !string.IsNullOrWhiteSpace(s))), "normal"));
        var first = dists.FirstOrDefault();
        // A last-distributed event is added only when there are two or more records, so a single
        // record is not listed twice.
        var last = dists.Count > 1 ? dists[^1] : null;
        if (first is not null)
            Timeline.Add(new BatchTimelineEvent("First distributed",
                DateFmt.Date(first.DistributedAt?.ToLocalTime(), "—")
                + " · " + (first.RecipientName ?? "—"), "normal"));
        if (last is not null)
            Timeline.Add(new BatchTimelineEvent("Last distributed",
                DateFmt.Date(last.DistributedAt?.ToLocalTime(), "—")
                + " · " + (last.RecipientName ?? "—"), "normal"));
        if (t.Recall is { } recall)
            Timeline.Add(new BatchTimelineEvent("Recalled",
                recall.RecalledAt is { } ra ? DateFmt.DateTime(ra) : "", "red"));
        if (b.ExpiryDate is { } ed)
        {
            // Whole days from today to expiry; negative means already expired and selects the
            // "ago" wording.
            var days = (ed.Date - DateTime.Today).Days;
            var abs = Math.Abs(days);
            // Under 30 days shows days, under 365 shows whole 30-day months, otherwise whole
            // 365-day years; e.g. 45 days reads "1 month" and 400 days reads "1 year".
            var human = abs < 365
                ? abs < 30 ? $"{abs} day{(abs == 1 ? "" : "s")}" : $"{abs / 30} month{(abs / 30 == 1 ? "" : "s")}"
                : $"{abs / 365} year{(abs / 365 == 1 ? "" : "s")}";
            Timeline.Add(new BatchTimelineEvent(ed.Date < DateTime.Today ? "Expired" : "Expires",
                DateFmt.Date(ed) + " · " + (ed.Date < DateTime.Today ? $"{human} ago" : $"in {human}"), "future"));
        }
    }

    /// <summary>
    /// Checks run in priority order: recalled, then expired, then nothing left on hand, then
    /// inactive. Only a batch passing all of them is active, and its label shows the remaining
    /// quantity.
    /// </summary>
    private static (string token, string label) BatchStatus(DistributionBatchInfo b, bool recalled, string u)
    {
        if (recalled) return ("red", "Recalled");
        if (b.ExpiryDate is { } ed && ed.Date < DateTime.Today) return ("red", "Expired");
        if (b.RemainingQuantity <= 0) return ("neutral", "Fully distributed");
        if (!b.IsActive) return ("neutral", "Inactive");
        return ("green", "Active · " + Q(b.RemainingQuantity) + u + " on hand");
    }

    /// <summary>
    /// Groups records by customer id, then by recipient name, then under "—". The first record seen
    /// for a key fixes the row's name and whether it counts as internal.
    /// </summary>
    private static List<BatchRecipientRow> BuildRecipients(List<DistributionRecord> dists)
    {
        var map = new Dictionary<string, BatchRecipientRow>();
        foreach (var d in dists)
        {
            var key = d.CustomerId ?? d.RecipientName ?? "—";
            if (!map.TryGetValue(key, out var row))
                map[key] = row = new BatchRecipientRow(d.RecipientName ?? "—",
                    (d.Channel ?? "").ToLowerInvariant() == "transfer");
            row.Add(d);
        }
        var list = map.Values.OrderByDescending(r => r.Qty).ToList();
        // Rows are sorted by descending total, and each is finished with the largest total,
        // clamped so it is never below zero.
        var maxQ = list.Count == 0 ? 0 : Math.Max(0, list.Max(r => r.Qty));
        foreach (var r in list) r.Finish(maxQ);
        return list;
    }

    // ── Print ───────────────────────────────────────────────────
    private void PrintReport()
    {
        // Builds a printable distribution list in record order, numbered from 1, with a total row.
        // The result message from the printer is passed to Notify.
        var b = _trace?.Batch;
        if (b is null) return;
        var dists = _trace!.Distributions;
        var unit = dists.FirstOrDefault()?.Unit?.Trim() ?? "";
        var uSuffix = unit.Length > 0 ? " " + unit : "";
        decimal net = 0;
        foreach (var d in dists) net += d.Quantity;
        var report = new PrintableReport
        {
            ReportTitle = "PRODUCT DISTRIBUTION LIST",
            PeriodText = "Prepared for FDA compliance",
            TableTitle = "DISTRIBUTIONS",
            BatchSummary = new BatchPrintSummary(
                Product: b.Product?.Name ?? "—",
                Generic: string.IsNullOrWhiteSpace(b.Product?.GenericName) ? "—" : b.Product!.GenericName!,
                Lot: string.IsNullOrWhiteSpace(b.LotNumber) ? "—" : b.LotNumber!,
                Expiry: b.ExpiryDate is null ? "—" : DateFmt.Date(b.ExpiryDate, "—"),
                Supplier: string.IsNullOrWhiteSpace(b.Supplier) ? "—" : b.Supplier!,
                ReceivedDate: b.ReceivedDate is null ? "—" : DateFmt.Date(b.ReceivedDate, "—"),
                Received: Q(b.ReceivedQuantity) + uSuffix,
                Distributed: Q(net) + uSuffix,
                DistributionCount: dists.Count == 1 ? "1 distribution" : $"{dists.Count} distributions",
                Remaining: Q(b.ReceivedQuantity - net) + uSuffix,
                CheckNote: net > b.ReceivedQuantity
                    ? "Distributed exceeds received by " + Q(net - b.ReceivedQuantity) + uSuffix
                      + " — verify the receiving record for this lot."
                    : null),
            Columns = new List<PrintColumn>
            {
                new("No.", 0.5),
                new("Date", 0.9),
                new("Recipient", 1.8),
                new("License / ID No.", 1.2),
                new("Address", 1.8),
                new("Qty", 0.8, System.Windows.TextAlignment.Right),
                new("Channel", 1.0),
                new("Reference No.", 1.1),
            },
            Rows = dists.Select((d, i) => new[]
            {
                (i + 1).ToString(CultureInfo.InvariantCulture),
                DateFmt.Date(d.DistributedAt?.ToLocalTime(), "—"),
                string.IsNullOrWhiteSpace(d.RecipientName) ? "—" : d.RecipientName!,
                string.IsNullOrWhiteSpace(d.RecipientLicenseNo) ? "—" : d.RecipientLicenseNo!,
                string.IsNullOrWhiteSpace(d.RecipientAddress) ? "—" : d.RecipientAddress!,
                Q(d.Quantity),
                DistributionListRow.ChannelLabel(d.Channel),
                string.IsNullOrWhiteSpace(d.ReferenceNo) ? "—" : d.ReferenceNo!,
            }).ToList(),
            TotalRow = new[] { "TOTAL", "", "", "", "", Q(net) + uSuffix, "", "" },
        };
        // Company and branch come from current settings; an empty user name is passed as null.
        var s = _settings.Settings;
        Notify?.Invoke(ReportPrinter.Print(report, s.CompanyName, s.BranchName,
            _user.FullName is { Length: > 0 } n ? n : null));
    }

    // ── Export CSV ──────────────────────────────────────────────
    private async Task ExportCsvAsync()
    {
        // Guards against re-entry in addition to the command's CanExecute, since an async command
        // can be invoked again before requery runs.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The CSV is produced by the server and fetched before the save dialog opens, so an
            // API failure is reported without asking for a path.
            var csv = await _api.ExportDistributionBatchCsvAsync(_batchId);
            // Splitting on invalid file-name characters and concatenating the pieces drops those
            // characters from the lot number used in the suggested name.
            var lot = string.Concat((_trace?.Batch?.LotNumber ?? "batch").Split(Path.GetInvalidFileNameChars()));
            var dlg = new SaveFileDialog
            {
                Title = "Export Batch Distribution",
                Filter = "CSV file (*.csv)|*.csv",
                FileName = $"distribution-batch-{lot}-{DateTime.Now:yyyy-MM-dd}.csv",
                DefaultExt = ".csv", AddExtension = true,
            };
            // Cancelling returns without a notification; the finally block still clears IsBusy.
            if (dlg.ShowDialog() != true) return;
            await File.WriteAllTextAsync(dlg.FileName,
                csv, new UTF8Encoding(true));
            Notify?.Invoke("Distribution exported");
        }
        catch (SeldarixApiException ex) { Notify?.Invoke(ex.Message); }
        catch (Exception) { Notify?.Invoke("Export failed. Please try again."); }
        finally { IsBusy = false; }
    }

    // ── Recall, type reason, confirm, re-render ─────────────────
    public object? ActiveDialog => _recallDialog;

    /// <summary>
    /// Builds a destructive confirm dialog that requires a typed reason of at least RecallMinChars.
    /// The message states how many records and recipients are affected.
    /// </summary>
    private void OpenRecall()
    {
        var b = _trace?.Batch;
        if (b is null) return;
        var u = UnitText.Length > 0 ? " " + UnitText : "";
        var remainingLine = b.RemainingQuantity > 0
            ? " The remaining " + Q(b.RemainingQuantity) + u + " stay on hand." : "";
        var dlg = new ConfirmDialogViewModel
        {
            Title = "Recall lot " + (b.LotNumber ?? b.BatchNo ?? "") + "?",
            Message = "All " + Records.Count.ToString("N0") + " distribution"
                + (Records.Count == 1 ? "" : "s") + " of " + b.Product?.Name
                + " from this batch are flagged as recalled, "
                + "and " + Recipients.Count.ToString("N0") + " recipient"
                + (Recipients.Count == 1 ? "" : "s") + " appear on the call list."
                + remainingLine + " " +
                "Enter the recall reason (" + RecallMinChars + " characters minimum); it is saved to the recall log and the FDA report.",
            ConfirmLabel = "Confirm recall",
            Destructive = true,
            InputWatermark = "e.g. Supplier advisory — dissolution failure on lot " + b.LotNumber,
            RequiresInput = true,
            MinInputLength = RecallMinChars,
        };
        dlg.Cancel = () => SetDialog(null);
        // The confirm callback captures this dialog instance, so its input, busy state and error
        // are read and set on the same object.
        dlg.Confirm = () => ConfirmRecallAsync(dlg);
        SetDialog(dlg);
    }

    /// <summary>
    /// On success the dialog is closed before reloading, and the reload sets IsRecalled, which
    /// hides the recall action. On failure the dialog stays open with the error so the reason can
    /// be resubmitted.
    /// </summary>
    private async Task ConfirmRecallAsync(ConfirmDialogViewModel dlg)
    {
        dlg.IsBusy = true;
        dlg.ErrorMessage = "";
        try
        {
            // The reason is sent trimmed, matching the length rule the dialog enforces.
            await _api.RecallDistributionBatchAsync(_batchId,
                dlg.Input.Trim());
            SetDialog(null);
            Notify?.Invoke("Batch marked as recalled");
            await InitializeAsync();
        }
        catch (SeldarixApiException ex) { dlg.ErrorMessage = ex.Message; }
        catch (Exception) { dlg.ErrorMessage = "Recall failed. Check the connection and try again."; }
        finally { dlg.IsBusy = false; }
    }

    /// <summary>
    /// ActiveDialog reads this field, so a change notification is raised for it to show or dismiss
    /// the overlay.
    /// </summary>
    private void SetDialog(ConfirmDialogViewModel? dlg)
    {
        _recallDialog = dlg;
        OnPropertyChanged(nameof(ActiveDialog));
    }
}
