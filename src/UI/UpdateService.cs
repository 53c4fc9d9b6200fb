using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace ClockifyTimer.UI;

// Velopack self-update from a static HTTPS feed. Only operates when running
// from the installed layout; dev runs (dotnet run) no-op.
public sealed class UpdateService
{
    public const string UpdateFeedUrl = "https://updates.example/releases";
    private readonly IUpdateSource _source;
    private readonly UpdateManager _mgr;

    public UpdateService()
    {
        _source = new SimpleWebSource(UpdateFeedUrl);
        // MUST allow downgrade so the change-version picker below can roll back to an older release.
        _mgr = new UpdateManager(_source,
            new UpdateOptions { AllowVersionDowngrade = true });
    }

    public bool IsInstalled => _mgr.IsInstalled;
    /// <summary>
    /// Uses the installed version first, then the assembly version to three parts, then "dev".
    /// </summary>
    public string CurrentVersion =>
        (_mgr.IsInstalled ? _mgr.CurrentVersion?.ToString() : null)
            ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "dev";

    // Returns null when there's no newer release (or when not installed).
    public async Task<UpdateInfo?> CheckAsync()
    {
        // Outside an installed layout the feed is never queried.
        if (!_mgr.IsInstalled) return null;
        return await _mgr.CheckForUpdatesAsync();
    }

    // Downloads then applies: the app closes, the installer swaps files in, and relaunches.
    //  - Only call after explicit user confirmation — restarting kills any running timer.
    public async Task DownloadAndApplyAsync(UpdateInfo update, Action<int>? progress = null)
    {
        // A null progress is replaced by a no-op so the download always has a callback.
        await _mgr.DownloadUpdatesAsync(update, progress ?? (_ => { }), CancellationToken.None);
        _mgr.ApplyUpdatesAndRestart(update.TargetFullRelease); // doesn't return
    }

    public static string TargetVersion(UpdateInfo update) => update.TargetFullRelease.Version.ToString();

    // All full installers in the feed for this OS channel, newest first.
    // Any exception (offline, no feed) → empty, so the caller can still offer a plain Update button.
    public async Task<IReadOnlyList<VelopackAsset>> GetAvailableVersionsAsync()
    {
        if (!_mgr.IsInstalled) return Array.Empty<VelopackAsset>();
        try
        {
            // Any OS other than Windows or macOS uses the linux channel. The names must match the
            // channels the feed is published under.
            var os = OperatingSystem.IsWindows() ? "win"
                   : OperatingSystem.IsMacOS() ? "osx" : "linux";
            var feed = await _source.GetReleaseFeed(NullVelopackLogger.Instance, _mgr.AppId, os);
            // Delta packages are skipped. Only full releases are offered as targets.
            return feed.Assets.Where(a => a.Type == VelopackAssetType.Full)
                       .OrderByDescending(a => a.Version).ToList();
        }
        catch
        {
            return Array.Empty<VelopackAsset>();
        }
    }

    // Downgrade/upgrade to a specific release in place, mirroring the stock update flow:
    // download, then hand the relaunch to Velopack.
    public async Task RollbackToAsync(VelopackAsset target, Action<int>? progress = null)
    {
        // Target older than current = downgrade; equal or newer = plain apply.
        var current = _mgr.CurrentVersion;
        // An unknown current version is treated as not a downgrade. For example, current 1.4.0
        // with target 1.3.2 compares below zero, so it is a downgrade.
        var isDowngrade = current != null && target.Version.CompareTo(current) < 0;
        var info = new UpdateInfo(target, isDowngrade);
        await _mgr.DownloadUpdatesAsync(info, progress ?? (_ => { }), CancellationToken.None);
        // The process is expected to exit here, so nothing after this line should be relied on.
        _mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }
}
