/*
 * Drives the stock-adjustment list screen: it loads one page of adjustments at a time for the
 * chosen status filter, wraps each in an AdjustmentRow, and rebuilds the pager after every load.
 * Filter picks, page moves, refreshes and completed dialogs all funnel into LoadAsync, which uses
 * a sequence counter so only the newest request updates the rows and flags. A selected row drives
 * the detail view; approve and reject open a confirmation dialog through ActiveDialog, call the
 * API, then clear the selection and reload. Permissions on the user gate both new adjustments and
 * reviewing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

public sealed class AdjustmentsViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// Rows requested per page; PageInfoText also uses it to compute the first row number, so both
    /// must agree with how the server pages.
    /// </summary>
    private const int PageSize = 20;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public ObservableCollection<AdjustmentRow> Rows { get; } = new();
    public ObservableCollection<PagerPage> Pages { get; } = new();
    public ObservableCollection<StatusFilterOption> StatusOptions { get; }

    /// <summary>
    /// Callbacks set by the host: BackRequested leaves the screen and Notify shows a short message
    /// after a submit, approve or reject.
    /// </summary>
    public Action? BackRequested;
    public Action<string>? Notify;

    public AdjustmentsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        // The load is started without awaiting; LoadAsync's own handlers turn failures into
        // LoadError.
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
        NewAdjustmentCommand = new RelayCommand(_ => OpenNewAdjustment(), _ => CanAdjust);

        ViewRowCommand = new RelayCommand(p => SelectRow(p as AdjustmentRow));
        CloseDetailCommand = new RelayCommand(_ => SelectRow(null));
        ApproveCommand = new RelayCommand(_ => AskApprove(), _ => CanReviewSelected);
        RejectCommand = new RelayCommand(_ => AskReject(), _ => CanReviewSelected);

        PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);

        // The empty key means no filter; LoadAsync turns it into a null status for the API.
        StatusOptions = new ObservableCollection<StatusFilterOption>
        {
            new("pending", "Pending"),
            new("approved", "Approved"),
            new("rejected", "Rejected"),
            new("", "All statuses"),
        };
        // Each option's command closes over its own loop variable, so picking it sets that
        // option's key.
        foreach (var opt in StatusOptions)
        {
            opt.PickCommand = new RelayCommand(_ => PickStatus(opt.Key));
        }
        // The status field's initializer has already run, so this marks "pending" as selected at
        // start.
        RefreshStatusSelected();
    }

    // ---- permissions -----------------------------------------------------

    public bool CanReview => _user.HasPermission("inventory.approve_adjustment");
    /// <summary>
    /// Re-read from the user on every access; both the command's CanExecute and OpenNewAdjustment
    /// check it.
    /// </summary>
    public bool CanAdjust => _user.HasPermission("inventory.adjust");

    // ---- commands --------------------------------------------------------

    public ICommand BackCommand { get; }
    public ICommand RefreshCommand { get; }
    public RelayCommand NewAdjustmentCommand { get; }
    public ICommand ViewRowCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public RelayCommand ApproveCommand { get; }
    public RelayCommand RejectCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }

    // ---- state -----------------------------------------------------------

    private bool _statusFilterOpen;
    public bool StatusFilterOpen
    {
        get => _statusFilterOpen;
        set => SetProperty(ref _statusFilterOpen, value);
    }

    /// <summary>
    /// Falls back to "All statuses" when the current key matches no option.
    /// </summary>
    public string StatusFilterLabel =>
        StatusOptions.FirstOrDefault(o => o.Key == _statusFilter)?.Label ?? "All statuses";

    public bool StatusFilterActive => _statusFilter != "";

    /// <summary>
    /// Closes the dropdown even when the same option is picked again, but only reloads on a real
    /// change, resetting to page 1 because the old page number may not exist under the new filter.
    /// </summary>
    private void PickStatus(string id)
    {
        StatusFilterOpen = false;
        if (_statusFilter == id) return;
        _statusFilter = id;
        OnPropertyChanged(nameof(StatusFilterLabel));
        OnPropertyChanged(nameof(StatusFilterActive));
        RefreshStatusSelected();
        _page = 1;
        _ = LoadAsync();
    }

    private void RefreshStatusSelected()
    {
        foreach (var o in StatusOptions) o.IsSelected = o.Key == _statusFilter;
    }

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
        private set
        {
            // HasLoadError is raised only when the message actually changes.
            if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError));
        }
    }

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
    /// <summary>
    /// Depends on IsLoading, so it is re-raised both when a load starts and in RaiseListChanged.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    private string _statusFilter = "pending";

    private int _total;
    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Incremented by every LoadAsync call; a load whose number is no longer current discards its
    /// result.
    /// </summary>
    private int _loadSeq;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    public string CountText => _total == 0 ? "0 adjustments" : $"{_total:N0} adjustments";

    public string PageInfoText
    {
        get
        {
            if (_total == 0) return "No results";
            // Example: 57 in total on page 3 with 17 rows gives start (3−1)×20+1 = 41 and end
            // 41+17−1 = 57.
            var start = (_page - 1) * PageSize + 1;
            var end = start + Rows.Count - 1;
            return $"Showing {start:N0}–{end:N0} of {_total:N0} adjustments";
        }
    }

    /// <summary>
    /// Builds the numbered pager: page 1, the last page, and the current page with one neighbour on
    /// each side, with an ellipsis wherever numbers are skipped. Example: 10 pages on page 5 gives
    /// 1 … 4 5 6 … 10; 3 pages on page 1 gives 1 2 3.
    /// </summary>
    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var cur = _page;
        var set = new SortedSet<int>();
        // The SortedSet drops duplicates when first, last and neighbour pages overlap and yields
        // them in order for the gap check.
        for (var i = 1; i <= last; i++) if (i == 1 || i == last || (i >= cur - 1 && i <= cur + 1)) set.Add(i);

        int? prev = null;
        foreach (var i in set)
        {
            if (prev is { } p && i - p > 1) Pages.Add(PagerPage.Ellipsis());
            // Each button captures its own page number from the foreach variable.
            Pages.Add(new PagerPage(i, i == cur, new RelayCommand(_ => GoToPage(i))));
            prev = i;
        }
    }

    private void GoToPage(int page)
    {
        // Out-of-range requests are clamped, e.g. page 0 goes to 1; landing on the current page
        // triggers no reload.
        var next = Math.Clamp(page, 1, _lastPage);
        if (next == _page) return;
        _page = next;
        _ = LoadAsync();
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Taking the number before the await lets the checks below tell whether a newer load
        // started meanwhile.
        var seq = ++_loadSeq;
        IsLoading = true;
        LoadError = "";
        // IsEmpty depends on IsLoading, so it must be refreshed as loading starts.
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var status = string.IsNullOrEmpty(_statusFilter) ? null : _statusFilter;
            var result = await _api.ListStockAdjustmentsAsync(status, _page, PageSize, ct);
            // A cancelled or superseded load leaves the current rows and counts untouched.
            if (ct.IsCancellationRequested || seq != _loadSeq) return;

            _total = result.Total;
            // Keeps at least one page so the clamp below has a valid range even when the server
            // reports 0.
            _lastPage = Math.Max(1, result.LastPage);
            // Uses the server's current page when it sends a positive one, otherwise keeps the
            // requested page, and clamps the result into 1.._lastPage.
            _page = Math.Clamp(result.CurrentPage > 0 ? result.CurrentPage : _page, 1, _lastPage);
            Rows.Clear();
            foreach (var a in result.Data) Rows.Add(new AdjustmentRow(a));

            // A selected adjustment that is not on the newly loaded page is deselected, closing
            // its detail view.
            if (SelectedRow is not null && Rows.All(r => r.Id != SelectedRow.Id)) SelectRow(null);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex) { if (seq == _loadSeq) LoadError = ex.Message; }
        catch (Exception) { if (seq == _loadSeq) LoadError = "Couldn't reach the server to load adjustments. Check the connection and try again."; }
        finally
        {
            // Only the newest load may clear the spinner; an older one finishing first must not
            // hide it while the newer request is still running.
            if (seq == _loadSeq) IsLoading = false;
            // Runs for every load, including cancelled or stale ones, which then only re-raise
            // from the fields they left untouched.
            RaiseListChanged();
        }
    }

    /// <summary>
    /// Re-raises every list-derived property and rebuilds the pager after a load, then prompts a
    /// re-query of command availability such as the page buttons.
    /// </summary>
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

    // ---- selection / detail ---------------------------------------------

    private AdjustmentRow? _selectedRow;
    public AdjustmentRow? SelectedRow
    {
        get => _selectedRow;
        private set => SetProperty(ref _selectedRow, value);
    }

    public bool HasSelection => _selectedRow is not null;
    /// <summary>
    /// Approve and reject need both the review permission and a selection still flagged pending.
    /// </summary>
    public bool CanReviewSelected => CanReview && (_selectedRow?.IsPending ?? false);

    /// <summary>Set or clear the row shown in the detail view.</summary>
    private void SelectRow(AdjustmentRow? row)
    {
        // SelectedRow's setter is private, so selection changes go through here to keep
        // HasSelection and the approve/reject commands in step.
        SelectedRow = row;
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanReviewSelected));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- dialogs ---------------------------------------------------------

    private object? _activeDialog;
    public object? ActiveDialog
    {
        get => _activeDialog;
        private set => SetProperty(ref _activeDialog, value);
    }

    /// <summary>
    /// The dialog is shown by assigning ActiveDialog; its Cancelled and Committed callbacks clear
    /// it, and a commit also reloads the list so the new request appears.
    /// </summary>
    private void OpenNewAdjustment()
    {
        if (!CanAdjust) return;

        var adjust = new AdjustStockViewModel(_api, _user);
        adjust.Cancelled = () => { ActiveDialog = null; };
        adjust.Committed = () =>
        {
            ActiveDialog = null;
            Notify?.Invoke("Adjustment request submitted — pending approval.");
            _ = LoadAsync();
        };
        ActiveDialog = adjust;
    }

    private void AskApprove()
    {
        // The row is captured now so the confirmation acts on it even if the selection changes
        // while the dialog is open.
        var row = _selectedRow;
        if (row is null || !CanReviewSelected) return;

        var dialog = new ConfirmDialogViewModel
        {
            Title = "Approve adjustment?",
            Message = string.Concat("Adjustment ", row.AdjustmentNo, " will be applied to stock. This can't be undone."),
            ConfirmLabel = "Approve & apply",
        };
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => ApproveAsync(row, dialog);
        ActiveDialog = dialog;
    }

    private async Task ApproveAsync(AdjustmentRow row, ConfirmDialogViewModel dialog)
    {
        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            // An empty or whitespace-only note is sent as null.
            await _api.ApproveAdjustmentAsync(row.Id, string.IsNullOrWhiteSpace(dialog.Input) ? null : dialog.Input);
            // On success the dialog closes, the selection clears and the list reloads; on failure
            // the catch blocks keep the dialog open with a message so the user can retry.
            ActiveDialog = null;
            SelectRow(null);
            Notify?.Invoke("Adjustment " + row.AdjustmentNo + " approved");
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            dialog.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            dialog.ErrorMessage = "Couldn't approve the adjustment. Try again.";
        }
        finally
        {
            // Resets the busy flag whether the call succeeded or failed.
            dialog.IsBusy = false;
        }
    }

    private void AskReject()
    {
        var row = _selectedRow;
        if (row is null || !CanReviewSelected) return;

        var dialog = new ConfirmDialogViewModel
        {
            Title = "Reject adjustment?",
            Message = string.Concat(
                "Adjustment ", row.AdjustmentNo, " will be rejected without changing stock. Give a reason."),
            ConfirmLabel = "Reject",
            Destructive = true,
            InputWatermark = "Reason for rejection…",
            RequiresInput = true,
        };
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => RejectAsync(row, dialog);
        ActiveDialog = dialog;
    }

    private async Task RejectAsync(AdjustmentRow row, ConfirmDialogViewModel dialog)
    {
        // The reason is trimmed before checking, so "ab " counts as 2 characters, shows the error
        // and never reaches the API.
        var reason = dialog.Input.Trim();
        if (reason.Length < 3)
        {
            dialog.ErrorMessage = "Please give a reason of at least 3 characters.";
            return;
        }

        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            // The trimmed reason is what the server receives.
            await _api.RejectAdjustmentAsync(row.Id, reason);
            ActiveDialog = null;
            SelectRow(null);
            Notify?.Invoke("Adjustment " + row.AdjustmentNo + " rejected");
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            dialog.ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            dialog.ErrorMessage = "Couldn't reject the adjustment. Try again.";
        }
        finally
        {
            dialog.IsBusy = false;
        }
    }
}
