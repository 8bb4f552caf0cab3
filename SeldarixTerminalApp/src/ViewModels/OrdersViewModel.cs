/*
 * Drives the paged, filterable orders list. A status dropdown, a date range and debounced text
 * search all feed one server query through LoadAsync, and each result page becomes OrderListRow
 * display rows. Any filter change resets to page 1 and takes a fresh token from NewLoadToken,
 * which cancels the load still running so an older reply can't overwrite newer rows. Viewing a row
 * only raises OrderDetailRequested with the order id. OrderListRow maps raw status and payment
 * strings to labels and colour tokens.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

// ------------------------------------------------------------------
// Orders module — list, filter, paginate. Detail view shown when View button is pressed.
// ------------------------------------------------------------------
public sealed class OrdersViewModel : PagedListBase
{
    private readonly SeldarixApiClient _api;

    public Action? BackRequested;
    public Action<string>? OrderDetailRequested;  // orderId

    public OrdersViewModel(SeldarixApiClient api)
    {
        _api = api;
        // Both dates start at today, which is also the no-filter baseline that HasFilters and
        // ClearFilters compare against.
        _fromDate = _toDate = DateTime.Today;
        ViewRowCommand   = new RelayCommand(p => { if (p is OrderListRow r) OrderDetailRequested?.Invoke(r.Id); });
        // Refresh reloads the current page and filters without taking a token, so NewLoadToken
        // can't cancel it.
        RefreshCommand   = new RelayCommand(_ => _ = LoadAsync());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // The empty key stands for all statuses, and LoadAsync sends it to the API as null.
        StatusFilter = new ReportFilterDropdown("", new[]
        {
            new StatusFilterOption("",          "All Statuses"),
            new StatusFilterOption("pending",   "Draft"),
            new StatusFilterOption("confirmed", "Confirmed"),
            new StatusFilterOption("returned",  "Returned"),
            new StatusFilterOption("cancelled", "Cancelled"),
        }, _ => Reload());
    }

    public ObservableCollection<OrderListRow> Rows { get; } = new();

    public ReportFilterDropdown StatusFilter { get; }
    public ICommand ViewRowCommand     { get; }
    public ICommand RefreshCommand      { get; }
    public ICommand ClearFiltersCommand { get; }

    /// <summary>
    /// A date cleared to null also differs from today, so it counts as an active filter.
    /// </summary>
    public bool HasFilters =>
        StatusFilter.IsActive || _searchText.Length > 0 ||
        _fromDate != DateTime.Today || _toDate != DateTime.Today;

    private DateTime? _fromDate;
    private DateTime? _toDate;

    public DateTime? FromDate
    {
        get => _fromDate;
        set { if (SetProperty(ref _fromDate, value)) Reload(); }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set { if (SetProperty(ref _toDate, value)) Reload(); }
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // A null assignment is stored as an empty string, so _searchText.Length is always safe to
        // read.
        set { if (SetProperty(ref _searchText, value ?? "")) _ = DebouncedSearchAsync(); }
    }

    private async Task DebouncedSearchAsync()
    {
        // Each keystroke takes a new token, which cancels the previous wait; typing "abc" quickly
        // runs a single load, 300 ms after the "c".
        var token = NewLoadToken();
        try
        {
            // A cancelled delay throws OperationCanceledException, which is swallowed below.
            await Task.Delay(300, token);
            if (token.IsCancellationRequested) return;
            Page = 1;
            OnPropertyChanged(nameof(HasFilters));
            await LoadAsync(token);
        }
        catch (OperationCanceledException) { }
    }

    private void Reload()
    {
        Page = 1;
        OnPropertyChanged(nameof(HasFilters));
        _ = LoadAsync(NewLoadToken());
    }

    private void ClearFilters()
    {
        // The fields are written directly rather than through their setters, so clearing doesn't
        // start one reload per field.
        _searchText = "";
        _fromDate = _toDate = DateTime.Today;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));
        // The dropdown was built with Reload as its change callback, so picking its first option
        // is left to do the reload. Reload is called directly only when no status was picked.
        if (StatusFilter.IsActive)
        {
            StatusFilter.Options[0].PickCommand?.Execute(null);
            return;
        }
        Reload();
    }

    public override async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var key  = StatusFilter.SelectedKey;
            var page = await _api.ListOrdersAsync(_searchText, key.Length == 0 ? null : key, _fromDate, _toDate, Page, PageSize, ct);
            // A cancelled request returns before touching Rows, so the newer load's rows stay in
            // place.
            if (ct.IsCancellationRequested) return;
            Rows.Clear();
            foreach (var r in page.Data) Rows.Add(new OrderListRow(r));
            // Paging comes from the server reply, and the count of rows actually shown feeds the
            // range text.
            ApplyPaging(page.Total, page.LastPage, page.CurrentPage, Rows.Count);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A Forbidden reply gets a permission message, and other API errors show the server's
            // message. Any other failure is treated as a connection problem.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view orders."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load orders. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // This runs on success and on error alike, so the pager and empty state refresh even
            // when the earlier totals are kept.
            RaisePagingChanged();
        }
    }
}

// ------------------------------------------------------------------
// Row / display models
// ------------------------------------------------------------------
public sealed class OrderListRow
{
    public OrderListRow(Order o)
    {
        Id = o.Id;
        OrderNo      = string.IsNullOrWhiteSpace(o.OrderNo) ? "—" : o.OrderNo;
        // A missing or empty customer name shows "Walk-in".
        CustomerName = o.Customer?.DisplayName is { Length: > 0 } n ? n : "Walk-in";
        DateText     = DateFmt.Date(o.OrderDate);
        InvoiceNo    = o.Invoice?.InvoiceNo ?? "—";
        TotalText    = "₱" + o.Total.ToString("N2", CultureInfo.InvariantCulture);

        var raw = o.Status?.Trim().ToLowerInvariant() ?? "";
        // "pending" shows as "Draft" and a blank status shows a dash. Other values get a capital
        // first letter and underscores become spaces, so "in_transit" becomes "In transit".
        StatusLabel = raw switch { "pending" => "Draft", "" => "—", _ => char.ToUpperInvariant(raw[0]) + raw[1..].Replace('_', ' ') };
        // Any status not listed here falls back to the blue token.
        StatusToken = raw switch { "pending" => "neutral", "returned" => "amber", "cancelled" => "red", "delivered" => "green", _ => "blue" };

        // Cancelled orders show no payment badge. Otherwise "partial" and "partially_paid" both
        // read "Partially paid", and an unknown payment status leaves the label empty, which hides
        // the badge through HasPayment.
        if (raw == "cancelled") { PaymentLabel = ""; PaymentToken = "neutral"; return; }
        (PaymentLabel, PaymentToken) = (o.PaymentStatus?.Trim().ToLowerInvariant() ?? "") switch
        {
            "paid"                       => ("Paid", "green"),
            "partial" or "partially_paid" => ("Partially paid", "amber"),
            "unpaid"                     => ("Unpaid", "neutral"),
            _                            => ("", "neutral"),
        };
    }

    public string Id         { get; }
    public string OrderNo    { get; }
    public string CustomerName { get; }
    public string DateText   { get; }
    public string InvoiceNo  { get; }
    public string TotalText  { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public string PaymentLabel { get; }
    public string PaymentToken { get; }
    public bool HasPayment => PaymentLabel.Length > 0;
}
