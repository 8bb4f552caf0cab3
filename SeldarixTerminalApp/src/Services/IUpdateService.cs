namespace Seldarix.Terminal.App.Services;

public interface IUpdateService
{
    /// <summary>
    /// The running app's version, not the staged one.
    /// </summary>
    string CurrentVersion { get; }

    /// <summary>True once an update has been downloaded and staged.</summary>
    bool IsUpdatePending { get; }

    /// <summary>Version of the staged-but-not-yet-applied update, or null when
    /// <see cref="IsUpdatePending"/> is false.</summary>
    string? StagedVersion { get; }

    /// <summary>Release notes of the staged-but-not-yet-applied update (may be null/empty).
    /// Null when <see cref="IsUpdatePending"/> is false.</summary>
    string? StagedNotes { get; }

    /// <summary>Fires when a newly-staged update becomes known.</summary>
    event Action? UpdateStaged;

    /// <summary>Silent check that downloads and stages an available update.</summary>
    Task<bool> CheckAndStageAsync(CancellationToken ct = default);

    /// <summary>Explicit/manual check; the result is reported as an <see cref="UpdateCheckOutcome"/>.</summary>
    Task<UpdateCheckOutcome> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>Restarts the app, applying the staged update if one exists.</summary>
    void ApplyAndRestart();
}

/// <summary>
/// NotConfigured is kept apart from Failed so a missing feed URL is not reported as an error.
/// </summary>
public enum UpdateCheckOutcome { Staged, AlreadyCurrent, NotConfigured, Failed }
