using System.Diagnostics;
using IxreVia.Contracts.Import;
using FMPlayerDb.Decode;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>Converts the shipped database into the plugin's own file.</summary>
public sealed class PlayerDbImporter
{
    private readonly Action<ImportProgress>? _progress;
    public PlayerDbImporter(Action<ImportProgress>? progress = null) => _progress = progress;

    public ImportResult Import(
        FmDatabaseVersion source,
        string destinationPath,
        string cacheFolder,
        CancellationToken cancellationToken = default,
        bool createIndexes = true)
    {
        // Decodes and writes in one go; a caller that already holds a decode calls Write instead.
        Stopwatch stopwatch = Stopwatch.StartNew();
        // The decode uses the cache folder and reports progress through the same callback as the
        // write.
        ShippedDecode decoded = new ShippedDatabaseDecoder(_progress).Decode(source, cacheFolder, cancellationToken);
        return Write(decoded, source, destinationPath, stopwatch, cancellationToken, createIndexes);
    }

    /// <summary>Writes an already-decoded pair of layers into the plugin's own file, so callers can
    /// share one decode.</summary>
    public ImportResult Write(ShippedDecode decoded, FmDatabaseVersion source, string destinationPath,
        Stopwatch? stopwatch = null, CancellationToken cancellationToken = default, bool createIndexes = true)
    {
        ArgumentNullException.ThrowIfNull(decoded);
        ArgumentNullException.ThrowIfNull(source);
        // Without a caller's stopwatch, the elapsed time covers only the write, not the decode.
        stopwatch ??= Stopwatch.StartNew();
        // A total of 0 is reported because the writer does not know the total ahead of time.
        Report("writing the database", decoded.People, 0, stopwatch);
        // The output is always rebuilt from scratch; any existing file at this path is removed
        // first.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }
        // The parent folder is created from the full path, so a bare file name resolves against
        // the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        using SqliteConnection connection = new("Data Source=" + destinationPath);
        connection.Open();
        PlayerDbSchema.Create(connection);
        using (SqliteCommand pragma = connection.CreateCommand())
        {
            // A negative cache_size is in KiB: 131072 KiB gives a 128 MiB page cache for this
            // connection.
            pragma.CommandText = "PRAGMA cache_size = -131072;";
            pragma.ExecuteNonQuery();
        }
        // The callback runs once per table and is also where cancellation is checked during the
        // write.
        CareerLayerSqliteWriter.Write(connection, decoded.Layer, ["meta"],
            table => { cancellationToken.ThrowIfCancellationRequested(); Report("writing " + table, decoded.People, 0, stopwatch); });
        // Indexes are built after the rows are written.
        if (createIndexes)
        {
            PlayerDbSchema.CreateIndexes(connection, column =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                Report("index " + column, decoded.People, 0, stopwatch);
            });
        }
        cancellationToken.ThrowIfCancellationRequested();
        connection.Close();
        // A pooled connection would keep the file open; clearing the pools releases it for the caller.
        SqliteConnection.ClearAllPools();
        // The file size is read only after the pools are cleared and the file is closed.
        return new ImportResult(destinationPath, source.Version, decoded.People, decoded.Skipped,
            decoded.Duplicates, stopwatch.Elapsed, new FileInfo(destinationPath).Length, decoded.NonPlayers);
    }

    private void Report(string stage, long done, long total, Stopwatch stopwatch) =>
        _progress?.Invoke(new ImportProgress(stage, done, total, stopwatch.Elapsed));
}
