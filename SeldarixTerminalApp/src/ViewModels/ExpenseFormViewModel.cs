/*
 * Drives a form for creating or editing one expense. InitializeAsync fills the category and
 * payment-method pickers, each led by an empty-id "none" entry, and in edit mode loads the stored
 * expense into the fields. Amount, tax and total are kept as raw strings so any input can stay in
 * the box. Typing an amount or tax rewrites the total as their sum, and validation gates CanSave
 * and the save command. SaveAsync turns the fields into a request, creates or updates, then raises
 * Applied with the returned id or sets ErrorMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Backs the New / Edit expense sheet. Owns categories + payment methods for the
/// pickers, the expense date, and the two client-side invariants the API enforces
/// with a bare <c>abort(422)</c>: amount &gt; 0 and total_amount &gt; 0. The total
/// defaults to amount + tax.
/// </summary>
public class ExpenseFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    /// <summary>
    /// A null or empty expenseId selects create mode; otherwise the id is kept for loading and
    /// updating.
    /// </summary>
    public ExpenseFormViewModel(SeldarixApiClient api, string expenseId)
    {
        _api = api;
        Id = expenseId;
        IsEdit = !string.IsNullOrEmpty(expenseId);

        // The task is discarded, but SaveAsync catches every exception itself, so failures show up
        // in ErrorMessage.
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        // Cancel only raises the callback; the form's state is left untouched.
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public string Id { get; }
    public bool IsEdit { get; }
    public bool IsNew => !IsEdit;

    public string Title => IsEdit ? "Edit Expense" : "New Expense";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create Expense";
    public string BusyActionText => IsEdit ? "Saving…" : "Creating…";

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public ObservableCollection<ExpenseCategory> Categories { get; } = new();
    public ObservableCollection<PaymentMethod> PaymentMethods { get; } = new();

    /// <summary>The row-save action, raised on success with the persisted id.</summary>
    public Action<string>? Applied;

    /// <summary>The close action (Cancel button, or back out without saving).</summary>
    public Action? Cancelled;

    /// <summary>
    /// Should run once before the form is used; CanSave stays false while IsLoading is true.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // Both list requests start before the expense fetch is awaited, so in edit mode all
            // three calls overlap.
            var categoriesTask = _api.ListExpenseCategoriesAsync(isActive: true);
            var methodsTask = _api.GetPaymentMethodsAsync();
            Expense? existing = null;
            if (IsEdit)
                existing = await _api.GetExpenseAsync(Id);

            var categories = await categoriesTask;
            var methods = await methodsTask;

            Categories.Clear();
            // The empty-id entry matches the default SelectedCategoryId of "", so the picker shows
            // "No category" until something is chosen.
            Categories.Add(new ExpenseCategory { Id = "", Name = "No category" });
            foreach (var c in categories.Data) Categories.Add(c);

            PaymentMethods.Clear();
            PaymentMethods.Add(new PaymentMethod { Id = "", Name = "No payment method" });
            // Categories are filtered by the server via isActive, but payment methods are filtered
            // here on IsActive.
            foreach (var m in methods.Where(m => m.IsActive)) PaymentMethods.Add(m);

            // Populate runs after both pickers are filled, so the selected ids can match items
            // already in the lists.
            if (existing is not null)
                Populate(existing);
        }
        catch (Exception)
        {
            // Any failure, including a failed expense fetch, ends up as this one message; the
            // pickers may then be empty or only partly filled.
            ErrorMessage = "Couldn't load the expense form. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // Re-evaluates CanSave once the populated values are in place.
            RaiseSaveDependents();
        }
    }

    private void Populate(Expense e)
    {
        _suppressTotalSync = true;
        SelectedCategoryId = e.Category?.Id ?? "";
        SelectedPaymentMethodId = e.PaymentMethod?.Id ?? "";
        ExpenseDate = e.ExpenseDate ?? DateTime.Today;
        _vendor = e.Vendor ?? "";
        _referenceNo = e.ReferenceNo ?? "";
        // Num writes at most two decimals with no trailing zeros, e.g. 12.50 becomes "12.5" and
        // 100.00 becomes "100".
        _amount = Num(e.Amount);
        _taxAmount = Num(e.TaxAmount);
        // A stored total that isn't positive falls back to the amount, e.g. total 0 with amount
        // 12.5 shows "12.5", so an edited record can pass TotalError.
        _totalAmount = Num(e.TotalAmount > 0 ? e.TotalAmount : e.Amount);
        _description = e.Description ?? "";
        _notes = e.Notes ?? "";
        _suppressTotalSync = false;

        // Re-notify every editable property — these were assigned to the backing
        // fields directly to avoid triggering sync during the initial populate.
        OnPropertyChanged(nameof(Vendor));
        OnPropertyChanged(nameof(ReferenceNo));
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(ExpenseDate));
        OnPropertyChanged(nameof(AmountError));
        OnPropertyChanged(nameof(HasAmountError));
        OnPropertyChanged(nameof(TotalError));
        OnPropertyChanged(nameof(HasTotalError));
        OnPropertyChanged(nameof(DescriptionError));
        OnPropertyChanged(nameof(HasDescriptionError));
    }

    // ------------------------------------------------------------------ form

    private string _selectedCategoryId = "";
    /// <summary>
    /// Bound to the picker's selected id; BuildRequest maps "" to null.
    /// </summary>
    public string SelectedCategoryId   // "" = No category (sent as null)
    {
        get => _selectedCategoryId;
        set => SetProperty(ref _selectedCategoryId, value);
    }

    private string _selectedPaymentMethodId = "";
    public string SelectedPaymentMethodId  // "" = No payment method (sent as null)
    {
        get => _selectedPaymentMethodId;
        set => SetProperty(ref _selectedPaymentMethodId, value);
    }

    private DateTime _expenseDate = DateTime.Today;
    public DateTime ExpenseDate
    {
        get => _expenseDate;
        set => SetProperty(ref _expenseDate, value);
    }

    private string _vendor = "";
    public string Vendor
    {
        get => _vendor;
        set => SetProperty(ref _vendor, value);
    }

    private string _referenceNo = "";
    public string ReferenceNo
    {
        get => _referenceNo;
        set => SetProperty(ref _referenceNo, value);
    }

    /// <summary>
    /// Kept as text so partial or invalid input stays visible; AmountError and BuildRequest parse
    /// it when needed.
    /// </summary>
    private string _amount = "";
    public string Amount
    {
        get => _amount;
        set
        {
            if (SetProperty(ref _amount, value))
            {
                // Any change to the amount overwrites a total the user typed by hand.
                SyncTotal();
                OnPropertyChanged(nameof(AmountError));
                OnPropertyChanged(nameof(HasAmountError));
                RaiseSaveDependents();
            }
        }
    }

    /// <summary>
    /// Starts at "0" so a new form's total equals the amount until a tax is entered.
    /// </summary>
    private string _taxAmount = "0";
    public string TaxAmount
    {
        get => _taxAmount;
        set
        {
            if (SetProperty(ref _taxAmount, value))
            {
                SyncTotal();
                RaiseSaveDependents();
            }
        }
    }

    private string _totalAmount = "";
    public string TotalAmount
    {
        get => _totalAmount;
        set
        {
            // Setting the total does not call SyncTotal, so a manual total stays until amount or
            // tax changes again.
            if (SetProperty(ref _totalAmount, value))
            {
                OnPropertyChanged(nameof(TotalError));
                OnPropertyChanged(nameof(HasTotalError));
                RaiseSaveDependents();
            }
        }
    }

    private string _description = "";
    public string Description
    {
        get => _description;
        set
        {
            if (SetProperty(ref _description, value))
            {
                OnPropertyChanged(nameof(DescriptionError));
                OnPropertyChanged(nameof(HasDescriptionError));
                RaiseSaveDependents();
            }
        }
    }

    private string _notes = "";
    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    private bool _suppressTotalSync;

    /// <summary>
    /// Keeps total_amount = amount + tax as the user types. Skipped while the form
    /// is being populated from an existing expense.
    /// </summary>
    private void SyncTotal()
    {
        // Populate sets this flag while it assigns the fields.
        if (_suppressTotalSync) return;
        // Unparseable or empty parts count as zero: amount "10" with tax "abc" gives "10", and
        // both empty gives "0", which TotalError then rejects.
        var total = (ParseAmount(_amount) ?? 0m) + (ParseAmount(_taxAmount) ?? 0m);
        // The backing field is written directly and the notifications raised here; the Amount and
        // TaxAmount setters raise CanSave afterwards.
        _totalAmount = Num(total);
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(TotalError));
        OnPropertyChanged(nameof(HasTotalError));
    }

    // ------------------------------------------------------------- validation

    private static decimal? ParseAmount(string? value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;

    /// <summary>Description is required (the API rejects an empty one with a generic 422).</summary>
    public string? DescriptionError =>
        string.IsNullOrWhiteSpace(Description) ? "Description is required." : null;
    /// <summary>
    /// Whitespace-only text counts as missing, matching the Trim in BuildRequest.
    /// </summary>
    public bool HasDescriptionError => DescriptionError is not null;

    /// <summary>amount &gt; 0 — the API's abort(422) trap.</summary>
    public string? AmountError
    {
        get
        {
            // The blank check comes first so an empty box and a non-number get different messages.
            if (string.IsNullOrWhiteSpace(Amount))
                return "Amount is required.";
            // Parsing uses the invariant culture, so the decimal separator is a period whatever
            // the user's locale; a leading minus parses and then fails the > 0 check.
            var n = ParseAmount(Amount);
            if (n is null) return "Enter a number.";
            return n <= 0 ? "Amount must be greater than 0." : null;
        }
    }
    public bool HasAmountError => AmountError is not null;

    /// <summary>total_amount &gt; 0 — same trap.</summary>
    public string? TotalError
    {
        get
        {
            // Same three-step check as AmountError, applied to the total.
            if (string.IsNullOrWhiteSpace(TotalAmount))
                return "Total is required.";
            var n = ParseAmount(TotalAmount);
            if (n is null) return "Enter a number.";
            return n <= 0 ? "Total must be greater than 0." : null;
        }
    }
    public bool HasTotalError => TotalError is not null;

    /// <summary>
    /// Tax is not validated, so an unparseable tax still allows saving and is sent as 0.
    /// </summary>
    public bool CanSave =>
        !IsSaving && !IsLoading
        && DescriptionError is null && AmountError is null && TotalError is null;

    /// <summary>
    /// The single place CanSave is announced, called by every setter that affects it.
    /// </summary>
    private void RaiseSaveDependents()
    {
        OnPropertyChanged(nameof(CanSave));
    }

    // -------------------------------------------------------------- async

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        // Only InitializeAsync changes this; each change re-announces CanSave.
        private set
        {
            if (SetProperty(ref _isLoading, value))
                RaiseSaveDependents();
        }
    }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            if (SetProperty(ref _isSaving, value))
                RaiseSaveDependents();
        }
    }

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // Repeats the CanSave check so a save already running, or a form that is invalid, does
        // nothing even if the command executes.
        if (!CanSave) return;

        IsSaving = true;
        // Clears the previous failure before the new attempt.
        ErrorMessage = "";
        try
        {
            var req = BuildRequest();
            Expense saved = IsEdit
                ? await _api.UpdateExpenseAsync(Id, req)
                : await _api.CreateExpenseAsync(req);
            // Applied receives the id the server returned, which for a create is the new expense's
            // id.
            Applied?.Invoke(saved.Id);
        }
        catch (SeldarixApiException ex)
        {
            // Field messages are joined with spaces and field names dropped, e.g. {"amount":
            // ["Must be positive."], "vendor": ["Too long."]} becomes "Must be positive. Too
            // long.".
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errs
                ? string.Join(" ", errs.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            // Any other exception, such as a network failure, gets this generic text.
            ErrorMessage = "Couldn't reach the server to save this expense.";
        }
        finally
        {
            // Runs after Applied has been invoked, so IsSaving is still true while that callback
            // runs.
            IsSaving = false;
        }
    }

    private UpsertExpenseRequest BuildRequest()
    {
        return new UpsertExpenseRequest
        {
            CategoryId = string.IsNullOrEmpty(SelectedCategoryId) ? null : SelectedCategoryId,
            PaymentMethodId = string.IsNullOrEmpty(SelectedPaymentMethodId) ? null : SelectedPaymentMethodId,
            ExpenseDate = ExpenseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Amount = ParseAmount(Amount) ?? 0m,
            TaxAmount = ParseAmount(TaxAmount) ?? 0m,
            TotalAmount = ParseAmount(TotalAmount) ?? 0m,
            Vendor = Trimmed(Vendor),
            ReferenceNo = Trimmed(ReferenceNo),
            Description = Description.Trim(),
            Notes = Trimmed(Notes),
        };
    }

    private static string Num(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whitespace-only or null optional fields are sent as null rather than an empty string.
    /// </summary>
    private static string? Trimmed(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
