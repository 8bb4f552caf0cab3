/*
 * Turns server product and goods-receipt resources into display rows and drives the paged
 * goods-receipt register. GoodsReceiptsViewModel holds the page number, status filter and search
 * text. A change to any of them sets or moves the page and calls LoadAsync, which fetches one page
 * and replaces Rows; RaiseListChanged then rebuilds the pager and raises the derived properties.
 * Confirm and delete run through a ConfirmDialogViewModel placed in ActiveDialog; on success the
 * dialog is cleared, Notify fires and the page reloads. ReceiptSearchRow and ReceiptItemRow format
 * a product hit and a draft line into fixed strings when they are constructed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// A product hit from the "Receive stock" search, shown as a sellable card.
/// Built from the server's own `Product` resource, never from a number the
/// client invented about stock.
/// </summary>
public sealed class ReceiptSearchRow : ViewModelBase
{
    private bool _isHighlighted;

    public ReceiptSearchRow(Product p)
    {
        ProductId = p.Id;
        Name = p.Name;
        // Sku is trimmed and a null becomes empty. Code uses the barcode when one is present and
        // otherwise falls back to Sku, so a product with neither gets an empty Code.
        Sku = p.Sku?.Trim() ?? "";
        Code = string.IsNullOrWhiteSpace(p.Barcode) ? Sku : p.Barcode.Trim();
        // With the "#,##0.##" format, a stock of 1234.5 gives "1,234.5 pcs on hand", and a null
        // stock shows 0. The unit falls back to "pcs" here but to "unit" in Detail and CostText.
        OnHandText = (p.TotalStock ?? 0).ToString("#,##0.##", CultureInfo.InvariantCulture) + " " + (p.BaseUnit ?? "pcs") + " on hand";

        // Detail holds only the non-blank, untrimmed SKU and barcode, followed by stock in "0.##"
        // with no grouping; 1234.5 becomes "1234.5".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(p.Sku)) parts.Add(p.Sku!);
        if (!string.IsNullOrWhiteSpace(p.Barcode)) parts.Add(p.Barcode!);
        parts.Add("on hand " + (p.TotalStock ?? 0).ToString("0.##", CultureInfo.InvariantCulture) + " " + (p.BaseUnit ?? "unit"));
        Detail = string.Join("  ·  ", parts);

        // server-recorded only, or "—".
        CostText = p.CostPrice is decimal c
            ? "₱" + c.ToString("N2", CultureInfo.InvariantCulture) + " / " + (p.BaseUnit ?? "unit")
            : "—";
    }

    public string ProductId { get; }
    public string Name { get; }
    public string Sku { get; }
    public string Code { get; }
    public string OnHandText { get; }
    public string Detail { get; }
    public string CostText { get; }

    /// <summary>
    /// IsHighlighted is the only mutable property on this row, and SetProperty raises the change
    /// notification.
    /// </summary>
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => SetProperty(ref _isHighlighted, value);
    }
}

/// <summary>One draft line, shown as a card. Index is renumbered after every edit.</summary>
public sealed class ReceiptItemRow : ViewModelBase
{
    /// <summary>
    /// The index shows "01" until SetIndex is called.
    /// </summary>
    private string _indexText = "01";

    public ReceiptItemRow(ReceiptDraftItem item, ICommand editCommand, ICommand removeCommand)
    {
        Item = item;
        EditCommand = editCommand;
        RemoveCommand = removeCommand;
        Name = item.Name;
        Sku = string.IsNullOrWhiteSpace(item.Barcode) ? item.Sku : item.Barcode; // number the cashier reads
        LotText = string.IsNullOrWhiteSpace(item.Lot) ? "—" : "Lot " + item.Lot;
        // The unit shown prefers the item's UnitLabel and falls back to its BaseUnit when the
        // label is blank.
        UnitText = string.IsNullOrWhiteSpace(item.UnitLabel) ? item.BaseUnit : item.UnitLabel;
        CostText = "₱" + item.Cost.ToString("N2", CultureInfo.InvariantCulture);
        QtyText = item.Qty.ToString("0.##", CultureInfo.InvariantCulture);
        TotalText = "₱" + item.LineTotal.ToString("N2", CultureInfo.InvariantCulture);
        RetailText = item.RetailPriceText;
        TierText = item.TierCountText;
        // A tier is shown only when there is tier-count text and the retail price is not the "—"
        // placeholder.
        HasTier = !string.IsNullOrEmpty(item.TierCountText) && item.RetailPriceText != "—";

        // Expiry is parsed with DateTime.TryParse under the current culture. Text that does not
        // parse is treated the same as a missing expiry.
        if (item.Expiry is not null && DateTime.TryParse(item.Expiry, out var d))
        {
            ExpiryText = "Exp " + DateFmt.Date(d);
            // Only the date parts are compared. Expiry today gives 0 days and "red", a past date
            // goes negative and is also "red", 45 days gives "amber", and 91 days gives no token.
            var days = (d.Date - DateTime.Today).Days;
            ExpiryToken = days <= 0 ? "red" : days <= 90 ? "amber" : "";
        }
        else
        {
            ExpiryText = "No expiry";
            ExpiryToken = "";
        }
    }

    public ReceiptDraftItem Item { get; }
    public ICommand EditCommand { get; }
    public ICommand RemoveCommand { get; }

    public string IndexText
    {
        get => _indexText;
        private set => SetProperty(ref _indexText, value);
    }

    /// <summary>
    /// The "00" format pads to two digits: 3 becomes "03" and 120 stays "120".
    /// </summary>
    public void SetIndex(int n) => IndexText = n.ToString("00", CultureInfo.InvariantCulture);

    public string Name { get; }
    public string Sku { get; }
    public string LotText { get; }
    public string ExpiryText { get; }
    public string ExpiryToken { get; }
    public string UnitText { get; }
    public string CostText { get; }
    public string QtyText { get; }
    public string TotalText { get; }
    public string RetailText { get; }
    public string TierText { get; }
    public bool HasTier { get; }
}

/// <summary>
/// Goods Receipts index: search, filter, paginated register, view/confirm/delete, and
/// the dialog host for Confirm/Delete.
/// </summary>
public sealed class GoodsReceiptsViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// PageSize is sent with each request and is also used by PageInfoText to compute the number of
    /// the first row shown.
    /// </summary>
    private const int PageSize = 20;
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Each LoadAsync increments _loadVersion. A response is applied only if no newer load has
    /// started since it was sent.
    /// </summary>
    private int _loadVersion;
    private int _total;
    /// <summary>
    /// _searchCts holds the pending debounce, so that each keystroke can cancel the previous one.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public GoodsReceiptsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        // Opening the form with null carries no receipt id.
        NewReceiptCommand = new RelayCommand(_ => OpenFormRequested?.Invoke(null), _ => CanReceive);
        ViewRowCommand = new RelayCommand(p => { if (p is GoodsReceiptRow r) DetailRequested?.Invoke(r.Id); });
        ConfirmRowCommand = new RelayCommand(p => AskConfirm(p as GoodsReceiptRow), _ => CanReceive);
        DeleteRowCommand = new RelayCommand(p => AskDelete(p as GoodsReceiptRow), _ => CanReceive);
        // GoToPage also clamps the target page, so the page stays in range even if a command runs
        // without its guard.
        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        // Options (and every PickCommand) are bound ONCE; picking an option only
        // flips the `IsSelected` flag.
        StatusOptions = new ObservableCollection<StatusFilterOption>
        {
            new("", "All statuses"),
            new("draft", "Draft"),
            new("confirmed", "Confirmed"),
        };
        // Each option's PickCommand captures its own option, because the foreach variable is a
        // fresh variable on every iteration.
        foreach (var opt in StatusOptions)
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));
        // _statusFilter starts as "", so the "All statuses" option begins selected.
        RefreshStatusSelected();
    }

    public ObservableCollection<GoodsReceiptRow> Rows { get; } = new();

    public ObservableCollection<PagerPage> Pages { get; } = new();

    /// <summary>Confirming changes stock, so it is gated on `inventory.receive`.</summary>
    public bool CanReceive => _user.HasPermission("inventory.receive");

    /// <summary>
    /// An empty _statusFilter means no filter, and LoadAsync sends it as null.
    /// </summary>
    private string _statusFilter = "";

    private string _searchText = "";

    private bool _statusFilterOpen;

    private bool _isLoading;

    private string _loadError = "";

    private object? _activeDialog;

    public ICommand BackCommand { get; }

    public ICommand RefreshCommand { get; }

    public RelayCommand NewReceiptCommand { get; }

    public ICommand ViewRowCommand { get; }

    public RelayCommand ConfirmRowCommand { get; }

    public RelayCommand DeleteRowCommand { get; }

    public ICommand PrevPageCommand { get; }

    public ICommand NextPageCommand { get; }

    public Action? BackRequested;

    public Action<string?>? OpenFormRequested;

    public Action<string>? DetailRequested;

    public Action<string>? Notify;

    public ObservableCollection<StatusFilterOption> StatusOptions { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as "", and a search is queued only when the text actually changed.
            if (SetProperty(ref _searchText, value ?? ""))
            {
                QueueSearch();
            }
        }
    }

    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }

    public string StatusFilterLabel => StatusOptions.FirstOrDefault(o => o.Key == _statusFilter)?.Label ?? "All statuses";

    public bool StatusFilterActive => _statusFilter != "";

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string LoadError
    {
        get => _loadError;
        private set
        {
            if (SetProperty(ref _loadError, value))
            {
                OnPropertyChanged(nameof(HasLoadError));
            }
        }
    }

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// IsEmpty reads IsLoading, so it stays false during a load; this keeps the empty state from
    /// flashing while data is fetched.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    public bool CanPrevPage => _page > 1;

    public bool CanNextPage => _page < _lastPage;

    public string CountText => _total == 0 ? "0 receipts" : $"{_total:N0} receipts";

    /// <summary>"Showing 1–20 of 42 receipts".</summary>
    public string PageInfoText
    {
        get
        {
            if (_total == 0)
            {
                return "No results";
            }
            // With page 3, PageSize 20, 2 rows and a total of 42, first is 41 and last is 42,
            // giving "Showing 41–42 of 42 receipts". Using Rows.Count lets a short last page end
            // at the right row.
            var first = (_page - 1) * PageSize + 1;
            var last = first + Rows.Count - 1;
            return $"Showing {first:N0}–{last:N0} of {_total:N0} receipts";
        }
    }

    public object? ActiveDialog
    {
        get => _activeDialog;
        private set => SetProperty(ref _activeDialog, value);
    }

    private void PickStatus(string id)
    {
        // The dropdown closes even when the same option is picked again. Only a different option
        // resets to page 1 and reloads.
        StatusFilterOpen = false;
        if (_statusFilter == id)
        {
            return;
        }
        _statusFilter = id;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshStatusSelected();
        _page = 1;
        _ = LoadAsync();
    }

    /// <summary>
    /// Flips only <c>IsSelected</c> on the already-bound option rows (their
    /// checkmarks update in place). Never rebuilds or mutates <see cref="StatusOptions"/>.
    /// </summary>
    private void RefreshStatusSelected()
    {
        foreach (var b in StatusOptions)
        {
            b.IsSelected = b.Key == _statusFilter;
        }
    }

    private void QueueSearch() => _ = DebouncedSearchAsync();

    /// <summary>Restarts the page at 1 once typing settles.</summary>
    private async Task DebouncedSearchAsync()
    {
        // Cancelling the previous token makes its pending Task.Delay throw
        // OperationCanceledException, which is caught below.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
            // This check covers a cancellation that arrives just as the delay finishes.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }
            _page = 1;
            // The token is passed through, so a later keystroke also marks this load as stale.
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke superseded this search; nothing to do.
        }
    }

    /// <summary>
    /// The pager shows the first page, the last page and the pages next to the current one, with an
    /// ellipsis over each gap. For example, with last 10 and current 5 it shows 1 … 4 5 6 … 10.
    /// </summary>
    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var current = _page;

        // The SortedSet keeps the pages in ascending order and drops duplicates, as when the
        // current page is 1 or 2.
        var shown = new SortedSet<int>();
        for (var p = 1; p <= last; p++)
        {
            if (p == 1 || p == last || (p >= current - 1 && p <= current + 1))
            {
                shown.Add(p);
            }
        }

        int? prev = null;
        foreach (var p in shown)
        {
            if (prev is int pv && p - pv > 1)
            {
                Pages.Add(PagerPage.Ellipsis());
            }

            // The foreach variable is fresh on each iteration, so every button's lambda navigates
            // to its own page.
            Pages.Add(new PagerPage(p, p == current, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    private void GoToPage(int page)
    {
        // The target is kept between 1 and _lastPage. Asking for the page already shown does not
        // reload.
        var target = Math.Clamp(page, 1, _lastPage);
        if (target == _page)
        {
            return;
        }
        _page = target;
        _ = LoadAsync();
    }

    /// <summary>
    /// Loads one page of goods receipts and rebuilds every derived collection.
    /// On failure the list is left untouched.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        // IsEmpty is raised at the start so that the loading state replaces the empty message
        // straight away.
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            var status = string.IsNullOrEmpty(_statusFilter) ? null : _statusFilter;
            var payload = await _api.ListGoodsReceiptsAsync(search, status, _page, PageSize, ct);

            // A response from a cancelled request, or one overtaken by a newer load, is dropped
            // without touching the list.
            if (ct.IsCancellationRequested || version != _loadVersion)
            {
                return; // stale
            }

            _total = payload.Total;
            // LastPage is held at least 1. A CurrentPage of 0 or less keeps the local page, and an
            // out-of-range page is clamped; a server page of 5 with last 3 becomes 3.
            _lastPage = Math.Max(1, payload.LastPage);
            _page = Math.Clamp(payload.CurrentPage <= 0 ? _page : payload.CurrentPage, 1, _lastPage);

            // Rows, _total and _lastPage change only after a successful response. On an error they
            // keep the previous page's values.
            Rows.Clear();
            foreach (var r in payload.Data)
            {
                Rows.Add(new GoodsReceiptRow(r));
            }
        }
        catch (OperationCanceledException)
        {
            // superseded
        }
        catch (SeldarixApiException ex)
        {
            // The API's own error message is shown as it is, while any other failure gets a
            // generic connection message.
            LoadError = ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load goods receipts. Check the connection and try again.";
        }
        finally
        {
            // The finally block runs on every path, including the stale return, so the loading
            // flag and pager are always refreshed.
            IsLoading = false;
            RaiseListChanged();
        }
    }

    private void RaiseListChanged()
    {
        RebuildPages();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void AskConfirm(GoodsReceiptRow? row)
    {
        // Confirmed receipts are ignored, so only drafts ever get a confirm or delete dialog.
        if (row is null || row.IsConfirmed)
        {
            return;
        }

        var dialog = new ConfirmDialogViewModel
        {
            Title = "Confirm goods receipt?",
            Message = $"Receipt {row.ReceiptNo} will update inventory with its received items. This can't be undone.",
            ConfirmLabel = "Confirm & update stock",
        };
        // Cancel only closes the dialog. Confirm starts the server call and leaves the dialog open
        // while it runs.
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => _ = ConfirmAsync(row, dialog);
        ActiveDialog = dialog;
    }

    private async Task ConfirmAsync(GoodsReceiptRow row, ConfirmDialogViewModel dialog)
    {
        // The dialog shows busy during the call. On failure the error is shown in the dialog,
        // which stays open so the user can retry.
        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            await _api.ConfirmGoodsReceiptAsync(row.Id);
            // The dialog closes only after the server accepts the confirm. A failure in the reload
            // that follows is reported through LoadError, not through the dialog.
            ActiveDialog = null;
            Notify?.Invoke($"Receipt {row.ReceiptNo} confirmed — stock updated");
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            dialog.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            dialog.ErrorMessage = "Couldn't confirm the receipt. Try again.";
        }
        finally
        {
            dialog.IsBusy = false;
        }
    }

    private void AskDelete(GoodsReceiptRow? row)
    {
        if (row is null || row.IsConfirmed)
        {
            return;
        }

        var dialog = new ConfirmDialogViewModel
        {
            Title = "Delete draft receipt?",
            Message = $"Receipt {row.ReceiptNo} will be permanently removed. This can't be undone.",
            ConfirmLabel = "Delete",
            Destructive = true,
        };
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => _ = DeleteAsync(row, dialog);
        ActiveDialog = dialog;
    }

    private async Task DeleteAsync(GoodsReceiptRow row, ConfirmDialogViewModel dialog)
    {
        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            // Delete follows the same sequence as confirm: close on success, notify, then reload
            // the current page.
            await _api.DeleteGoodsReceiptAsync(row.Id);
            ActiveDialog = null;
            Notify?.Invoke($"Receipt {row.ReceiptNo} deleted");
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            dialog.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            dialog.ErrorMessage = "Couldn't delete the receipt. Try again.";
        }
        finally
        {
            dialog.IsBusy = false;
        }
    }
}

/// <summary>
/// A goods-receipt header rendered into a register row. Built once per load from
/// the server's own resource so list, detail, and the status dot always agree.
/// </summary>
public sealed class GoodsReceiptRow
{
    public GoodsReceiptRow(GoodsReceipt r)
    {
        Id = r.Id;
        // A blank receipt number, supplier, date or warehouse displays as "—". A blank reference
        // becomes empty, with HasReference false.
        ReceiptNo = string.IsNullOrWhiteSpace(r.ReceiptNo) ? "—" : r.ReceiptNo;
        SupplierText = string.IsNullOrWhiteSpace(r.SupplierName) ? "—" : r.SupplierName;
        ReferenceText = string.IsNullOrWhiteSpace(r.ReferenceNo) ? "" : r.ReferenceNo;
        HasReference = ReferenceText.Length > 0;
        DateText = r.ReceivedDate is { } d ? DateFmt.Date(d) : "—";
        WarehouseText = string.IsNullOrWhiteSpace(r.Warehouse?.Name) ? "—" : r.Warehouse!.Name;
        TotalText = "₱" + r.TotalAmount.ToString("N2", CultureInfo.InvariantCulture);
        IsConfirmed = r.IsConfirmed;
        // The status dot and label both come from IsConfirmed: green "Confirmed", or amber
        // "Draft".
        StatusToken = r.IsConfirmed ? "green" : "amber";
        StatusLabel = r.IsConfirmed ? "Confirmed" : "Draft";
    }

    public string Id { get; }

    public string ReceiptNo { get; }

    public string SupplierText { get; }

    public string ReferenceText { get; }

    public bool HasReference { get; }

    public string DateText { get; }

    public string WarehouseText { get; }

    public string TotalText { get; }

    public bool IsConfirmed { get; }

    /// <summary>green when confirmed, amber for a draft.</summary>
    public string StatusToken { get; }

    public string StatusLabel { get; }
}
