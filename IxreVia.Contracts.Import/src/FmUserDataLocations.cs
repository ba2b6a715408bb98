using System.Globalization;
using IxreVia.Contracts;
using FMPlugin.Contracts;

namespace IxreVia.Contracts.Import;

/// <summary>
/// Reasoning about Football Manager's user-data folders - the directories, inside the user's
/// Documents folder, where FM writes save games.
///
/// Nothing here reads a registry; every location this reasons about comes from
/// <see cref="FmToolsFolders"/> or from the filesystem itself.
///
/// This work needs a real filesystem: finding the saves means enumerating real drives and testing
/// real folders for saves. <see cref="Candidates(FmGame, IEnumerable{string}, IEnumerable{string})"/>
/// takes its directories as arguments, so the join and grouping logic can be exercised in isolation
/// against temporary folders.
/// </summary>
public static class FmUserDataLocations
{
    /// <summary>FM's save folder, a subfolder of its user-data folder.</summary>
    private const string SavesFolderName = "games";

    /// <summary>
    /// The save files in <paramref name="folder"/>, or none when the folder does not exist.
    /// Never throws - this is called against directories the user pointed the tool at, and a
    /// folder it cannot read simply counts as holding no saves.
    /// </summary>
    private static IReadOnlyList<FileInfo> SaveFiles(string folder)
    {
        try
        {
            var games = new DirectoryInfo(Path.Combine(folder, SavesFolderName));
            // Only *.fm files directly inside the games subfolder count. An empty folder string
            // counts as holding no saves rather than being resolved against the working directory.
            return folder.Length > 0 && games.Exists ? games.GetFiles("*.fm") : [];
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            return [];
        }
    }

    /// <summary>True when <paramref name="folder"/> holds any save at all.</summary>
    public static bool HasSaves(string folder) => SaveFiles(folder).Count > 0;

    /// <summary>
    /// The most recent write to a save in <paramref name="folder"/>, or null when it holds none.
    /// </summary>
    public static DateTime? NewestSaveUtc(string folder)
    {
        IReadOnlyList<FileInfo> saves = SaveFiles(folder);
        // UTC is used for ordering, so comparisons are not shifted by the local time zone.
        return saves.Count == 0 ? null : saves.Max(save => save.LastWriteTimeUtc);
    }

    /// <summary>Short description of what a folder holds, for telling a user what they are being asked about.</summary>
    public static string DescribeSaves(string folder)
    {
        IReadOnlyList<FileInfo> saves = SaveFiles(folder);
        if (saves.Count == 0)
            return "no saves";

        // Local time, because this is shown to the user rather than compared.
        DateTime newest = saves.Max(save => save.LastWriteTime);
        return $"{saves.Count} save{(saves.Count == 1 ? "" : "s")}, last "
            + newest.ToString("d MMM HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Every folder that might hold <paramref name="game"/>'s saves, de-duplicated, containing at
    /// least one save and ordered with the freshest first (ties keep the order discovered).
    ///
    /// Ordered save-bearing candidates drive the decision about whether to adopt one on switch
    /// (<see cref="SwitchGame"/>). A folder holding nothing is simply not a candidate.
    /// </summary>
    /// <remarks>
    /// Matching is case-insensitive on the full, trimmed path, without asking the OS for the
    /// on-disk name of a folder.
    /// </remarks>
    public static IReadOnlyList<string> Candidates(FmGame game)
        => Candidates(game, DocumentsFolders(game), FmGame.All.Select(FmToolsFolders.FmUserDataFolderFor));

    /// <summary>
    /// <see cref="Candidates(FmGame)"/> with its inputs supplied, so the arithmetic that turns
    /// directories into an ordered candidate list can be exercised in isolation.
    ///
    /// <paramref name="knownUserDataFolders"/> are already-resolved user-data folders; the folder
    /// each one sits in is probed for <paramref name="game"/>'s own user-data folder, so a save
    /// folder beside another game's is found as well. Only that exact sibling directory is probed.
    /// </summary>
    public static IReadOnlyList<string> Candidates(
        FmGame game,
        IEnumerable<string> documentsFolders,
        IEnumerable<string> knownUserDataFolders)
    {
        // Documents-based paths come first, then siblings of known folders. The final sort is
        // stable, so ties keep this order.
        IEnumerable<string> wanted = documentsFolders
            .Select(documents => Path.Combine(documents, "Sports Interactive", game.UserDataFolderName))
            .Concat(knownUserDataFolders
                .Select(known => Path.GetDirectoryName(known.TrimEnd('\\', '/')))
                .Where(parent => !string.IsNullOrEmpty(parent))
                .Select(parent => Path.Combine(parent!, game.UserDataFolderName)));

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<string>();
        foreach (string candidate in wanted)
        {
            string full;
            try
            {
                // The full, trimmed path is the duplicate key, so "a\b\" and "a\b" match. A path
                // that cannot be resolved is skipped rather than failing the whole list.
                full = Path.GetFullPath(candidate).TrimEnd('\\', '/');
            }
            catch (Exception ex) when (
                ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }

            // Adding to seen first means each folder is tested for saves at most once.
            if (seen.Add(full) && HasSaves(full))
                found.Add(full);
        }

        // NewestSaveUtc reads each folder again here, after the HasSaves test.
        return found.OrderByDescending(folder => NewestSaveUtc(folder)).ToList();
    }

    /// <summary>
    /// The candidate folder a switch should adopt, or null when none should be adopted.
    ///
    /// Adopts a candidate that is <em>not</em> the resolved folder - then picks the one with the
    /// freshest save. Skipped when the user pinned an explicit folder, which always wins. And
    /// skipped once the resolved folder already holds the freshest save.
    /// </summary>
    public static string? FolderToAdopt(
        string resolved,
        bool overridden,
        IReadOnlyList<string> candidates)
    {
        if (overridden)
            return null;

        // Null when the resolved folder has no saves; then any candidate with a save can be
        // adopted.
        DateTime? resolvedNewest = NewestSaveUtc(resolved);

        // Guards against duplicates even when reached from a caller that did not already
        // collapse them.
        //
        // Only a candidate with a newer save than the resolved folder may win, so a stale
        // twin somewhere that merely exists never replaces the folder FM is using.
        return candidates
            .Where(candidate => !string.Equals(candidate.TrimEnd('\\', '/'), resolved.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
            .Select(candidate => (Candidate: candidate, Newest: NewestSaveUtc(candidate)))
            .Where(candidate => candidate.Newest is { } newest
                && (resolvedNewest is not { } mine || newest > mine))
            .OrderByDescending(candidate => candidate.Newest)
            .Select(candidate => candidate.Candidate)
            .FirstOrDefault();
    }

    /// <summary>Switches the game for this app and reports what it meant.</summary>
    public static FmGameSwitchResult SwitchGame(FmGame game)
    {
        // The requested game may not take effect, so the active game is read back rather than
        // assumed.
        FmToolsFolders.SetActiveGame(game);
        FmGame active = FmToolsFolders.ActiveGame;

        // A folder is only looked for when the switch actually took effect.
        string? adopted = null;
        // When another game is pinned, nothing is adopted, since the candidates belong to the
        // requested game.
        if (active == game)
        {
            adopted = FolderToAdopt(
                FmToolsFolders.FmUserDataFolder,
                FmToolsFolders.IsFmUserDataFolderOverridden,
                Candidates(game));

            if (adopted is not null)
                FmToolsFolders.SetFmUserDataFolder(adopted);
        }

        // Read after any adoption, so the result reports the folder now in use.
        return new FmGameSwitchResult(game, active, FmToolsFolders.FmUserDataFolder, adopted);
    }

    /// <summary>
    /// Documents folders that might hold FM's <c>Sports Interactive</c> folder: the one above the
    /// default user-data folder for <paramref name="game"/>, and on Windows the user's Documents,
    /// OneDrive's Documents and <c>\Documents</c> on each ready fixed drive.
    /// </summary>
    private static IEnumerable<string> DocumentsFolders(FmGame game)
    {
        // Always offered first: the folder the default user-data folder sits under.
        string? appDataParent = Path.GetDirectoryName(Path.GetDirectoryName(
            FmToolsFolders.DefaultFmUserDataFolderFor(game)) ?? "");
        // Two steps up from the user-data folder, e.g. ".../Documents/Sports Interactive/X" gives
        // ".../Documents". A null first step yields nothing and is skipped.
        if (appDataParent is { Length: > 0 })
            yield return appDataParent;

        if (!OperatingSystem.IsWindows())
            yield break;

        // The user's own Documents folder.
        string documents = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        yield return documents;

        // OneDrive quite often redirects a Documents folder without ever removing the original.
        foreach (string variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            // Unset or empty variables are skipped.
            string? variableValue = Environment.GetEnvironmentVariable(variable);
            if (variableValue is { Length: > 0 })
                yield return Path.Combine(variableValue, "Documents");
        }

        DriveInfo[] drives;
        // Captured outside the loop because a yield cannot sit in a try with a catch.
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (DriveInfo drive in drives)
        {
            bool usable;
            // A drive whose type or readiness cannot be read is skipped; the other drives are
            // still offered.
            try { usable = drive.DriveType == DriveType.Fixed && drive.IsReady; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                usable = false;
            }

            if (usable)
                yield return Path.Combine(drive.RootDirectory.FullName, "Documents");
        }
    }
}
