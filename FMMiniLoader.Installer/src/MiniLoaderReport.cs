using FMPlugin.Contracts;

namespace FMMiniLoader.Installer;

/// <summary>
/// What the game folder holds of the in-game loader, read by <see cref="MiniLoaderInstaller.Read"/>,
/// and what can be done about it.
/// </summary>
public sealed record MiniLoaderReport(
    string GameDirectory,
    string PayloadDirectory,
    MiniLoaderInstallState State,
    bool Disabled,
    bool BepInExPluginPresent,
    bool GameRunning,
    FmMiniLoaderStatus Status)
{
    /// <summary>The loader's files are in place: current or older than this build's.</summary>
    public bool Installed => State is MiniLoaderInstallState.Installed or MiniLoaderInstallState.Outdated;

    /// <summary>An install would change something: the loader is missing, older, or damaged.</summary>
    public bool NeedsInstall => State is MiniLoaderInstallState.NotInstalled or MiniLoaderInstallState.Outdated
        or MiniLoaderInstallState.Incomplete;

    /// <summary>There is a copy to install, nothing foreign in its place, and the game is not running.</summary>
    public bool CanInstall => PayloadDirectory is not null && State != MiniLoaderInstallState.ForeignProxy && !GameRunning;

    /// <summary>Some of the loader's own files are there to remove, and the game is not running.</summary>
    public bool CanRemove => State is not (MiniLoaderInstallState.NotInstalled or MiniLoaderInstallState.ForeignProxy) && !GameRunning;

    /// <summary>The loader is running in the game: its heartbeat is fresh.</summary>
    public bool RunningNow(DateTime nowUtc) => Status is { } status && status.IsFresh(nowUtc);
}
