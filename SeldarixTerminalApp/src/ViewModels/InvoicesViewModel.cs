/*
 * Backs a server-paged invoice list. Search text, a status dropdown and paging all feed LoadAsync,
 * which asks the API for one page and rebuilds Rows. Each trigger takes a fresh token from
 * NewLoadToken before loading. InvoiceListRow turns each Invoice into display strings. The static
 * InvoiceStatus helpers derive overdue state, labels, due wording and colour tokens from status,
 * due date and balance.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Server-paged invoice list: customer credit the business is owed (owing, settled,
/// void, drafts). Server-side search (debounced 300 ms), filters and paging;
/// Refresh re-runs the current query.
/// </summary>
public sealed class InvoicesViewModel : PagedListBase {
    private readonly SeldarixApiClient _api;
    public System.Action? BackRequested;
    /// <summary>Invoice-detail drill-down.</summary>
    public System.Action<string>? InvoiceDetailRequested;

    public ObservableCollection<InvoiceListRow> Rows { get; } = new();

    public InvoicesViewModel(SeldarixApiClient api) {
        _api = api;
        // The command parameter must be an InvoiceListRow; anything else is ignored, and only the
        // row's Id reaches the drill-down handler.
        ViewRowCommand = new RelayCommand(p => { if (p is InvoiceListRow r) InvoiceDetailRequested?.Invoke(r.Id); });
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync(NewLoadToken()));
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // The empty key means no status filter, and LoadAsync sends null in its place. Picking an
        // option calls Reload, which returns to page 1.
        StatusFilter = new ReportFilterDropdown("", new[] {
            new StatusFilterOption("",         "All Statuses"),
            new StatusFilterOption("payable",  "Owing"),
            new StatusFilterOption("overdue",  "Overdue"),
            new StatusFilterOption("paid",     "Paid"),
            new StatusFilterOption("draft",    "Draft"),
            new StatusFilterOption("void",     "Void"),
        }, _ => Reload());
    }

    public ReportFilterDropdown StatusFilter { get; }
    public ICommand ViewRowCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }

    /// <summary>
    /// This is computed, so nothing notifies it automatically; Reload and DebouncedSearchAsync
    /// raise it by hand after a filter changes.
    /// </summary>
    public bool HasFilters => StatusFilter.IsActive || _searchText.Length > 0;

    private string _searchText = "";
    public string SearchText {
        get => _searchText;
        // A null value is stored as empty, and only an actual change starts a debounced search.
        set { if (SetProperty(ref _searchText, value ?? "")) _ = DebouncedSearchAsync(); }
    }

    private async Task DebouncedSearchAsync() {
        var token = NewLoadToken();
        try {
            // If the token is cancelled during the wait, Task.Delay throws
            // OperationCanceledException, which the catch below swallows, so no load runs.
            await Task.Delay(300, token);
            if (token.IsCancellationRequested) return;
            // A new search starts from page 1, so an old page number isn't applied to a different
            // result set.
            Page = 1;
            OnPropertyChanged(nameof(HasFilters));
            await LoadAsync(token);
        } catch (OperationCanceledException) { }
    }

    private void Reload() { Page = 1; OnPropertyChanged(nameof(HasFilters)); _ = LoadAsync(NewLoadToken()); }

    private void ClearFilters() {
        // Writing the backing field skips the setter, so no debounced search starts; the explicit
        // notification still clears the bound text box.
        _searchText = "";
        OnPropertyChanged(nameof(SearchText));
        // When a status is active, resetting it through the first option's pick command is left to
        // trigger the reload. Otherwise Reload runs directly.
        if (StatusFilter.IsActive) StatusFilter.Options[0].PickCommand?.Execute(null);
        else Reload();
    }

    public override async Task LoadAsync(CancellationToken ct = default) {
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try {
            var status = StatusFilter.SelectedKey;
            var page = await _api.ListInvoicesAsync(_searchText, status.Length == 0 ? null : status, Page, PageSize, ct);
            // If the token was cancelled during the call, Rows and paging are left as they were,
            // and only the finally block runs.
            if (ct.IsCancellationRequested) return;
            Rows.Clear();
            foreach (var inv in page.Data) Rows.Add(new InvoiceListRow(inv));
            ApplyPaging(page.Total, page.LastPage, page.CurrentPage, Rows.Count);
        } catch (OperationCanceledException) {
        } catch (SeldarixApiException ex) {
            // A 403 gets a permission message, and other API errors show the server's own message.
            // Any other exception is reported as a connection failure.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden ? "You don't have permission to view invoices." : ex.Message;
        } catch (Exception) {
            LoadError = "Couldn't reach the server to load invoices. Check the connection and try again.";
        } finally {
            // This runs after success, error and cancellation alike, so the loading flag is
            // cleared on every path.
            IsLoading = false;
            RaisePagingChanged();
        }
    }
}

/// <summary>One row in the invoices list: customer, issued/due, status, and the due or
/// total amount.</summary>
public sealed class InvoiceListRow {
    public InvoiceListRow(Invoice inv) {
        Id = inv.Id;
        InvoiceNo = string.IsNullOrWhiteSpace(inv.InvoiceNo) ? "—" : inv.InvoiceNo;
        // A missing customer and an empty display name both show as Walk-in.
        CustomerName = inv.Customer is { DisplayName: { Length: > 0 } } c ? c.DisplayName : "Walk-in";

        IssuedText = Core.Formatting.DateFmt.Date(inv.IssueDate, fallback: "—");
        DueDateText = Core.Formatting.DateFmt.Date(inv.DueDate, fallback: "—");
        DueText = InvoiceStatus.DueText(inv);
        IsOverdue = InvoiceStatus.IsOverdue(inv);

        // Shows the balance while one remains, else the total. With AmountDue 0 and Total 1500
        // this gives "₱1,500.00" labelled "total". Invariant culture keeps comma grouping and a
        // dot decimal.
        AmountText = "₱" + (inv.AmountDue > 0 ? inv.AmountDue : inv.Total)
            .ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        AmountLabel = inv.AmountDue > 0 ? "due" : "total";

        StatusLabel = InvoiceStatus.Label(inv);
        StatusToken = InvoiceStatus.Token(inv);

        IsVoidPending = string.Equals(inv.VoidStatus, "pending", System.StringComparison.OrdinalIgnoreCase);
    }

    public string Id { get; }
    public string InvoiceNo { get; }
    public string CustomerName { get; }
    public string IssuedText { get; }
    /// <summary>Due date alone.</summary>
    public string DueDateText { get; }
    /// <summary>Relative due words, e.g. "Due in 3 days" / "2 days overdue".</summary>
    public string DueText { get; }
    public bool IsOverdue { get; }
    public string AmountText { get; }
    /// <summary>"due" when an amount is outstanding, else "total".</summary>
    public string AmountLabel { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    /// <summary>The void request is still pending.</summary>
    public bool IsVoidPending { get; }
}

/// <summary>
/// Invoice status presentation.
/// Overdue is DERIVED (server status "overdue" OR due date passed with balance);
/// works on raw API strings or an <see cref="Invoice"/>.
/// </summary>
public static class InvoiceStatus {
    private static DateTime Today => DateTime.Today;

    /// <summary>
    /// Every status comparison uses this trimmed, lower-cased form, and null becomes empty.
    /// </summary>
    private static string Norm(string? s) => s?.Trim().ToLowerInvariant() ?? "";

    /// <summary>Whole days from today until due (negative = overdue).</summary>
    public static int? DaysUntilDue(DateTime? dueDate) =>
        dueDate is { } d ? (d.Date - Today).Days : null;

    /// <summary>Server says overdue, OR due date passed and balance remains.</summary>
    public static bool IsOverdue(string? status, DateTime? dueDate, decimal amountDue) {
        var s = Norm(status);
        if (s == "overdue") return true;
        // Paid, void and draft invoices are never overdue by date, even when past due with a
        // balance.
        if (s == "paid" || s == "void" || s == "draft") return false;
        var days = DaysUntilDue(dueDate);
        // The pattern is false for a null due date, so an invoice with no due date is overdue only
        // when the server says so.
        return days is < 0 && amountDue > 0;
    }

    public static bool IsOverdue(Invoice inv) =>
        IsOverdue(inv.Status, inv.DueDate, inv.AmountDue);

    /// <summary>Relative due words, e.g. "Due in 3 days" / "2 days overdue".</summary>
    public static string DueText(Invoice inv) {
        switch (Norm(inv.Status)) {
            case "void": return "Voided";
            case "paid": return "Paid";
            case "draft": return "Not sent";
        }
        var days = DaysUntilDue(inv.DueDate);
        if (days is null) return "No due date";
        if (days == 0) return "Due today";
        if (days > 0) return "Due in " + Plural(days.Value, "day");
        // days is negative here and gets negated, so an invoice due two days ago gives "2 days
        // overdue".
        return Plural(-days.Value, "day") + " overdue";
    }

    public static string Label(string? status, DateTime? dueDate, decimal amountDue) {
        var s = Norm(status);
        // Derived overdue wins over the stored status, so a "sent" invoice past due with a balance
        // reads Overdue.
        if (IsOverdue(status, dueDate, amountDue)) return "Overdue";
        if (s.Length == 0) return "—";
        // Capitalises the first letter and turns underscores into spaces, so "partially_paid"
        // becomes "Partially paid".
        return char.ToUpperInvariant(s[0]) + s[1..].Replace('_', ' ');
    }

    public static string Label(Invoice inv) => Label(inv.Status, inv.DueDate, inv.AmountDue);

    /// <summary>Severity token: green • amber • blue • red • neutral.</summary>
    public static string Token(string? status, DateTime? dueDate, decimal amountDue) {
        var s = Norm(status);
        if (s == "paid") return "green";
        if (s == "void" || s == "cancelled") return "red";
        // The overdue check comes before the switch, so an overdue partial invoice is red, not
        // amber.
        if (IsOverdue(status, dueDate, amountDue)) return "red";
        return s switch {
            "partial" or "partially_paid" => "amber",
            "draft" => "neutral",
            _ => "blue",
        };
    }

    public static string Token(Invoice inv) => Token(inv.Status, inv.DueDate, inv.AmountDue);

    /// <summary>
    /// An n of 1 gives "1 day"; any other value, including 0, adds an s.
    /// </summary>
    public static string Plural(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";
}
