/*
 * Turns the API's subscription plan options into flat display rows and hosts the dialog that picks
 * one for checkout. PlanOptionRow.From builds one row per plan, and the constructor works out
 * every label up front (limits, modules, price, fee, start note, blockers), so bindings read only
 * top-level strings. PlanPickerDialogViewModel takes the finished rows and preselects the current
 * plan. It raises Confirmed with the chosen row only when that row is not blocked, and the cancel
 * command raises Cancelled.
 */
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Picklist rows are top-level strings (Win7 WPF4 gotcha: drilling a
/// model two levels in a DataTemplate wipes the whole selection). Derived
/// money/date/description strings are computed once here for the same reason.</summary>
public class PlanOptionRow
{
    public PlanOptionRow(SubscriptionPlanOption plan, string currentPlanId, DateTime? switchStartsAt = null)
    {
        Id = plan.Id;
        Name = plan.Name;
        Badge = plan.PricingBadge ?? "";
        // A plan counts as current if the API flags it or if its id matches the caller's current
        // plan id, so either source alone is enough.
        IsCurrent = plan.IsCurrent || plan.Id == currentPlanId;
        // The start note stays empty for the current plan or when no switch date is given;
        // otherwise the date is converted to local time and shown as abbreviated month, day and
        // four-digit year.
        StartsText = IsCurrent || switchStartsAt is not { } start ? ""
            : $"Starts {start.ToLocalTime():MMM d, yyyy}, when your current plan ends. Paid days are kept.";
        BlockedText = plan.Blockers.Count == 0 ? "" : "Can't switch: " + string.Join("; ", plan.Blockers);

        // A branch limit of 999 or more reads as unlimited, and a null product or customer cap
        // reads as unlimited. For example: 1 user · 3 branches · 5,000 products & batches ·
        // Unlimited customers.
        LimitsText = $"{plan.MaxUsers} {(plan.MaxUsers == 1 ? "user" : "users")} · "
            + $"{(plan.MaxBranches >= 999 ? "Unlimited branches" : $"{plan.MaxBranches} {(plan.MaxBranches == 1 ? "branch" : "branches")}")} · "
            + $"{(plan.MaxProducts is { } pr ? $"{pr:N0} products & batches" : "Unlimited products")} · "
            + $"{(plan.MaxCustomers is { } cu ? $"{cu:N0} customers" : "Unlimited customers")}";

        // Module keys with no label are dropped without notice, and the labels keep the plan's
        // module order.
        Modules = plan.Modules.Where(ModuleLabels.ContainsKey).Select(k => ModuleLabels[k]).ToList();
        ModulesText = string.Join(" · ", Modules);

        Amount = plan.RenewalAmount;
        // A duration of 365 days or more shows /yr and exactly 30 shows /mo; anything else spells
        // out the days, so 90 gives " / 90 days" and 31 lands in that last case too.
        var period = plan.PlanDurationDays >= 365 ? "/yr" : plan.PlanDurationDays == 30 ? "/mo" : $" / {plan.PlanDurationDays} days";
        PriceText = "₱" + Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + period;
        // The order total (subscription + processing fee) is the single figure
        // the cashier is charged and the PayMongo link carries.
        TotalAmount = plan.CheckoutTotal > 0 ? plan.CheckoutTotal : Amount;
        // The fee line is built only for a positive fee, and HasFee depends on this string being
        // non-empty.
        FeeText = plan.CheckoutFee > 0 ? "+ ₱" + plan.CheckoutFee.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " processing fee" : "";
    }

    public string Id { get; }
    public string Name { get; }
    public string Badge { get; }
    public bool HasBadge => Badge.Length > 0;
    public bool IsCurrent { get; }
    public string BlockedText { get; }
    /// <summary>Shown as the note instead of the (meaningless) term dates, and
    /// only the note: "Your current plan + Starts …" is self-contradictory.</summary>
    public string StartsText { get; }
    /// <summary>
    /// A blocked plan hides the start note, so only the blocker text explains why it can't be
    /// chosen.
    /// </summary>
    public bool HasStartsText => StartsText.Length > 0 && !IsBlocked;
    public bool IsBlocked => BlockedText.Length > 0;
    public string LimitsText { get; }
    public IReadOnlyList<string> Modules { get; }
    public string ModulesText { get; }
    public decimal Amount { get; }
    public string PriceText { get; }
    public decimal TotalAmount { get; }
    public string FeeText { get; }
    public bool HasFee => FeeText.Length > 0;

    public static List<PlanOptionRow> From(IEnumerable<SubscriptionPlanOption> plans, string currentPlanId, DateTime? switchStartsAt = null)
        => plans.Select(p => new PlanOptionRow(p, currentPlanId, switchStartsAt)).ToList();

    private static readonly Dictionary<string, string> ModuleLabels = new()
    {
        ["orders"] = "Sales Orders", ["quotations"] = "Quotations", ["invoices"] = "Invoicing",
        ["credit_notes"] = "Credit Notes", ["customers"] = "Customers", ["purchasing"] = "Purchasing",
        ["inventory"] = "Inventory", ["expenses"] = "Expenses", ["reports"] = "Reports",
        ["pos"] = "Point of Sale", ["pharmacy"] = "Pharmacy",
        ["animal_bite_center"] = "Animal Bite Center", ["distribution"] = "Distribution", ["loyalty"] = "Loyalty",
    };
}

public class PlanPickerDialogViewModel : ViewModelBase
{
    public Action<PlanOptionRow>? Confirmed;
    public Action? Cancelled;

    public PlanPickerDialogViewModel(IReadOnlyList<PlanOptionRow> plans)
    {
        Plans = plans;
        // Preselects the first current row. If no row is current, nothing is selected and Confirm
        // stays disabled until the user picks one.
        _selected = plans.FirstOrDefault(p => p.IsCurrent);

        // CanExecute needs a selection that is not blocked; the execute body itself checks only
        // for null.
        ConfirmCommand = new RelayCommand(_ =>
        {
            if (Selected is { } plan) Confirmed?.Invoke(plan);
        }, _ => Selected is { IsBlocked: false });
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public IReadOnlyList<PlanOptionRow> Plans { get; }

    private PlanOptionRow? _selected;

    public PlanOptionRow? Selected
    {
        get => _selected;
        set
        {
            if (!SetProperty(ref _selected, value)) return;
            OnPropertyChanged(nameof(ConfirmText));
            // Command availability depends on Selected, so WPF is asked to re-query command states
            // after each change.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The button label shows the checkout total with the fee included, not the renewal amount.
    /// </summary>
    public string ConfirmText => Selected is { } plan ? $"Continue to payment · ₱{plan.TotalAmount:N2}" : "Continue to payment";

    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }
}
