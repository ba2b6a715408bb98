using System.Diagnostics;

namespace FMMiniLoader.Installer;

/// <summary>
/// Steam's launch options for Football Manager. The game starts with the loader through a launch
/// command that runs its launch.sh
/// (<c>"&lt;game&gt;/IxreVia.MiniLoader/launch.sh" %command%</c>). Only that option is added
/// or removed, in every Steam account's settings, and each file is backed up before its first
/// change. Steam rewrites its settings when it quits, so they are changed only while it is shut,
/// or after Restart Steam has quit it. A restart is refused while the game runs, because quitting
/// Steam would close the game too.
/// </summary>
public static class SteamLaunchOptions
{
    /// <summary>
    /// Matched as the end of a quoted path, so the loader's option is found wherever the game
    /// folder sits.
    /// </summary>
    private const string Marker = "IxreVia.MiniLoader/launch.sh";

    /// <summary>
    /// For "/G/FM" this gives "\"/G/FM/IxreVia.MiniLoader/launch.sh\" %command%". The quotes are
    /// what WithoutOurs looks for when it removes the option again.
    /// </summary>
    public static string For(string gameDirectory) =>
        $"\"{Path.Combine(gameDirectory, "IxreVia.MiniLoader", "launch.sh")}\" %command%";

    public static string SteamFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Steam");

    public static bool IsSteamRunning()
    {
        try
        {
            return Process.GetProcessesByName("steam_osx").Length != 0;
        }
        catch (InvalidOperationException)
        {
            // If the process list cannot be read, Steam counts as running, so Apply refuses
            // instead of writing a file Steam might overwrite.
            return true;
        }
    }

    /// <summary>Quits Steam, sets the launch option while it is shut, then opens Steam again.</summary>
    public static async Task RestartSteamAndApplyAsync(string gameDirectory, Func<bool> isGameRunning, IProgress<string> progress = null, CancellationToken cancellationToken = default)
    {
        if (isGameRunning())
            throw new InvalidOperationException("Football Manager is running. Close it first: quitting Steam would close it too.");
        if (IsSteamRunning())
        {
            progress?.Report("Quitting Steam…");
            Open("steam://exit");
            // Polls every half second, for up to 90 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (IsSteamRunning())
            {
                if (DateTime.UtcNow > deadline)
                    throw new InvalidOperationException("Steam did not quit. Quit it yourself (Steam menu, Quit Steam), then press Install again.");
                await Task.Delay(500, cancellationToken);
            }
            await Task.Delay(1000, cancellationToken);
        }
        // Apply throws while Steam still runs, so the wait above must come first. If Apply throws,
        // Steam is not reopened.
        Apply(gameDirectory, true, progress);
        progress?.Report("Opening Steam again…");
        Open("-b", "com.valvesoftware.steam");
    }

    private static void Open(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo);
        // Waits at most ten seconds for open to return.
        process?.WaitForExit(10000);
    }

    public static string AppId(string gameDirectory)
    {
        try
        {
            // Expects the game in steamapps/common/<folder>, because the manifests sit in
            // steamapps. For "/S/steamapps/common/FM/" the trim keeps GetParent from returning the
            // folder itself; the parent's parent is "/S/steamapps" and the install folder is "FM".
            var steamApps = Directory.GetParent(Path.GetFullPath(gameDirectory).TrimEnd('/'))?.Parent;
            if (steamApps == null || !Directory.Exists(steamApps.FullName))
                return null;
            var installFolder = Path.GetFileName(Path.GetFullPath(gameDirectory).TrimEnd('/'));
            foreach (var manifest in Directory.EnumerateFiles(steamApps.FullName, "appmanifest_*.acf"))
            {
                var state = KeyValues.Parse(File.ReadAllText(manifest)).Child("AppState");
                if (state != null && string.Equals(state.Value("installdir"), installFolder, StringComparison.OrdinalIgnoreCase))
                    return state.Value("appid");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException) { }
        // Null when no manifest names the folder, or when one cannot be read or parsed.
        return null;
    }

    /// <summary>localconfig.vdf for every account, so the option reaches all of them.</summary>
    public static IEnumerable<string> ConfigFiles()
    {
        var userData = Path.Combine(SteamFolder, "userdata");
        if (!Directory.Exists(userData))
            return [];
        // Accounts without a localconfig.vdf are left out.
        return Directory.EnumerateDirectories(userData)
            .Select(user => Path.Combine(user, "config", "localconfig.vdf"))
            .Where(File.Exists)
            .ToArray();
    }

    /// <summary>
    /// True only if at least one account has a record for the game and every such record names the
    /// loader. An unreadable file counts as not set.
    /// </summary>
    public static bool IsSet(string gameDirectory)
    {
        var appId = AppId(gameDirectory);
        if (appId == null) return false;
        var found = false;
        foreach (var file in ConfigFiles())
        {
            try
            {
                var app = Apps(KeyValues.Parse(File.ReadAllText(file)))?.Child(appId);
                if (app == null) continue;
                if (!(app.Value("LaunchOptions") ?? "").Contains(Marker, StringComparison.Ordinal)) return false;
                found = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
            {
                return false;
            }
        }
        return found;
    }

    /// <summary>Whether any account's launch options for the game still name the loader.</summary>
    public static bool HasAny(string gameDirectory)
    {
        var appId = AppId(gameDirectory);
        if (appId == null) return false;
        foreach (var file in ConfigFiles())
        {
            try
            {
                var options = Apps(KeyValues.Parse(File.ReadAllText(file)))?.Child(appId)?.Value("LaunchOptions") ?? "";
                if (options.Contains(Marker, StringComparison.Ordinal)) return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException) { }
        }
        return false;
    }

    /// <summary>
    /// Adds the loader's option to whatever was there, or removes just it, in every account's
    /// record.
    /// </summary>
    public static void Apply(string gameDirectory, bool add, IProgress<string> progress = null)
    {
        var ours = For(gameDirectory);
        // Nothing to remove, or already set, returns before the Steam check, so a running Steam
        // only blocks a real write.
        if (!add && !HasAny(gameDirectory)) return;
        if (add && IsSet(gameDirectory))
        {
            progress?.Report("Steam's launch option was already set.");
            return;
        }
        if (IsSteamRunning())
            throw new InvalidOperationException(add
                ? "Steam is open, so it cannot take the launch option that starts the loader yet: Steam rewrites its settings when it quits. Press Restart Steam to finish, or it is set for you the next time Steam closes."
                : "Steam is open, and it overwrites its settings when it quits. Quit Steam and try again, or clear the game's Launch Options in Steam yourself.");

        var appId = AppId(gameDirectory)
            ?? throw new InvalidOperationException($"Steam's record of {gameDirectory} was not found, so its launch options could not be set.");
        var files = ConfigFiles().ToArray();
        if (files.Length == 0)
            throw new InvalidOperationException("No Steam account settings were found on this Mac. Start the game from Steam once, then try again.");

        var changed = 0;
        foreach (var file in files)
        {
            var root = KeyValues.Parse(File.ReadAllText(file));
            var app = Apps(root)?.Child(appId);
            if (app == null && !add) continue;               // never created where Steam has no record
            if (app == null) app = EnsureApps(root).Add(appId);
            var existing = app.Value("LaunchOptions") ?? "";
            var desired = add ? WithOurs(existing, ours) : WithoutOurs(existing);
            // Files that need no change are neither backed up nor rewritten.
            if (desired == existing) continue;
            var backup = file + ".ixrevia.bak";
            // Only the first backup is kept, so it holds the file as it was before any change of
            // ours.
            if (!File.Exists(backup)) File.Copy(file, backup);
            app.Set("LaunchOptions", desired);
            // The text goes to a temporary file that then replaces the original, so a failed write
            // leaves the original whole. It is written as UTF-8 without a byte-order mark.
            var temp = file + ".tmp";
            File.WriteAllText(temp, root.Write(), new System.Text.UTF8Encoding(false));
            File.Move(temp, file, overwrite: true);
            changed++;
        }
        progress?.Report(changed == 0
            ? (add ? "Steam's launch option was already set." : "Steam's launch options had nothing of ours.")
            : (add ? "Steam's launch option set: Football Manager starts with the loader." : "Steam's launch option removed."));
    }

    /// <summary>The launch options with the loader's command in place of the game's, keeping what was there.</summary>
    public static string WithOurs(string existing, string ours)
    {
        // Ours is taken out first, so adding twice does not stack it. "X %command% -y" becomes "X
        // \"…/launch.sh\" %command% -y".
        var rest = WithoutOurs(existing).Trim();
        if (rest.Length == 0) return ours;
        if (rest.Contains("%command%", StringComparison.Ordinal))
            return rest.Replace("%command%", ours, StringComparison.Ordinal);
        // Options without %command% are the game's own arguments. Here "-novid" becomes
        // "\"…/launch.sh\" %command% -novid".
        return ours + " " + rest;
    }

    /// <summary>The options with the loader's quoted launch.sh path left out; nothing when only the game command is left.</summary>
    public static string WithoutOurs(string existing)
    {
        // Walks quoted spans pair by pair, and removes only the first one that ends with the
        // loader's path, along with the space after it.
        var start = existing.IndexOf('"');
        while (start >= 0)
        {
            var end = existing.IndexOf('"', start + 1);
            if (end < 0) break;
            if (existing[start..end].EndsWith(Marker, StringComparison.Ordinal))
            {
                var rest = existing[(end + 1)..].TrimStart();
                var desired = existing[..start] + rest;
                // A bare %command% means the same as no options, so it is cleared.
                return desired.Trim() == "%command%" ? "" : desired.Trim();
            }
            start = existing.IndexOf('"', end + 1);
        }
        return existing;
    }

    private static KeyValues Apps(KeyValues root) =>
        root.Child("UserLocalConfigStore")?.Child("Software")?.Child("Valve")?.Child("Steam")?.Child("apps")
        ?? root.Child("UserLocalConfigStore")?.Child("Software")?.Child("valve")?.Child("Steam")?.Child("apps");

    /// <summary>
    /// Builds whatever sections are missing on the path Apps reads, so an account with no record
    /// for the game can get one.
    /// </summary>
    private static KeyValues EnsureApps(KeyValues root)
    {
        var user = root.Child("UserLocalConfigStore") ?? root.Add("UserLocalConfigStore");
        var software = user.Child("Software") ?? user.Add("Software");
        var valve = software.Child("Valve") ?? software.Child("valve") ?? software.Add("Valve");
        var steam = valve.Child("Steam") ?? valve.Add("Steam");
        return steam.Child("apps") ?? steam.Add("apps");
    }
}
