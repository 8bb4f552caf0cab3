/*
 * Drives the price-level list screen, where LoadAsync rebuilds Rows from the API and each row
 * records whether it can move up or down from its position. Create and edit open a form view
 * model, and delete opens a confirm dialog; ActiveDialog exposes whichever one is set. A
 * successful apply or delete closes the dialog, raises Notify and reloads. A reorder swaps two
 * rows locally, then sends the full id order to the server and reloads on failure. Every command
 * that changes data is gated on the "settings.manage" permission.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Backoffice price-level management: list, create, edit, delete and reorder.</summary>
public class PriceLevelsViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public ObservableCollection<PriceLevelRow> Rows { get; } = new();
    /// <summary>
    /// Both callbacks are set by the host; while they are null, back and notifications do nothing.
    /// </summary>
    public Action? BackRequested;
    public Action<string>? Notify;

    private PriceLevelFormViewModel? _formDialog;
    private ConfirmDialogViewModel? _deleteConfirm;

    public PriceLevelsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        // New, edit and delete are enabled only with CanManage; OpenForm and AskDelete check it
        // again because Execute can be called without CanExecute.
        NewLevelCommand = new RelayCommand(_ => OpenForm(null), _ => CanManage);
        EditCommand = new RelayCommand(p => OpenForm(p as PriceLevelRow), _ => CanManage);
        AskDeleteCommand = new RelayCommand(p => AskDelete(p as PriceLevelRow), _ => CanManage);
        // Moves are also disabled while a reorder is saving and at either end of the list, using
        // the flags SetRows computed for each row.
        MoveUpCommand = new RelayCommand(p => MoveAsync(p as PriceLevelRow, -1),
            p => CanManage && !IsReordering && p is PriceLevelRow r && r.CanMoveUp);
        MoveDownCommand = new RelayCommand(p => MoveAsync(p as PriceLevelRow, +1),
            p => CanManage && !IsReordering && p is PriceLevelRow r && r.CanMoveDown);
        // LoadAsync catches its own failures, so the returned task can be discarded.
        RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
    }

    public bool CanManage => _user.HasPermission("settings.manage");

    public ICommand BackCommand { get; }
    public ICommand NewLevelCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand AskDeleteCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand RefreshCommand { get; }

    // ─── Dialog hosting ──────────────────────────────────────

    private PriceLevelFormViewModel? FormDialog
    {
        get => _formDialog;
        set { if (SetProperty(ref _formDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private ConfirmDialogViewModel? DeleteConfirm
    {
        get => _deleteConfirm;
        set { if (SetProperty(ref _deleteConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    /// <summary>
    /// The form takes precedence, so if both are set only the form shows; both setters raise this
    /// property's change.
    /// </summary>
    public object? ActiveDialog => (object?)_formDialog ?? _deleteConfirm;

    private void OpenForm(PriceLevelRow? row)
    {
        if (!CanManage) return;
        var vm = new PriceLevelFormViewModel(_api, row?.Level);
        // Cancel just closes the form; Applied closes it, picks the message from IsEdit, and
        // reloads the list.
        vm.Cancelled = () => FormDialog = null;
        vm.Applied = () =>
        {
            FormDialog = null;
            Notify?.Invoke(vm.IsEdit ? "Price level updated" : "Price level created");
            _ = LoadAsync();
        };
        FormDialog = vm;
    }

    // ─── Data ────────────────────────────────────────────────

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
    /// IsEmpty and CountText are not refreshed by Rows changes, so LoadAsync raises them itself
    /// before and after fetching.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasLoadError && Rows.Count == 0;
    public string CountText => $"{Rows.Count:N0} {(Rows.Count == 1 ? "record" : "records")}";

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Loading is set and the error cleared before IsEmpty is raised, so the empty state hides
        // while the request runs.
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            var levels = await _api.ListPriceLevelsAsync(ct);
            // If cancellation arrives after the call returns, the existing rows are kept.
            if (ct.IsCancellationRequested) return;
            SetRows(levels);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a fixed message, other API errors show the server's message, and any
            // other exception counts as a connection failure; in every failure case the previous
            // rows stay in place.
            LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                ? "You don't have permission to view price levels."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load price levels. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The move flags come from the index: with three levels, only the first row has canMoveUp
    /// false and only the last has canMoveDown false, and a single level gets neither.
    /// </summary>
    private void SetRows(IReadOnlyList<PriceLevel> levels)
    {
        Rows.Clear();
        for (var i = 0; i < levels.Count; i++)
            Rows.Add(new PriceLevelRow(levels[i], canMoveUp: i > 0, canMoveDown: i < levels.Count - 1));
    }

    // ─── Reorder ─────────────────────────────────────────────

    private bool _isReordering;
    public bool IsReordering
    {
        get => _isReordering;
        // Changing this requeries commands, so the move buttons disable while a save is in flight.
        private set { if (SetProperty(ref _isReordering, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private async Task MoveAsync(PriceLevelRow? row, int dir)
    {
        if (row == null || IsReordering) return;
        // The row is located by its Level; if it is not found (i = -1), or the target is off the
        // end (e.g. moving row 2 of 3 down gives j = 3), nothing happens.
        var list = Rows.Select(r => r.Level).ToList();
        var i = list.IndexOf(row.Level);
        var j = i + dir;
        if (i < 0 || j < 0 || j >= list.Count) return;

        (list[i], list[j]) = (list[j], list[i]);
        // Rebuilding the rows recomputes every row's move flags for the new positions.
        SetRows(list);   // optimistic

        IsReordering = true;
        // The complete id list in its new order is sent, not just the two swapped ids.
        try { await _api.ReorderPriceLevelsAsync(list.Select(l => l.Id)); }
        catch (Exception ex)
        {
            Notify?.Invoke(ex is SeldarixApiException api ? api.Message : "Couldn't save the new order.");
            await LoadAsync();   // revert to the server's order
        }
        finally { IsReordering = false; }
    }

    // ─── Delete ──────────────────────────────────────────────

    private void AskDelete(PriceLevelRow? row)
    {
        // The row and the dialog are captured by the callbacks below.
        if (row == null || !CanManage) return;
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Delete price level?",
            Message = $"Delete {row.Name}? Product prices set for this level will also be removed. "
                      + "A level still set as a customer's preferred price level can't be deleted.",
            ConfirmLabel = "Delete",
            Destructive = true
        };
        confirm.Cancel = () => DeleteConfirm = null;
        // DeleteAsync runs without being awaited, and the dialog stays open until it succeeds.
        confirm.Confirm = () => _ = DeleteAsync(row, confirm);
        DeleteConfirm = confirm;
    }

    private async Task DeleteAsync(PriceLevelRow row, ConfirmDialogViewModel confirm)
    {
        // IsBusy ignores repeated confirm clicks. On failure the error is shown inside the dialog
        // and the dialog stays open; on success the dialog closes before the list reloads.
        if (confirm.IsBusy) return;
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await _api.DeletePriceLevelAsync(row.Level.Id);
            DeleteConfirm = null;
            Notify?.Invoke("Price level deleted");
            await LoadAsync();
        }
        catch (SeldarixApiException ex) { confirm.ErrorMessage = ex.Message; }
        catch (Exception) { confirm.ErrorMessage = "Couldn't reach the server to delete this price level."; }
        finally { confirm.IsBusy = false; }
    }
}

/// <summary>One display row for the price-level list. Display strings are precomputed once per row
/// (reload / local mutation builds fresh row objects).</summary>
public class PriceLevelRow
{
    public PriceLevelRow(PriceLevel level, bool canMoveUp, bool canMoveDown)
    {
        Level = level;
        // A blank name or code shows as "—".
        Name = string.IsNullOrWhiteSpace(level.Name) ? "—" : level.Name;
        Description = level.Description?.Trim() ?? "";
        Code = string.IsNullOrWhiteSpace(level.Code) ? "—" : level.Code;
        // Invariant "0.##" drops trailing zeros and rounds to two places: 10 gives "+10%", 12.5
        // gives "+12.5%", and 7.456 gives "+7.46%".
        MarkupText = level.MarkupPercent is { } pct
            ? "+" + pct.ToString("0.##", CultureInfo.InvariantCulture) + "%"
            : "—";
        StatusLabel = level.IsActive ? "Active" : "Inactive";
        StatusToken = level.IsActive ? "green" : "neutral";
        CanMoveUp = canMoveUp;
        CanMoveDown = canMoveDown;
    }

    public PriceLevel Level { get; }
    public string Name { get; }
    public string Description { get; }
    public bool HasDescription => Description.Length > 0;
    public string Code { get; }
    public string MarkupText { get; }
    /// <summary>
    /// This is read from Level each time rather than being stored at construction.
    /// </summary>
    public bool IsDefault => Level.IsDefault;
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }
}
