using FMPlugin.Contracts;
using System.Linq;

namespace IxreVia.Contracts.Import;

/// <summary>
/// The databases folder (the root folder plus "databases"), holding one
/// database file per game version and save, and FM's saves folder.
/// </summary>
public static class DatabaseCatalog
{
    /// <summary>
    /// The root databases live under:
    /// <see cref="FmToolsFolders.DatabasesFolderOverride"/> when set,
    /// otherwise <see cref="DefaultRoot"/>.
    /// </summary>
    public static string Root => FmToolsFolders.DatabasesFolderOverride ?? DefaultRoot;

    /// <summary>
    /// The install layout's database folder.
    /// </summary>
    public static string DefaultRoot =>
        Path.Combine(FmToolsFolders.RootFolder, "databases");

    /// <summary>FM's own saves folder — where new saves turn up.</summary>
    public static string SaveFolder =>
        Path.Combine(FmToolsFolders.FmUserDataFolder, "games");

    /// <summary>
    /// Save files, backups excluded, newest first. Empty, not an error,
    /// when the saves folder does not exist.
    /// </summary>
    public static IReadOnlyList<SaveGameFile> Saves()
    {
        if (!Directory.Exists(SaveFolder)) return [];

        return Directory.EnumerateFiles(SaveFolder, "*.fm")
            .Where(path => !SaveBackup.IsBackup(path))
            .Select(path => new SaveGameFile(
                path,
                Path.GetFileNameWithoutExtension(path),
                File.GetLastWriteTime(path)))
            .OrderByDescending(save => save.Modified)
            .ToList();
    }

    /// <summary>
    /// The slot for a game version and a save. The file name is the
    /// version, the save's name and, for <paramref name="inSaveOnly"/>, an
    /// "_insave" suffix, under <see cref="Root"/>. Characters not allowed in
    /// a file name are replaced with '_'.
    /// </summary>
    public static DatabaseSlot SlotFor(string version, string saveName, bool inSaveOnly = false)
    {
        // Example: version "24", save "A/B", in-save only gives "24_A_B_insave.duckdb". Which
        // characters count as invalid depends on the platform.
        var safeName = new string(
            saveName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
                .ToArray());
        var suffix = inSaveOnly ? "_insave" : "";
        // The slot keeps the save name as given, and only the path uses the cleaned one.
        return new DatabaseSlot(
            version,
            saveName,
            inSaveOnly,
            Path.Combine(Root, $"{version}_{safeName}{suffix}.duckdb"));
    }

    /// <summary>
    /// The slot a save's build goes into: the save's career's latest build
    /// of <paramref name="version"/>, else the name it would get today, or,
    /// if that file is another career's, the same name with the career id
    /// appended.
    /// </summary>
    public static DatabaseSlot SlotForSave(
        string version, string saveName, uint careerId,
        IReadOnlyList<BuiltDatabase> candidates,
        bool inSaveOnly = false)
    {
        if (careerId == 0) return SlotFor(version, saveName, inSaveOnly);

        // A build with no save game date sorts below any dated one, and write time only breaks
        // ties.
        var latest = candidates
            .Where(db => db.CareerId == careerId &&
                         db.InSaveOnly == inSaveOnly &&
                         string.Equals(db.Version, version, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(db => db.SaveGameDate ?? DateOnly.MinValue)
            .ThenByDescending(db => db.Modified)
            .FirstOrDefault();

        // An existing build is reused even when its file is named after another save of the same
        // career.
        if (latest is not null) return new DatabaseSlot(version, saveName, inSaveOnly, latest.Path);

        var named = SlotFor(version, saveName, inSaveOnly);
        var occupant = candidates.FirstOrDefault(db =>
            string.Equals(db.Path, named.Path, StringComparison.OrdinalIgnoreCase));

        // No file at the name, or one of unknown career, takes the plain name. Only a different
        // known career forces the suffix.
        if (occupant?.CareerId == null || occupant.CareerId == careerId) return named;

        // Example: version "24", save "Main", career 7 gives "24_Main (career 7).duckdb". This
        // name is not checked for an occupant again.
        return SlotFor(version, $"{saveName} (career {careerId})", inSaveOnly);
    }

    private static string LastOpenedFile => Path.Combine(Root, "last-opened.txt");

    /// <summary>
    /// The full path of the last database recorded as opened, or null when
    /// none has been or the file it names has since gone.
    /// </summary>
    public static string? LastOpened()
    {
        try
        {
            if (!File.Exists(LastOpenedFile)) return null;

            // Trim removes surrounding whitespace, including a trailing newline.
            var path = File.ReadAllText(LastOpenedFile).Trim();
            return File.Exists(path) ? path : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records <paramref name="databasePath"/> as the last opened — but
    /// only a database under <see cref="Root"/>, so a database opened
    /// from anywhere else never becomes the default. Best-effort: failing
    /// to record is never an error.
    /// </summary>
    public static void RecordLastOpened(string databasePath)
    {
        try
        {
            var full = Path.GetFullPath(databasePath);

            // The trailing separator keeps a sibling such as "databases-old" from passing as
            // inside "databases".
            if (!full.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                return;

            // Root may not exist yet the first time anything is recorded.
            Directory.CreateDirectory(Root);
            File.WriteAllText(LastOpenedFile, databasePath);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
        {
        }
    }
}
