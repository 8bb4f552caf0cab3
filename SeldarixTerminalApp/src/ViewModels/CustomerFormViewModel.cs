/*
 * Drives the create and edit customer form. InitializeAsync loads price levels when the plan has
 * them and, in edit mode, the existing customer, then fills the backing fields directly and raises
 * their change notifications in one batch. Each setter that affects validity calls
 * RaiseSaveDependents, so CanSave and the name error are re-evaluated; address rows report line-1
 * edits through a Changed callback wired to the same method. SaveAsync rechecks CanSave, builds a
 * request from trimmed fields, calls update or create, and reports success through Applied and
 * failure through ErrorMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Mail;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The create / edit customer form. The same fields either way — the credit limit is posted only
/// when the tenant's plan allows advanced options, and status only when editing.
/// </summary>
public class CustomerFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    /// <summary>
    /// _advanced decides whether the credit limit goes into the request; _hasPriceLevels decides
    /// whether InitializeAsync calls the API for price levels or uses an empty list.
    /// </summary>
    private readonly bool _advanced;
    private readonly bool _hasPriceLevels;

    public CustomerFormViewModel(SeldarixApiClient api, string? customerId, bool advanced, bool hasPriceLevels)
    {
        _api = api;
        _advanced = advanced;
        _hasPriceLevels = hasPriceLevels;
        Id = customerId;
        // An empty string counts as no id, so the form opens in create mode.
        IsEdit = !string.IsNullOrEmpty(customerId);

        // The lambda discards the task SaveAsync returns; SaveAsync catches its own exceptions and
        // rechecks CanSave before posting.
        SaveCommand = new RelayCommand(_ => SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        AddAddressCommand = new RelayCommand(_ => AddAddress());
        // A parameter that isn't an AddressRowViewModel arrives as null, which RemoveAddress
        // ignores.
        RemoveAddressCommand = new RelayCommand(p => RemoveAddress(p as AddressRowViewModel));
    }

    /// <summary>Null when adding a new customer; the customer's id when editing.</summary>
    public string? Id { get; }
    public bool IsEdit { get; }
    public bool IsNew => !IsEdit;

    /// <summary>Fires with the saved customer's id once the API has accepted it.</summary>
    public Action<string>? Applied;
    /// <summary>
    /// Invoked by CancelCommand; nothing is posted.
    /// </summary>
    public Action? Cancelled;

    public string Title => IsEdit ? "Edit Customer" : "New Customer";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create Customer";
    public string BusyActionText => IsEdit ? "Saving…" : "Creating…";

    /// <summary>Plan-driven: whether the credit limit is offered and sent.</summary>
    public bool Advanced => _advanced;

    // ---- Commands --------------------------------------------------------------------

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public ICommand AddAddressCommand { get; }
    public ICommand RemoveAddressCommand { get; }

    /// <summary>
    /// Computed from Addresses, so every place that changes the collection has to raise this
    /// notification by hand.
    /// </summary>
    public bool HasNoAddresses => Addresses.Count == 0;
    /// <summary>
    /// After a successful load PriceLevels holds at least the no-preference entry, so this is true
    /// even when the API returned no levels.
    /// </summary>
    public bool ShowPriceLevels => PriceLevels.Count > 0;

    // ---- Load ------------------------------------------------------------------------

    /// <summary>Loads (or initializes) the form.</summary>
    public async Task InitializeAsync()
    {
        // The IsLoading setter calls RaiseSaveDependents, so CanSave is false for the whole load.
        IsLoading = true;
        try
        {
            // The price-level request starts before the customer fetch and is awaited after it, so
            // in edit mode the two calls overlap.
            var levelsTask = _hasPriceLevels ? _api.GetPriceLevelsAsync() : Task.FromResult(new List<PriceLevelRef>());
            Customer? existing = null;
            // Id is non-empty here because IsEdit is true.
            if (IsEdit) existing = (await _api.GetCustomerAsync(Id)).Data;
            var levels = await levelsTask;

            PriceLevels.Clear();
            // The empty id stands for no preference; BuildRequest turns it into null.
            PriceLevels.Add(new PriceLevelRef { Id = "", Name = "No preference (use default)" });
            foreach (var l in levels) PriceLevels.Add(l);
            OnPropertyChanged(nameof(ShowPriceLevels));

            // In create mode the no-preference entry is selected.
            if (existing != null) Populate(existing); else SelectedPriceLevelId = "";
        }
        catch (Exception)
        {
            // A failure in either API call lands here before PriceLevels is touched, and the form
            // keeps its default values.
            ErrorMessage = "Couldn't load the customer form. Check the connection and try again.";
        }
        finally
        {
            // This runs on success and on failure, so loading always ends and CanSave is
            // re-evaluated.
            IsLoading = false;
            OnPropertyChanged(nameof(Advanced));
            RaiseSaveDependents();
        }
    }

    /// <summary>
    /// Assigns backing fields directly so no setter validation or RaiseSaveDependents runs partway
    /// through the fill, then raises every notification at the end; IsCompany and
    /// SelectedPriceLevelId still go through their setters.
    /// </summary>
    private void Populate(Customer c)
    {
        IsCompany = string.Equals(c.Type, "company", StringComparison.OrdinalIgnoreCase);
        _firstName = c.FirstName ?? "";
        _lastName = c.LastName ?? "";
        _companyName = c.CompanyName ?? "";
        _email = c.Email ?? "";
        _phone = c.Phone ?? "";
        _mobile = c.Mobile ?? "";
        // Tin wins when it isn't blank, otherwise TaxId is used; for example, Tin " " with TaxId
        // "123" gives "123".
        _tin = !string.IsNullOrWhiteSpace(c.Tin) ? c.Tin! : (c.TaxId ?? "");
        // Loaded from FdaLicenseNo, and BuildRequest sends it back under the same API name.
        _ltoLicenseNo = c.FdaLicenseNo ?? "";
        // A missing limit shows as "0", and "0.##" drops trailing zeros, so 1500.50 becomes
        // "1500.5" and 1500.00 becomes "1500"; the invariant culture keeps the dot that
        // ParsedCreditLimit expects.
        _creditLimit = (c.CreditLimit ?? 0m).ToString("0.##", CultureInfo.InvariantCulture);
        _notes = c.Notes ?? "";
        // Taken as is; IsBlocked compares it with "blocked" ignoring case.
        _status = c.StatusToken;
        _blockReason = c.BlockReason ?? "";
        // The nested level's id wins over the flat id; when neither is set, the no-preference
        // entry is selected.
        SelectedPriceLevelId = c.PreferredPriceLevel?.Id ?? c.PreferredPriceLevelId ?? "";

        Addresses.Clear();
        foreach (var a in c.Addresses)
        {
            var row = AddressRowViewModel.FromExisting(a);
            row.Changed = RaiseSaveDependents;
            Addresses.Add(row);
        }
        OnPropertyChanged(nameof(HasNoAddresses));

        // Push every scalar back into the UI.
        OnPropertyChanged(nameof(IsCompany)); OnPropertyChanged(nameof(IsIndividual)); OnPropertyChanged(nameof(TypeToken));
        OnPropertyChanged(nameof(FirstName)); OnPropertyChanged(nameof(LastName)); OnPropertyChanged(nameof(CompanyName));
        OnPropertyChanged(nameof(Email)); OnPropertyChanged(nameof(Phone)); OnPropertyChanged(nameof(Mobile));
        OnPropertyChanged(nameof(Tin)); OnPropertyChanged(nameof(LtoLicenseNo)); OnPropertyChanged(nameof(CreditLimit));
        OnPropertyChanged(nameof(Notes)); OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsBlocked));
        OnPropertyChanged(nameof(BlockReason));
    }

    // ---- Fields ----------------------------------------------------------------------

    private bool _isCompany;
    public bool IsCompany
    {
        get => _isCompany;
        // An unchanged value returns early; otherwise the dependent IsIndividual, TypeToken and
        // save state are refreshed.
        set { if (!SetProperty(ref _isCompany, value)) return; OnPropertyChanged(nameof(IsIndividual)); OnPropertyChanged(nameof(TypeToken)); RaiseSaveDependents(); }
    }

    public bool IsIndividual
    {
        get => !_isCompany;
        // Setting false does nothing, so this property can switch the type to individual but never
        // to company.
        set { if (value) IsCompany = false; }
    }

    public string TypeToken
    {
        get => _isCompany ? "company" : "individual";
        // Any token other than "company" (ignoring case) selects individual.
        set => IsCompany = string.Equals(value, "company", StringComparison.OrdinalIgnoreCase);
    }

    private string _firstName = "";
    public string FirstName { get => _firstName; set { if (SetProperty(ref _firstName, value)) RaiseSaveDependents(); } }

    private string _lastName = "";
    public string LastName { get => _lastName; set { if (SetProperty(ref _lastName, value)) RaiseSaveDependents(); } }

    private string _companyName = "";
    public string CompanyName { get => _companyName; set { if (SetProperty(ref _companyName, value)) RaiseSaveDependents(); } }

    private string _email = "";
    /// <summary>
    /// Email validity feeds CanSave, so its error and the save state are refreshed together.
    /// </summary>
    public string Email { get => _email; set { if (SetProperty(ref _email, value)) { OnPropertyChanged(nameof(EmailError)); OnPropertyChanged(nameof(HasEmailError)); RaiseSaveDependents(); } } }

    private string _phone = "";
    /// <summary>
    /// Phone, mobile, TIN, license and notes aren't validated, so their setters leave the save
    /// state alone.
    /// </summary>
    public string Phone { get => _phone; set => SetProperty(ref _phone, value); }

    private string _mobile = "";
    public string Mobile { get => _mobile; set => SetProperty(ref _mobile, value); }

    private string _tin = "";
    public string Tin { get => _tin; set => SetProperty(ref _tin, value); }

    private string _ltoLicenseNo = "";
    public string LtoLicenseNo { get => _ltoLicenseNo; set => SetProperty(ref _ltoLicenseNo, value); }

    /// <summary>
    /// "1000" is the starting value for a new customer; Populate overwrites it when editing.
    /// </summary>
    private string _creditLimit = "1000";
    public string CreditLimit { get => _creditLimit; set { if (SetProperty(ref _creditLimit, value)) { OnPropertyChanged(nameof(CreditLimitError)); OnPropertyChanged(nameof(HasCreditLimitError)); RaiseSaveDependents(); } } }

    private string _notes = "";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    private string _selectedPriceLevelId = "";
    public string SelectedPriceLevelId { get => _selectedPriceLevelId; set => SetProperty(ref _selectedPriceLevelId, value); }

    private string _status = "active";
    /// <summary>
    /// A status change can create or clear the block-reason requirement, so that error is refreshed
    /// along with IsBlocked.
    /// </summary>
    public string Status { get => _status; set { if (!SetProperty(ref _status, value)) return; OnPropertyChanged(nameof(IsBlocked)); OnPropertyChanged(nameof(BlockReasonError)); OnPropertyChanged(nameof(HasBlockReasonError)); RaiseSaveDependents(); } }

    public bool IsBlocked => string.Equals(_status, "blocked", StringComparison.OrdinalIgnoreCase);

    private string _blockReason = "";
    public string BlockReason { get => _blockReason; set { if (SetProperty(ref _blockReason, value)) { OnPropertyChanged(nameof(BlockReasonError)); OnPropertyChanged(nameof(HasBlockReasonError)); RaiseSaveDependents(); } } }

    // ---- Validation ------------------------------------------------------------------

    /// <summary>What's missing on the name, or <c>null</c> once it's complete.</summary>
    public string? NameError => IsCompany
        ? (string.IsNullOrWhiteSpace(CompanyName) ? "Company name is required." : null)
        : (string.IsNullOrWhiteSpace(FirstName) ? "First name is required." : null);
    public bool HasNameError => NameError is not null;

    /// <summary>
    /// NumberStyles.Number with the invariant culture accepts "1,000.50" as 1000.50 and allows a
    /// sign; "abc" gives null.
    /// </summary>
    private decimal? ParsedCreditLimit
        => decimal.TryParse(CreditLimit, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    public string? CreditLimitError
    {
        get
        {
            // A blank limit is no error; it parses to null and is sent as null when advanced
            // options are on.
            if (string.IsNullOrWhiteSpace(CreditLimit)) return null;
            var v = ParsedCreditLimit;
            if (v is null) return "Enter a number.";
            // "-5" parses but is rejected; "0" is allowed.
            return v < 0 ? "Credit limit can't be negative." : null;
        }
    }
    public bool HasCreditLimitError => CreditLimitError is not null;

    public string? EmailError
        => string.IsNullOrWhiteSpace(Email) || MailAddress.TryCreate(Email.Trim(), out _) ? null : "Enter a valid email.";
    public bool HasEmailError => EmailError is not null;

    /// <summary>A blocked customer must carry a reason.</summary>
    public string? BlockReasonError
        => IsEdit && IsBlocked && string.IsNullOrWhiteSpace(BlockReason) ? "A reason is required when blocking a customer." : null;
    /// <summary>
    /// False in create mode, because BlockReasonError requires IsEdit, just as BuildRequest sends
    /// status only when editing.
    /// </summary>
    public bool HasBlockReasonError => BlockReasonError is not null;

    /// <summary>Name present, email and credit limit valid, a blocked customer has a reason, and every address row has a line-1.</summary>
    public bool CanSave
        => !IsSaving && !IsLoading
           && NameError is null && EmailError is null && CreditLimitError is null && BlockReasonError is null
           && Addresses.All(a => a.IsValid);

    /// <summary>
    /// Refreshes only the name error and CanSave; the email, credit-limit and block-reason errors
    /// are raised by their own setters, so a new rule that depends on other fields must notify its
    /// error here or there.
    /// </summary>
    private void RaiseSaveDependents()
    {
        OnPropertyChanged(nameof(NameError));
        OnPropertyChanged(nameof(HasNameError));
        OnPropertyChanged(nameof(CanSave));
    }

    // ---- Addresses -------------------------------------------------------------------

    public ObservableCollection<AddressRowViewModel> Addresses { get; } = new();
    public ObservableCollection<PriceLevelRef> PriceLevels { get; } = new();

    private void AddAddress()
    {
        // The first address added becomes the default.
        var row = new AddressRowViewModel { IsDefault = Addresses.Count == 0 };
        row.Changed = RaiseSaveDependents;
        Addresses.Add(row);
        OnPropertyChanged(nameof(HasNoAddresses));
        RaiseSaveDependents();
    }

    private void RemoveAddress(AddressRowViewModel? row)
    {
        if (row is null) return;
        Addresses.Remove(row);
        // When the removed row held the default flag, the new first row takes it over.
        if (row.IsDefault && Addresses.Count > 0) Addresses[0].IsDefault = true;
        OnPropertyChanged(nameof(HasNoAddresses));
        RaiseSaveDependents();
    }

    // ---- Save / cancel ---------------------------------------------------------------

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) RaiseSaveDependents(); } }

    private bool _isSaving;
    /// <summary>
    /// The IsSaving setter calls RaiseSaveDependents, so CanSave turns false while a request is in
    /// flight and a second press is refused.
    /// </summary>
    public bool IsSaving { get => _isSaving; private set { if (SetProperty(ref _isSaving, value)) RaiseSaveDependents(); } }

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // Rechecked here because the command can still be executed with state that has changed
        // since its enabled state was last queried.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            var request = BuildRequest();
            // Id is passed only in edit mode, where IsEdit guarantees it's non-empty.
            var saved = IsEdit
                ? await _api.UpdateCustomerAsync(Id, request)
                : await _api.CreateCustomerAsync(request);
            // Applied receives the id from the API's response, so a create reports the new
            // customer's id.
            Applied?.Invoke(saved.Id);
        }
        catch (SeldarixApiException ex)
        {
            // Messages under every key are flattened into one space-separated line; for example,
            // ["Email taken."] and ["TIN invalid."] give "Email taken. TIN invalid."; with no
            // validation errors, the exception message is shown.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errs
                ? string.Join(" ", errs.SelectMany(kv => kv.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            // Any other failure, such as a network error, gets a generic message.
            ErrorMessage = "Couldn't reach the server to save this customer.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private UpsertCustomerRequest BuildRequest()
    {
        // Optional text fields go through Trimmed, so blanks become null; the license number is
        // trimmed but sent as an empty string when blank.
        var request = new UpsertCustomerRequest
        {
            Type = IsCompany ? "company" : "individual",
            Email = Trimmed(Email),
            Phone = Trimmed(Phone),
            Mobile = Trimmed(Mobile),
            Tin = Trimmed(Tin),
            FdaLicenseNo = (LtoLicenseNo ?? "").Trim(),
            Notes = Trimmed(Notes),
            PreferredPriceLevelId = string.IsNullOrEmpty(SelectedPriceLevelId) ? null : SelectedPriceLevelId,
        };
        // Only the name fields of the chosen type are set, so after a type switch the other type's
        // names are left out of the request.
        if (IsCompany) request.CompanyName = Trimmed(CompanyName);
        else { request.FirstName = Trimmed(FirstName); request.LastName = Trimmed(LastName); }

        // The credit limit is sent only when the plan allows advanced options; status only when editing.
        if (_advanced) request.CreditLimit = ParsedCreditLimit;
        // A block reason is sent only with a blocked status, and neither is sent for a new
        // customer.
        if (IsEdit)
        {
            request.Status = _status;
            if (IsBlocked) request.BlockReason = Trimmed(BlockReason);
        }

        // With no rows, Addresses isn't assigned at all rather than set to an empty list.
        if (Addresses.Count > 0)
            request.Addresses = Addresses.Select(a => a.ToPayload()).ToList();

        return request;
    }

    /// <summary>
    /// Turns null, empty and whitespace-only values into null and trims everything else.
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>One row of the customer form's addresses editor.</summary>
public class AddressRowViewModel : ViewModelBase
{
    /// <summary>
    /// Null for a row added in the form; copied from the existing address otherwise and passed into
    /// the payload unchanged.
    /// </summary>
    public string? Id { get; init; }

    public Action? Changed;

    /// <summary>
    /// Assigns backing fields directly, so building a row raises no notifications and no Changed
    /// callback; a blank type falls back to "billing".
    /// </summary>
    public static AddressRowViewModel FromExisting(CustomerAddress a) => new()
    {
        Id = a.Id,
        _type = string.IsNullOrWhiteSpace(a.Type) ? "billing" : a.Type,
        _addressLine1 = a.AddressLine1 ?? "",
        _addressLine2 = a.AddressLine2 ?? "",
        _city = a.City ?? "",
        _state = a.State ?? "",
        _postalCode = a.PostalCode ?? "",
        _country = a.Country ?? "",
        _isDefault = a.IsDefault,
    };

    private string _type = "billing";
    public string Type { get => _type; set => SetProperty(ref _type, value); }

    private string _addressLine1 = "";
    public string AddressLine1 { get => _addressLine1; set { if (SetProperty(ref _addressLine1, value)) { OnPropertyChanged(nameof(IsValid)); Changed?.Invoke(); } } }

    private string _addressLine2 = "";
    public string AddressLine2 { get => _addressLine2; set => SetProperty(ref _addressLine2, value); }

    private string _city = "";
    public string City { get => _city; set => SetProperty(ref _city, value); }

    private string _state = "";
    public string State { get => _state; set => SetProperty(ref _state, value); }

    private string _postalCode = "";
    public string PostalCode { get => _postalCode; set => SetProperty(ref _postalCode, value); }

    private string _country = "";
    public string Country { get => _country; set => SetProperty(ref _country, value); }

    private bool _isDefault;
    /// <summary>
    /// Setting this doesn't clear the flag on other rows; the form assigns it only for the first
    /// row added or after the default row is removed.
    /// </summary>
    public bool IsDefault { get => _isDefault; set => SetProperty(ref _isDefault, value); }

    public bool IsValid => !string.IsNullOrWhiteSpace(AddressLine1);

    public UpsertCustomerAddress ToPayload() => new()
    {
        Id = Id,
        Type = string.IsNullOrWhiteSpace(Type) ? "billing" : Type,
        AddressLine1 = AddressLine1.Trim(),
        AddressLine2 = Blank(AddressLine2),
        City = Blank(City),
        State = Blank(State),
        PostalCode = Blank(PostalCode),
        Country = Blank(Country),
        IsDefault = IsDefault,
    };

    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
