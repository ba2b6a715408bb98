#if !MOBILE
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;
using Velopack.Logging;
using FMDbApp.Services.Pass;

namespace FMDbApp.Services;

/// <summary>
/// Keeps IxreVia current without a download page. The check runs once per
/// process, started from the splash page, and never shows a message or a
/// button of its own. It waits briefly so startup is never held on a slow
/// network, then checks and repeats on its own period until a new build is
/// downloaded. A build downloaded on a previous run is found by the first check
/// and reported as ready. The shell applies it by calling RestartToUpdate.
/// </summary>
public sealed class AppUpdateService
{
    static readonly TimeSpan FirstCheckAfter = TimeSpan.FromSeconds(20);
    static readonly TimeSpan CheckEvery = TimeSpan.FromHours(4);

    /// <summary>
    /// Environment variable that overrides the update feed: either an http
    /// URL or a folder path.
    /// </summary>
    public const string FeedVariable = "IXREVIA_UPDATE_FEED";

    /// <summary>
    /// The platform's default http release feed. The environment variable
    /// above overrides it.
    /// </summary>
    public static readonly string DefaultFeed = OperatingSystem.IsMacCatalyst()
        ? "https://updates.example/releases/mac"
        : "https://updates.example/releases/windows";

    readonly ILogger<AppUpdateService> _log;
    int _started;
    UpdateManager? _manager;
    VelopackAsset? _ready;

    public AppUpdateService(ILogger<AppUpdateService> log)
    {
        _log = log;
        BackroomClient.UpdateRequired += OnUpdateRequired;
    }

    /// <summary>
    /// Raised when a new build is downloaded and waiting, and when a server
    /// first refuses the build running now as too old, so the shell can offer
    /// a restart or explain the refusal.
    /// </summary>
    public event Action? UpdateReady;

    public bool UpdateRequired { get; private set; }
    public string? ReadyVersion { get; private set; }

    /// <summary>
    /// The version of this build, read from its own install by the same manager
    /// that checks for and applies the next one. Null for an unpackaged dev run.
    /// </summary>
    public string? InstalledVersion => Manager()?.CurrentVersion?.ToString();

    /// <summary>
    /// Start checking for updates. Safe to call more than once; only the first
    /// call does anything. Call it from the splash page so a slow or absent
    /// network never holds up startup.
    /// </summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        if (Manager() is null) return;   // dev run: nothing is installed to update
        _ = Task.Run(async () =>
        {
            await Task.Delay(FirstCheckAfter).ConfigureAwait(false);
            while (ReadyVersion is null)
            {
                await CheckAndDownloadAsync().ConfigureAwait(false);
                if (ReadyVersion is not null) break;
                await Task.Delay(CheckEvery).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// A server just refused this build because it is too old. The shell is
    /// told at once, and an update check starts right away instead of waiting
    /// for the next period.
    /// </summary>
    void OnUpdateRequired()
    {
        // Raised on every refusal; only the first one matters.
        if (UpdateRequired) return;
        UpdateRequired = true;
        _log.LogWarning("A server refused this version as too old; checking for an update now");
        // Tell the shell now: until a restart the user may be locked out with
        // nothing else to act on.
        UpdateReady?.Invoke();
        if (ReadyVersion is null && Manager() is not null) _ = Task.Run(CheckAndDownloadAsync);
    }

    /// <summary>Applies the downloaded build and relaunches.</summary>
    public void RestartToUpdate()
    {
        if (_manager is { } manager && _ready is { } asset)
        {
            _log.LogInformation("Restarting to apply update {Version}", asset.Version);
            manager.ApplyUpdatesAndRestart(asset);
        }
    }

    UpdateManager? Manager()
    {
        if (_manager is not null) return _manager;
        try
        {
            var configured = Environment.GetEnvironmentVariable(FeedVariable);
            var feed = string.IsNullOrEmpty(configured) ? DefaultFeed : configured.Trim();
            // A URL means an http update feed; anything else is a folder path.
            IUpdateSource source = Uri.TryCreate(feed, UriKind.Absolute, out var feedUri)
                && feedUri.Scheme is "http" or "https"
                ? new AnonymousSource(new SimpleWebSource(feedUri))
                : new SimpleFileSource(new DirectoryInfo(feed));
            var manager = new UpdateManager(source);
            return manager.IsInstalled ? _manager = manager : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Update manager could not start");
            return null;
        }
    }

    async Task CheckAndDownloadAsync()
    {
        var manager = _manager;
        try
        {
            var pending = manager!.UpdatePendingRestart;
            if (pending is not null) { SetReady(pending); return; }

            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null) return;   // already current

            _log.LogInformation("Downloading update {Version}", update.TargetFullRelease.Version);
            await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            SetReady(update.TargetFullRelease);
        }
        catch (Exception ex)
        {
            // No network or no feed; the loop retries.
            _log.LogInformation(ex, "Update check failed; trying again later");
        }
    }

    void SetReady(VelopackAsset asset)
    {
        _ready = asset;
        ReadyVersion = asset.Version.ToString();
        _log.LogInformation("Update {Version} is ready", ReadyVersion);
        UpdateReady?.Invoke();
    }

    /// <summary>
    /// Wraps an http update source and asks for the release feed without a
    /// staging id; downloads pass straight through.
    /// </summary>
    sealed class AnonymousSource(IUpdateSource inner) : IUpdateSource
    {
        public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId,
            string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
            => inner.GetReleaseFeed(logger, appId, channel, default, latestLocalRelease);

        public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry,
            string localFile, Action<int> progress, CancellationToken cancelToken = default)
            => inner.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }
}

#else
// Only the desktop clients can replace themselves. On mobile the stores own
// updates and there is no process to swap.
#endif
