using FMPlugin.Contracts;

namespace FMMiniLoader.Installer;

/// <summary>
/// Installs, reads and removes the in-game loader in one game install: the <c>version.dll</c> proxy in
/// the game root and the loader's own folder beside it (<see cref="FmMiniLoader"/> names both). A
/// <c>version.dll</c> with no loader folder beside it belongs to another mod and is never touched.
/// Nothing is changed while the game runs.
/// </summary>
public sealed class MiniLoaderInstaller
{
    private readonly Func<bool> _isGameRunning;

    /// <param name="isGameRunning">Whether the game is running from this install.</param>
    public MiniLoaderInstaller(Func<bool> isGameRunning)
    {
        ArgumentNullException.ThrowIfNull(isGameRunning);
        _isGameRunning = isGameRunning;
    }

    /// <summary>
    /// The loader copy a build carries: the first of <paramref name="roots"/> with a loader folder holding
    /// both the proxy and the payload, or null.
    /// </summary>
    public static string FindPayloadDirectory(params string[] roots)
    {
        foreach (var root in roots)
        {
            if (string.IsNullOrEmpty(root)) continue;
            var folder = Path.Combine(root, FmMiniLoader.FolderName);
            if (File.Exists(Path.Combine(folder, FmMiniLoader.ProxyName)) && File.Exists(Path.Combine(folder, FmMiniLoader.PayloadName)))
                return folder;
        }
        return null;
    }

    /// <summary>
    /// Whether an app of this id is installed for the user: installed apps keep their own folder, with its
    /// updater, under the local application data folder (in Applications as a bundle on a Mac).
    /// </summary>
    public static bool IsAppInstalled(string appId)
    {
        ArgumentException.ThrowIfNullOrEmpty(appId);
        if (OperatingSystem.IsMacOS())
            return Directory.Exists(Path.Combine("/Applications", appId + ".app"));
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appId);
        return File.Exists(Path.Combine(folder, "Update.exe"));
    }

    /// <summary>What the game folder holds of the loader, measured against the copy in <paramref name="payloadDirectory"/> when given.</summary>
    public MiniLoaderReport Read(string gameDirectory, string payloadDirectory = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameDirectory);
        return new MiniLoaderReport(
            gameDirectory,
            payloadDirectory,
            StateOf(gameDirectory, payloadDirectory),
            File.Exists(FmMiniLoader.DisabledPath(gameDirectory)),
            Directory.Exists(Path.Combine(gameDirectory, FmMiniLoader.BepInExPluginFolder.Replace('\\', Path.DirectorySeparatorChar))),
            _isGameRunning(),
            FmMiniLoader.ReadStatus(gameDirectory));
    }

    /// <summary>Copies the loader from <paramref name="payloadDirectory"/> into the game: the proxy into the root, the rest into its folder.</summary>
    public void Install(string gameDirectory, string payloadDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameDirectory);
        ArgumentException.ThrowIfNullOrEmpty(payloadDirectory);
        RefuseWhileRunning();
        if (StateOf(gameDirectory, payloadDirectory) == MiniLoaderInstallState.ForeignProxy)
            throw new InvalidOperationException($"Another mod's {FmMiniLoader.ProxyName} is in the game folder; the loader is not installed over it.");
        if (!File.Exists(Path.Combine(payloadDirectory, FmMiniLoader.ProxyName)) || !File.Exists(Path.Combine(payloadDirectory, FmMiniLoader.PayloadName)))
            throw new InvalidOperationException($"{payloadDirectory} holds no copy of the loader.");

        var folder = FmMiniLoader.FolderPath(gameDirectory);
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.EnumerateFiles(payloadDirectory))
        {
            var name = Path.GetFileName(file);
            if (name.Equals(FmMiniLoader.ProxyName, StringComparison.OrdinalIgnoreCase)) continue;
            File.Copy(file, Path.Combine(folder, name), overwrite: true);
        }
        // The proxy goes in last, so the game never loads it without the payload beside it.
        File.Copy(Path.Combine(payloadDirectory, FmMiniLoader.ProxyName), FmMiniLoader.ProxyPath(gameDirectory), overwrite: true);
    }

    /// <summary>Takes the loader out of the game: its proxy, when it is the loader's, and its folder.</summary>
    public void Remove(string gameDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(gameDirectory);
        RefuseWhileRunning();
        var folder = FmMiniLoader.FolderPath(gameDirectory);
        // Without the loader's folder a proxy is another mod's.
        if (!Directory.Exists(folder)) return;
        // The proxy goes first, so the game never loads it without the payload.
        File.Delete(FmMiniLoader.ProxyPath(gameDirectory));
        Directory.Delete(folder, recursive: true);
    }

    private void RefuseWhileRunning()
    {
        if (_isGameRunning())
            throw new InvalidOperationException("Football Manager is running. Close it first.");
    }

    private static MiniLoaderInstallState StateOf(string gameDirectory, string payloadDirectory)
    {
        var proxy = FmMiniLoader.ProxyPath(gameDirectory);
        var payload = FmMiniLoader.PayloadPath(gameDirectory);
        bool hasProxy = File.Exists(proxy), hasFolder = Directory.Exists(FmMiniLoader.FolderPath(gameDirectory));
        if (!hasFolder)
            return hasProxy ? MiniLoaderInstallState.ForeignProxy : MiniLoaderInstallState.NotInstalled;
        if (!hasProxy || !File.Exists(payload))
            return MiniLoaderInstallState.Incomplete;
        // Measured against the build's copy where there is one: a file that differs is an older loader.
        if (payloadDirectory is not null
            && (!SameBytes(proxy, Path.Combine(payloadDirectory, FmMiniLoader.ProxyName))
                || !SameBytes(payload, Path.Combine(payloadDirectory, FmMiniLoader.PayloadName))))
            return MiniLoaderInstallState.Outdated;
        return MiniLoaderInstallState.Installed;
    }

    private static bool SameBytes(string left, string right) =>
        File.Exists(right) && File.ReadAllBytes(left).AsSpan().SequenceEqual(File.ReadAllBytes(right));
}
