/*
 * Backs the close-session form. It shows figures from a summary that is already loaded, takes the
 * counted closing cash and optional notes, and submits them through the API. Each edit of
 * ClosingCash re-raises the validation, variance and CanSave properties, so the variance against
 * expected cash updates as the cashier types. SaveAsync sends the close and raises Applied on
 * success; on failure the form stays open and shows ErrorMessage.
 */
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Web-parity drawer from PosSessionsPage's close modal. The summary is the one
/// the detail drawer already loaded, so the expected-cash figure is already on
/// screen — no second round-trip needed to fill it.
/// </summary>
public class PosSessionCloseFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly PosSessionRow _session;
    private readonly PosSessionSummary _summary;

    public Action? Applied;
    public Action? Cancelled;

    public PosSessionCloseFormViewModel(SeldarixApiClient api, PosSessionRow session, PosSessionSummary summary)
    {
        _api = api;
        _session = session;
        _summary = summary;
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public string Title => "Close Session " + _session.SessionNo;
    /// <summary>
    /// With no cashier, the subtitle simply ends after the separator, because concatenating null
    /// adds an empty string.
    /// </summary>
    public string SubTitle => (_session.Terminal?.Name ?? "Terminal") + " · " + _session.Cashier?.FullName;

    public string TotalSalesText => PosMoney.Format(_summary.TotalSales);
    public string TransactionsText => _summary.TransactionCount.ToString("N0", CultureInfo.InvariantCulture);
    public string OpeningCashText => PosMoney.Format(_summary.OpeningCash);
    public string ExpectedCashText => PosMoney.Format(_summary.ExpectedCash);

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    private string _closingCash = "";
    public string ClosingCash
    {
        get => _closingCash;
        set
        {
            if (!SetProperty(ref _closingCash, value)) return;
            OnPropertyChanged(nameof(CashError));
            OnPropertyChanged(nameof(HasCashError));
            OnPropertyChanged(nameof(VariantText));
            OnPropertyChanged(nameof(VariantToken));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    private string _notes = "";
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>
    /// The counted cash must parse in invariant culture (dot decimal, comma grouping allowed) and
    /// be zero or more, so a negative count is invalid.
    /// </summary>
    private bool TryCounted(out decimal counted) =>
        decimal.TryParse(_closingCash, NumberStyles.Number, CultureInfo.InvariantCulture, out counted) && counted >= 0;

    /// <summary>
    /// An empty field shows no error, but CanSave stays false until a valid amount is entered.
    /// </summary>
    public string? CashError => _closingCash.Length > 0 && !TryCounted(out _) ? "Enter a valid amount." : null;
    public bool HasCashError => CashError is not null;

    /// <summary>
    /// Variance is counted minus expected: 950 counted against 1,000 expected gives −50. Without a
    /// valid count, the text is a dash and the token is neutral.
    /// </summary>
    public string VariantText => TryCounted(out var c) ? PosMoney.Variance(c - _summary.ExpectedCash).Item1 : "—";
    public string VariantToken => TryCounted(out var c) ? PosMoney.Variance(c - _summary.ExpectedCash).Item2 : "neutral";

    public bool CanSave => !IsSaving && _closingCash.Length > 0 && TryCounted(out _);

    private bool _isSaving;
    public bool IsSaving { get => _isSaving; private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); } }

    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // Checking CanSave again makes a second trigger during a save return early; parsing again
        // yields the amount to send.
        if (!CanSave || !TryCounted(out var counted)) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            // Blank notes are sent as null, and any other notes are trimmed.
            await _api.CloseSessionAsync(_session.Id, counted, string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // Server validation messages are flattened into one space-joined line; otherwise the
            // exception message is shown as it is.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } bag
                ? string.Join(" ", bag.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to close this session.";
        }
        finally { IsSaving = false; }
    }
}
