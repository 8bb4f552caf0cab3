/*
 * Drives the expense-category screen: a paged list loaded from the API, a create/edit form hosted
 * through the dialog overlay, and a two-step delete confirmation. ExpenseCategoriesViewModel owns
 * the list state (current page, last page, total) and refreshes it through LoadAsync after a page
 * move, a saved form or a successful delete. A version counter lets a later load win over an
 * earlier one that finishes after it. ExpenseCategoryRow turns each API record into display text
 * with fallbacks. ExpenseCategoryFormViewModel fetches the existing category in edit mode before
 * Save can run, sends the trimmed fields, and reports success back to the list through its Applied
 * callback, which closes the dialog and reloads.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Expense category management: paginated list, a small create/rename form
/// shown through the dialog overlay (<see cref="IDialogHost"/>), and a confirmed
/// delete.</summary>
public class ExpenseCategoriesViewModel : ViewModelBase, IDialogHost
{
    /// <summary>
    /// Rows per request; PageInfoText also uses it to work out the first row number of the current
    /// page.
    /// </summary>
    private const int PageSize = 15;

    private readonly SeldarixApiClient _api;
    private readonly ApiUser          _user;

    private int _total;
    private int _page = 1;
    private int _lastPage = 1;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a response is applied only if no newer load has
    /// started since, so quick page clicks cannot leave an older page's rows on screen.
    /// </summary>
    private int _loadVersion;

    public ExpenseCategoriesViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api  = api;
        _user = user;
        BackCommand          = new RelayCommand(_ => BackRequested?.Invoke());
        NewCategoryCommand   = new RelayCommand(_ => OpenForm(null), _ => CanCreate);
        // Expects the command parameter to be the clicked ExpenseCategoryRow; passing its category
        // id puts the form in edit mode.
        EditCommand          = new RelayCommand(p => OpenForm((p as ExpenseCategoryRow)!.Category.Id), _ => CanUpdate);
        AskDeleteCommand     = new RelayCommand(p => AskDelete(p as ExpenseCategoryRow), _ => CanDelete);
        CancelDeleteCommand  = new RelayCommand(_ => DeleteTarget = null);
        // Enabled only while a target is pending and no delete is in flight, which together with
        // the guard in ConfirmDeleteAsync stops a double submit.
        ConfirmDeleteCommand = new RelayCommand(_ => _ = ConfirmDeleteAsync(), _ => DeleteTarget != null && !IsDeleting);
        PrevPageCommand      = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
        NextPageCommand      = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
        RefreshCommand       = new RelayCommand(_ => _ = LoadAsync());
    }

    /// <summary>Raised when the operator goes back.</summary>
    public Action? BackRequested;

    public bool CanCreate => _user.HasPermission("expenses.create");
    public bool CanUpdate => _user.HasPermission("expenses.update");
    public bool CanDelete => _user.HasPermission("expenses.delete");

    public ICommand BackCommand        { get; }
    public ICommand NewCategoryCommand { get; }
    public ICommand EditCommand        { get; }

    // ── Create/edit dialog ────────────────────────────────────────────────────
    private ExpenseCategoryFormViewModel? _categoryDialog;
    private ExpenseCategoryFormViewModel? CategoryDialog
    {
        get => _categoryDialog;
        // Also raises ActiveDialog, since the overlay binds to that IDialogHost member rather than
        // to this private property.
        set { if (SetProperty(ref _categoryDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }
    public object? ActiveDialog => _categoryDialog;

    private void OpenForm(string? categoryId)
    {
        // Cancel just clears the dialog; apply clears it and reloads the current page so a new or
        // renamed category appears. The id passed to Applied is not used here.
        var dialog = new ExpenseCategoryFormViewModel(_api, categoryId)
        {
            Cancelled = () => CategoryDialog = null,
            Applied   = id => { CategoryDialog = null; _ = LoadAsync(); },
        };
        CategoryDialog = dialog;
        // Not awaited: the dialog shows at once and fills itself in, and in edit mode Save stays
        // disabled until that load ends.
        _ = dialog.InitializeAsync();
    }

    // ── List ──────────────────────────────────────────────────────────────────
    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    public ObservableCollection<ExpenseCategoryRow> Rows { get; } = new();

    private string _loadError = "";
    public string LoadError { get => _loadError; private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); } }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    /// <summary>
    /// False while a load is running, so the empty state is shown only once a load has finished
    /// with a total of zero.
    /// </summary>
    public bool IsEmpty => !IsLoading && _total == 0;

    /// <summary>Numbered pager entries (<see cref="PagerPage"/>), rebuilt after every
    /// list load.</summary>
    public ObservableCollection<PagerPage> Pages { get; } = new();

    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => _page > 1;
    public bool CanNextPage => _page < _lastPage;

    public string PageInfoText
    {
        get
        {
            if (_total == 0) return "No results";
            // Example: page 3 with 15 per page and 7 rows on screen gives first 31 and last 37.
            var first = (_page - 1) * PageSize + 1;
            var last  = first + Rows.Count - 1;
            return $"Showing {first:N0}–{last:N0} of {_total:N0} results";
        }
    }

    private void RebuildPages()
    {
        Pages.Clear();
        var total = _lastPage;
        var cur   = _page;
        // Shows the first page, the last page, and the current page with one neighbour on each
        // side; the SortedSet drops duplicates and keeps them in order. Example: 10 pages, current
        // 5 gives 1, 4, 5, 6, 10.
        var show  = new SortedSet<int>();
        for (var p = 1; p <= total; p++)
            if (p == 1 || p == total || (p >= cur - 1 && p <= cur + 1)) show.Add(p);
        int? prev = null;
        foreach (var p in show)
        {
            // A gap of more than one between neighbouring shown numbers gets an ellipsis entry, so
            // the example above renders as 1 … 4 5 6 … 10.
            if (prev is { } q && p - q > 1) Pages.Add(PagerPage.Ellipsis());
            // The foreach variable is a fresh variable on each pass in C#, so every entry's
            // command goes to its own page number.
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => GoToPage(p))));
            prev = p;
        }
    }

    public string CountText    => $"{_total:N0} records";

    public ICommand PrevPageCommand    { get; }
    public ICommand NextPageCommand    { get; }
    public ICommand RefreshCommand     { get; }

    private void GoToPage(int page)
    {
        // Keeps the target inside 1.._lastPage and skips the reload when the page would not
        // change, e.g. Prev on page 1.
        var p = Math.Clamp(page, 1, _lastPage);
        if (p == _page) return;
        _page = p;
        _ = LoadAsync();
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var version = ++_loadVersion;
        IsLoading = true;
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            ExpenseCategoryListResponse r = await _api.ListExpenseCategoriesAsync(null, page: _page, perPage: PageSize, ct
            );
            // Drops the response if the caller cancelled or a newer load has started since this
            // one began.
            if (ct.IsCancellationRequested || version != _loadVersion) return;

            _total    = r.Total;
            // LastPage is floored at 1 so the pager and the clamp range stay valid when the server
            // reports zero pages for an empty list.
            _lastPage = Math.Max(1, r.LastPage);
            // A non-positive CurrentPage from the server keeps the requested page; either way the
            // value is clamped into 1.._lastPage.
            _page     = Math.Clamp(r.CurrentPage <= 0 ? _page : r.CurrentPage, 1, _lastPage);

            Rows.Clear();
            foreach (ExpenseCategory c in r.Data) Rows.Add(new ExpenseCategoryRow(c));
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a permission message; any other API error shows the server's own message.
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view expense categories."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load categories. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Runs after success and failure alike, so the pager, counts and command states match
            // whatever state the list ended in.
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
        // Makes WPF re-run CanExecute for the page and delete commands, whose conditions read
        // fields that raise no notifications of their own.
        CommandManager.InvalidateRequerySuggested();
    }

    // ── Delete (red-confirm) ──────────────────────────────────────────────────
    private ExpenseCategoryRow? _deleteTarget;
    public ExpenseCategoryRow? DeleteTarget
    {
        get => _deleteTarget;
        private set
        {
            if (!SetProperty(ref _deleteTarget, value)) return;
            OnPropertyChanged(nameof(HasDeleteTarget));
            // Choosing or clearing a target also clears any error left from an earlier delete
            // attempt.
            DeleteError = "";
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool HasDeleteTarget => _deleteTarget is not null;

    public ICommand AskDeleteCommand     { get; }
    public ICommand CancelDeleteCommand  { get; }
    public ICommand ConfirmDeleteCommand { get; }

    private bool _isDeleting;
    public bool IsDeleting
    {
        get => _isDeleting;
        private set { if (SetProperty(ref _isDeleting, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _deleteError = "";
    public string DeleteError { get => _deleteError; private set { if (SetProperty(ref _deleteError, value)) OnPropertyChanged(nameof(HasDeleteError)); } }
    public bool HasDeleteError => !string.IsNullOrEmpty(_deleteError);

    private void AskDelete(ExpenseCategoryRow? row) { if (row is not null) DeleteTarget = row; }

    private async Task ConfirmDeleteAsync()
    {
        // Taken once before the await so the id sent is the row the operator confirmed.
        var target = DeleteTarget;
        if (target is null || IsDeleting) return;
        IsDeleting  = true;
        DeleteError = "";
        try
        {
            await _api.DeleteExpenseCategoryAsync(target.Category.Id);
            // The confirmation closes only after the server accepts the delete; on failure it
            // stays open with DeleteError shown, so the operator can retry or cancel.
            DeleteTarget = null;
            // Reloads the current page so the removed row, the total and the pager all update.
            await LoadAsync();
        }
        catch (SeldarixApiException ex)
        {
            DeleteError = ex.Message;
        }
        catch (Exception)
        {
            DeleteError = "Couldn't reach the server to delete this category.";
        }
        finally
        {
            IsDeleting = false;
        }
    }
}

/// <summary>One category as a display row, with its own
/// <see cref="StatusLabel"/>/<see cref="StatusToken"/> pair (Active green / Inactive
/// neutral).</summary>
public class ExpenseCategoryRow
{
    public ExpenseCategoryRow(ExpenseCategory category)
    {
        Category    = category;
        Name        = string.IsNullOrWhiteSpace(category.Name)        ? "—" : category.Name;
        Description = string.IsNullOrWhiteSpace(category.Description) ? "—" : category.Description;
        // Rows with no colour get the same default the form uses, differing only in letter case.
        Color       = string.IsNullOrWhiteSpace(category.Color)       ? "#64748B" : category.Color;
        StatusLabel = category.IsActive ? "Active" : "Inactive";
        StatusToken = category.IsActive ? "green" : "neutral";
    }

    public ExpenseCategory Category    { get; }
    public string          Name        { get; }
    public string          Description { get; }
    public string          Color       { get; }
    public string          StatusLabel { get; }
    public string          StatusToken { get; }
}

/// <summary>The create/edit form as its own dialog object, pre-populated on edit. It
/// touches nothing but name / description / color / active, and <see cref="SaveAsync"/>
/// forwards exactly what the operator saw.</summary>
public class ExpenseCategoryFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    /// <summary>Raised with the saved category's ID once the server response makes
    /// it back.</summary>
    public Action<string>? Applied;
    public Action?         Cancelled;

    public ExpenseCategoryFormViewModel(SeldarixApiClient api, string? categoryId)
    {
        _api   = api;
        Id     = categoryId;
        // A null or empty id means create; any other id means editing that category.
        IsEdit = !string.IsNullOrEmpty(categoryId);

        SaveCommand   = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public string? Id     { get; }
    public bool    IsEdit { get; }
    public bool    IsNew  => !IsEdit;

    public string Title             => IsEdit ? "Edit Category" : "New Category";
    public string PrimaryActionText => IsEdit ? "Save Changes"   : "Create Category";
    public string BusyActionText    => IsEdit ? "Saving…"        : "Creating…";

    public RelayCommand SaveCommand   { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Edit mode: load the row's current state before the operator edits
    /// anything.</summary>
    public async Task InitializeAsync()
    {
        // Create mode needs no fetch; CanSave is still raised so Save reflects the empty required
        // name.
        if (!IsEdit) { RaiseSaveDependents(); return; }

        IsLoading = true;
        try
        {
            ExpenseCategory c = await _api.GetExpenseCategoryAsync(Id!);
            // The backing fields are set directly, so the Name setter is bypassed; its validation
            // notifications are raised here, and RaiseSaveDependents in the finally block
            // refreshes CanSave.
            _name        = c.Name ?? "";
            _description = c.Description ?? "";
            // A blank server colour falls back to the form's default so the colour field always
            // has a value.
            _color       = string.IsNullOrWhiteSpace(c.Color) ? "#64748b" : c.Color!;
            _isActive    = c.IsActive;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(NameError));
            OnPropertyChanged(nameof(HasNameError));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(IsActive));
        }
        catch (Exception)
        {
            // On a failed load the fields keep their defaults, so Save stays disabled rather than
            // overwrite the server row with blank values.
            _loadFailed  = true;
            ErrorMessage = "Couldn't load the category. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            RaiseSaveDependents();
        }
    }

    private string _name        = "";
    private string _description = "";
    private string _color       = "#64748b";
    private bool   _isActive    = true;

    /// <summary>Required — the only blocking client-side validation for this form.</summary>
    public string Name { get => _name; set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(NameError)); OnPropertyChanged(nameof(HasNameError)); RaiseSaveDependents(); } } }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string Color       { get => _color; set => SetProperty(ref _color, value); }
    public bool   IsActive    { get => _isActive; set => SetProperty(ref _isActive, value); }

    /// <summary>
    /// Whitespace-only names count as missing; SaveAsync trims the name before sending it.
    /// </summary>
    public string? NameError    => string.IsNullOrWhiteSpace(Name) ? "Name is required." : null;
    public bool    HasNameError => NameError is not null;
    private bool   _loadFailed;
    /// <summary>
    /// All four conditions must hold; nothing in this class resets _loadFailed, so a form whose
    /// load failed can only be cancelled.
    /// </summary>
    public bool    CanSave      => !IsSaving && !IsLoading && !_loadFailed && NameError is null;

    private void RaiseSaveDependents()
    {
        OnPropertyChanged(nameof(CanSave));
    }

    private bool _isLoading;
    private bool _isSaving;
    /// <summary>
    /// Both busy flags refresh CanSave, which SaveCommand's CanExecute reads, plus IsBusy and the
    /// busy caption.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) { RaiseSaveDependents(); RaiseBusy(); } } }
    public bool IsSaving  { get => _isSaving;  private set { if (SetProperty(ref _isSaving, value)) { RaiseSaveDependents(); RaiseBusy(); } } }
    public bool IsBusy => IsLoading || IsSaving;
    /// <summary>
    /// Saving takes precedence in the caption; the only other busy state is the initial load.
    /// </summary>
    public string BusyCaption => IsSaving ? BusyActionText : "Loading…";
    private void RaiseBusy() { OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(BusyCaption)); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool   HasError     => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // Re-checked here because the command can still be invoked while a save or load is
        // running.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";

        try
        {
            // All text is trimmed, and a blank description or colour is sent as null rather than
            // as an empty string.
            var req = new UpsertExpenseCategoryRequest
            {
                Name        = Name.Trim(),
                Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
                Color       = string.IsNullOrWhiteSpace(Color)       ? null : Color.Trim(),
                IsActive    = IsActive,
            };

            // Edit mode updates the category by its id; create mode posts a new one.
            ExpenseCategory saved = IsEdit
                ? await _api.UpdateExpenseCategoryAsync(Id!, req)
                : await _api.CreateExpenseCategoryAsync(req);

            // Runs only after the server returns the saved category; the owning list uses it to
            // close the dialog and reload.
            Applied?.Invoke(saved.Id);
        }
        catch (SeldarixApiException ex)
        {
            // Messages from every field's validation errors are joined into one line with spaces;
            // with no field errors the exception's message is shown.
            if (ex.ValidationErrors is { Count: > 0 } ve)
                ErrorMessage = string.Join(" ", ve.SelectMany(kv => kv.Value));
            else
                ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save this category.";
        }
        finally
        {
            // Always clears the busy state so the operator can correct the input and save again
            // after an error.
            IsSaving = false;
        }
    }
}
