namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Base for settings tabs. Subclasses provide a title. Tabs that own remote or
/// mutable settings override <see cref="LoadAsync" />; <see cref="EnsureActivatedAsync" />
/// guarantees exactly one activation per tab instance.
/// </summary>
public abstract class SettingsTabBase : ViewModelBase
{
    /// <summary>Tab header label.</summary>
    public abstract string Title { get; }

    /// <summary>Backing field for <see cref="Error" />; stays empty while the tab has no error.</summary>
    string _error = "";
    bool _activated;

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    bool _isSelected;

    public bool IsLoading { get => _isLoading; protected set => SetProperty(ref _isLoading, value); }
    bool _isLoading;

    /// <summary>
    /// User-facing error for the tab, empty when there is none. Every change notifies
    /// <see cref="HasError" /> so the tab's error banner shows and hides with the message.
    /// </summary>
    public string Error
    {
        get => _error;
        protected set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    /// <summary>True while <see cref="Error" /> holds a message — drives the tab's error banner visibility.</summary>
    public bool HasError => !string.IsNullOrEmpty(_error);

    /// <summary>Runs <see cref="LoadAsync" /> on first selection only; subsequent calls are no-ops.</summary>
    public async Task EnsureActivatedAsync()
    {
        if (_activated) return;
        // Set before the await, so a second selection during the first load does not start another
        // load. A failed load is not retried by selecting the tab again.
        _activated = true;
        await LoadAsync();
    }

    /// <summary>Loads remote or persisted tab data. Default is a no-op for device-only tabs.</summary>
    protected virtual Task LoadAsync() => Task.CompletedTask;
}

/// <summary>Printers tab — device-only.</summary>
public sealed class PrintersSettingsTab : SettingsTabBase
{
    public override string Title => "Printers";
}

/// <summary>Connection tab — device-only.</summary>
public sealed class ConnectionSettingsTab : SettingsTabBase
{
    public override string Title => "Connection";
}

/// <summary>Appearance tab — device-only.</summary>
public sealed class AppearanceSettingsTab : SettingsTabBase
{
    public override string Title => "Appearance";
}

/// <summary>About tab — device-only.</summary>
public sealed class AboutSettingsTab : SettingsTabBase
{
    public override string Title => "About";
}
