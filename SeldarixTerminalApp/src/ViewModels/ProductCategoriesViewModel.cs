/*
 * Runs the product category page: a paged list loaded from the API, a form that creates or edits a
 * category, and a two-step delete. The list view model holds the form as its active dialog. The
 * form loads its category, validates and saves, then calls back through Applied or Cancelled; the
 * list then closes it and, after a save, reloads the current page. Deleting first stores the
 * chosen row as DeleteTarget to show a confirm; only a successful API delete clears it and
 * reloads. Command availability follows the user's permissions and the busy flags, and changes to
 * those flags ask the command manager to requery.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Product category management: paginated list, a small create/rename form
/// shown through the dialog overlay (<see cref="IDialogHost"/>), and a confirmed
/// delete.</summary>
public class ProductCategoriesViewModel : PagedListBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser          _user;

    public ProductCategoriesViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api  = api;
        _user = user;
        // Each can-execute check reads the permission when it is evaluated, so New, Edit and
        // Delete are disabled for users without the matching categories permission. Edit and
        // AskDelete do nothing when the parameter is not a ProductCategoryRow.
        BackCommand          = new RelayCommand(_ => BackRequested?.Invoke());
        NewCategoryCommand   = new RelayCommand(_ => OpenForm(null), _ => CanCreate);
        EditCommand          = new RelayCommand(p => { if (p is ProductCategoryRow row) OpenForm(row.Category.Id); }, _ => CanUpdate);
        AskDeleteCommand     = new RelayCommand(p => AskDelete(p as ProductCategoryRow), _ => CanDelete);
        CancelDeleteCommand  = new RelayCommand(_ => DeleteTarget = null);
        // Confirm is enabled only when there is a target and no delete is running. Together with
        // the guard in ConfirmDeleteAsync, which sets IsDeleting before its first await, this
        // stops a second call from sending another delete.
        ConfirmDeleteCommand = new RelayCommand(_ => _ = ConfirmDeleteAsync(), _ => DeleteTarget != null && !IsDeleting);
        RefreshCommand       = new RelayCommand(_ => _ = LoadAsync());
    }

    /// <summary>Raised when the operator goes back to Products.</summary>
    public Action? BackRequested;

    public bool CanCreate => _user.HasPermission("categories.create");
    public bool CanUpdate => _user.HasPermission("categories.update");
    public bool CanDelete => _user.HasPermission("categories.delete");

    public ICommand BackCommand        { get; }
    public ICommand NewCategoryCommand { get; }
    public ICommand EditCommand        { get; }

    // ── Create/edit dialog ────────────────────────────────────────────────────
    private ProductCategoryFormViewModel? _categoryDialog;
    private ProductCategoryFormViewModel? CategoryDialog
    {
        get => _categoryDialog;
        // ActiveDialog is read from the same field, so it is announced only when the dialog
        // actually changes.
        set { if (SetProperty(ref _categoryDialog, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }
    public object? ActiveDialog => _categoryDialog;

    /// <summary>A null ID opens the form in create mode; an ID opens it in edit mode.</summary>
    private void OpenForm(string? categoryId)
    {
        // Cancelling just closes the dialog. A successful save ignores the returned ID, closes the
        // dialog and reloads the current page. InitializeAsync is not awaited; it catches its own
        // failures.
        var dialog = new ProductCategoryFormViewModel(_api, categoryId)
        {
            Cancelled = () => CategoryDialog = null,
            Applied   = id => { CategoryDialog = null; _ = LoadAsync(); },
        };
        CategoryDialog = dialog;
        _ = dialog.InitializeAsync();
    }

    // ── List (paging from PagedListBase) ──────────────────────────────────────
    public ObservableCollection<ProductCategoryRow> Rows { get; } = new();

    public ICommand RefreshCommand     { get; }

    public override async Task LoadAsync(CancellationToken ct = default)
    {
        IsLoading = true;
        // LoadError is cleared first, so a retry hides the previous failure while it runs.
        LoadError = "";
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            ProductCategoryListResponse r = await _api.ListProductCategoriesAsync(null, page: Page, perPage: PageSize, ct);
            // A cancelled load leaves the current rows as they were; the finally block still
            // clears IsLoading.
            if (ct.IsCancellationRequested) return;

            Rows.Clear();
            foreach (ProductCategory c in r.Data) Rows.Add(new ProductCategoryRow(c));
            // A page left empty by a delete falls back into the list's range.
            ApplyPaging(r.Total, r.LastPage, r.CurrentPage, Rows.Count);
        }
        catch (OperationCanceledException) { }
        catch (SeldarixApiException ex)
        {
            // A 403 gets a permission message, and any other API error shows the server's own
            // message. Cancellation is swallowed above, and every other failure falls through to
            // the connection message.
            LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "You don't have permission to view product categories."
                : ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't reach the server to load categories. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // The paging state is re-announced after both success and failure.
            RaisePagingChanged();
        }
    }

    // ── Delete (red-confirm) ──────────────────────────────────────────────────
    private ProductCategoryRow? _deleteTarget;
    public ProductCategoryRow? DeleteTarget
    {
        get => _deleteTarget;
        private set
        {
            // Changing the target clears any earlier delete error, so a confirm for another row
            // opens without it, and it asks the commands to re-evaluate Confirm.
            if (!SetProperty(ref _deleteTarget, value)) return;
            OnPropertyChanged(nameof(HasDeleteTarget));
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

    private void AskDelete(ProductCategoryRow? row) { if (row is not null) DeleteTarget = row; }

    private async Task ConfirmDeleteAsync()
    {
        // The target is copied because DeleteTarget is set to null on success before the reload.
        var target = DeleteTarget;
        if (target is null || IsDeleting) return;
        IsDeleting  = true;
        DeleteError = "";
        try
        {
            await _api.DeleteProductCategoryAsync(target.Category.Id);
            // The confirm closes only once the server accepts the delete.
            DeleteTarget = null;
            // Errors during the reload are caught inside LoadAsync and appear as LoadError, not
            // DeleteError. Setting DeleteTarget to null above has already cleared DeleteError.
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

/// <summary>One product category as a display row (Active green / Inactive neutral).</summary>
public class ProductCategoryRow
{
    public ProductCategoryRow(ProductCategory category)
    {
        // Keeps the model so its ID is available for edit and delete. A blank name or description
        // shows as "—", and the active flag becomes both a label and a colour token.
        Category    = category;
        Name        = string.IsNullOrWhiteSpace(category.Name)        ? "—" : category.Name;
        Description = string.IsNullOrWhiteSpace(category.Description) ? "—" : category.Description;
        StatusLabel = category.IsActive ? "Active" : "Inactive";
        StatusToken = category.IsActive ? "green" : "neutral";
    }

    public ProductCategory Category    { get; }
    public string          Name        { get; }
    public string          Description { get; }
    public string          StatusLabel { get; }
    public string          StatusToken { get; }
}

/// <summary>The create/edit form as its own dialog object, pre-populated on edit:
/// name / description / active.</summary>
public class ProductCategoryFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    /// <summary>Raised with the saved category's ID once the server accepts it.</summary>
    public Action<string>? Applied;
    public Action?         Cancelled;

    public ProductCategoryFormViewModel(SeldarixApiClient api, string? categoryId)
    {
        _api   = api;
        Id     = categoryId;
        // An empty ID counts as create mode, the same as null.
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

    /// <summary>Edit mode: loads the category's current state before anything is edited.</summary>
    public async Task InitializeAsync()
    {
        // Create mode has nothing to load, so it only announces CanSave.
        if (!IsEdit) { RaiseSaveDependents(); return; }

        IsLoading = true;
        try
        {
            ProductCategory c = await _api.GetProductCategoryAsync(Id!);
            // The backing fields are written directly and each property is announced by hand;
            // CanSave is raised once in finally. A null name or description becomes "".
            _name        = c.Name ?? "";
            _description = c.Description ?? "";
            _isActive    = c.IsActive;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(NameError));
            OnPropertyChanged(nameof(HasNameError));
            OnPropertyChanged(nameof(Description));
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
    private bool   _isActive    = true;

    /// <summary>Required — the only blocking client-side validation for this form.</summary>
    public string Name { get => _name; set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(NameError)); OnPropertyChanged(nameof(HasNameError)); RaiseSaveDependents(); } } }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public bool   IsActive    { get => _isActive; set => SetProperty(ref _isActive, value); }

    /// <summary>
    /// A whitespace-only name also fails, which matches the trim applied on save.
    /// </summary>
    public string? NameError    => string.IsNullOrWhiteSpace(Name) ? "Name is required." : null;
    public bool    HasNameError => NameError is not null;
    private bool   _loadFailed;
    /// <summary>
    /// Saving needs all of these: no load or save running, no failed edit load, and a non-blank
    /// name. Nothing resets _loadFailed, so a failed load blocks saving for the life of this
    /// dialog.
    /// </summary>
    public bool    CanSave      => !IsSaving && !IsLoading && !_loadFailed && NameError is null;

    private void RaiseSaveDependents()
    {
        OnPropertyChanged(nameof(CanSave));
    }

    private bool _isLoading;
    private bool _isSaving;
    /// <summary>
    /// Each change to a busy flag re-announces CanSave, IsBusy and BusyCaption, which are all
    /// derived from these flags.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) { RaiseSaveDependents(); RaiseBusy(); } } }
    public bool IsSaving  { get => _isSaving;  private set { if (SetProperty(ref _isSaving, value)) { RaiseSaveDependents(); RaiseBusy(); } } }
    public bool IsBusy => IsLoading || IsSaving;
    /// <summary>
    /// While saving, the caption follows the mode: "Saving…" or "Creating…". Any other busy time
    /// reads "Loading…".
    /// </summary>
    public string BusyCaption => IsSaving ? BusyActionText : "Loading…";
    private void RaiseBusy() { OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(BusyCaption)); }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool   HasError     => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // CanSave is checked again, so a call made while busy, after a failed load or with a blank
        // name does nothing.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";

        try
        {
            // The name is trimmed, and a blank description is sent as null: name "  Snacks " with
            // description "   " sends "Snacks" and null.
            var req = new UpsertProductCategoryRequest
            {
                Name        = Name.Trim(),
                Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
                IsActive    = IsActive,
            };

            // Edit mode updates the loaded ID. Create mode creates a new category, and the
            // returned category supplies the ID passed to Applied.
            ProductCategory saved = IsEdit
                ? await _api.UpdateProductCategoryAsync(Id!, req)
                : await _api.CreateProductCategoryAsync(req);

            // Applied runs before finally clears IsSaving, and the list host closes this dialog
            // inside that callback.
            Applied?.Invoke(saved.Id);
        }
        catch (SeldarixApiException ex)
        {
            // Field validation messages are joined into one line; otherwise the server's message.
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
            IsSaving = false;
        }
    }
}
