/*
 * Shows which modules the tenant's plan unlocks, attaches AI scan usage to the scanner module, and
 * hosts a contact-sales form as a dialog. LoadAsync fetches modules first and then usage in its
 * own try; a failed usage call only leaves usage out. Each module becomes a read-only
 * ModuleRowViewModel. ContactSalesCommand builds a ContactSupportViewModel exposed through
 * ActiveDialog, and that form's Cancelled and Sent callbacks set it back to null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

//
// Settings → Modules — what the terminal unlocks for this tenant:
// plan-module access, AI scan usage (this period + recent history), and a
// contact-sales path for upgrading.
//
public class ModulesTabViewModel : SettingsTabBase, IDialogHost
{
    /// <summary>
    /// Compared with remaining scans to pick the bar colour: 5 or fewer is red, 6–20 amber, more
    /// than 20 green.
    /// </summary>
    private const int LowScansThreshold = 5;
    private const int WarnScansThreshold = 20;

    private readonly SeldarixApiClient _api;
    private readonly ISettingsService _settings;
    private readonly Action<string, ToastSeverity> _toast;

    public ObservableCollection<ModuleRowViewModel> Modules { get; } = new();

    private string _planName = "";
    public string PlanName
    {
        get => _planName;
        private set { if (SetProperty(ref _planName, value)) OnPropertyChanged(nameof(HasPlan)); }
    }

    public bool HasPlan => _planName.Length > 0;

    private bool _isTrial;
    public bool IsTrial
    {
        get => _isTrial;
        private set => SetProperty(ref _isTrial, value);
    }

    private bool _showUpgrade;
    public bool ShowUpgrade
    {
        get => _showUpgrade;
        private set => SetProperty(ref _showUpgrade, value);
    }

    private ContactSupportViewModel? _contactForm;
    public object? ActiveDialog => _contactForm;

    public ICommand ContactSalesCommand { get; }

    public ModulesTabViewModel(SeldarixApiClient api, ISettingsService settings, Action<string, ToastSeverity> toast)
    {
        _api = api;
        _settings = settings;
        _toast = toast;
        ContactSalesCommand = new RelayCommand(_ => OpenContactForm());
    }

    /// <summary>
    /// ActiveDialog has no setter of its own, so every change to the form must go through here to
    /// raise its notification.
    /// </summary>
    private void SetContactForm(ContactSupportViewModel? vm)
    {
        _contactForm = vm;
        OnPropertyChanged(nameof(ActiveDialog));
    }

    /// <summary>
    /// Any form already open is replaced. The three fixed strings are passed to the form unchanged.
    /// </summary>
    private void OpenContactForm()
    {
        var vm = new ContactSupportViewModel(
            _api, _settings,
            "module_upgrade",
            "Module upgrade request",
            "Settings → Modules");
        vm.Cancelled = () => SetContactForm(null);
        // Sending closes the form and shows whatever message the form passes back as a success
        // toast.
        vm.Sent = message =>
        {
            SetContactForm(null);
            _toast(message, ToastSeverity.Success);
        };
        SetContactForm(vm);
    }

    public override string Title => "Modules";

    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";

        try
        {
            var modules = await _api.GetTenantModulesAsync();

            // Usage is optional — a failure just hides the usage section.
            ScanUsage? usage = null;
            // The bare catch swallows any failure and leaves usage null, so no row gets a usage
            // section.
            try { usage = await _api.GetScanUsageAsync(); } catch { }

            PlanName = modules.Plan?.Name ?? "";
            IsTrial = modules.IsTrial;
            // The upgrade path appears only for non-trial tenants with at least one module outside
            // their plan.
            ShowUpgrade = !modules.IsTrial && modules.Data.Any(m => !m.InPlan);

            // The rows are cleared only after both calls have returned, so a failed module fetch
            // leaves the previous rows in place.
            Modules.Clear();
            foreach (var module in modules.Data)
            {
                // Only the enabled module keyed "ai_scanner" receives usage; every other row gets
                // null.
                Modules.Add(new ModuleRowViewModel(
                    module,
                    usage is not null && module.Key == "ai_scanner" && module.IsEnabled ? usage : null));
            }
        }
        catch (SeldarixApiException ex)
        {
            Error = ex.Message;
        }
        catch (Exception)
        {
            Error = "Couldn't reach the server to load the modules.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// An immutable row; when usage is null every usage member keeps its default. History drops the
    /// first entry of usage.History and labels each remaining period by PeriodLabel, or by Period
    /// when that is null.
    /// </summary>
    public class ModuleRowViewModel
    {
        public ModuleRowViewModel(TenantModuleInfo m, ScanUsage? usage)
        {
            Key = m.Key;
            Name = m.Name;
            Description = m.Description ?? "";
            IsEnabled = m.IsEnabled;
            HasOverride = m.HasOverride;
            // Shown only for modules that are both outside the plan and disabled.
            ShowNotInPlan = !m.InPlan && !m.IsEnabled;

            if (usage is null)
            {
                return;
            }

            HasUsage = true;
            UsageTitle = "Usage this month" + (string.IsNullOrEmpty(usage.PeriodLabel) ? "" : $" ({usage.PeriodLabel})");
            // A null Remaining counts as 0, so both the text and the colour treat it as none left.
            var remaining = usage.Remaining ?? 0;
            // A Limit of exactly 0 is treated as unlimited.
            IsUnlimited = usage.Limit == 0;
            UsedText = $"{usage.Used} scans used";
            RemainingText = $"{remaining} remaining";

            // Bar: used portion against the free portion.
            var limit = usage.Limit is > 0 ? usage.Limit.Value : 1;
            // The bar uses Limit when it is positive and 1 otherwise, and clamps Used to it. Limit
            // 100 with Used 30 gives weights 30 and 70; Used 120 gives 100 and 0. With Limit 0 or
            // null and Used 30, the weights are 1 and 0.
            UsedWeight = CustFmt.Weight(Math.Min(usage.Used, limit));
            FreeWeight = CustFmt.Weight(Math.Max(0, limit - usage.Used));

            // Remaining 3 → red, 12 → amber, 50 → green.
            BarToken = remaining <= LowScansThreshold ? "red" : remaining <= WarnScansThreshold ? "amber" : "green";
            ResetsText = string.IsNullOrEmpty(usage.ResetsIn) ? "" : $"Resets {usage.ResetsIn}";

            // Previous-period usage.
            History = usage.History.Skip(1).Select(h => new ScanHistoryRow(
                h.PeriodLabel ?? h.Period,
                $"{h.Count} scans")).ToList();
        }

        public string Key { get; }
        public string Name { get; }
        public string Description { get; }
        public bool IsEnabled { get; }
        public bool HasOverride { get; }
        public bool ShowNotInPlan { get; }

        public bool HasUsage { get; }
        public bool IsUnlimited { get; }
        /// <summary>
        /// True only when a usage section exists and the limit is not 0.
        /// </summary>
        public bool IsLimited => HasUsage && !IsUnlimited;
        public string UsageTitle { get; } = "";
        public string UsedText { get; } = "";
        public string RemainingText { get; } = "";
        public string BarToken { get; } = "green";
        public string ResetsText { get; } = "";
        public GridLength UsedWeight { get; }
        public GridLength FreeWeight { get; }
        public IReadOnlyList<ScanHistoryRow> History { get; } = [];
    }

    public sealed record ScanHistoryRow(string Label, string CountText);
}
