namespace FMDbApp.Services;

using IxreVia.Contracts.Import;
using FMMiniLoader.Installer;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Installs, reports on, and removes the optional in-game faces loader for one game install.
/// </summary>
/// <remarks>
/// The game directory is found through <see cref="FmInstall"/>; the payload is the copy this build
/// carries; the work is done by the Mini Loader installer.
/// </remarks>
public sealed class InGameLoaderService {
    /// <summary>True where there is a game to install the loader into.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>The game's install directory, or null if this machine has none.</summary>
    public static string FindGameDirectory() => FmInstall.FindGameDirectory();

    /// <summary>The loader this build carries, or null if it does not.</summary>
    public static string FindPayloadDirectory()
        => MiniLoaderInstaller.FindPayloadDirectory(AppContext.BaseDirectory, Directory.GetCurrentDirectory());

    /// <summary>What the loader's folder holds for this install, or null when there is no game.</summary>
    public Task<MiniLoaderReport> ReadAsync()
        => Task.Run<MiniLoaderReport>(() => {
            // Off Windows this returns null, the same as having no game, whereas install throws.
            if (!IsSupported) return null;
            var gameDir = FindGameDirectory();
            return gameDir is null ? null : Installer(gameDir).Read(gameDir, FindPayloadDirectory());
        });

    /// <summary>Installs the loader, then reports on what is now in the folder.</summary>
    public Task<MiniLoaderReport> InstallAsync()
        => Task.Run<MiniLoaderReport>(() => {
            if (!IsSupported) throw new PlatformNotSupportedException("The in-game faces loader is for Football Manager on Windows.");
            var gameDir = RequireGame();
            var payload = FindPayloadDirectory()
                ?? throw new InvalidOperationException("This build carries no copy of the in-game faces loader.");
            var installer = Installer(gameDir);
            installer.Install(gameDir, payload);
            return installer.Read(gameDir, payload);
        });

    /// <summary>Removes the loader, then reports on what remains in the folder.</summary>
    public Task<MiniLoaderReport> RemoveAsync()
        => Task.Run<MiniLoaderReport>(() => {
            var gameDir = RequireGame();
            var installer = Installer(gameDir);
            installer.Remove(gameDir);
            return installer.Read(gameDir, FindPayloadDirectory());
        });

    /// <summary>
    /// The best-effort removal done on the way out of an uninstall.
    /// </summary>
    /// <remarks>
    /// Leaves the loader in place when the standalone faces app is installed, when no game is
    /// found, or when the loader cannot be removed.
    /// </remarks>
    public static bool RemoveForUninstall() {
        try {
            // When the standalone faces app is installed, the loader is left in place.
            if (MiniLoaderInstaller.IsAppInstalled("IxreVia.Faces")) return false;
            var dir = FindGameDirectory();
            if (dir is null) return false;
            var installer = Installer(dir);
            // Remove is only attempted when the report says the loader can be removed.
            if (!installer.Read(dir).CanRemove) return false;
            installer.Remove(dir);
            return true;
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// The installer for one game install, told whether the game is running from it.
    /// </summary>
    private static MiniLoaderInstaller Installer(string gameDirectory)
        => new(() => IsRunningFrom(gameDirectory));

    /// <summary>
    /// True when an <c>fm</c> process is running out of the given install, or when a running one
    /// cannot be checked.
    /// </summary>
    private static bool IsRunningFrom(string gameDirectory) {
        // The trailing separator stops a sibling folder that shares the prefix, such as "Game2"
        // beside "Game", from matching. Trimming first avoids doubling a separator the caller
        // already gave.
        var dir = Path.GetFullPath(gameDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName("fm")) {
            // Each process object is disposed whether or not it matches.
            using (process) {
                try {
                    var path = process.MainModule?.FileName;
                    // An unknown module path counts as running from this install.
                    if (path is null || path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return true;
                } catch (Exception) {
                    // A process that cannot be inspected also counts as running, so the game is
                    // never assumed stopped without proof.
                    return true;
                }
            }
        }
        return false;
    }

    private static string RequireGame()
        => FindGameDirectory()
            ?? throw new InvalidOperationException($"{FmInstall.ActiveGame.Name} was not found in any Steam library on this machine.");
}
