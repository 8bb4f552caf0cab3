/*
 * Edits the tenant's loyalty settings as text fields, builds peso-equivalent hint strings locally
 * as those fields change, and posts the values back through the API. LoadAsync fetches a
 * LoyaltyConfig, and Seed writes it straight into the backing fields. MarkClean then runs, so the
 * loaded values count as unchanged. Snapshot serialises every edited field so the base class can
 * compare the form against that clean state. SaveCoreAsync parses with Parse rather than TryParse,
 * so it depends on the field text being in the forms that Validate accepts.
 */
using System.Globalization;
using System.Threading.Tasks;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

//
// Settings → Loyalty Points — whether earning is on at all, the earn rate
// + points-per-peso + redemption limits, expiry, and where points are
// earned from. Live peso-equivalent hints.
//
public class LoyaltyTabViewModel : SettingsFormTab
{
    private readonly SeldarixApiClient _api;

    public LoyaltyTabViewModel(SeldarixApiClient api, System.Action<string, ToastSeverity> toast)
        : base(toast)
    {
        _api = api;
    }

    public override string Title => "Loyalty Points";

    public override string SaveText => "Save Loyalty Settings";

    private bool _isEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        // IsDisabled has no backing field, so its change notification is raised here, and only
        // when IsEnabled actually changes.
        set { if (SetField(ref _isEnabled, value)) OnPropertyChanged(nameof(IsDisabled)); }
    }

    public bool IsDisabled => !_isEnabled;

    private bool _earnFromPos;
    public bool EarnFromPos
    {
        get => _earnFromPos;
        set => SetField(ref _earnFromPos, value);
    }

    private bool _earnFromOrders;
    public bool EarnFromOrders
    {
        get => _earnFromOrders;
        set => SetField(ref _earnFromOrders, value);
    }

    private string _earnRate = "";
    public string EarnRate
    {
        get => _earnRate;
        // Every numeric setter re-raises all five hints rather than just its own, because one hint
        // can read several fields (MaxPerTxnHint uses both MaxPerTxn and PointsPerPeso).
        set { if (SetField(ref _earnRate, value)) Hints(); }
    }

    private string _pointsPerPeso = "";
    public string PointsPerPeso
    {
        get => _pointsPerPeso;
        set { if (SetField(ref _pointsPerPeso, value)) Hints(); }
    }

    private string _minRedeem = "";
    public string MinRedeem
    {
        get => _minRedeem;
        set { if (SetField(ref _minRedeem, value)) Hints(); }
    }

    private string _maxPerTxn = "";
    public string MaxPerTxn
    {
        get => _maxPerTxn;
        set { if (SetField(ref _maxPerTxn, value)) Hints(); }
    }

    private string _expiryMonths = "";
    public string ExpiryMonths
    {
        get => _expiryMonths;
        set { if (SetField(ref _expiryMonths, value)) Hints(); }
    }

    // ---- Derived hints (live, no round trip) -----

    private decimal Rate
        => decimal.TryParse(_earnRate.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m;

    /// <summary>
    /// Unparseable, zero or negative input falls back to 1, so PesoOf never divides by zero; "abc"
    /// gives 1, and 1,000 points then shows as 1000.00.
    /// </summary>
    private int PerPeso => int.TryParse(_pointsPerPeso.Trim(), out var n) && n > 0 ? n : 1;

    /// <summary>
    /// Blank or unparseable text counts as 0 here, which the hints below present as no minimum, no
    /// cap or no expiry.
    /// </summary>
    private static int Int(string s) => int.TryParse(s.Trim(), out var n) ? n : 0;

    /// <summary>
    /// Invariant culture keeps the comma thousands separator whatever the machine locale, e.g. 2500
    /// → "2,500".
    /// </summary>
    private static string N0(decimal v) => v.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Divides as decimal and shows two places: PerPeso 100 turns 1000 into "10.00", and PerPeso 3
    /// turns it into "333.33".
    /// </summary>
    private string PesoOf(int points) => (points / (decimal)PerPeso).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty when the rate is zero or unparseable. Rate 1.5 reads "1.5 points" and a ₱500 purchase
    /// gives Floor(750) = 750 pts. Rate 0.003 gives Floor(1.5) = 1 pt. A rate of exactly 1 drops
    /// the plural "s".
    /// </summary>
    public string EarnRateHint => Rate > 0
        ? $"Customer earns {Rate.ToString("0.####", CultureInfo.InvariantCulture)} point" +
          $"{(Rate != 1 ? "s" : "")} for every ₱1 spent. A ₱500 purchase = {System.Math.Floor(500 * Rate)} pts."
        : "";

    public string PointsPerPesoHint =>
        $"{PerPeso} points = ₱1 discount. 1,000 points = {PesoOf(1000)} off.";

    /// <summary>
    /// Any nonzero whole number takes the first branch, e.g. "2500" → "at least 2,500 pts".
    /// </summary>
    public string MinRedeemHint => Int(_minRedeem) != 0
        ? "Customer must have at least " + N0(Int(_minRedeem)) + " pts to redeem."
        : "No minimum — any balance can be redeemed.";

    /// <summary>
    /// With MaxPerTxn 500 and PointsPerPeso 10 this reads "Max 500 pts (≈ ₱50.00)".
    /// </summary>
    public string MaxPerTxnHint => Int(_maxPerTxn) != 0
        ? $"Max {N0(Int(_maxPerTxn))} pts (≈ ₱{PesoOf(Int(_maxPerTxn))}) per transaction."
        : "No cap — customer can redeem their full balance in one transaction.";

    /// <summary>
    /// "1" reads "1 month" and "12" reads "12 months".
    /// </summary>
    public string ExpiryHint => Int(_expiryMonths) != 0
        ? $"Points expire {Int(_expiryMonths)} month{(Int(_expiryMonths) != 1 ? "s" : "")} after being earned."
        : "Points never expire.";

    private void Hints()
    {
        OnPropertyChanged(nameof(EarnRateHint));
        OnPropertyChanged(nameof(PointsPerPesoHint));
        OnPropertyChanged(nameof(MinRedeemHint));
        OnPropertyChanged(nameof(MaxPerTxnHint));
        OnPropertyChanged(nameof(ExpiryHint));
    }

    private string _formError = "";
    public string FormError
    {
        get => _formError;
        // The setter is private, so only Validate changes it; HasFormError is notified alongside
        // because it is derived.
        private set { if (SetProperty(ref _formError, value)) OnPropertyChanged(nameof(HasFormError)); }
    }

    public bool HasFormError => _formError.Length > 0;

    /// <summary>
    /// API errors show the server's message and any other exception shows fixed text. IsLoading is
    /// cleared in finally on every path.
    /// </summary>
    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";

        try
        {
            var config = await _api.GetLoyaltyConfigAsync();
            Seed(config);
            // MarkClean has to come after Seed so that the freshly loaded values are the clean
            // baseline.
            MarkClean();
        }
        catch (SeldarixApiException ex)
        {
            Error = ex.Message;
        }
        catch (System.Exception)
        {
            Error = "Couldn't reach the server to load the loyalty settings.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fields are assigned directly, skipping the setters and their per-field hint raises. The
    /// single empty-name notification at the end refreshes every binding, hints included. Earn rate
    /// is formatted "0.####", so 1.50 shows as "1.5".
    /// </summary>
    private void Seed(LoyaltyConfig c)
    {
        _isEnabled = c.IsEnabled;
        _earnRate = c.EarnRate.ToString("0.####", CultureInfo.InvariantCulture);
        _pointsPerPeso = c.PointsPerPeso.ToString(CultureInfo.InvariantCulture);
        _minRedeem = c.MinimumRedeemPoints.ToString(CultureInfo.InvariantCulture);
        _maxPerTxn = c.MaximumRedeemPerTransaction.ToString(CultureInfo.InvariantCulture);
        _expiryMonths = c.PointsExpiryMonths.ToString(CultureInfo.InvariantCulture);
        _earnFromPos = c.EarnFromPos;
        _earnFromOrders = c.EarnFromOrders;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The U+001F separator keeps adjacent fields from blurring together: "1","23" and "12","3"
    /// give different snapshots.
    /// </summary>
    protected override string Snapshot()
        => string.Join("\u001F", _isEnabled, _earnRate, _pointsPerPeso, _minRedeem,
            _maxPerTxn, _expiryMonths, _earnFromPos, _earnFromOrders);

    /// <summary>
    /// Relies on &amp;&amp; short-circuiting, so each out variable is only tested once its parse
    /// has run. A blank field fails TryParse and is invalid, even though the hints show blanks as
    /// 0.
    /// </summary>
    protected override bool Validate()
    {
        var valid = decimal.TryParse(EarnRate.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate)
                    && rate >= 0 && rate <= 99.9999m
                    && int.TryParse(PointsPerPeso.Trim(), out var ppp) && ppp >= 1
                    && int.TryParse(MinRedeem.Trim(), out var min) && min >= 0
                    && int.TryParse(MaxPerTxn.Trim(), out var max) && max >= 0
                    && int.TryParse(ExpiryMonths.Trim(), out var exp) && exp >= 0;

        // Cleared on success so a stale message disappears once the input is corrected.
        FormError = valid ? ""
            : "Check the numbers: earn rate 0–99.9999, points per ₱1 at least 1, and whole numbers of 0 or more elsewhere.";
        return valid;
    }

    /// <summary>
    /// Each Parse mirrors a check in Validate; text that Validate rejects would make these calls
    /// throw.
    /// </summary>
    protected override async Task SaveCoreAsync()
    {
        await _api.UpdateLoyaltyConfigAsync(new LoyaltyConfig
        {
            IsEnabled = IsEnabled,
            EarnRate = decimal.Parse(EarnRate.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture),
            PointsPerPeso = int.Parse(PointsPerPeso.Trim(), CultureInfo.InvariantCulture),
            MinimumRedeemPoints = int.Parse(MinRedeem.Trim(), CultureInfo.InvariantCulture),
            MaximumRedeemPerTransaction = int.Parse(MaxPerTxn.Trim(), CultureInfo.InvariantCulture),
            PointsExpiryMonths = int.Parse(ExpiryMonths.Trim(), CultureInfo.InvariantCulture),
            EarnFromPos = EarnFromPos,
            EarnFromOrders = EarnFromOrders,
        });

        // Reached only when the update call returns without throwing.
        Toast("Loyalty configuration saved.", ToastSeverity.Success);
    }
}
