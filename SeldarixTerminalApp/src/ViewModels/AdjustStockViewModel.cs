/*
 * Drives the stock-adjustment form. Typing in the search box starts a debounced product search,
 * and picking a result loads the active warehouses, auto-selects a lone warehouse and loads batch
 * data for the current mode. Count mode fills CountRows with one editable row per batch, while
 * batch mode fills BatchOptions for a single signed correction. Every input that affects
 * submission calls RaiseSubmit so that CanSubmit is re-evaluated. SubmitAsync builds one
 * StockAdjustRequest from the shared state and then raises Committed or sets ErrorMessage. A
 * version counter makes sure that only the newest count-mode load updates the rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Adjust stock. Two modes the API supports:
/// <list type="bullet">
///   <item><c>batch_correction</c> — signed units against ONE batch; sends <c>productBatchId</c> + signed
///         <c>quantity</c>. This is how you fix a not-Active product's stock too (its remaining is there).</item>
///   <item><c>count_correction</c> — per-batch physical counts the server diffs; needs ≥1 counted row.</item>
/// </list>
/// </summary>
public sealed class AdjustStockViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    /// <summary>
    /// Belongs to the newest pending search; the next keystroke cancels it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Raised only after AdjustStockAsync succeeds.
    /// </summary>
    public Action? Committed;
    public Action? Cancelled;

    /// <summary>
    /// Invariant culture is used for all parsing and formatting, so "1.5" reads the same under any
    /// OS locale; with NumberStyles.Any, "1,5" parses as 15 because the comma counts as a group
    /// separator.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    public AdjustStockViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        // CanExecute reads CanSubmit, which RaiseSubmit re-signals after every relevant change;
        // SubmitAsync catches its own exceptions, so the async lambda does not throw.
        SubmitCommand = new RelayCommand(async _ => await SubmitAsync(), _ => CanSubmit);
        SetModeCommand = new RelayCommand(p => SetMode(p as string));
        // Started and not awaited; a parameter that is not a ReceiptSearchRow becomes null and is
        // ignored.
        PickResultCommand = new RelayCommand(p => _ = PickProductAsync(p as ReceiptSearchRow));
        ClearProductCommand = new RelayCommand(_ => ClearProduct());
        // Steps the batch-mode quantity by one unit from its parsed value.
        IncrementCommand = new RelayCommand(_ => StepDelta(1));
        DecrementCommand = new RelayCommand(_ => StepDelta(-1));
        // Recompute the footer total whenever any count row changes.
        CountRows.CollectionChanged += (_, _) => RaiseTotals();
    }

    public ICommand CancelCommand { get; }
    public RelayCommand SubmitCommand { get; }
    public ICommand SetModeCommand { get; }
    public ICommand PickResultCommand { get; }
    public ICommand ClearProductCommand { get; }
    public ICommand IncrementCommand { get; }
    public ICommand DecrementCommand { get; }

    // ---------- Mode ----------
    private string _mode = "count_correction";
    /// <summary>
    /// Defaults to count_correction; a change also refreshes the two mode flags and the count-view
    /// visibility flags.
    /// </summary>
    public string Mode
    {
        get => _mode;
        private set
        {
            if (!SetProperty(ref _mode, value)) return;
            OnPropertyChanged(nameof(IsCountMode));
            OnPropertyChanged(nameof(IsBatchMode));
            RaiseCountView();
        }
    }
    public bool IsCountMode => _mode == "count_correction";
    public bool IsBatchMode => _mode == "batch_correction";

    private void SetMode(string? mode)
    {
        // Ignoring the current mode keeps a repeated click from wiping entered counts.
        if (string.IsNullOrEmpty(mode) || mode == _mode) return;
        Mode = mode;
        foreach (var b in CountRows) b.ResetSilently();   // drop entered counts when switching mode
        SelectedBatchId = "";
        QuantityText = "";
        // Reloads because the two modes read batches from different endpoints.
        if (HasProduct) _ = ReloadBatchDataAsync();
        RaiseSubmit();
    }

    // ---------- Product search (debounced) ----------
    private string _query = "";
    public ObservableCollection<ReceiptSearchRow> Results { get; } = new();

    /// <summary>Selected product ("" when none). The search box binds <see cref="Query"/>.</summary>
    private string _selectedProductId = "";
    private string _selectedProductLabel = "";
    public string Query
    {
        get => _query;
        set { if (SetProperty(ref _query, value ?? "")) QueueSearch(); }
    }

    private bool _showResults;
    public bool ShowResults { get => _showResults; private set => SetProperty(ref _showResults, value); }
    private bool _noResults;
    public bool NoResults { get => _noResults; private set => SetProperty(ref _noResults, value); }

    private void QueueSearch() => _ = DebouncedSearchAsync();
    private async System.Threading.Tasks.Task DebouncedSearchAsync()
    {
        // Each keystroke cancels the previous wait, so a request goes out only after 280 ms
        // without typing; typing "abc" quickly sends one request, for "abc".
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await System.Threading.Tasks.Task.Delay(280, cts.Token);
            // Checked once more after the delay in case a newer keystroke cancelled this wait.
            if (cts.Token.IsCancellationRequested) return;
            await SearchAsync(cts.Token);
        }
        catch (OperationCanceledException) { }
    }
    private async System.Threading.Tasks.Task SearchAsync(CancellationToken ct)
    {
        var q = _query.Trim();
        // An empty or whitespace-only query clears the list without calling the API.
        if (q.Length == 0) { Results.Clear(); ShowResults = false; NoResults = false; return; }
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound Results
            // collection is updated there; only the first 8 matches are shown.
            var page = await _api.ListProductsAsync(q, page: 1, perPage: 8, ct: ct).ConfigureAwait(true);
            // Drops a response that arrives after a newer search was queued.
            if (ct.IsCancellationRequested) return;
            Results.Clear();
            foreach (var p in page.Data) Results.Add(new ReceiptSearchRow(p));
            NoResults = Results.Count == 0;
            ShowResults = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception) { Results.Clear(); NoResults = true; ShowResults = true; }
    }

    // ---------- Selection ----------
    public string SelectedProductId
    {
        get => _selectedProductId;
        private set { if (SetProperty(ref _selectedProductId, value)) { OnPropertyChanged(nameof(HasProduct)); RaiseCountView(); } }
    }
    public bool HasProduct => !string.IsNullOrEmpty(_selectedProductId);

    public string SelectedProductLabel
    {
        get => _selectedProductLabel;
        private set => SetProperty(ref _selectedProductLabel, value);
    }

    private async System.Threading.Tasks.Task PickProductAsync(ReceiptSearchRow? row)
    {
        if (row is null) return;
        SelectedProductId = row.ProductId;
        SelectedProductLabel = row.Name;
        // Clear the search affordance.
        Query = "";
        Results.Clear(); ShowResults = false; NoResults = false;
        // The batch choice and quantity belong to the previous product and are reset.
        SelectedBatchId = "";
        QuantityText = "";
        await EnsureWarehousesAsync();
        // Auto-select when there's exactly one warehouse — no reason for the user to pick just one.
        if (string.IsNullOrEmpty(WarehouseId) && Warehouses.Count == 1)
        {
            // Writes the field and raises only WarehouseId, which skips the setter's own reload;
            // the reload below covers it.
            _warehouseId = Warehouses[0].Id;
            OnPropertyChanged(nameof(WarehouseId));
        }
        await ReloadBatchDataAsync();
        RaiseSubmit();
    }

    /// <summary>
    /// Query, QuantityText, Reason and the warehouse are kept; only product and batch state is
    /// reset.
    /// </summary>
    public void ClearProduct()
    {
        SelectedProductId = "";
        SelectedProductLabel = "";
        CountRows.Clear();
        BatchOptions.Clear();
        SelectedBatchId = "";
        HasBatches = false;
        RaiseTotals();
        RaiseCountView();
        RaiseSubmit();
    }

    // ---------- Warehouse ----------
    public ObservableCollection<WarehouseRow> Warehouses { get; } = new();
    private bool _warehousesLoaded;
    private string _warehouseId = "";
    public string WarehouseId
    {
        get => _warehouseId;
        set
        {
            // Null is stored as "".
            if (!SetProperty(ref _warehouseId, value ?? "")) return;
            OnPropertyChanged(nameof(HasWarehouse));
            // Entered counts and the batch choice belong to the previous warehouse.
            foreach (var b in CountRows) b.ResetSilently();
            SelectedBatchId = "";
            // The reload is started and not awaited. If two reloads overlap, only the latest sets
            // CountRows, and the one that finishes last sets BatchOptions.
            if (HasProduct) _ = ReloadBatchDataAsync();
            RaiseCountView();
            RaiseSubmit();
        }
    }

    private async System.Threading.Tasks.Task EnsureWarehousesAsync()
    {
        // The flag is set only after a successful load, so a failed load is retried on the next
        // pick.
        if (_warehousesLoaded) return;
        try
        {
            // Only active warehouses are listed; the list is replaced as a whole.
            var list = await _api.ListWarehousesAsync(activeOnly: true).ConfigureAwait(true);
            Warehouses.Clear();
            foreach (var w in list) Warehouses.Add(w);
            _warehousesLoaded = true;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The batches at the chosen warehouse — the lines where you enter a physical count.
    /// </summary>
    public ObservableCollection<AdjustBatchCountRow> CountRows { get; } = new();
    private bool _batchesLoading;
    /// <summary>
    /// Incremented by each ReloadBatchDataAsync; a count-mode response is applied only while its
    /// version is still the latest.
    /// </summary>
    private int _batchLoadVersion;
    public bool BatchesLoading
    {
        get => _batchesLoading;
        private set { if (SetProperty(ref _batchesLoading, value)) RaiseCountView(); }
    }
    private bool _hasBatches;
    public bool HasBatches
    {
        get => _hasBatches;
        private set { if (SetProperty(ref _hasBatches, value)) RaiseCountView(); }
    }

    /// <summary>The no-batches warning — only in count mode with product + warehouse and no batches.</summary>
    public bool ShowNoBatchesWarning => IsCountMode && HasProduct && HasWarehouse && !BatchesLoading && !_hasBatches;
    public bool ShowCountPrompt => IsCountMode && (!HasProduct || !HasWarehouse);
    public bool ShowCountTable => IsCountMode && HasProduct && HasWarehouse && !BatchesLoading && _hasBatches;
    private void RaiseCountView()
    {
        OnPropertyChanged(nameof(ShowNoBatchesWarning));
        OnPropertyChanged(nameof(ShowCountPrompt));
        OnPropertyChanged(nameof(ShowCountTable));
    }

    public bool HasWarehouse => !string.IsNullOrEmpty(_warehouseId);

    private decimal _inventoryTotal;
    /// <summary>
    /// Up to two decimals with no trailing zeros: 12.50 gives "12.5" and 3 gives "3".
    /// </summary>
    public string InventoryTotalText => _inventoryTotal.ToString("0.##", Ci);

    /// <summary>
    /// A row without a parsable count adds 0, because its Delta falls back to Remaining.
    /// </summary>
    public decimal TotalDelta => CountRows.Sum(r => r.Delta);
    public bool HasTotalDelta => TotalDelta != 0;
    public bool TotalDeltaIsPositive => TotalDelta > 0;
    /// <summary>
    /// Uses the Unicode minus sign; a total of -2.5 shows as "−2.5" and zero shows as "".
    /// </summary>
    public string TotalDeltaText => HasTotalDelta
        ? (TotalDelta > 0 ? "+" : "−") + Math.Abs(TotalDelta).ToString("0.##", Ci) : "";

    // ---------- Batch-correction inputs ----------
    public ObservableCollection<AdjustBatchOption> BatchOptions { get; } = new();
    private string _selectedBatchId = "";
    public string SelectedBatchId
    {
        get => _selectedBatchId;
        set => SetProperty(ref _selectedBatchId, value ?? "");
    }

    private string _quantityText = "";
    public string QuantityText
    {
        get => _quantityText;
        set
        {
            if (!SetProperty(ref _quantityText, value ?? "")) return;
            OnPropertyChanged(nameof(DeltaIsPositive));
            OnPropertyChanged(nameof(DeltaIsNegative));
            RaiseSubmit();
        }
    }
    /// <summary>
    /// Unparsable text counts as 0; NumberStyles.Any also accepts signs, parentheses and group
    /// separators, so "(3)" gives -3.
    /// </summary>
    private decimal DeltaValue => decimal.TryParse(_quantityText, NumberStyles.Any, Ci, out var v) ? v : 0m;
    public bool DeltaIsPositive => DeltaValue > 0;
    public bool DeltaIsNegative => DeltaValue < 0;

    /// <summary>
    /// Unparsable text is replaced: "abc" becomes "1". Formatting rounds to two decimals, so
    /// decrementing "1.234" gives "0.23".
    /// </summary>
    private void StepDelta(int dir)
    {
        var v = DeltaValue + dir;
        QuantityText = v.ToString("0.##", Ci);
    }

    // ---------- Loads ----------
    private async System.Threading.Tasks.Task ReloadBatchDataAsync()
    {
        // Taking the version before any await lets older count-mode loads recognise that they are
        // stale.
        var version = ++_batchLoadVersion;
        if (!HasProduct)
        {
            CountRows.Clear(); BatchOptions.Clear(); HasBatches = false; BatchesLoading = false; RaiseTotals(); return;
        }

        if (IsCountMode)
        {
            // Count mode needs a warehouse, so it clears the rows and stops without calling the
            // API.
            if (!HasWarehouse) { CountRows.Clear(); HasBatches = false; BatchesLoading = false; RaiseTotals(); RaiseCountView(); return; }
            BatchesLoading = true; RaiseCountView();
            try
            {
                var resp = await _api.GetBatchesForAdjustmentAsync(SelectedProductId, _warehouseId).ConfigureAwait(true);
                // A newer reload has started in the meantime, so this response is discarded.
                if (version != _batchLoadVersion) return;
                _inventoryTotal = resp.InventoryTotal;
                OnPropertyChanged(nameof(InventoryTotalText));
                CountRows.Clear();
                foreach (var b in resp.Data)
                {
                    // Each row gets RaiseTotals as its callback, so an edit refreshes the footer
                    // total and the submit state.
                    CountRows.Add(new AdjustBatchCountRow(b, RaiseTotals));
                }
                // Uses the server's HasBatches flag rather than the number of rows returned.
                HasBatches = resp.HasBatches;
            }
            catch (Exception) { if (version == _batchLoadVersion) { CountRows.Clear(); HasBatches = false; } }
            finally { if (version == _batchLoadVersion) { BatchesLoading = false; RaiseTotals(); RaiseCountView(); } }
        }
        else
        {
            // batch_correction lists the product's active batches (at the chosen warehouse, if any).
            try
            {
                // Fetches the first page of up to 100 batches and drops inactive ones. None goes
                // first, so its empty Id matches the "" that SelectedBatchId gets after a reset.
                var resp = await _api.GetProductBatchesAsync(SelectedProductId, page: 1, perPage: 100,
                    warehouseId: HasWarehouse ? _warehouseId : null).ConfigureAwait(true);
                BatchOptions.Clear();
                BatchOptions.Add(AdjustBatchOption.None);
                foreach (var b in resp.Data.Where(b => b.IsActive))
                    BatchOptions.Add(new AdjustBatchOption(b));
            }
            catch (Exception)
            {
                // Still let the user correct without picking a specific batch.
                BatchOptions.Clear();
                BatchOptions.Add(AdjustBatchOption.None);
            }
        }
    }

    /// <summary>
    /// Also calls RaiseSubmit, because HasValidCount depends on the rows.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(TotalDelta));
        OnPropertyChanged(nameof(HasTotalDelta));
        OnPropertyChanged(nameof(TotalDeltaIsPositive));
        OnPropertyChanged(nameof(TotalDeltaText));
        RaiseSubmit();
    }

    // ---------- Submit ----------
    private string _reason = "";
    public string Reason
    {
        get => _reason;
        set { if (SetProperty(ref _reason, value ?? "")) RaiseSubmit(); }
    }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set { if (SetProperty(ref _isSaving, value)) RaiseSubmit(); }
    }
    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// At least one row must have an entry; a count equal to the system quantity still qualifies.
    /// </summary>
    private bool HasValidCount => CountRows.Any(r => r.HasEntry);
    private bool HasValidDelta => DeltaValue != 0;

    /// <summary>
    /// The reason must be at least 5 characters after trimming, so "abc  " keeps the button
    /// disabled. A warehouse is required in both modes, even though the batch list loads without
    /// one.
    /// </summary>
    public bool CanSubmit =>
        !IsSaving && HasProduct && HasWarehouse
        && _reason.Trim().Length >= 5
        && (IsCountMode ? HasValidCount : HasValidDelta);

    private void RaiseSubmit()
    {
        OnPropertyChanged(nameof(CanSubmit));
        // Prompts WPF's CommandManager to raise RequerySuggested so that commands re-check whether
        // they can run.
        CommandManager.InvalidateRequerySuggested();
    }

    private async System.Threading.Tasks.Task SubmitAsync()
    {
        // Checked again because the command can be invoked before IsSaving has disabled it.
        if (!CanSubmit) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            var req = new StockAdjustRequest
            {
                ProductId = SelectedProductId,
                WarehouseId = _warehouseId,
                AdjustmentType = _mode,
                Reason = _reason.Trim(),
            };
            if (IsCountMode)
            {
                // Only rows with an entry are sent, each with its parsed count; the server works
                // out the differences.
                req.Batches = CountRows
                    .Where(r => r.HasEntry)
                    .Select(r => new AdjustBatchInput { BatchId = r.BatchId, PhysicalCount = r.Counted!.Value })
                    .ToList();
            }
            else
            {
                // The "No specific batch" option has an empty Id, which is sent as null.
                req.ProductBatchId = string.IsNullOrEmpty(_selectedBatchId) ? null : _selectedBatchId;
                // Sends the signed quantity as typed, so "-3" removes three units.
                req.Quantity = DeltaValue;
            }

            await _api.AdjustStockAsync(req).ConfigureAwait(true);
            Committed?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // Validation messages from all fields are flattened into one space-separated line;
            // otherwise the exception message is shown.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errs
                ? string.Join(" ", errs.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            // Any non-API failure shows a generic message; IsSaving is cleared in either case.
            ErrorMessage = "Couldn't reach the server to submit this adjustment.";
        }
        finally { IsSaving = false; }
    }
}

/// <summary>A batch row with its physical-count input + the live difference.</summary>
public sealed partial class AdjustBatchCountRow : ViewModelBase
{
    private readonly Action _onChanged;
    /// <summary>
    /// onChanged is called after each real edit of the count text so that the parent can recompute
    /// totals.
    /// </summary>
    public AdjustBatchCountRow(AdjustmentBatchRow batch, Action onChanged)
    {
        _onChanged = onChanged;
        BatchId = batch.Id;
        Remaining = batch.RemainingQuantity;
        // A missing batch number shows as "—".
        BatchNo = string.IsNullOrWhiteSpace(batch.BatchNo) ? "—" : batch.BatchNo;
        var meta = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(batch.LotNumber)) meta.Add("Lot " + batch.LotNumber);
        if (batch.ExpiryDate is { } d) meta.Add("Exp " + DateFmt.Date(d));
        // Lot and expiry are each optional; with neither present, Meta is "" and HasMeta is false.
        Meta = string.Join("  ·  ", meta);
        HasMeta = meta.Count > 0;
        SystemText = "System " + Remaining.ToString("0.##", Ci);
    }

    public string BatchId { get; }
    public decimal Remaining { get; }
    public string BatchNo { get; }
    public string Meta { get; }
    public bool HasMeta { get; }
    public string SystemText { get; }

    private string _physicalCountText = "";
    public string PhysicalCountText
    {
        get => _physicalCountText;
        set
        {
            // Does nothing when the text has not changed; otherwise it refreshes the derived delta
            // properties and then notifies the parent.
            if (!SetProperty(ref _physicalCountText, value ?? "")) return;
            OnPropertyChanged(nameof(DeltaText));
            OnPropertyChanged(nameof(HasDelta));
            OnPropertyChanged(nameof(DeltaIsPositive));
            _onChanged();
        }
    }

    /// <summary>
    /// Writes the field directly so that _onChanged is not called; the caller is responsible for
    /// refreshing totals.
    /// </summary>
    public void ResetSilently()
    {
        _physicalCountText = "";
        OnPropertyChanged(nameof(PhysicalCountText));
        OnPropertyChanged(nameof(DeltaText));
        OnPropertyChanged(nameof(HasDelta));
        OnPropertyChanged(nameof(DeltaIsPositive));
    }

    /// <summary>
    /// Null when the text is empty or unparsable.
    /// </summary>
    public decimal? Counted => decimal.TryParse(_physicalCountText, System.Globalization.NumberStyles.Any, Ci, out var v) ? v : (decimal?)null;
    /// <summary>
    /// With Remaining 10, a count of "7" gives -3 and an empty count gives 0.
    /// </summary>
    public decimal Delta => (Counted ?? Remaining) - Remaining;
    public bool HasDelta => HasEntry && Delta != 0;
    public bool DeltaIsPositive => Delta > 0;
    /// <summary>
    /// The -3 above shows as "−3"; no entry, or a zero difference, shows "".
    /// </summary>
    public string DeltaText => HasDelta
        ? (Delta > 0 ? "+" : "−") + Math.Abs(Delta).ToString("0.##", Ci) : "";

    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
}

/// <summary>
/// One choice in the batch-correction dropdown; Id is what SubmitAsync sends as ProductBatchId.
/// </summary>
public sealed class AdjustBatchOption
{
    private AdjustBatchOption() { Id = ""; Label = "No specific batch"; }

    public AdjustBatchOption(ProductBatchRow batch)
    {
        Id = batch.Id;
        // The label starts with the batch number ("—" if it is blank), adds lot and expiry when
        // present, and ends with the remaining quantity; 4.5 units shows as "4.5 remaining".
        var parts = new System.Collections.Generic.List<string> { string.IsNullOrWhiteSpace(batch.BatchNo) ? "—" : batch.BatchNo };
        if (!string.IsNullOrWhiteSpace(batch.LotNumber)) parts.Add("Lot " + batch.LotNumber);
        if (batch.ExpiryDate is { } ex) parts.Add("Exp " + DateFmt.Date(ex));
        parts.Add(batch.RemainingQuantity.ToString("0.##", Ci) + " remaining");
        Label = string.Join(" · ", parts);
    }

    public string Id { get; }
    public string Label { get; }
    /// <summary>
    /// A shared instance with an empty Id, added first to every BatchOptions list.
    /// </summary>
    public static readonly AdjustBatchOption None = new();
    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
}
