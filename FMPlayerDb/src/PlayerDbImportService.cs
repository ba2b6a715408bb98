using IxreVia.Contracts.Import;
using FMPlugin.Contracts;

namespace FMPlayerDb;

/// <summary>
/// Finds Football Manager's own database files and turns them into the plugin's database.
/// </summary>
public sealed class PlayerDbImportService
{
    /// <summary>
    /// Decoded files are kept under this folder and reused by later imports.
    /// </summary>
    public static string CacheFolder => Path.Combine(FmToolsFolders.RootFolder, "dbcache");

    /// <summary>The default installed game's database, if any.</summary>
    public FmDatabaseVersion? FindLatestSource() => FmInstall.FindDefault();

    /// <summary>Every installed game's database.</summary>
    public IReadOnlyList<FmDatabaseVersion> FindSources() => FmInstall.FindAll();

    /// <summary>
    /// Converts the given database into the plugin's database on a worker thread. Decoded files
    /// are cached in <see cref="CacheFolder"/>.
    /// </summary>
    public Task<ImportResult> ImportAsync(
        FmDatabaseVersion source,
        string destinationPath,
        IProgress<ImportProgress>? progress,
        CancellationToken cancellationToken = default,
        // Whether the indexes are built into the file as part of the import.
        bool createIndexes = false)
    {
        // The progress sink is optional; a null one leaves reporting off.
        PlayerDbImporter importer = new(p => progress?.Report(p));
        // Unlike the importer's own default, indexes are skipped here unless the caller asks for
        // them. A token that is already cancelled stops the task before the import starts.
        return Task.Run(() => importer.Import(source, destinationPath, CacheFolder, cancellationToken, createIndexes), cancellationToken);
    }
}
