namespace FMPlugin.Contracts;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// Resolves the shared folders from one source of truth, so the BepInEx plugin and the companion
/// app never disagree about where a file belongs.
///
/// This is the single resolver every writer and reader goes through. Each folder follows the same
/// precedence, highest first: an <c>FM26TOOLS_*</c> environment variable, then its key in
/// <see cref="ConfigPath"/>, then the built-in default.
/// </summary>
public static class FmToolsFolders
{
    /// <summary>Application Support on macOS, under the user's profile folder.</summary>
    private static string MacApplicationSupportFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Application Support");

    private static string ResolveRootFolder()
    {
        // Everywhere but macOS the data folder is LocalAppData itself; LegacyFolders relies on
        // this when it skips the duplicate.
        var data = IsMacOS
            ? MacApplicationSupportFolder()
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var root = Path.Combine(data, RootFolderName);

        // Anything still under the old root name is moved into the new root.
        foreach (var legacy in LegacyFolders(data))
        {
            // A failure with one legacy folder still lets the next one be tried.
            try { MoveFromLegacyFolder(legacy, root); }
            catch (Exception)
            {
                // Never take the tool down for this: the next launch tries again.
            }
        }

        // The root may not exist yet when no legacy folder was found; writers create it before
        // use.
        return root;
    }

    private static IEnumerable<string> LegacyFolders(string parent)
    {
        var document = Path.Combine(parent, LegacyRootFolderName);
        // Always offered; MoveFromLegacyFolder returns at once when it does not exist.
        yield return document;

        // LocalAppData as well, compared by full path so the same folder is not offered twice.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // An empty result would combine into a relative path under the working directory, so it is
        // skipped.
        if (local.Length > 0)
        {
            var stranded = Path.Combine(local, LegacyRootFolderName);
            // Off macOS the data folder already is LocalAppData, so nothing is yielded here.
            if (!string.Equals(Path.GetFullPath(stranded), Path.GetFullPath(document),
                StringComparison.OrdinalIgnoreCase))
                yield return stranded;
        }
    }

    /// <summary>
    /// Moves <paramref name="legacy"/>'s contents into <paramref name="root"/> and deletes it once
    /// empty, so one location holds everything and nothing looks for a second one.
    /// </summary>
    public static void MoveFromLegacyFolder(string legacy, string root)
    {
        // Nothing to migrate; once the old folder is gone, every launch stops here.
        if (!Directory.Exists(legacy)) return;
        Merge(legacy, root);

        // Built from root rather than ConfigPath: this runs while RootFolder is still being
        // initialised, before ConfigPath has a value.
        var config = Path.Combine(root, "folders.config");
        if (File.Exists(config))
        {
            var text = File.ReadAllText(config);

            // Custom paths that pointed into the old folder are pointed into the new root.
            var rewritten = text.Replace(legacy + Path.DirectorySeparatorChar, root + Path.DirectorySeparatorChar);
            if (rewritten != text)
            {
                File.WriteAllText(config, rewritten);
            }
        }

        // Only when empty. Merge declines to overwrite, so whatever it could not move is still in
        // here and recursive deletion would erase it.
        if (Directory.GetFileSystemEntries(legacy).Length == 0) Directory.Delete(legacy);
    }

    /// <summary>
    /// Adds everything in <paramref name="from"/> that <paramref name="into"/> does not already
    /// have. Existing files win, so a folder the user has filled is never overwritten with the
    /// copies that were sitting in the old one.
    /// </summary>
    private static void Merge(string from, string into)
    {
        // The root may not exist yet on a first run, and the moves below need it as a parent.
        Directory.CreateDirectory(into);
        foreach (var entry in Directory.GetFileSystemEntries(from))
        {
            var destination = Path.Combine(into, Path.GetFileName(entry));
            try
            {
                // A file moves only when neither a file nor a folder already holds its name at the
                // destination.
                if (Directory.Exists(entry))
                {
                    // Both sides have this folder, so merge inside it and drop the source only if
                    // everything moved. A file of the same name at the destination leaves the
                    // folder where it is.
                    if (Directory.Exists(destination))
                    {
                        Merge(entry, destination);
                        if (Directory.GetFileSystemEntries(entry).Length == 0) Directory.Delete(entry);
                    }
                    else if (!File.Exists(destination)) Directory.Move(entry, destination);
                }
                else if (!File.Exists(destination) && !Directory.Exists(destination)) File.Move(entry, destination);
            }
            // A file held open by another process, or an antivirus scan between the check and the
            // move. Everything that did move stays put and the next launch finishes.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Which edition of the game the tools read.</summary>
    public static FmGame ActiveGame
    {
        get { EnsureResolved(); return _activeGame; }
    }

    /// <summary>
    /// Records in the shared config which edition the tools should read; null clears it.
    /// </summary>
    public static void SetActiveGame(FmGame game)
    {
        lock (Gate)
        {
            // Null removes the key. The process's own game and FM26TOOLS_FM_GAME still outrank the
            // config, so the active game may not change here.
            WriteConfigValue(FmGameKey, game?.Edition.ToString(CultureInfo.InvariantCulture));
            // Every edition-keyed path hangs on the active game, so all of them are resolved
            // again.
            _resolved = false;
            EnsureResolvedUnlocked();
            ResolutionNotes.Add($"{FmGameKey}{(game is null ? ": cleared by the app" : ": set by the app")}");
        }
    }

    /// <summary>
    /// Fixes the game's edition for this process regardless of the shared config and the
    /// environment.
    /// </summary>
    public static void UseGameForThisProcess(FmGame game)
    {
        if (game is null) throw new System.ArgumentNullException(nameof(game));
        lock (Gate)
        {
            // Dropping the cache makes every edition-keyed path follow the new game at once.
            _processGame = game;
            _resolved = false;
            EnsureResolvedUnlocked();
        }
    }

    /// <summary>
    /// <paramref name="game"/>'s default data folder, by edition rather than against whatever
    /// edition is active.
    /// </summary>
    public static string DefaultFmUserDataFolderFor(FmGame game)
    {
        var documents = IsMacOS
            ? MacApplicationSupportFolder()
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(documents, "Sports Interactive", game.UserDataFolderName);
    }

    /// <summary>The active edition's default data folder - see <see cref="DefaultFmUserDataFolderFor"/>.</summary>
    public static string DefaultFmUserDataFolder => DefaultFmUserDataFolderFor(ActiveGame);

    public static string FmUserDataFolder
    {
        get { EnsureResolved(); return _fmUserDataFolder; }
    }

    /// <summary>
    /// Another edition's data folder, resolved with the same precedence as the active one
    /// (<c>FM26TOOLS_FM_USER_FOLDER_{edition}</c> env var, then its config key, then its default).
    /// </summary>
    public static string FmUserDataFolderFor(FmGame game)
    {
        if (game is null) throw new ArgumentNullException(nameof(game));
        lock (Gate)
        {
            EnsureResolvedUnlocked();
            // The active edition's value is already cached, resolved with the same precedence.
            if (ReferenceEquals(game, _activeGame)) return _fmUserDataFolder;

            var suffix = game.ConfigKeySuffix;
            try
            {
                // A hyphen in the suffix becomes an underscore in the variable name, matching
                // FmUserDataFolderVariable.
                var variable = System.Environment.GetEnvironmentVariable(FmUserDataFolderBaseVariable + suffix.Replace('-', '_'));
                if (!string.IsNullOrWhiteSpace(variable)) return Path.GetFullPath(variable.Trim());
                if (ReadConfigFile().TryGetValue(FmUserDataFolderBaseKey + suffix, out var configured)
                    && !string.IsNullOrWhiteSpace(configured))
                    return Path.GetFullPath(configured.Trim());
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { }
            // A malformed override falls back to the default here without a resolution note,
            // unlike Resolve.
            return DefaultFmUserDataFolderFor(game);
        }
    }

    /// <summary>Whether the FM user-data folder has been pointed somewhere other than the default.</summary>
    public static bool IsFmUserDataFolderOverridden
    {
        get { EnsureResolved(); return _fmUserDataFolderOverridden; }
    }

    /// <summary>
    /// Points <see cref="FmUserDataFolder"/> at <paramref name="folder"/> persistently. Passing
    /// an empty path - or the default folder - clears the override instead of writing it, so
    /// "reset to default" tracks whatever the default becomes in a later release.
    /// </summary>
    /// <remarks>
    /// Only <c>folders.config</c> is written, never the environment variable, which is per-process.
    /// </remarks>
    public static void SetFmUserDataFolder(string folder)
    {
        var requested = folder?.Trim() ?? "";
        // Trailing separators are dropped, so D:\Data\ and D:\Data compare equal against the
        // default. A relative input resolves against the working directory.
        var normalised = requested.Length == 0 ? "" : Path.GetFullPath(requested).TrimEnd('\\', '/');
        lock (Gate)
        {
            // Resolve first: FmUserDataFolderKey and the default folder both depend on
            // _activeGame.
            EnsureResolvedUnlocked();
            var usesDefault = normalised.Length == 0
                || string.Equals(normalised, DefaultFmUserDataFolderFor(_activeGame).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            WriteConfigValue(FmUserDataFolderKey, usesDefault ? null : normalised);
            // The in-memory value follows the write, but an environment variable for this key
            // still wins at the next resolution.
            _fmUserDataFolder = usesDefault ? DefaultFmUserDataFolderFor(_activeGame) : normalised;
            _fmUserDataFolderOverridden = !usesDefault;
            ResolutionNotes.Add(usesDefault
                ? $"{FmUserDataFolderKey}: reset to default by the app"
                : $"{FmUserDataFolderKey}: set by the app");
        }
    }

    /// <summary>
    /// Where the game itself is installed, or null when nothing has been configured.
    /// </summary>
    public static string? FmInstallOverride
    {
        get { EnsureResolved(); return _fmInstallOverride; }
    }

    /// <summary>
    /// Records where the game is installed; an empty folder clears the key.
    /// </summary>
    public static void SetFmInstallOverride(string folder)
    {
        var requested = folder?.Trim() ?? "";
        var normalised = requested.Length == 0 ? null : Path.GetFullPath(requested).TrimEnd('\\', '/');
        lock (Gate)
        {
            EnsureResolvedUnlocked();
            // Any path is stored as given, with no comparison against a default.
            WriteConfigValue(FmInstallKey, normalised);
            _fmInstallOverride = normalised;
            ResolutionNotes.Add(normalised is null ? $"{FmInstallKey}: cleared by the app" : $"{FmInstallKey}: set by the app");
        }
    }

    /// <summary>
    /// The configured databases folder, or null when nothing was configured.
    /// </summary>
    public static string? DatabasesFolderOverride
    {
        get { EnsureResolved(); return _databasesFolderOverride; }
    }

    /// <summary>See <see cref="DatabasesFolderOverride"/>; an empty folder clears the key.</summary>
    public static void SetDatabasesFolder(string folder)
    {
        var requested = folder?.Trim() ?? "";
        var normalised = requested.Length == 0 ? null : Path.GetFullPath(requested).TrimEnd('\\', '/');
        lock (Gate)
        {
            EnsureResolvedUnlocked();
            WriteConfigValue(DatabasesFolderKey, normalised);
            _databasesFolderOverride = normalised;
            ResolutionNotes.Add(normalised is null ? $"{DatabasesFolderKey}: cleared by the app" : $"{DatabasesFolderKey}: set by the app");
        }
    }

    public static string CustomPlayerImagesFolder
    {
        get { EnsureResolved(); return _customPlayerImagesFolder; }
    }

    public static string CapturedPortraitsFolder
    {
        get { EnsureResolved(); return _capturedPortraitsFolder; }
    }

    /// <summary>The captures folder's cap, in bytes.</summary>
    public static long CapturedPortraitsCapBytes
    {
        get { EnsureResolved(); return _capturedPortraitsCapBytes; }
    }

    public static IReadOnlyList<string> GetResolutionNotes()
    {
        EnsureResolved();
        // A copy, so the caller can enumerate while later resolutions keep adding notes.
        lock (Gate) return ResolutionNotes.ToArray();
    }

    public static void WriteConfigTemplateIfMissing()
    {
        // An existing file is left as it is, even if it lacks these keys.
        if (File.Exists(ConfigPath)) return;
        Directory.CreateDirectory(RootFolder);
        var lines = new List<string>
        {
            "# FM26 Tools shared folder locations.",
            "# Read by both the companion app and the BepInEx plugin; restart both after editing.",
            "# Absolute paths only.",
            $"{CustomPlayerImagesKey}={CustomPlayerImagesFolder}",
            $"{FmUserDataFolderKey}={FmUserDataFolder}"
        };
        File.WriteAllLines(ConfigPath, lines);
    }

    private static void EnsureResolved()
    {
        lock (Gate) EnsureResolvedUnlocked();
    }

    /// <summary>
    /// Callers must hold Gate. Results stay cached until _resolved is cleared.
    /// </summary>
    private static void EnsureResolvedUnlocked()
    {
        if (_resolved) return;

        var settings = ReadConfigFile();
        // Must come first: FmUserDataFolderKey, FmUserDataFolderVariable, FmInstallKey and
        // FmInstallVariable are all built from _activeGame.
        _activeGame = ResolveGame(settings);
        var defaultFmUserDataFolder = DefaultFmUserDataFolderFor(_activeGame);
        // Resolved per edition rather than through one shared environment variable, so an override
        // made for one edition never redirects another's reads.
        _fmUserDataFolder = Resolve(FmUserDataFolderVariable, FmUserDataFolderKey, defaultFmUserDataFolder, settings);
        // Separators are trimmed and case is ignored, so a configured copy of the default with a
        // trailing slash does not count as an override.
        _fmUserDataFolderOverridden = !string.Equals(
            _fmUserDataFolder.TrimEnd('\\', '/'),
            defaultFmUserDataFolder.TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
        _fmInstallOverride = ResolveOptional(FmInstallVariable, FmInstallKey, settings);
        _databasesFolderOverride = ResolveOptional(DatabasesFolderVariable, DatabasesFolderKey, settings);
        _customPlayerImagesFolder = Resolve("FM26TOOLS_CUSTOM_IMAGES_FOLDER", CustomPlayerImagesKey,
            Path.Combine(RootFolder, "CustomPlayerImages"), settings);
        _capturedPortraitsFolder = Resolve("FM26TOOLS_CAPTURED_PORTRAITS_FOLDER", CapturedPortraitsKey,
            Path.Combine(RootFolder, "CapturedPortraits"), settings);
        // Megabytes to bytes: the default 512 gives 536,870,912.
        _capturedPortraitsCapBytes = ResolveMegabytes("FM26TOOLS_CAPTURED_PORTRAITS_MAX_MB",
            CapturedPortraitsMaxMegabytesKey, DefaultCapturedPortraitsMaxMegabytes, settings) * 1024L * 1024L;
        _resolved = true;
    }

    // The process's own edition first (see UseGameForThisProcess), then the environment
    // variable, then the shared config, then the default.
    private static FmGame ResolveGame(Dictionary<string, string> settings)
    {
        // Set only by UseGameForThisProcess; neither the environment nor the config can move it.
        if (_processGame is not null)
        {
            ResolutionNotes.Add($"{FmGameKey}: {_processGame} (this process's own game)");
            return _processGame;
        }

        var variable = System.Environment.GetEnvironmentVariable(FmGameVariable);
        if (!string.IsNullOrWhiteSpace(variable))
        {
            var parsed = FmGame.Parse(variable);
            if (parsed is not null)
            {
                ResolutionNotes.Add($"{FmGameKey}: {parsed} from {FmGameVariable}");
                return parsed;
            }
            // An unknown value falls through to the config, not straight to the default.
            ResolutionNotes.Add($"fm-game: {FmGameVariable}='{variable}' is not a known game, ignored");
        }

        if (settings.TryGetValue(FmGameKey, out var configured) && !string.IsNullOrWhiteSpace(configured))
        {
            var parsed = FmGame.Parse(configured);
            if (parsed is not null)
            {
                ResolutionNotes.Add($"{FmGameKey}: {parsed} from {ConfigPath}");
                return parsed;
            }
            ResolutionNotes.Add($"fm-game: '{configured}' in {ConfigPath} is not a known game, ignored");
        }

        ResolutionNotes.Add($"{FmGameKey}: {FmGame.Default} (default)");
        return FmGame.Default;
    }

    private static long ResolveMegabytes(string environmentVariable, string configKey,
        long defaultMegabytes, Dictionary<string, string> settings)
    {
        var variable = System.Environment.GetEnvironmentVariable(environmentVariable);
        // Zero, negative or non-numeric values fall through to the next source.
        if (!string.IsNullOrWhiteSpace(variable) && long.TryParse(variable.Trim(), out var v) && v > 0)
        {
            ResolutionNotes.Add($"{configKey}: from {environmentVariable}");
            return v;
        }
        if (settings.TryGetValue(configKey, out var configured) && long.TryParse(configured, out v) && v > 0)
        {
            ResolutionNotes.Add($"{configKey}: from {ConfigPath}");
            return v;
        }
        ResolutionNotes.Add($"{configKey}: default");
        return defaultMegabytes;
    }

    private static string Resolve(string environmentVariable, string configKey, string defaultPath,
        Dictionary<string, string> settings)
    {
        // One try covers both sources, so an invalid environment value also skips the config key
        // and lands on the default.
        try
        {
            var variable = System.Environment.GetEnvironmentVariable(environmentVariable);
            if (!string.IsNullOrWhiteSpace(variable))
            {
                ResolutionNotes.Add($"{configKey}: from {environmentVariable}");
                // A relative value resolves against this process's working directory.
                return Path.GetFullPath(variable.Trim());
            }
            if (settings.TryGetValue(configKey, out var configured) && !string.IsNullOrWhiteSpace(configured))
            {
                ResolutionNotes.Add($"{configKey}: from {ConfigPath}");
                return Path.GetFullPath(configured.Trim());
            }
        }
        catch (Exception exception)
        {
            ResolutionNotes.Add($"{configKey}: override ignored ({exception.GetType().Name}: {exception.Message})");
        }

        ResolutionNotes.Add($"{configKey}: default");
        return defaultPath;
    }

    /// <summary>
    /// Like <see cref="Resolve"/>, but with no default to fall back to - returns null when no
    /// override is present at all, so the caller can tell "nobody has configured this" apart
    /// from "this is the configured path".
    /// </summary>
    private static string? ResolveOptional(string environmentVariable, string configKey, Dictionary<string, string> settings)
    {
        try
        {
            var variable = System.Environment.GetEnvironmentVariable(environmentVariable);
            if (!string.IsNullOrWhiteSpace(variable))
            {
                ResolutionNotes.Add($"{configKey}: from {environmentVariable}");
                // Trailing separators are trimmed here, as in the setters, so stored and resolved
                // forms compare equal.
                return Path.GetFullPath(variable.Trim()).TrimEnd('\\', '/');
            }
            if (settings.TryGetValue(configKey, out var configured) && !string.IsNullOrWhiteSpace(configured))
            {
                ResolutionNotes.Add($"{configKey}: from {ConfigPath}");
                return Path.GetFullPath(configured.Trim()).TrimEnd('\\', '/');
            }
        }
        catch (Exception exception)
        {
            ResolutionNotes.Add($"{configKey}: override ignored ({exception.GetType().Name}: {exception.Message})");
        }

        ResolutionNotes.Add($"{configKey}: not set");
        return null;
    }

    /// <summary>
    /// Sets one key in folders.config, replacing its existing line and dropping any other copies.
    /// </summary>
    /// <remarks>
    /// Passing null removes the key rather than writing it empty, because an absent key and an
    /// unset path are the same answer everywhere this file is read.
    /// </remarks>
    private static void WriteConfigValue(string key, string? value)
    {
        Directory.CreateDirectory(RootFolder);
        var lines = new List<string>();
        if (File.Exists(ConfigPath)) lines.AddRange(File.ReadAllLines(ConfigPath));

        var found = false;
        // Walking backwards lets RemoveAt run without shifting unvisited lines. It also keeps the
        // last copy, which is the one ReadConfigFile already honours, since later lines overwrite
        // earlier ones.
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';') continue;
            var separator = trimmed.IndexOf('=');
            // Same key rules as ReadConfigFile: the first '=' splits, case is ignored, and an
            // empty key is skipped.
            if (separator <= 0 || !string.Equals(trimmed.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;

            // Any further copies of the key go too rather than being rewritten, so no leftover
            // line can disagree with this write.
            if (value is null || found) lines.RemoveAt(i);
            else { lines[i] = $"{key}={value}"; found = true; }
        }

        if (value is not null && !found)
        {
            // An absent or empty config gets the same header the template creates.
            if (lines.Count == 0)
            {
                lines.Add("# FM26 Tools shared folder locations.");
                lines.Add("# Read by both the companion app and the BepInEx plugin; restart both after editing.");
                lines.Add("# Absolute paths only.");
            }
            lines.Add($"{key}={value}");
        }

        // A failed write leaves the existing config untouched. File.Move in .NET Standard 2.0
        // cannot overwrite, hence the delete first.
        var temporaryPath = ConfigPath + ".tmp";
        File.WriteAllLines(temporaryPath, lines);
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        File.Move(temporaryPath, ConfigPath);
    }

    private static Dictionary<string, string> ReadConfigFile()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(ConfigPath)) return values;
            foreach (var raw in File.ReadAllLines(ConfigPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                var separator = line.IndexOf('=');
                if (separator <= 0) continue;
                // Values may contain '=', since only the first one splits. A repeated key keeps
                // its last value.
                values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }
        catch (Exception exception)
        {
            // Any read failure yields an empty set, so every folder takes its default.
            ResolutionNotes.Add($"Could not read {ConfigPath} ({exception.GetType().Name}: {exception.Message}); using defaults.");
        }
        return values;
    }

    /// <summary>
    /// Changing this starts an empty root; only LegacyRootFolderName is migrated from.
    /// </summary>
    public const string RootFolderName = "IxreVia";
    // The root's former name; only the migration out of it reads this.
    private const string LegacyRootFolderName = "FM26Tools";

    private const string CustomPlayerImagesKey = "custom-player-images";
    private const string CapturedPortraitsKey = "captured-portraits";
    private const string CapturedPortraitsMaxMegabytesKey = "captured-portraits-max-mb";
    public const int DefaultCapturedPortraitsMaxMegabytes = 512;
    // Edition-keyed, so an override made for one edition never redirects reads for another.
    private static string FmUserDataFolderKey => FmUserDataFolderBaseKey + _activeGame.ConfigKeySuffix;
    private const string FmUserDataFolderBaseKey = "fm-user-folder";
    private static string FmUserDataFolderVariable => FmUserDataFolderBaseVariable + _activeGame.ConfigKeySuffix.Replace('-', '_');
    private const string FmUserDataFolderBaseVariable = "FM26TOOLS_FM_USER_FOLDER";
    private static string FmInstallKey => FmInstallBaseKey + _activeGame.ConfigKeySuffix;
    private const string FmInstallBaseKey = "fm-install";
    private static string FmInstallVariable => FmInstallBaseVariable + _activeGame.ConfigKeySuffix.Replace('-', '_');
    private const string FmInstallBaseVariable = "FM26TOOLS_FM_INSTALL";
    private const string FmGameKey = "fm-game";
    private const string DatabasesFolderKey = "databases-folder";
    private const string DatabasesFolderVariable = "FM26TOOLS_DATABASES_FOLDER";
    private const string FmGameVariable = "FM26TOOLS_FM_GAME";

    /// <summary>
    /// Guards every mutable static below, ResolutionNotes included.
    /// </summary>
    private static readonly object Gate = new();
    private static string _customPlayerImagesFolder = "";
    private static string _capturedPortraitsFolder = "";
    /// <summary>
    /// Mirrors DefaultCapturedPortraitsMaxMegabytes, in bytes.
    /// </summary>
    private static long _capturedPortraitsCapBytes = 512L * 1024L * 1024L;
    private static string _fmUserDataFolder = "";
    /// <summary>
    /// Lets the edition-keyed names be formed before the first resolution.
    /// </summary>
    private static FmGame _activeGame = FmGame.Default;
    private static bool _resolved;
    private static bool _fmUserDataFolderOverridden;
    private static string? _fmInstallOverride;
    private static string? _databasesFolderOverride;
    // Set by UseGameForThisProcess; takes precedence over the environment and the shared config.
    private static FmGame? _processGame;
    private static readonly List<string> ResolutionNotes = new();
    private static readonly bool IsMacOS = FmPlatform.IsMac;

    /// <summary>
    /// Must stay below IsMacOS. Static initialisers run in text order, and placed above it
    /// ResolveRootFolder would read IsMacOS as false on every platform.
    /// </summary>
    public static string RootFolder { get; } = ResolveRootFolder();
    /// <summary>
    /// Needs RootFolder already set, so it stays below it.
    /// </summary>
    public static string ConfigPath { get; } = Path.Combine(RootFolder, "folders.config");
}
