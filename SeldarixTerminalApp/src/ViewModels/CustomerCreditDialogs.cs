/*
 * Two credit-account dialogs for one customer, each with a required reason. One edits the limit,
 * terms, interest rate and grace period; the other places or lifts a credit hold. The edit fields
 * start as invariant-culture text of the existing account and are turned back into numbers only
 * when the request is built.
 */
using System.Globalization;
using System.Net.Http;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Edit credit — credit limit, terms, interest rate, grace period, with a mandatory reason.
/// </summary>
public class EditCreditViewModel : CustomerDialogBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _customerId;

    /// <summary>
    /// These are the offered choices, but the constructor still keeps an account's stored term when
    /// it is not in this list.
    /// </summary>
    public string[] TermsOptions { get; } = ["cod", "net_15", "net_30", "net_45", "net_60", "net_90"];

    private string _creditLimit;
    private string _paymentTerms;
    private string _interestRate;
    private string _gracePeriodDays;
    private string _reason = "";

    public EditCreditViewModel(SeldarixApiClient api, string customerId, CreditAccount account)
    {
        _api = api;
        _customerId = customerId;
        // "0.##" keeps at most two decimals and drops trailing zeros: 5000.00 becomes "5000" and
        // 1.239 becomes "1.24".
        _creditLimit = account.CreditLimit.ToString("0.##", CultureInfo.InvariantCulture);
        // A blank stored term falls back to "cod", the first option.
        _paymentTerms = string.IsNullOrWhiteSpace(account.PaymentTerms) ? "cod" : account.PaymentTerms;
        _interestRate = account.InterestRate.ToString("0.##", CultureInfo.InvariantCulture);
        _gracePeriodDays = account.GracePeriodDays.ToString(CultureInfo.InvariantCulture);

        SaveCommand = new RelayCommand(_ => _ = RunSaveAsync(SaveImpl), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// Of the edited values, only CreditLimit is checked by CanSave, so it and Reason are the only
    /// setters that refresh the save state.
    /// </summary>
    public string CreditLimit { get => _creditLimit; set { if (SetProperty(ref _creditLimit, value)) OnSaveStateChanged(); } }
    public string PaymentTerms { get => _paymentTerms; set => SetProperty(ref _paymentTerms, value); }
    public string InterestRate { get => _interestRate; set => SetProperty(ref _interestRate, value); }
    public string GracePeriodDays { get => _gracePeriodDays; set => SetProperty(ref _gracePeriodDays, value); }
    public string Reason { get => _reason; set { if (SetProperty(ref _reason, value)) OnSaveStateChanged(); } }

    /// <summary>
    /// A zero limit is allowed. Interest rate and grace period are not checked before saving.
    /// </summary>
    public override bool CanSave =>
        !IsSaving &&
        ParseDecimal(CreditLimit) is { } limit && limit >= 0 &&
        !string.IsNullOrWhiteSpace(Reason);

    private async Task SaveImpl()
    {
        // Text that is not a whole number, such as "7.5" or "", is sent as 0 days. An unparseable
        // interest rate is likewise sent as 0.
        var grace = int.TryParse(GracePeriodDays, out var d) ? d : 0;
        await _api.UpdateCreditAsync(_customerId, new UpdateCreditRequest
        {
            CreditLimit = ParseDecimal(CreditLimit) ?? 0m,
            PaymentTerms = PaymentTerms,
            InterestRate = ParseDecimal(InterestRate) ?? 0m,
            GracePeriodDays = grace,
            Reason = Reason.Trim(),
        });
    }
}

/// <summary>
/// Place / lift the credit hold — a single dialog with a mandatory reason.
/// </summary>
public class HoldViewModel : CustomerDialogBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _customerId;
    private readonly bool _currentlyOnHold;
    private string _reason = "";

    public HoldViewModel(SeldarixApiClient api, string customerId, bool currentlyOnHold)
    {
        _api = api;
        _customerId = customerId;
        _currentlyOnHold = currentlyOnHold;

        SaveCommand = new RelayCommand(_ => _ = RunSaveAsync(SaveImpl), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// The action is the opposite of the state passed in. For example, currentlyOnHold true gives
    /// Placing false, the "Lift Credit Hold" title and a request with Hold false.
    /// </summary>
    public bool Placing => !_currentlyOnHold;
    public string Title => Placing ? "Place Credit Hold" : "Lift Credit Hold";
    public string ActionLabel => Placing ? "Place Hold" : "Lift Hold";
    public string Reason { get => _reason; set { if (SetProperty(ref _reason, value)) OnSaveStateChanged(); } }
    public override bool CanSave => !IsSaving && !string.IsNullOrWhiteSpace(Reason);

    private async Task SaveImpl() =>
        await _api.SetCreditHoldAsync(_customerId, new HoldRequest { Hold = Placing, Reason = Reason.Trim() });
}
