/*
 * Wraps Velopack's UpdateManager. A check downloads any newer release, remembers it as staged and
 * raises UpdateStaged; ApplyAndRestart installs that release and relaunches. The manager is
 * created on first use from the settings' feed URL and reused after that.
 */
using Velopack;

namespace Seldarix.Terminal.App.Services;

/// <summary>Checks the update feed, downloads and stages a new release, and applies it on restart.</summary>
public class UpdateService : IUpdateService
{
    private readonly ISettingsService _settings;
    private UpdateManager? _manager;
    private VelopackAsset? _staged;

    public UpdateService(ISettingsService settings) => _settings = settings;

    public string CurrentVersion => AppVersion.Current;
    public bool IsUpdatePending => _staged != null;
    public string? StagedVersion => _staged?.Version.ToString();
    public string? StagedNotes => _staged?.NotesMarkdown;

    public event Action? UpdateStaged;

    // Null when there is no feed or the app isn't an installed build, so nothing can be checked.
    private UpdateManager? Manager()
    {
        var feed = _settings.UpdateFeedUrl;
        if (string.IsNullOrWhiteSpace(feed)) return null;
        _manager ??= new UpdateManager(feed);
        return _manager.IsInstalled ? _manager : null;
    }

    public async Task<bool> CheckAndStageAsync(CancellationToken ct = default) =>
        await CheckForUpdatesAsync(ct) == UpdateCheckOutcome.Staged;

    public async Task<UpdateCheckOutcome> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        try
        {
            var manager = Manager();
            if (manager == null) return UpdateCheckOutcome.NotConfigured;
            var info = await manager.CheckForUpdatesAsync();
            if (info == null) return UpdateCheckOutcome.AlreadyCurrent;
            // A release already staged is reported as Staged again without a second download or a
            // second UpdateStaged event.
            if (_staged != null && _staged.Version == info.TargetFullRelease.Version)
                return UpdateCheckOutcome.Staged;
            await manager.DownloadUpdatesAsync(info, null, ct);
            _staged = info.TargetFullRelease;
            UpdateStaged?.Invoke();
            return UpdateCheckOutcome.Staged;
        }
        catch
        {
            // Any exception, from the check or from the download, becomes Failed, so callers such
            // as startup never see it thrown.
            return UpdateCheckOutcome.Failed;
        }
    }

    public void ApplyAndRestart()
    {
        // With nothing staged, or no usable manager, the app shuts down instead of restarting.
        var manager = Manager();
        if (manager != null && _staged != null)
            manager.ApplyUpdatesAndRestart(_staged);
        else
            System.Windows.Application.Current?.Shutdown();
    }
}
