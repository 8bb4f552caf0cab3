/*
 * Turns the shared tenant settings snapshot into the Subscription tab's display text, flags and
 * command availability. Seed does the mapping and runs on first activation through LoadAsync and
 * again whenever the TenantSettingsSource raises Changed; LoadAsync also fetches payment history
 * separately and ignores its failure. Renew and a confirmed plan choice both go through
 * StartCheckoutAsync, which asks the API for a checkout URL and opens it in the browser, falling
 * back to the plan picker when the API reports that a plan is required. The plan picker and
 * contact form are child dialogs exposed through ActiveDialog and closed by their own callbacks.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Settings → Subscription. Renew opens the web app's checkout in the browser;
/// the payment is confirmed there.
/// </summary>
public class SubscriptionTabViewModel : SettingsTabBase, IDialogHost
{
    /// <summary>
    /// Renewal is offered once an active subscription has this many days or fewer left, and the
    /// days badge is marked urgent inside this window.
    /// </summary>
    const int SubRenewalWindowDays = 30;
    /// <summary>
    /// A trial with 1 to 3 days left turns amber and gets an urgent badge; 4 days does not.
    /// </summary>
    const int TrialUrgentDays = 3;

    readonly SeldarixApiClient _api;
    readonly Services.ISettingsService _settings;
    readonly TenantSettingsSource _source;
    readonly Action<string, ToastSeverity> _toast;

    // Sub-dialogs presented over the shell. Renew itself opens the checkout
    // in the browser.
    ContactSupportViewModel? _contactForm;

    public SubscriptionTabViewModel(SeldarixApiClient api, Services.ISettingsService settings,
        TenantSettingsSource source, Action<string, ToastSeverity> toast)
    {
        _api = api; _settings = settings; _source = source; _toast = toast;
        // Every save or refresh through the shared source re-seeds this tab, so edits made in
        // other tabs show up here.
        _source.Changed += Seed;

        // CanRenew and IsPreparingCheckout are plain properties; Seed calls
        // CommandManager.InvalidateRequerySuggested so the buttons re-check them.
        RenewCommand = new AsyncRelayCommand(_ => RenewAsync(), _ => CanRenew && !IsPreparingCheckout);
        ChoosePlanCommand = new AsyncRelayCommand(_ => OpenPlanPickerAsync(), _ => !IsPreparingCheckout);
        ContactSalesCommand = new RelayCommand(_ => OpenContactForm());
    }

    PlanPickerDialogViewModel? _planPicker;

    /// <summary>
    /// The plan picker wins when both dialogs are set; SettingsViewModel re-reads this whenever the
    /// setters below raise the change.
    /// </summary>
    public object? ActiveDialog => (object?)_planPicker ?? _contactForm;

    void SetContactForm(ContactSupportViewModel? vm)
    {
        _contactForm = vm;
        OnPropertyChanged(nameof(ActiveDialog));
    }

    void SetPlanPicker(PlanPickerDialogViewModel? vm)
    {
        _planPicker = vm;
        OnPropertyChanged(nameof(ActiveDialog));
    }

    void OpenContactForm()
    {
        // The form closes itself through Cancelled or Sent; on Sent the returned message is shown
        // as a success toast.
        var vm = new ContactSupportViewModel(_api, _settings, "subscription",
            "Subscription inquiry", page: "Settings → Subscription");
        vm.Cancelled = () => SetContactForm(null);
        vm.Sent = message => {
            SetContactForm(null);
            _toast(message, ToastSeverity.Success);
        };
        SetContactForm(vm);
    }

    public override string Title => "Subscription";

    public ICommand RenewCommand { get; }
    public ICommand ContactSalesCommand { get; }
    public ICommand ChoosePlanCommand { get; }

    bool _isPreparingCheckout;
    public bool IsPreparingCheckout
    {
        get => _isPreparingCheckout;
        // RenewText is derived from this flag, so it is notified with it.
        private set { if (SetProperty(ref _isPreparingCheckout, value)) OnPropertyChanged(nameof(RenewText)); }
    }

    public string RenewText => IsPreparingCheckout ? "Preparing checkout…" : "Renew Subscription";

    public string StatusToken { get; private set; } = "accent";
    public string StatusLabel { get; private set; } = "";
    public string DaysText { get; private set; } = "";
    public string DaysCaption { get; private set; } = "";
    /// <summary>
    /// The Has* flags are computed from strings and are only refreshed by the blanket notification
    /// at the end of Seed.
    /// </summary>
    public bool HasDays => DaysText.Length > 0;
    public bool IsDaysUrgent { get; private set; }
    public string PlanLine { get; private set; } = "";
    public string DateLine { get; private set; } = "";
    public bool HasPlanLine => PlanLine.Length > 0;
    public bool HasDateLine => DateLine.Length > 0;
    public string AlertLine { get; private set; } = "";
    public bool HasAlertLine => AlertLine.Length > 0;
    public bool CanRenew { get; private set; }
    public bool ShowTrialCta { get; private set; }
    public bool CanChangePlan { get; private set; }
    public string RenewalBreakdown { get; private set; } = ""; // fee line
    public bool HasRenewalBreakdown => RenewalBreakdown.Length > 0;
    /// <summary>
    /// The dash is shown until Seed runs, and again whenever the source value is empty.
    /// </summary>
    public string OwnerEmail { get; private set; } = "—";
    public string AccountStatus { get; private set; } = "—";
    public string CurrentPlan { get; private set; } = "—";
    public ObservableCollection<PaymentRow> Payments { get; } = new();
    public bool HasPayments => Payments.Count > 0;

    protected override async Task LoadAsync()
    {
        // A failed GetAsync skips the payments fetch and lands in Error; API exceptions show their
        // own message, anything else a generic one.
        IsLoading = true; Error = "";
        try
        {
            Seed(await _source.GetAsync());

            // Payment history is secondary: a failed fetch shouldn't hide the status.
            try
            {
                var page = await _api.GetSubscriptionPaymentsAsync();
                Payments.Clear();
                // HasPayments is computed, so collection changes alone do not notify it.
                foreach (var p in page.Data) Payments.Add(new PaymentRow(p));
                OnPropertyChanged(nameof(HasPayments));
            }
            catch (Exception) { /* history is optional */ }
        }
        catch (SeldarixApiException ex) { Error = ex.Message; }
        catch (Exception) { Error = "Couldn't reach the server to load the subscription."; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Converted to local time and formatted with the invariant culture, so month names stay
    /// English whatever the machine's culture.
    /// </summary>
    static string LongDate(DateTime d) => d.ToLocalTime().ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Days(1) gives "1 day", Days(0) gives "0 days".
    /// </summary>
    static string Days(int n) => $"{n} {(n == 1 ? "day" : "days")}";

    void Seed(TenantSettings s)
    {
        var now = DateTime.UtcNow;
        var status = s.Status ?? "trial";
        // Ceiling rounds partial days up: 2.1 days left gives 3, 0.5 gives 1, and a time already
        // past gives 0 or less, which counts as ended.
        int? trialDays = s.TrialEndsAt is { } te ? (int)Math.Ceiling((te.ToUniversalTime() - now).TotalDays) : null;
        var trialEnded = trialDays is <= 0;
        var trialUrgent = trialDays is > 0 and <= TrialUrgentDays && !trialEnded;
        int? subDays = s.SubscriptionEndsAt is { } se ? (int)Math.Ceiling((se.ToUniversalTime() - now).TotalDays) : null;
        // Only true inside the renewal window: 12 days is true, 45 is false, 0 or less is false.
        var subActive = subDays is > 0 and <= SubRenewalWindowDays;
        var subEnded = status is "past_due" or "expired";
        // The server still says active but the paid period is over.
        var graceEnded = status == "active" && subDays is <= 0;

        // A missing status was already mapped to "trial", and any unrecognised status also gets
        // the trial label.
        StatusLabel = status switch {
            "active" => "Active Subscription",
            "trial_expired" => "Trial Expired",
            "past_due" or "expired" => "Subscription Expired",
            _ => "14-Day Free Trial",
        };
        // Checked in order: active with 2 days left is green, active with -2 days is red, a trial
        // with 2 days is amber.
        StatusToken = (status == "active" && !graceEnded) ? "green"
            : subEnded || graceEnded || status == "trial_expired" ? "red"
            : trialUrgent ? "amber"
            : "accent";
        // Cleared on every seed so lines from an earlier snapshot don't survive a status change.
        DaysText = DaysCaption = PlanLine = DateLine = AlertLine = "";
        IsDaysUrgent = false;

        // A trial without an end date shows no days, date or alert line.
        if (status == "trial" && s.TrialEndsAt is { } trial)
        {
            if (trialEnded)
            {
                AlertLine = "Your trial ended on " + LongDate(trial);
            }
            else
            {
                DaysText = Days(trialDays!.Value);
                DaysCaption = "remaining";
                IsDaysUrgent = trialUrgent;
                DateLine = "Trial expires on " + LongDate(trial);
            }
        }
        else if (status == "active")
        {
            PlanLine = "Plan: " + s.Plan;
            if (subDays is > 0)
            {
                DaysText = Days(subDays.Value);
                DaysCaption = "until renewal";
                IsDaysUrgent = subActive;
            }
            if (s.SubscriptionEndsAt is { } ends)
            {
                if (graceEnded)
                    AlertLine = $"Your subscription period ended on {LongDate(ends)}. Renew now to keep full access.";
                else
                    DateLine = "Renews on " + LongDate(ends);
            }
        }
        else if (subEnded)
        {
            // For plan "pro" with no end date this gives "Your pro subscription has ended. Renew
            // now to restore full access."
            var plan = string.IsNullOrEmpty(s.Plan) ? "" : $"{s.Plan} ";
            var when = s.SubscriptionEndsAt is { } ends ? $" ended on {LongDate(ends)}" : " has ended";
            AlertLine = $"Your {plan}subscription{when}. Renew now to restore full access.";
        }

        var pending = s.PendingPlan;

        // Blocked while a plan switch is pending; otherwise active with 30 or fewer days,
        // including a past end date, or past_due/expired. An active status with no end date leaves
        // subDays null and does not qualify.
        CanRenew = pending is null
            && ((status == "active" && subDays is <= SubRenewalWindowDays) || subEnded);
        ShowTrialCta = status is "trial" or "trial_expired";
        CanChangePlan = s.CanChangePlan && pending is null && (status == "active" || subEnded);
        _currentPlanId = s.PlanId;
        // The switch start date handed to the picker is kept only while the current period still
        // has days left.
        _switchStartsAt = (status == "active" && subDays is not null && subDays > 0) ? s.SubscriptionEndsAt : null;
        // A pending switch replaces any date line set above.
        if (pending is not null && s.SubscriptionEndsAt is { } sw)
            DateLine = $"Switching to {pending.Name} on {LongDate(sw)}. Already paid; your current plan stays active until then.";
        // Needs a positive fee plus both amount and total; a plan amount of 1000 with a fee of 30
        // and total of 1030 shows all three as money.
        RenewalBreakdown = s.RenewalFee is > 0 && s.RenewalAmount is { } ra && s.RenewalTotal is { } total
            ? $"{CustFmt.Money(ra)} plan + {CustFmt.Money(s.RenewalFee)} payment processing fee = {CustFmt.Money(total)}"
            : "";
        OwnerEmail = string.IsNullOrEmpty(s.OwnerEmail) ? "—" : s.OwnerEmail!;
        AccountStatus = string.IsNullOrEmpty(s.Status) ? "—" : Capitalize(s.Status!);
        CurrentPlan = string.IsNullOrEmpty(s.Plan) ? "—" : Capitalize(s.Plan!);
        // An empty property name notifies every property at once, including the computed Has*
        // flags.
        OnPropertyChanged(string.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Only the first character changes: "past_due" becomes "Past_due".
    /// </summary>
    static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);

    Task RenewAsync() => StartCheckoutAsync(null);

    async Task StartCheckoutAsync(string? planId)
    {
        IsPreparingCheckout = true;
        try
        {
            var result = await _api.CreateRenewalCheckoutAsync(planId);
            // UseShellExecute lets the OS open the URL in the default browser.
            Process.Start(new ProcessStartInfo(result.CheckoutUrl) { UseShellExecute = true });
            _toast("Checkout opened in your browser. The payment is confirmed on the web app when you finish.", ToastSeverity.Info);
        }
        catch (SeldarixApiException ex) when (ex.IsPlanRequired && planId == null)
        {
            // Trial/expired owners have no current plan — choose one first.
            IsPreparingCheckout = false;
            // The flag is cleared before the picker runs because the picker sets and clears it
            // itself. Requiring planId to be null means a plan-required error after a plan was
            // chosen falls to the generic toast instead of reopening the picker.
            await OpenPlanPickerAsync();
        }
        catch (SeldarixApiException ex) { _toast(ex.Message, ToastSeverity.Error); }
        catch (Exception) { _toast("Failed to start renewal payment.", ToastSeverity.Error); }
        finally { IsPreparingCheckout = false; }
    }

    string? _currentPlanId;
    DateTime? _switchStartsAt;

    async Task OpenPlanPickerAsync()
    {
        IsPreparingCheckout = true;
        List<SubscriptionPlanOption> plans;
        try
        {
            // The flag disables both commands during the fetch; finally clears it before the
            // dialog opens, including on the early returns.
            plans = await _api.GetSubscriptionPlanOptionsAsync();
        }
        catch (SeldarixApiException ex) { _toast(ex.Message, ToastSeverity.Error); return; }
        catch (Exception) { _toast("Couldn't load the available plans.", ToastSeverity.Error); return; }
        finally { IsPreparingCheckout = false; }

        if (plans.Count == 0)
        {
            _toast("No plans are open for self-service right now. Use Contact Sales to subscribe.", ToastSeverity.Info);
            return;
        }
        // Passes the current plan and switch date captured by the latest Seed.
        var picker = new PlanPickerDialogViewModel(PlanOptionRow.From(plans, _currentPlanId, _switchStartsAt));
        picker.Cancelled = () => SetPlanPicker(null);
        picker.Confirmed = row => {
            SetPlanPicker(null);
            // The picker closes first; checkout runs without being awaited and reports its own
            // errors as toasts.
            _ = StartCheckoutAsync(row.Id);
        };
        SetPlanPicker(picker);
    }

    /// <summary>
    /// Codes not listed are shown as sent by the server.
    /// </summary>
    static readonly Dictionary<string, string> MethodLabels = new() {
        ["qrph"] = "QR Ph", ["gcash"] = "GCash", ["paymaya"] = "Maya", ["card"] = "Card",
    };

    public class PaymentRow
    {
        public PaymentRow(SubscriptionPayment p)
        {
            // TotalAmount is used when present, falling back to Amount.
            AmountText = CustFmt.Money(p.TotalAmount ?? p.Amount);
            // With no plan and a fee of 25 this reads " · Plan renewal · incl. " plus the
            // formatted fee and " fee".
            PlanText = " · " + (p.Plan?.Name ?? "Plan renewal")
                + (p.FeeAmount > 0 ? " · incl. " + CustFmt.Money(p.FeeAmount) + " fee" : "");
            // PaidAt is used when present, otherwise CreatedAt.
            DateText = CustFmt.Date(p.PaidAt ?? p.CreatedAt)
                + (p.PeriodEnd is { } pe ? " · valid until " + CustFmt.Date(pe) : "");
            MethodLabel = p.PaymentMethod is null ? "" : MethodLabels.GetValueOrDefault(p.PaymentMethod, p.PaymentMethod);
            // The raw status doubles as the style token; only the label is capitalized.
            StatusToken = p.Status;
            StatusLabel = Capitalize(p.Status);
        }

        public string AmountText { get; }
        public string PlanText { get; }
        public string DateText { get; }
        public string MethodLabel { get; }
        public bool HasMethod => MethodLabel.Length > 0;
        public string StatusToken { get; }
        public string StatusLabel { get; }
    }
}
