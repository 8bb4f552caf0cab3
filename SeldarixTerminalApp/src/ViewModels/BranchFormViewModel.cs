/*
 * Backs a form that either creates a branch or edits an existing one through the API client. A
 * null or empty id makes it a create form. Otherwise the caller awaits InitializeAsync, which
 * loads the branch and copies it into the bound properties through Populate. The Name, Email,
 * IsLoading and IsSaving setters re-raise CanSave, so the Save command's enabled state follows
 * validation and the busy flags. SaveAsync builds a trimmed request, calls update or create, and
 * then passes the saved id to Applied, or turns any failure into ErrorMessage.
 */
using System.Net.Mail;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

public class BranchFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    public string Id { get; }
    public bool IsEdit { get; }
    public bool IsNew => !IsEdit;
    public string Title => IsEdit ? "Edit Branch" : "New Branch";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create Branch";
    public string BusyActionText => IsEdit ? "Saving…" : "Creating…";

    private bool _isMain;

    // Applied fires with the branch id after a successful save; Cancelled fires on Cancel.
    public Action<string>? Applied;
    public Action? Cancelled;

    public BranchFormViewModel(SeldarixApiClient api, string branchId)
    {
        _api = api;
        Id = branchId;
        IsEdit = !string.IsNullOrEmpty(branchId);

        // The command starts SaveAsync without awaiting it. SaveAsync catches its own exceptions,
        // and CanSave decides whether the button is enabled.
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public async Task InitializeAsync()
    {
        // A create form has nothing to load, so its fields keep their initial defaults, with
        // IsActive true and every string empty.
        if (!IsEdit) return;
        IsLoading = true;
        try
        {
            var b = await _api.GetBranchAsync(Id);
            Populate(b);
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't load the branch. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Populate(Branch b)
    {
        Name = b.Name;
        // Optional fields that come back null become "", so the bound text properties hold strings
        // rather than null.
        Code = b.Code ?? "";
        Phone = b.Phone ?? "";
        Email = b.Email ?? "";
        AddressLine1 = b.AddressLine1 ?? "";
        AddressLine2 = b.AddressLine2 ?? "";
        City = b.City ?? "";
        State = b.State ?? "";
        Country = b.Country ?? "";
        PostalCode = b.PostalCode ?? "";
        DohCertificateNo = b.DohCertificateNo ?? "";
        HealthRegion = b.HealthRegion ?? "";
        PhicAccreditationNo = b.PhicAccreditationNo ?? "";
        IsActive = b.IsActive;
        IsMain = b.IsMain;
    }

    private string _name = "", _code = "", _phone = "", _email = "";
    private string _addressLine1 = "", _addressLine2 = "", _city = "", _state = "";
    private string _country = "", _postalCode = "";
    private string _dohCertificateNo = "", _healthRegion = "", _phicAccreditationNo = "";
    private bool _isActive = true;
    private bool _isLoading, _isSaving;
    private string _errorMessage = "";

    public string Name
    {
        get => _name;
        // SetProperty returns true only when the value actually changed. Only then does the setter
        // refresh the name error and CanSave.
        set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(NameError)); OnPropertyChanged(nameof(HasNameError)); RaiseSaveDependents(); } }
    }
    public string Code { get => _code; set => SetProperty(ref _code, value); }
    public string Phone { get => _phone; set => SetProperty(ref _phone, value); }
    public string Email
    {
        get => _email;
        set { if (SetProperty(ref _email, value)) { OnPropertyChanged(nameof(EmailError)); OnPropertyChanged(nameof(HasEmailError)); RaiseSaveDependents(); } }
    }
    public string AddressLine1 { get => _addressLine1; set => SetProperty(ref _addressLine1, value); }
    public string AddressLine2 { get => _addressLine2; set => SetProperty(ref _addressLine2, value); }
    public string City { get => _city; set => SetProperty(ref _city, value); }
    public string State { get => _state; set => SetProperty(ref _state, value); }
    public string Country { get => _country; set => SetProperty(ref _country, value); }
    public string PostalCode { get => _postalCode; set => SetProperty(ref _postalCode, value); }
    public string DohCertificateNo { get => _dohCertificateNo; set => SetProperty(ref _dohCertificateNo, value); }
    public string HealthRegion { get => _healthRegion; set => SetProperty(ref _healthRegion, value); }
    public string PhicAccreditationNo { get => _phicAccreditationNo; set => SetProperty(ref _phicAccreditationNo, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public bool IsMain { get => _isMain; set => SetProperty(ref _isMain, value); }

    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Name is required" : null;
    public bool HasNameError => NameError != null;

    public string? EmailError =>
        string.IsNullOrWhiteSpace(Email) || IsValidEmail(Email.Trim()) ? null : "Invalid email";
    public bool HasEmailError => EmailError != null;

    /// <summary>
    /// Saving stays disabled while a load or a save is running, and while either field has an
    /// error.
    /// </summary>
    public bool CanSave => !IsSaving && !IsLoading && NameError == null && EmailError == null;

    private void RaiseSaveDependents()
    {
        OnPropertyChanged(nameof(CanSave));
    }

    private static bool IsValidEmail(string value)
    {
        return MailAddress.TryCreate(value, out var parsed) && parsed.Address == value;
    }

    public bool IsLoading
    {
        get => _isLoading;
        // Re-raising CanSave here disables Save for as long as a load is in progress.
        private set { if (SetProperty(ref _isLoading, value)) RaiseSaveDependents(); }
    }
    public bool IsSaving
    {
        get => _isSaving;
        private set { if (SetProperty(ref _isSaving, value)) RaiseSaveDependents(); }
    }
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // This repeats the command's check, so a call made while a save is already running, or
        // while the form is invalid, does nothing.
        if (!CanSave) return;
        IsSaving = true;
        // Any previous error is cleared before the new attempt, so a message left over from an
        // earlier failure does not stay on screen.
        ErrorMessage = "";
        try
        {
            var body = BuildRequest();
            Branch saved = IsEdit
                ? await _api.UpdateBranchAsync(Id, body)
                : await _api.CreateBranchAsync(body);
            Applied?.Invoke(saved.Id);
        }
        catch (SeldarixApiException ex)
        {
            var errors = ex.ValidationErrors;
            // All messages from every validation entry are joined with spaces in enumeration
            // order, so a Name entry ["Too long"] and an Email entry ["Taken"] give "Too long
            // Taken". With no entries, the exception message is shown instead.
            ErrorMessage = errors is { Count: > 0 }
                ? string.Join(" ", errors.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = IsEdit
                ? "Couldn't reach the server to save this branch."
                : "Couldn't reach the server to save this branch.";
        }
        finally
        {
            // Resetting IsSaving in finally re-enables Save after both success and failure.
            IsSaving = false;
        }
    }

    /// <summary>
    /// Name is only trimmed, since validation guarantees it is not blank. Every optional field goes
    /// through Trimmed, so blank inputs are sent as null.
    /// </summary>
    private UpsertBranchRequest BuildRequest() => new()
    {
        Name = Name.Trim(),
        Code = Trimmed(Code),
        AddressLine1 = Trimmed(AddressLine1),
        AddressLine2 = Trimmed(AddressLine2),
        City = Trimmed(City),
        State = Trimmed(State),
        Country = Trimmed(Country),
        PostalCode = Trimmed(PostalCode),
        DohCertificateNo = Trimmed(DohCertificateNo),
        HealthRegion = Trimmed(HealthRegion),
        PhicAccreditationNo = Trimmed(PhicAccreditationNo),
        Phone = Trimmed(Phone),
        Email = Trimmed(Email),
        IsMain = IsMain,
        IsActive = IsActive,
    };

    /// <summary>
    /// "  " becomes null and " Manila " becomes "Manila".
    /// </summary>
    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
