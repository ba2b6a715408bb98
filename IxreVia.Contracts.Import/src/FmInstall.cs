/*
 * Finds Football Manager installs under Steam libraries and reads which database versions each
 * install holds. Library roots come from the platform's default Steam folders, plus every path
 * listed in each root's libraryfolders.vdf, and then the fixed Windows roots.
 * DetectedGameDirectories joins each root with the game's install folder names. A folder the user
 * configured replaces detection, but only for the active game. ContentRoots widens an install to
 * its macOS bundle resource folders, and both UnityDataFolders and FindVersions search those.
 */
using IxreVia.Contracts;
using System.Text.RegularExpressions;
using FMPlugin.Contracts;

namespace IxreVia.Contracts.Import;

/// <summary>
/// Finds Steam installs of the Football Manager games.
/// </summary>
public static partial class FmInstall
{
    /// <summary>
    /// These are appended after the discovered libraries on every platform, so on Windows they
    /// often repeat roots already yielded. The set in DetectedGameDirectories drops the repeated
    /// install folders.
    /// </summary>
    private static readonly string[] CommonSteamRoots =
    [
        @"C:\Program Files (x86)\Steam",
        @"C:\Program Files\Steam",
    ];

    /// <summary>The game the toolbox is currently pointed at.</summary>
    public static FmGame ActiveGame => FmToolsFolders.ActiveGame;

    /// <summary>The install the user pinned themselves, or null to auto-detect.</summary>
    public static string? ConfiguredGameDirectory
    {
        get
        {
            // A configured folder that no longer exists reads as null, so callers fall back to
            // auto-detection instead of failing.
            string? configured = FmToolsFolders.FmInstallOverride;
            return configured is not null && Directory.Exists(configured) ? configured : null;
        }
    }

    public static string? FindGameDirectory()
        => ConfiguredGameDirectory ?? DetectedGameDirectories(ActiveGame).FirstOrDefault();

    /// <summary>
    /// The pinned folder answers only for the active game; any other game is always auto-detected.
    /// </summary>
    public static string? FindGameDirectory(FmGame game)
        => (game == ActiveGame ? ConfiguredGameDirectory : null)
           ?? DetectedGameDirectories(game).FirstOrDefault();

    /// <summary>Every game that is installed, in the order of <see cref="FmGame.All"/>.</summary>
    public static IReadOnlyList<(FmGame Game, string Folder)> InstalledGames()
        => FmGame.All.Select(game => (Game: game, Folder: FindGameDirectory(game)))
            .Where(entry => entry.Folder is not null)
            .Select(entry => (entry.Game, entry.Folder!))
            .ToList();

    /// <summary>
    /// Every directory under an install's content root that Unity Player.log might be
    /// written from. On Windows the content root is the game folder itself; on macOS it
    /// is the .app bundle, whose logs live in <c>Contents/Resources</c>, and each
    /// <c>.bundle</c> plugin in <c>Contents/PlugIns</c> has resources of its own.
    /// </summary>
    public static IEnumerable<string> ContentRoots(string installRoot)
    {
        // The install root always comes first, and on Windows it is the only result.
        yield return installRoot;

        if (!FmPlatform.IsMac)
            yield break;

        if (!Directory.Exists(installRoot))
            yield break;

        IEnumerable<string> bundles;
        // The listing is materialized inside the try because a yield cannot sit in a try that has
        // a catch. If it fails, enumeration ends after the install root.
        try
        {
            bundles = Directory.EnumerateDirectories(installRoot, "*.app")
                .OrderBy(b => b, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (string bundle in bundles)
        {
            string resources = Path.Combine(bundle, "Contents", "Resources");
            if (Directory.Exists(resources))
                yield return resources;
        }

        // Every bundle's own Resources folder has been yielded before any plug-in's, so
        // first-match callers such as FindVersions prefer the app's resources.
        foreach (string bundle in bundles)
        {
            IEnumerable<string> plugins;
            try
            {
                string pluginsDir = Path.Combine(bundle, "Contents", "PlugIns");
                plugins = Directory.Exists(pluginsDir)
                    ? Directory.EnumerateDirectories(pluginsDir, "*.bundle")
                          .OrderBy(b => b, StringComparer.OrdinalIgnoreCase)
                          .ToList()
                    : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable PlugIns folder skips only that bundle's plug-ins.
                continue;
            }

            foreach (string plugin in plugins)
            {
                string resources = Path.Combine(plugin, "Contents", "Resources");
                if (Directory.Exists(resources))
                    yield return resources;
            }
        }
    }

    /// <summary>
    /// Unity <c>{Product}_Data</c> for the same resolved <c>.app</c> as
    /// <see cref="FindVersions"/>, not only the first bundle enumeration candidate.
    /// </summary>
    public static IEnumerable<string> UnityDataFolders(string installRoot)
    {
        foreach (string root in ContentRoots(installRoot))
        {
            string fm = Path.Combine(root, "fm_Data");
            if (Directory.Exists(fm))
                yield return fm;

            // On macOS each root may yield both fm_Data and Data.
            if (FmPlatform.IsMac)
            {
                string data = Path.Combine(root, "Data");
                if (Directory.Exists(data))
                    yield return data;
            }
        }
    }

    public static IReadOnlyList<FmDatabaseVersion> FindVersions(string installRoot)
    {
        // The first content root that holds shared/data/database/db wins. Otherwise the default
        // path under the install is used, and the next check tests whether it exists.
        string? versionsDir =
            ContentRoots(installRoot)
                .Select(root => Path.Combine(root, "shared", "data", "database", "db"))
                .FirstOrDefault(Directory.Exists)
            ?? Path.Combine(installRoot, "shared", "data", "database", "db");

        if (!Directory.Exists(versionsDir))
        {
            // The fallbacks are a db folder beside the install, then the install root itself used
            // as the versions folder. A missing install gives an empty list.
            string alongside = Path.Combine(installRoot, "db");
            if (Directory.Exists(alongside))
                versionsDir = alongside;
            else if (Directory.Exists(installRoot))
                versionsDir = installRoot;
            else
                return [];
        }

        // A version folder either holds the database itself (shared/data/database/db/2001)
        // or nests it one level deeper (shared/data/database/db/2001/2001_fm).

        var versions = new List<FmDatabaseVersion>();
        foreach (string versionFolder in Directory.EnumerateDirectories(versionsDir))
        {
            string version = Path.GetFileName(versionFolder);
            string nested = Path.Combine(versionFolder, version + "_fm");
            // For example, a folder 2001 that contains 2001_fm reads the database from 2001_fm but
            // keeps the version name 2001.
            string source = Directory.Exists(nested) ? nested : versionFolder;
            var candidate = new FmDatabaseVersion(version, source);

            if (candidate.IsUsable)
                versions.Add(candidate);
        }

        // When no subfolder is usable, the versions folder itself is tried as a single version
        // named after its own folder.
        if (versions.Count == 0)
        {
            string version = Path.GetFileName(versionsDir);
            var candidate = new FmDatabaseVersion(version, versionsDir);

            if (candidate.IsUsable)
                versions.Add(candidate);
        }

        // Trailing '_', 'f' and 'm' characters are trimmed before parsing, so both "2001_fm" and
        // "2001" rank as 2001. The ordinal tie-break then puts "2001_fm" first because it is
        // longer. Names that don't parse rank as 0, below any positive version.
        return versions
            .OrderByDescending(v => int.TryParse(v.Version.TrimEnd('_', 'f', 'm'), out int n) ? n : 0)
            .ThenByDescending(v => v.Version, StringComparer.Ordinal)
            .ToList();
    }

    public static IReadOnlyList<FmDatabaseVersion> FindAll()
    {
        // A configured folder is final, even when it holds no versions; detected installs are not
        // tried.
        if (ConfiguredGameDirectory is { } configured)
            return FindVersions(configured);

        // The first detected install that holds any usable version is the one used.
        foreach (string folder in DetectedGameDirectories(ActiveGame))
        {
            IReadOnlyList<FmDatabaseVersion> versions = FindVersions(folder);
            if (versions.Count > 0)
                return versions;
        }

        return [];
    }

    /// <summary>
    /// This is the highest-ranked version from FindAll's sort, or null when none was found.
    /// </summary>
    public static FmDatabaseVersion? FindDefault() => FindAll().FirstOrDefault();

    private static IEnumerable<string> DetectedGameDirectories(FmGame game)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string library in SteamLibraries().Concat(CommonSteamRoots))
        {
            foreach (string folder in game.InstallFolderNames)
            {
                string dir = Path.Combine(library, "steamapps", "common", folder);
                // The seen set removes an install folder that is reached through more than one
                // root.
                if (Directory.Exists(dir) && seen.Add(dir))
                    yield return dir;
            }
        }
    }

    private static IEnumerable<string> SteamLibraries()
    {
        string[] steamRoots;
        if (OperatingSystem.IsWindows())
        {
            steamRoots =
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"),
            ];
        }
        else if (FmPlatform.IsMac)
        {
            steamRoots =
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support", "Steam"),
            ];
        }
        else
        {
            // Other platforms get no libraries from here; only CommonSteamRoots are probed.
            yield break;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in steamRoots)
        {
            // This skips a repeated root, for example when ProgramFilesX86 and ProgramFiles
            // resolve to the same folder.
            if (!Directory.Exists(root) || !seen.Add(root))
                continue;

            yield return root;

            string libraryFolders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(libraryFolders))
                continue;

            string[] lines;
            // Only IOException is caught; an unreadable library file skips that root's extra
            // libraries.
            try { lines = File.ReadAllLines(libraryFolders); }
            catch (IOException) { continue; }

            foreach (string line in lines)
            {
                Match match = LibraryPathLine().Match(line);
                if (!match.Success)
                    continue;
                // VDF escapes backslashes, so D:\\\\SteamLibrary becomes D:\\SteamLibrary.
                string extra = match.Groups[1].Value.Replace(@"\\", @"\");
                if (Directory.Exists(extra) && seen.Add(extra))
                    yield return extra;
            }
        }
    }

    /// <summary>
    /// This captures the quoted value after a "path" key. The lazy match stops at the first closing
    /// quote.
    /// </summary>
    [GeneratedRegex("\"path\"\\s*\"(.+?)\"")]
    private static partial Regex LibraryPathLine();
}
