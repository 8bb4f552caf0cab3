using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Create / edit form for a supplier, shown in the Suppliers page's modal dialog (see
/// <see cref="SuppliersViewModel"/>'s dialog host). Fields:
/// Name*, Contact person, Phone, Email, TIN, Address, Notes, Active. Name is client-validated
/// (Save is disabled while it is empty); email has no client rule. On success
/// the caller reloads the list.
/// </summary>
public class SupplierFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    /// <summary>Optional prefill for <see cref="Name"/> — applied
    /// only on the create path (edit loads the supplier's own Name).</summary>
    public SupplierFormViewModel(SeldarixApiClient api, string? supplierId, string? initialName = null)
    {
        _api = api;
        Id = supplierId;
        IsEdit = !string.IsNullOrEmpty(supplierId);
        // On edit, the prefill is dropped because InitializeAsync replaces Name with the stored
        // value. A null prefill becomes "", so NameError reports "required" and Save starts
        // disabled.
        if (!IsEdit) _name = initialName?.Trim() ?? "";

        SaveCommand = new RelayCommand(_ => SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public string? Id { get; }
    public bool IsEdit { get; }

    public string Title => IsEdit ? "Edit Supplier" : "New Supplier";
    // Explicit button captions (not derived from Title).
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create Supplier";
    public string BusyActionText => IsEdit ? "Saving…" : "Creating…";

    /// <summary>Raised with the saved record returned by the server.</summary>
    public Action<Supplier>? Applied;
    public Action? Cancelled;

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public async Task InitializeAsync()
    {
        // Create has nothing to fetch, but Save's enabled state still has to be published once so
        // that a prefilled or empty Name sets the button right from the start.
        if (!IsEdit) { RaiseSaveDependents(); return; }
        IsLoading = true;
        try
        {
            var s = await _api.GetSupplierAsync(Id!);
            // Writes to the backing fields on purpose. Going through the setters would fire Name's
            // side effects once per field. The notifications that follow refresh the view in
            // one pass.
            _name = s.Name;
            _contactPerson = s.ContactPerson ?? "";
            _phone = s.Phone ?? "";
            _email = s.Email ?? "";
            // Keeps the server's TIN as it is; an empty value becomes "" so the bindings never see
            // null.
            _tin = s.Tin ?? "";
            _address = s.Address ?? "";
            _notes = s.Notes ?? "";
            _isActive = s.IsActive;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(NameError));
            OnPropertyChanged(nameof(HasNameError));
            OnPropertyChanged(nameof(ContactPerson));
            OnPropertyChanged(nameof(Phone));
            OnPropertyChanged(nameof(Email));
            OnPropertyChanged(nameof(Tin));
            OnPropertyChanged(nameof(Address));
            OnPropertyChanged(nameof(Notes));
            OnPropertyChanged(nameof(IsActive));
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't load the supplier. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // This runs after IsLoading is cleared so CanSave is re-evaluated even when the fetch
            // failed. After a load error the form stays editable with empty fields.
            RaiseSaveDependents();
        }
    }

    private string _name = "";
    public string Name
    {
        get => _name;
        set
        {
            if (!SetProperty(ref _name, value)) return;
            OnPropertyChanged(nameof(NameError));
            OnPropertyChanged(nameof(HasNameError));
            RaiseSaveDependents();
        }
    }

    private string _contactPerson = "";
    public string ContactPerson { get => _contactPerson; set => SetProperty(ref _contactPerson, value); }

    private string _phone = "";
    public string Phone { get => _phone; set => SetProperty(ref _phone, value); }

    private string _email = "";
    public string Email { get => _email; set => SetProperty(ref _email, value); }

    private string _tin = "";
    public string Tin { get => _tin; set => SetProperty(ref _tin, value); }

    private string _address = "";
    public string Address { get => _address; set => SetProperty(ref _address, value); }

    private string _notes = "";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    private bool _isActive = true;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    // Per-field client validation: only Name is required. Email carries no client rule.
    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Name is required." : null;
    public bool HasNameError => NameError != null;

    public bool CanSave => !IsSaving && !IsLoading && NameError is null;

    private void RaiseSaveDependents() => OnPropertyChanged(nameof(CanSave));

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set { if (SetProperty(ref _isLoading, value)) { RaiseSaveDependents(); RaiseBusy(); } }
    }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set { if (SetProperty(ref _isSaving, value)) { RaiseSaveDependents(); RaiseBusy(); } }
    }

    // Overlay visibility + label (shown for the initial fetch and while saving).
    public bool IsBusy => IsLoading || IsSaving;
    /// <summary>
    /// While loading, this reads "Loading…"; while saving, it uses the caption that matches create
    /// or edit.
    /// </summary>
    public string BusyCaption => IsSaving ? BusyActionText : "Loading…";

    private void RaiseBusy() { OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(BusyCaption)); }

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // Whitespace-only strings become null; others are trimmed.
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private async Task SaveAsync()
    {
        // A guard against a double click or a stale command binding: while a save is in flight
        // IsSaving is true, so a second call returns here.
        if (!CanSave) return;

        IsSaving = true;
        // The previous server error is cleared before the new attempt, so a leftover message never
        // sits beside a fresh result.
        ErrorMessage = "";
        try
        {
            var request = new UpsertSupplierRequest
            {
                Name = Name.Trim(),
                ContactPerson = Blank(ContactPerson),
                Phone = Blank(Phone),
                Email = Blank(Email),
                Tin = Blank(Tin),
                Address = Blank(Address),
                Notes = Blank(Notes),
                IsActive = IsActive,
            };
            // Applied fires only after the server answers. On any exception the dialog stays open
            // and keeps what was typed.
            var saved = IsEdit
                ? await _api.UpdateSupplierAsync(Id!, request)
                : await _api.CreateSupplierAsync(request);
            Applied?.Invoke(saved);
        }
        catch (SeldarixApiException ex)
        {
            // Show every server validation message, or the error message when there are none.
            var errors = ex.ValidationErrors;
            // Messages from every field are flattened into one line separated by spaces. For
            // example, {Name:["taken"], Email:["invalid"]} becomes "taken invalid".
            ErrorMessage = errors is { Count: > 0 }
                ? string.Join(" ", errors.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save this supplier.";
        }
        finally
        {
            // Runs on success too. By this point Applied may already have closed the dialog, and
            // the reset is harmless then.
            IsSaving = false;
        }
    }
}
