/*
 * Lets the user enter a signed whole number of points and a reason for one customer, previews the
 * resulting balance, and posts the adjustment. Every read of Parsed re-parses the Points text, so
 * the preview, the save check and the request all use the current text.
 */
using System.Globalization;
using System.Net.Http;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Customer loyalty adjustment — earn (+) or deduct (−) a signed whole number of points with a
/// mandatory reason. Mirrors AdjustmentViewModel.
/// </summary>
public class AdjustLoyaltyViewModel : CustomerDialogBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _customerId;
    private readonly decimal _currentBalance;
    private string _points = "";
    private string _reason = "";

    public AdjustLoyaltyViewModel(SeldarixApiClient api, string customerId, decimal currentBalance)
    {
        _api = api;
        _customerId = customerId;
        _currentBalance = currentBalance;
        SaveCommand = new RelayCommand(_ => _ = RunSaveAsync(SaveImpl), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public string CurrentBalanceText => "Current balance: " + _currentBalance.ToString("N0", CultureInfo.InvariantCulture) + " pts";

    public string Points
    {
        get => _points;
        // PreviewText and HasPreview are derived from Points, so their change notices are raised
        // here. Reason affects only the save state.
        set { if (SetProperty(ref _points, value)) { OnSaveStateChanged(); OnPropertyChanged(nameof(PreviewText)); OnPropertyChanged(nameof(HasPreview)); } }
    }

    public string Reason { get => _reason; set { if (SetProperty(ref _reason, value)) OnSaveStateChanged(); } }

    /// <summary>
    /// NumberStyles.Integer allows a sign and surrounding spaces but no separators. "-250" parses,
    /// but "1,000" and values beyond int range give null.
    /// </summary>
    private int? Parsed => int.TryParse(Points, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    public bool HasPreview => Parsed is { } v && v != 0;
    /// <summary>
    /// Example: a balance of 1200 and Points "-250" give "Balance will become 950 pts". Zero or
    /// unparseable input gives an empty string.
    /// </summary>
    public string PreviewText => Parsed is { } v && v != 0
        ? "Balance will become " + (_currentBalance + v).ToString("N0", CultureInfo.InvariantCulture) + " pts"
        : "";

    /// <summary>
    /// The reason must have at least three characters after trimming, so "ok " is rejected.
    /// </summary>
    public override bool CanSave =>
        !IsSaving && Parsed is { } v && v != 0 && Reason.Trim().Length >= 3;

    private async Task SaveImpl() =>
        await _api.AdjustLoyaltyAsync(_customerId,
            new LoyaltyAdjustRequest { Points = Parsed.GetValueOrDefault(), Reason = Reason.Trim() });
}
