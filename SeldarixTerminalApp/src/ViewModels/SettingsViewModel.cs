using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.App.Controls;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Owns the settings dialog tabs. Tabs are a collection, so new tabs can be added
/// without changing the dialog binding surface.
/// </summary>
public class SettingsViewModel : ViewModelBase, IDialogHost
{
    public ObservableCollection<SettingsTabBase> Tabs { get; } = new();
    public DeviceSettingsViewModel Device { get; }
    DispatcherTimer? _toastTimer;
    SettingsTabBase? _selectedTab;

    /// <summary>The bottom-sheet dialog to present: the selected tab's own child
    /// (e.g. a subscription's Contact Sales form), or null.</summary>
    public object? ActiveDialog => (SelectedTab as IDialogHost)?.ActiveDialog;

    public SettingsViewModel(SeldarixApiClient api, ApiUser user, ISettingsService settings,
        DeviceSettingsViewModel device)
    {
        Device = device;
        // Preprinted invoices follow the tenant's module flag.
        Device.HasPreprintedInvoice = user.Modules.TryGetValue("preprinted_invoice", out var pre) && pre;
        // Device messages use the default Info severity.
        Device.Notify = message => ShowToast(message);
        // A status message present at construction surfaces as a warning toast.
        if (Device.StatusMessage.Length > 0) ShowToast(Device.StatusMessage, ToastSeverity.Warning);
        SelectTabCommand = new RelayCommand(p => SelectTab(p as SettingsTabBase));
        var canManage = user.HasPermission("settings.manage");
        var settingsSource = new TenantSettingsSource(api, settings);
        var preferences = new PreferencesTabViewModel(api, user, settingsSource, ShowToast);

        // Users with settings.manage get every network-backed tab; others only get preferences.
        if (canManage)
        {
            // The company, branding, preferences and printout tabs share one settings source, so a
            // single GET serves them all and a save in one updates the others.
            Tabs.Add(new CompanyProfileTabViewModel(settingsSource, ShowToast));
            Tabs.Add(new BrandingTabViewModel(api, settingsSource, ShowToast));
            // The same preferences instance is used in both branches, so it sits at a different
            // position depending on the user's rights.
            Tabs.Add(preferences);
            Tabs.Add(new PrintoutTabViewModel(settingsSource, device, ShowToast));
            Tabs.Add(new ModulesTabViewModel(api, settings, ShowToast));
            if (user.HasModule("loyalty"))
                Tabs.Add(new LoyaltyTabViewModel(api, ShowToast));
            Tabs.Add(new SubscriptionTabViewModel(api, settings, settingsSource, ShowToast));
        }
        else
        {
            Tabs.Add(preferences);
        }
        Tabs.Add(new PrintersSettingsTab());
        Tabs.Add(new ConnectionSettingsTab());
        Tabs.Add(new AppearanceSettingsTab());
        Tabs.Add(new AboutSettingsTab());
        // The first tab loads right away: Company Profile for managers, Preferences for everyone
        // else.
        SelectTab(Tabs[0]);
    }

    public SettingsTabBase? SelectedTab
    {
        get => _selectedTab;
        private set
        {
            var previous = _selectedTab;
            // Reselecting the same tab returns early, so its handler is never attached twice.
            if (!SetProperty(ref _selectedTab, value)) return;
            // The previous tab's handler is removed so a hidden tab's sheet can't raise
            // ActiveDialog.
            if (previous != null) previous.PropertyChanged -= OnSelectedTabPropertyChanged;
            if (value != null) value.PropertyChanged += OnSelectedTabPropertyChanged;
            OnPropertyChanged(nameof(ActiveDialog));
        }
    }
    public ICommand SelectTabCommand { get; }

    void OnSelectedTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ActiveDialog)) OnPropertyChanged(nameof(ActiveDialog));
    }

    void SelectTab(SettingsTabBase? tab)
    {
        if (tab == null) return;
        // Exactly one tab is marked selected, compared by reference.
        foreach (var item in Tabs) item.IsSelected = ReferenceEquals(item, tab);
        SelectedTab = tab;
        // Fire-and-forget; each tab reports load failures through its own Error.
        _ = tab.EnsureActivatedAsync();
    }

    public void Dispose()
    {
        Device.Dispose();
    }

    string _toastMessage = "";
    ToastSeverity _toastSeverity = ToastSeverity.Info;
    public string ToastMessage { get => _toastMessage; set => SetProperty(ref _toastMessage, value); }
    public ToastSeverity ToastSeverity { get => _toastSeverity; private set => SetProperty(ref _toastSeverity, value); }

    void ShowToast(string message, ToastSeverity severity = ToastSeverity.Info)
    {
        ToastSeverity = severity;
        ToastMessage = message;
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Removing the handler before adding it keeps exactly one Tick handler across repeated
        // toasts.
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        // Stop then Start resets the countdown, so every new toast gets the full 4 seconds.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    void OnToastTick(object? sender, EventArgs e)
    {
        _toastTimer?.Stop();
        ToastMessage = "";
    }
}

/// <summary>
/// Shared tenant settings snapshot: the settings tabs bind one GET response.
/// Whichever tab loads first performs the request; a failed request is retried on the next call.
/// PUT responses replace that snapshot, refresh the tenant preferences cache, and notify settings tabs.
/// </summary>
public sealed class TenantSettingsSource
{
    readonly SeldarixApiClient _api;
    readonly ISettingsService _settings;
    Task<TenantSettings>? _pending;

    public TenantSettingsSource(SeldarixApiClient api, ISettingsService settings)
    {
        _api = api; _settings = settings;
    }

    public event Action<TenantSettings>? Changed;

    public async Task<TenantSettings> GetAsync()
    {
        // Callers that arrive together share one in-flight request instead of each sending a GET.
        _pending ??= _api.GetTenantSettingsAsync();
        try
        {
            return await _pending;
        }
        catch
        {
            // A failed task is dropped so the next caller retries, while the current caller still
            // gets the exception.
            _pending = null;
            throw;
        }
    }

    /// <summary>Partial PUT; replaces the cached settings and tenant preferences with the response.</summary>
    public async Task<TenantSettings> SaveAsync(object payload)
    {
        var saved = await _api.UpdateTenantSettingsAsync(payload);
        Replace(saved);
        return saved;
    }

    /// <summary>Re-reads the single tenant settings document (GET), replacing the cache.</summary>
    public async Task<TenantSettings> RefreshAsync()
    {
        var loaded = await _api.GetTenantSettingsAsync();
        Replace(loaded);
        return loaded;
    }

    void Replace(TenantSettings settings)
    {
        // Stored as a finished task, so later GetAsync calls return this response without a
        // request.
        _pending = Task.FromResult(settings);
        _settings.ApplyTenantPreferences(settings.ToApiTenant());
        // Subscribers run synchronously on the calling thread, after the preferences cache has
        // been updated.
        Changed?.Invoke(settings);
    }
}
