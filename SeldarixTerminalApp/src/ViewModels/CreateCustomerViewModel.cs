using System;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Drives the "Create Customer" dialog: collects a new customer's shape (individual vs company),
/// name fields, contact details and credit limit, then posts them to the API server. On success
/// the new customer is handed back to the caller. Checks required fields (a personal name for an
/// individual, a company name for a company), a parseable non-negative credit limit, and shows a
/// case-insensitive duplicate hint as the user types.
/// </summary>
public class CreateCustomerViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private CancellationTokenSource? _dupCts;

    /// <param name="seed">
    /// Text dropped into the first-name box so the user doesn't retype it (ignored when blank).
    /// </param>
    public CreateCustomerViewModel(SeldarixApiClient api, string? seed = null)
    {
        _api = api;
        if (!string.IsNullOrWhiteSpace(seed))
            _firstName = seed.Trim();
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    /// <summary>Raised with the freshly created customer after the server accepts it.</summary>
    public Action<Customer>? Applied;

    /// <summary>Raised when the user dismisses the dialog without creating a customer.</summary>
    public Action? Cancelled;

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    private bool _isCompany;
    /// <summary>False = individual (person name), true = company (trading name).</summary>
    public bool IsCompany
    {
        get => _isCompany;
        set
        {
            // Switching kind changes which name fields are required, so the name error, CanSave
            // and the duplicate probe are all recomputed even though no text changed.
            if (!SetProperty(ref _isCompany, value)) return;
            OnPropertyChanged(nameof(IsIndividual));
            OnPropertyChanged(nameof(NameError));
            OnPropertyChanged(nameof(HasNameError));
            OnPropertyChanged(nameof(CanSave));
            QueueDuplicateCheck();
        }
    }
    /// <summary>
    /// Setting IsIndividual to false does nothing; only IsCompany = true moves to company mode,
    /// which keeps the two radio buttons from fighting.
    /// </summary>
    public bool IsIndividual { get => !_isCompany; set { if (value) IsCompany = false; } }

    private string _firstName = "";
    public string FirstName
    {
        get => _firstName;
        set { if (SetProperty(ref _firstName, value)) RaiseNameDependents(); }
    }

    private string _lastName = "";
    public string LastName
    {
        get => _lastName;
        set { if (SetProperty(ref _lastName, value)) RaiseNameDependents(); }
    }

    private string _companyName = "";
    public string CompanyName
    {
        get => _companyName;
        set { if (SetProperty(ref _companyName, value)) RaiseNameDependents(); }
    }

    private string _address = "";
    public string Address { get => _address; set => SetProperty(ref _address, value); }

    private string _phone = "";
    public string Phone { get => _phone; set => SetProperty(ref _phone, value); }

    private string _email = "";
    public string Email
    {
        get => _email;
        set { if (SetProperty(ref _email, value)) { OnPropertyChanged(nameof(EmailError)); OnPropertyChanged(nameof(HasEmailError)); OnPropertyChanged(nameof(CanSave)); } }
    }

    private string _creditLimit = "1000";
    public string CreditLimit
    {
        get => _creditLimit;
        set { if (SetProperty(ref _creditLimit, value)) { OnPropertyChanged(nameof(CreditLimitError)); OnPropertyChanged(nameof(HasCreditLimitError)); OnPropertyChanged(nameof(CanSave)); } }
    }

    /// <summary>Inline message when the active name fields are incomplete; null when fine.</summary>
    public string? NameError => IsCompany
        ? (string.IsNullOrWhiteSpace(CompanyName) ? "Company name is required." : null)
        : ((string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName))
            ? "First and last name are required."
            : null);
    public bool HasNameError => NameError is not null;

    /// <summary>The typed credit limit as a decimal, or null when it isn't a number.</summary>
    private decimal? ParsedCreditLimit =>
        decimal.TryParse(CreditLimit, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    public string? CreditLimitError
    {
        get
        {
            // A blank limit is allowed and sent as null. Text like "1,000.50" parses under
            // NumberStyles.Number with the invariant culture, while "1.000,50" does not.
            if (string.IsNullOrWhiteSpace(CreditLimit)) return null;
            if (ParsedCreditLimit is not { } v) return "Enter a number.";
            return v < 0 ? "Credit limit can't be negative." : null;
        }
    }
    public bool HasCreditLimitError => CreditLimitError is not null;

    /// <summary>
    /// A blank email is optional; otherwise the trimmed text must be accepted by
    /// MailAddress.TryCreate.
    /// </summary>
    public string? EmailError =>
        string.IsNullOrWhiteSpace(Email) || MailAddress.TryCreate(Email.Trim(), out _) ? null : "Enter a valid email.";
    public bool HasEmailError => EmailError is not null;

    public bool CanSave =>
        !IsSaving && NameError is null && EmailError is null && CreditLimitError is null;

    private void RaiseNameDependents()
    {
        OnPropertyChanged(nameof(NameError));
        OnPropertyChanged(nameof(HasNameError));
        OnPropertyChanged(nameof(CanSave));
        QueueDuplicateCheck();
    }

    // ── Duplicate hint ──

    private string _duplicateWarning = "";
    /// <summary>Advisory "already on file" message; not a hard stop.</summary>
    public string DuplicateWarning
    {
        get => _duplicateWarning;
        private set { if (SetProperty(ref _duplicateWarning, value)) OnPropertyChanged(nameof(HasDuplicateWarning)); }
    }
    public bool HasDuplicateWarning => !string.IsNullOrEmpty(DuplicateWarning);

    private void QueueDuplicateCheck() => _ = DebouncedDuplicateCheckAsync();

    /// <summary>
    /// Debounce, then search the store's customers (individuals and companies alike) for a
    /// case-insensitive exact match on the typed name — comparing individuals against
    /// first + last, companies against the trading name. Advisory only: nothing stops saving.
    /// </summary>
    private async Task DebouncedDuplicateCheckAsync()
    {
        // Each keystroke cancels the previous probe, so only the last edit within 400 ms reaches
        // the server and a slower, older reply can't overwrite a newer result.
        _dupCts?.Cancel();
        var cts = _dupCts = new CancellationTokenSource();
        var (term, isMatch, label) = BuildDuplicateProbe();
        // Incomplete input clears any stale warning at once, without waiting for the debounce.
        if (term is null) { DuplicateWarning = ""; return; }

        try
        {
            await Task.Delay(400, cts.Token);
            var page = await _api.SearchCustomersAsync(term, 20, cts.Token);
            // Checked again after the search because a newer edit may have cancelled this probe
            // while the reply was in flight.
            if (cts.Token.IsCancellationRequested) return;
            DuplicateWarning = page.Data.Any(c => isMatch(c))
                ? $"“{label}” is already on file — pick the existing customer instead of creating a duplicate."
                : "";
        }
        catch (OperationCanceledException) { /* superseded */ }
        catch (Exception) { DuplicateWarning = ""; }
    }

    private (string? Term, Func<Customer, bool> IsMatch, string Label) BuildDuplicateProbe()
    {
        var never = (string?)null;
        if (IsCompany)
        {
            var name = CompanyName.Trim();
            // Company names shorter than 2 characters are not searched, which avoids broad queries
            // on one letter.
            if (name.Length < 2) return (never, _ => false, "");
            return (name, c => string.Equals(c.CompanyName?.Trim(), name, StringComparison.OrdinalIgnoreCase), name);
        }
        var first = FirstName.Trim();
        var last = LastName.Trim();
        if (first.Length == 0 || last.Length == 0) return (never, _ => false, "");
        // For individuals the server is searched by last name only, and the first name is matched
        // locally. Only the first 20 results are examined, so a match beyond them isn't reported.
        return (last,
            c => string.Equals(c.FirstName?.Trim(), first, StringComparison.OrdinalIgnoreCase)
                 && string.Equals(c.LastName?.Trim(), last, StringComparison.OrdinalIgnoreCase),
            $"{first} {last}");
    }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); }
    }

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // CanSave also covers IsSaving, so a repeated click while saving returns here.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            var created = await _api.CreateCustomerAsync(BuildRequest());
            Applied?.Invoke(created);
        }
        catch (SeldarixApiException ex)
        {
            var errors = ex.ValidationErrors;
            // Server field errors are flattened into one line, joined by spaces; the exception
            // message is used only when the server gave none.
            ErrorMessage = errors is not null && errors.Count > 0
                ? string.Join(" ", errors.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to create this customer. Check the connection and try again.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private CreateCustomerRequest BuildRequest()
    {
        var req = new CreateCustomerRequest
        {
            Type = IsCompany ? "company" : "individual",
            Phone = Trimmed(Phone),
            Email = Trimmed(Email),
            CreditLimit = ParsedCreditLimit,
        };
        if (IsCompany)
        {
            // Only the active kind's name fields are sent, so names typed before switching kind
            // are dropped. The company name has passed NameError, so it is never blank here.
            req.CompanyName = CompanyName.Trim();
        }
        else
        {
            req.FirstName = Trimmed(FirstName);
            req.LastName = Trimmed(LastName);
        }
        var address = Trimmed(Address);
        // The address is sent as one AddressLine1 entry, and only when it is non-blank; otherwise
        // Addresses stays unset.
        if (address is not null)
            req.Addresses = [new CreateCustomerAddress { AddressLine1 = address }];
        return req;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so optional fields are left out instead of sent
    /// as empty strings.
    /// </summary>
    private static string? Trimmed(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
