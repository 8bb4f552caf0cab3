/*
 * Holds the form text for three customer dialogs and builds one API request in SaveImpl: a signed
 * money adjustment, a manual credit note, and the fixed list of reasons the credit note form
 * offers. CanSave decides when Save is allowed. Each setter whose field feeds CanSave calls
 * OnSaveStateChanged. Fields outside CanSave, such as notes and expiry date, only raise their own
 * change.
 */
using System.Net.Http;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Customer adjustment — signed amount (+ = they owe, − = credit), description, notes.</summary>
public class AdjustmentViewModel : CustomerDialogBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _customerId;
    private string _amount = "", _description = "", _notes = "";

    public AdjustmentViewModel(SeldarixApiClient api, string customerId)
    {
        _api = api;
        _customerId = customerId;
        SaveCommand = new RelayCommand(_ => _ = RunSaveAsync(SaveImpl), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public string Amount { get => _amount; set { if (SetProperty(ref _amount, value)) OnSaveStateChanged(); } }
    public string Description { get => _description; set { if (SetProperty(ref _description, value)) OnSaveStateChanged(); } }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>
    /// Only zero is rejected, so negative amounts pass. A Description made only of spaces does not
    /// pass.
    /// </summary>
    public override bool CanSave =>
        !IsSaving && ParseDecimal(Amount) is { } amount && amount != 0 && !string.IsNullOrWhiteSpace(Description);

    /// <summary>
    /// Amount falls back to 0 only when parsing fails, and CanSave keeps Save disabled in that
    /// case. Blank notes are sent as null.
    /// </summary>
    private async Task SaveImpl() =>
        await _api.PostAdjustmentAsync(_customerId, new AdjustmentRequest
        {
            Amount = ParseDecimal(Amount) ?? 0m,
            Description = Description.Trim(),
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
        });
}

/// <summary>
/// Manual credit note — reason (fixed list), amount, issue date, optional expiry and notes.
/// </summary>
public class CreateCreditNoteViewModel : CustomerDialogBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _customerId;

    /// <summary>
    /// Returns the shared static list, so every credit note dialog offers the same seven reasons in
    /// the same order.
    /// </summary>
    public IReadOnlyList<ReasonOption> Reasons => CreditNoteReasons.All;

    public CreateCreditNoteViewModel(SeldarixApiClient api, string customerId)
    {
        _api = api;
        _customerId = customerId;
        // The issue date starts as today, so a new note can be saved without setting a date.
        _issueDate = DateTime.Today;
        SaveCommand = new RelayCommand(_ => _ = RunSaveAsync(SaveImpl), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    private string _reason = "";
    public string Reason { get => _reason; set { if (SetProperty(ref _reason, value)) OnSaveStateChanged(); } }
    private string _amount = "";
    public string Amount { get => _amount; set { if (SetProperty(ref _amount, value)) OnSaveStateChanged(); } }
    private DateTime? _issueDate;
    public DateTime? IssueDate { get => _issueDate; set { if (SetProperty(ref _issueDate, value)) OnSaveStateChanged(); } }
    private DateTime? _expiryDate;
    /// <summary>
    /// Expiry is optional and not part of CanSave, so its setter does not refresh the save state. A
    /// null expiry is sent as null.
    /// </summary>
    public DateTime? ExpiryDate { get => _expiryDate; set => SetProperty(ref _expiryDate, value); }
    private string _notes = "";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>
    /// Save needs a reason, a positive amount and an issue date; the null-forgiving IssueDate read
    /// below relies on that.
    /// </summary>
    public override bool CanSave =>
        !IsSaving && !string.IsNullOrEmpty(Reason) && ParseDecimal(Amount) is > 0m && IssueDate.HasValue;

    private async Task SaveImpl() =>
        await _api.CreateCreditNoteAsync(new CreateCreditNoteRequest
        {
            CustomerId = _customerId,
            Reason = Reason,
            Amount = ParseDecimal(Amount) ?? 0m,
            IssueDate = IssueDate!.Value.ToString("yyyy-MM-dd"),
            ExpiryDate = ExpiryDate?.ToString("yyyy-MM-dd"),
            // Empty notes → omitted, not sent as "".
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
        });
}

/// <summary>
/// Value is the code that CreditNoteReasons.Label matches against. Label is the text shown for that
/// code.
/// </summary>
public record ReasonOption(string Value, string Label);

/// <summary>Fixed list of credit note reasons with their display labels.</summary>
public static class CreditNoteReasons
{
    /// <summary>
    /// The lookup is an exact, case-sensitive match. "goodwill" gives "Goodwill", an unknown code
    /// such as "refund" is returned unchanged, and null or blank gives "—".
    /// </summary>
    public static string Label(string value) =>
        All.FirstOrDefault(r => r.Value == value)?.Label
        ?? (string.IsNullOrWhiteSpace(value) ? "—" : value);

    /// <summary>
    /// Created once, when the class is first used. The order here is the order Reasons returns.
    /// </summary>
    public static IReadOnlyList<ReasonOption> All { get; } =
    [
        new ReasonOption("overpayment", "Overpayment"),
        new ReasonOption("goods_returned", "Goods Returned"),
        new ReasonOption("damaged_goods", "Damaged Goods"),
        new ReasonOption("price_adjustment", "Price Adjustment"),
        new ReasonOption("duplicate_charge", "Duplicate Charge"),
        new ReasonOption("goodwill", "Goodwill"),
        new ReasonOption("other", "Other"),
    ];
}
