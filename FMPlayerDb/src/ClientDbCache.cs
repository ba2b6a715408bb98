using IxreVia.Contracts.Import;
using FMDatabase;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Locates the game's <c>client_db.dat</c> for a database and keeps a decompressed copy of it.
/// </summary>
/// <remarks>
/// Which version applies is the database's own recorded <c>GameDatabaseVersion</c>, never
/// guessed. The decompressed copy sits in a shared cache folder, so each version is
/// decompressed once.
/// </remarks>
public static class ClientDbCache
{
    /// <summary>
    /// For example, version "24.1" maps to client_db_24.1.bin.
    /// </summary>
    public static string FileName(string version) => "client_db_" + version + ".bin";

    /// <summary>
    /// The client database this database references, reading its version and source
    /// folder rather than taking them from the caller.
    /// </summary>
    public static ClientDbChoice Select(string databasePath, string cacheFolder)
    {
        var (version, sourceFolder) = ReadSource(databasePath);

        return Select(version, sourceFolder, cacheFolder);
    }

    /// <summary>
    /// The client database for <paramref name="version"/>, resolved against
    /// <paramref name="cacheFolder"/> and - when the version is not cached there yet -
    /// decompressed from its <paramref name="sourceFolder"/>.
    /// </summary>
    public static ClientDbChoice Select(string? version, string? sourceFolder, string cacheFolder)
    {
        // The version becomes part of a file name in the shared cache folder. Any character
        // invalid in a file name is refused so the path stays a single name inside that folder.
        if (string.IsNullOrWhiteSpace(version) || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return new ClientDbChoice(null, "none: the database records no usable GameDatabaseVersion ('" + version + "')");
        }

        var cached = Path.Combine(cacheFolder, FileName(version));
        // A cached file is reused as it stands, without comparing it to the source.
        if (File.Exists(cached))
        {
            return new ClientDbChoice(cached, "cached for database version " + version);
        }

        var source = string.IsNullOrEmpty(sourceFolder) ? null : Path.Combine(sourceFolder, "client_db.dat");
        if (source == null || !File.Exists(source))
        {
            return new ClientDbChoice(null, $"none: {FileName(version)} is not cached and '{source ?? "(no SourceFolder)"}' is missing");
        }

        // Failure yields no path plus a reason instead of an exception. Cancellation is not
        // caught, so it still propagates.
        try
        {
            Directory.CreateDirectory(cacheFolder);
            return new ClientDbChoice(ZstdContainer.EnsureDecompressed(source, cached), "decompressed from " + source);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The units read without the client database rather than not at all.
            return new ClientDbChoice(null, "none: decompressing " + source + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The database's own record of the files it was built from. Missing or unreadable
    /// gives <c>(null, null)</c> - the same result as an empty one: no record means no
    /// version to select, not an error.
    /// </summary>
    private static (string? Version, string? SourceFolder) ReadSource(string databasePath)
    {
        if (!File.Exists(databasePath))
        {
            return (null, null);
        }

        try
        {
            // Read-only with pooling off, so no pooled connection keeps the file open after this
            // returns.
            using var connection = new SqliteConnection(
                "Data Source=" + databasePath + ";Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Key, Value FROM meta WHERE Key IN ('GameDatabaseVersion', 'SourceFolder');";
            string? version = null, folder = null;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The WHERE clause admits only two keys, so any row that is not the version is the
                // source folder. A repeated key keeps the last value read.
                if (reader.GetString(0) == "GameDatabaseVersion") version = reader.GetString(1);
                else folder = reader.GetString(1);
            }

            return (version, folder);
        }
        catch (SqliteException)
        {
            // A missing meta table also lands here and counts as no record.
            return (null, null);
        }
    }
}
