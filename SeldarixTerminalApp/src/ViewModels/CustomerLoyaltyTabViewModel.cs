/*
 * Loads a customer's loyalty account and the first page of its point transactions through the API
 * client and turns them into display strings for the tab to bind to. It also hosts an adjust
 * dialog that is gated by the "loyalty.adjust" permission. LoadAsync fills the summary fields
 * first, then rebuilds the transaction rows, and raises change notifications for all of them in
 * one pass at the end. When the service returns no account, only HasData is reset. Opening the
 * adjust dialog hands it the cached numeric balance. A successful apply closes the dialog, reloads
 * the tab and raises a success toast.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Loyalty tab — balance + points history. Mapped settings; permission for adjust.</summary>
public class CustomerLoyaltyTabViewModel : CustomerTabBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly string _customerId;
    private readonly Action<string, ToastSeverity>? _notify;
    private decimal _balance;
    /// <summary>
    /// Raw balance from the last successful load, kept beside the formatted BalanceText so the
    /// adjust dialog receives a decimal rather than display text.
    /// </summary>
    private AdjustLoyaltyViewModel? _adjust;

    public object? ActiveDialog => _adjust;

    public CustomerLoyaltyTabViewModel(SeldarixApiClient api, ApiUser user, string customerId,
        Action<string, ToastSeverity>? notify = null)
    {
        _api = api; _user = user; _customerId = customerId; _notify = notify;
        // Both conditions are plain properties that raise no command event, so the adjust button
        // re-evaluates only when WPF re-queries, which LoadAsync forces in its finally block.
        AdjustCommand = new RelayCommand(_ => OpenAdjust(), _ => CanAdjust && HasData);
    }

    public override string Title => "Loyalty";
    public bool CanAdjust => _user.HasPermission("loyalty.adjust");
    public ICommand AdjustCommand { get; }
    public bool HasData { get; private set; }
    public string BalanceText { get; private set; } = "0";
    public string PesoValue { get; private set; } = "₱0.00";
    public string TotalEarned { get; private set; } = "0";
    public string TotalRedeemed { get; private set; } = "0";
    public bool CanRedeem { get; private set; }
    public string MinRedeemText { get; private set; } = "0";
    public string EarnRateText { get; private set; } = "";
    public string RedemptionText { get; private set; } = "";
    public ObservableCollection<LoyaltyTxnRow> Transactions { get; } = new();
    public bool IsEmptyTransactions => Transactions.Count == 0;

    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";
        try
        {
            var summary = await _api.GetLoyaltyAsync(_customerId);
            var account = summary.Loyalty;
            // With no account, the other display fields keep whatever the previous load set; only
            // HasData changes, which hides the data and disables adjusting.
            if (account is null)
            {
                HasData = false;
                OnPropertyChanged(nameof(HasData));
                return;
            }
            HasData = true;
            _balance = account.Balance;
            BalanceText = CustFmt.Points(account.Balance);
            PesoValue = CustFmt.Money(account.PesoEquivalent) + " value";
            TotalEarned = CustFmt.Points(account.TotalEarned);
            TotalRedeemed = CustFmt.Points(account.TotalRedeemed);
            CanRedeem = account.CanRedeem;
            MinRedeemText = "Min: " + CustFmt.Points(account.MinimumRedeemPoints) + " pts";
            EarnRateText = $"Earn rate: {account.EarnRate} pts / ₱1";
            RedemptionText = $"Redemption: {account.PointsPerPeso} pts = ₱1";

            // Fetched only after the summary succeeds, and only page 1 with 15 rows, so older
            // transactions never appear on this tab.
            var txns = await _api.GetLoyaltyTransactionsAsync(_customerId, 1, 15);
            Transactions.Clear();
            foreach (var t in txns.Data) Transactions.Add(new LoyaltyTxnRow(t));

            // The display setters are plain auto-properties, so every one the view binds to must
            // be in this list or it will not refresh. IsEmptyTransactions is included because it
            // is computed from Transactions.Count.
            foreach (var p in new[] { nameof(HasData), nameof(BalanceText), nameof(PesoValue), nameof(TotalEarned),
                         nameof(TotalRedeemed), nameof(CanRedeem), nameof(MinRedeemText), nameof(EarnRateText),
                         nameof(RedemptionText), nameof(IsEmptyTransactions) })
                OnPropertyChanged(p);
        }
        catch (SeldarixApiException ex) { Error = ex.Message; }
        catch (Exception) { Error = "Couldn't load loyalty points."; }
        finally { IsLoading = false; CommandManager.InvalidateRequerySuggested(); }
    }

    public AdjustLoyaltyViewModel? Adjust
    {
        get => _adjust;
        // ActiveDialog reads _adjust, so it is notified whenever the dialog changes.
        private set { if (SetProperty(ref _adjust, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    private void OpenAdjust()
    {
        var vm = new AdjustLoyaltyViewModel(_api, _customerId, _balance);
        vm.Cancelled = () => { Adjust = null; };
        // The dialog is cleared before reloading so the overlay closes at once, and the toast is
        // raised only after the reload has finished.
        vm.Applied = async () =>
        {
            Adjust = null;
            await ReloadAsync();
            _notify?.Invoke("Loyalty points adjusted.", ToastSeverity.Success);
        };
        Adjust = vm;
    }
}

/// Loyalty ledger row — mapped once from the DTO.
public class LoyaltyTxnRow
{
    public LoyaltyTxnRow(LoyaltyTransaction t)
    {
        // Upper-cases only the first character, so "earn" becomes "Earn"; a null or empty type
        // gives an empty label.
        TypeLabel = string.IsNullOrEmpty(t.Type ?? "")
            ? ""
            : char.ToUpperInvariant(t.Type![0]) + t.Type[1..];
        Type = t.Type ?? "";
        Date = CustFmt.DateTime(t.TransactedAt);
        Description = t.Description ?? "";
        var by = t.PerformedBy;
        // The "By" line appears only when the performer has a non-blank full name, and HasBy
        // follows directly from that text.
        By = by is not null && !string.IsNullOrWhiteSpace(by.FullName) ? "By " + by.FullName : "";
        HasBy = !string.IsNullOrEmpty(By);
        // Zero counts as positive, so a 0-point entry has IsPositive true and gets the "+" prefix.
        IsPositive = t.Points >= 0m;
        PointsText = (t.Points >= 0m ? "+" : "") + CustFmt.Points(t.Points) + " pts";
        BalanceAfter = "Balance: " + CustFmt.Points(t.BalanceAfter);
    }

    public string TypeLabel { get; }
    public string Type { get; }
    public string Date { get; }
    public string Description { get; }
    public string By { get; }
    public bool HasBy { get; }
    public bool IsPositive { get; }
    public string PointsText { get; }
    public string BalanceAfter { get; }
}
