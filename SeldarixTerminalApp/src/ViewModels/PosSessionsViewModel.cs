/*
 * Drives the POS sessions screen: a paged list filtered by status, a detail drawer with the
 * selected session's end-of-day summary, and a close form for open sessions. LoadAsync fetches one
 * page and rebuilds Rows, keeping the highlight on the selected session if it is still on that
 * page. Choosing a row cancels any earlier detail request and loads the summary into a
 * PosSessionSummaryView. The close command unlocks only when that summary is loaded, the user
 * holds the close permission and the session is open. The form appears through ActiveDialog; a
 * successful close clears the drawer, notifies listeners and reloads the list.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// POS session history + close tool — the desktop mirror of the web app's
/// PosSessionsPage. Sessions are opened by the cashier; this screen can only
/// look, check the end-of-day summary, and close-count.
/// </summary>
public sealed class PosSessionsViewModel : PagedListBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    /// <summary>
    /// Belongs to the latest detail request. It is replaced on each selection and cancelled when a
    /// newer selection or ClearSelection replaces that request.
    /// </summary>
    private CancellationTokenSource? _detailCts;

    public Action? BackRequested;
    public Action<string>? Notify;
    public Action<string>? SessionClosed;

    public ObservableCollection<PosSessionListRow> Rows { get; } = new();

    public PosSessionsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        // The summary load runs fire-and-forget; SelectAsync catches its own failures and turns
        // them into DetailError.
        ViewRowCommand = new RelayCommand(p => _ = SelectAsync(p as PosSessionListRow));
        CloseDrawerCommand = new RelayCommand(_ => ClearSelection());
        CloseSessionCommand = new RelayCommand(_ => OpenCloseForm(), _ => CanCloseSelected);
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        // Runs the first option's pick command, the "All Statuses" entry, so the filter's own
        // callback handles the reset and the reload.
        ClearFiltersCommand = new RelayCommand(_ => StatusFilter.Options[0].PickCommand?.Execute(null));

        // A status change returns to page 1 before reloading, because the old page number may not
        // exist in the new result set.
        StatusFilter = new ReportFilterDropdown("", new[] { new StatusFilterOption("", "All Statuses"), new("open", "Open"), new("closed", "Closed") }, k => { Page = 1; OnPropertyChanged(nameof(HasFilters)); _ = LoadAsync(); });
    }

    // Closing a session is corrective, not routine — leave it to those
    // who can manage drawers.
    public bool CanClose => _user.HasPermission("pos.session.close");

    public ReportFilterDropdown StatusFilter { get; }
    public bool HasFilters => StatusFilter.IsActive;

    public ICommand ViewRowCommand { get; }
    public ICommand CloseDrawerCommand { get; }
    public ICommand CloseSessionCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }

    public override async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var status = StatusFilter.SelectedKey;
            // An empty key means all statuses and is sent as null.
            var page = await _api.ListPosSessionsAsync(status.Length > 0 ? status : null, Page, PageSize, ct);
            // When cancelled, the current rows are left untouched.
            if (ct.IsCancellationRequested) return;
            // The selected id is read before clearing so the rebuilt row for the same session gets
            // IsSelected; SelectedRow keeps referencing the earlier row object.
            var keepId = _selectedRow?.Session.Id;
            Rows.Clear();
            foreach (var s in page.Data)
                Rows.Add(new PosSessionListRow(s) { IsSelected = s.Id == keepId });
            // Paging uses the server's totals plus the number of rows actually shown.
            ApplyPaging(page.Total, page.LastPage, page.CurrentPage, Rows.Count);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a permission message; any other API error shows the server's message.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view sessions." : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load sessions. Check the connection and try again.";
        }
        finally { IsLoading = false; RaisePagingChanged(); }
    }

    // ── Selection + detail drawer ──────────────────────────────────────────
    private PosSessionListRow? _selectedRow;
    public PosSessionListRow? SelectedRow
    {
        get => _selectedRow;
        private set { if (SetProperty(ref _selectedRow, value)) OnPropertyChanged(nameof(HasSelection)); }
    }
    public bool HasSelection => _selectedRow is not null;

    private PosSessionSummaryView? _detail;
    public PosSessionSummaryView? Detail { get => _detail; private set => SetProperty(ref _detail, value); }

    private bool _isDetailLoading;
    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set { if (SetProperty(ref _isDetailLoading, value)) RaiseDetailState(); }
    }

    private string _detailError = "";
    public string DetailError
    {
        get => _detailError;
        private set { if (SetProperty(ref _detailError, value)) { OnPropertyChanged(nameof(HasDetailError)); RaiseDetailState(); } }
    }
    public bool HasDetailError => !string.IsNullOrEmpty(_detailError);
    /// <summary>
    /// The drawer shows content only with a selection, no load in progress and no error.
    /// </summary>
    public bool HasDetailContent => HasSelection && !IsDetailLoading && !HasDetailError;

    /// <summary>
    /// Closing also needs the loaded summary, because OpenCloseForm passes Detail.Summary into the
    /// form.
    /// </summary>
    public bool CanCloseSelected => HasDetailContent && CanClose && _selectedRow is { IsOpen: true };

    private void RaiseDetailState()
    {
        OnPropertyChanged(nameof(HasDetailContent));
        OnPropertyChanged(nameof(CanCloseSelected));
    }

    private async Task SelectAsync(PosSessionListRow? row)
    {
        if (row is null) return;
        // Cancels the previous request so a slow earlier response can't overwrite the drawer for
        // this row.
        _detailCts?.Cancel();
        var cts = new CancellationTokenSource();
        _detailCts = cts;

        // Only the clicked row stays highlighted.
        foreach (var r in Rows) r.IsSelected = r == row;
        SelectedRow = row;
        // The old detail and error are cleared before loading, so the drawer never shows another
        // session's figures.
        Detail = null;
        DetailError = "";
        IsDetailLoading = true;
        try
        {
            var summary = await _api.GetPosSessionSummaryAsync(row.Session.Id, cts.Token);
            // A newer selection may cancel this token after the call returns; the stale result is
            // then dropped.
            if (cts.Token.IsCancellationRequested) return;
            Detail = new PosSessionSummaryView(row.Session, summary);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            DetailError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view this session." : ex.Message;
        }
        catch (Exception)
        {
            DetailError = "Couldn't load the session summary. Check the connection and try again.";
        }
        finally
        {
            // A replaced request leaves the loading flag alone, because the newer request or
            // ClearSelection owns it now.
            if (!cts.Token.IsCancellationRequested)
            {
                IsDetailLoading = false;
                // CanCloseSelected changes with the loading flag, so the close command is
                // re-queried.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Tears down an in-flight drawer request without leaving a red "backend
    /// error" card behind.
    /// </summary>
    private void ClearSelection()
    {
        // Cancelling first makes the pending request skip both its result and its finally-block
        // updates.
        _detailCts?.Cancel();
        foreach (var r in Rows) r.IsSelected = false;
        SelectedRow = null;
        Detail = null;
        DetailError = "";
        IsDetailLoading = false;
    }

    // ── Close form ─────────────────────────────────────────────────────────
    public object? ActiveDialog => _closeForm;
    private PosSessionCloseFormViewModel? _closeForm;

    private void OpenCloseForm()
    {
        // Checks the guard again and captures the row and loaded detail, because the callbacks
        // below still use them after ClearSelection has reset both fields.
        if (!CanCloseSelected || _selectedRow is not { } row || _detail is not { } d) return;
        var form = new PosSessionCloseFormViewModel(_api, row.Session, d.Summary);
        form.Cancelled = () => SetCloseForm(null);
        // The dialog closes and the drawer clears before listeners hear about the close; then the
        // list reloads and shows the session as closed.
        form.Applied = () =>
        {
            SetCloseForm(null);
            ClearSelection();
            SessionClosed?.Invoke(row.Session.Id);
            Notify?.Invoke("Session " + row.SessionNo + " closed");
            // The reload is fire-and-forget; LoadAsync reports its own failures through LoadError.
            _ = LoadAsync();
        };
        SetCloseForm(form);
    }

    private void SetCloseForm(PosSessionCloseFormViewModel? vm)
    {
        _closeForm = vm;
        // ActiveDialog is computed from _closeForm, so its change has to be raised by hand.
        OnPropertyChanged(nameof(ActiveDialog));
    }
}

/// <summary>
/// Flattened list row for one session; a missing number, terminal, cashier or date is shown as a
/// dash.
/// </summary>
public class PosSessionListRow : ViewModelBase
{
    public PosSessionListRow(PosSessionRow s)
    {
        Session = s;
        SessionNo = string.IsNullOrWhiteSpace(s.SessionNo) ? "—" : s.SessionNo;
        TerminalText = s.Terminal?.Name ?? "—";
        // The null-forgiving operators depend on the IsNullOrWhiteSpace check in the same
        // expression.
        CashierText = string.IsNullOrWhiteSpace(s.Cashier?.FullName) ? "—" : s.Cashier!.FullName!;
        OpenedText = DateFmt.DateTime(s.OpenedAt, "—");
        ClosedText = DateFmt.DateTime(s.ClosedAt, "—");
        TotalText = PosMoney.Format(s.TotalSales);
        // Any status other than exactly "open" counts as closed, so an unknown value shows Closed
        // with the neutral token.
        IsOpen = s.Status == "open";
        StatusLabel = IsOpen ? "Open" : "Closed";
        StatusToken = IsOpen ? "green" : "neutral";
        (VariantText, VariantToken) = PosMoney.Variance(s.CashVariance);
    }

    public PosSessionRow Session { get; }

    public string SessionNo { get; }
    public string TerminalText { get; }
    public string CashierText { get; }
    public string OpenedText { get; }
    public string ClosedText { get; }
    public string TotalText { get; }
    public bool IsOpen { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public string VariantText { get; }
    public string VariantToken { get; }

    private bool _isSelected;
    /// <summary>
    /// The only mutable property; it raises change notification so the list can restyle the
    /// highlight when LoadAsync, SelectAsync or ClearSelection set it.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

/// <summary>End-of-day drawer view — every figure arrives pre-derived so the
/// ICollection-fed DataTemplate binds only to top-level strings.</summary>
public class PosSessionSummaryView
{
    /// <summary>
    /// Builds every drawer string at once and keeps the raw summary for the close form.
    /// </summary>
    public PosSessionSummaryView(PosSessionRow session, PosSessionSummary summary)
    {
        Summary = summary;
        TotalSalesText = PosMoney.Format(summary.TotalSales);
        TransactionsText = summary.TransactionCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        VoidAmountText = PosMoney.Format(summary.VoidAmount);
        // A count of 1 reads "1 voided transaction"; any other count, including 0, uses the
        // plural.
        VoidSub = summary.VoidCount == 1 ? "1 voided transaction" : $"{summary.VoidCount:N0} voided transactions";
        // A closed session keeps the expected figure it was closed against; an open one has none
        // yet and shows the live figure.
        ExpectedCashText = PosMoney.Format(session.ExpectedCash ?? summary.ExpectedCash);
        OpeningCashText = PosMoney.Format(summary.OpeningCash);
        CashExpensesText = PosMoney.Format(summary.CashExpenses);
        RefundText = PosMoney.Format(summary.RefundAmount);
        // Closing figures exist only after closing; until then the closing cash shows a dash.
        HasClosing = session.ClosingCash.HasValue;
        ClosingCashText = session.ClosingCash is { } closing ? PosMoney.Format(closing) : "—";
        (VariantText, VariantToken) = PosMoney.Variance(session.CashVariance);
        OpenedText = DateFmt.DateTime(session.OpenedAt, "—");
        ClosedText = DateFmt.DateTime(session.ClosedAt, "—");
        // Payment methods with no name are listed as Other, in the order the server returns them.
        Methods = summary.SalesByMethod
            .Select(m => new PosMethodLine(string.IsNullOrWhiteSpace(m.Name) ? "Other" : m.Name, PosMoney.Format(m.Amount)))
            .ToList();
        HasMethods = Methods.Count > 0;
    }

    public PosSessionSummary Summary { get; }

    public string TotalSalesText { get; }
    public string TransactionsText { get; }
    public string VoidAmountText { get; }
    public string VoidSub { get; }
    public string ExpectedCashText { get; }
    public string OpeningCashText { get; }
    public string CashExpensesText { get; }
    public string RefundText { get; }
    public bool HasClosing { get; }
    public string ClosingCashText { get; }
    public string VariantText { get; }
    public string VariantToken { get; }
    public string OpenedText { get; }
    public string ClosedText { get; }
    public IReadOnlyList<PosMethodLine> Methods { get; }
    public bool HasMethods { get; }
}
