using DuckDB.NET.Data;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb.DuckDb;

/// <summary>
/// Turns a career file the SQLite pipeline built into a DuckDB career file, and removes DuckDB
/// files together with their write-ahead log.
/// </summary>
public static class DuckDbConverter
{
    /// <summary>
    /// Copies every table of the SQLite file at <paramref name="sqlitePath"/> into a new DuckDB
    /// file at <paramref name="duckPath"/>, each created from its own SQLite definition through
    /// <see cref="DuckDdl.CreateTable"/>. Whatever was at <paramref name="duckPath"/> is replaced;
    /// a failed conversion leaves no file there.
    /// </summary>
    public static void Convert(string sqlitePath, string duckPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sqlitePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(duckPath);
        if (!File.Exists(sqlitePath))
        {
            throw new FileNotFoundException($"No career database at {sqlitePath}.", sqlitePath);
        }

        DeleteDuckFile(duckPath);
        try
        {
            // Read-only and unpooled, so the legacy file is never written and no handle outlives the copy.
            using var source = new SqliteConnection($"Data Source={sqlitePath};Mode=ReadOnly;Pooling=False");
            source.Open();
            var tables = new List<(string Name, string Sql)>();
            using (var list = source.CreateCommand())
            {
                list.CommandText = "SELECT name, sql FROM sqlite_master WHERE type = 'table' AND sql IS NOT NULL " +
                                   "AND name NOT LIKE 'sqlite_%' ORDER BY rowid;";
                using var reader = list.ExecuteReader();
                while (reader.Read())
                {
                    tables.Add((reader.GetString(0), reader.GetString(1)));
                }
            }

            using (var target = DuckBuild.Open(duckPath))
            {
                foreach (var (name, sql) in tables)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    DuckBuild.Execute(target, DuckDdl.CreateTable(sql, null, indexes: false));
                    CopyRows(source, target, name, cancellationToken);
                }

                DuckBuild.CheckpointPublished(target);
            }
        }
        catch
        {
            DeleteDuckFile(duckPath);
            throw;
        }
    }

    /// <summary>
    /// Deletes the DuckDB file at <paramref name="path"/> and its write-ahead log, after dropping
    /// any read-only attachment of it. A path with no file is left as it is.
    /// </summary>
    public static void DeleteDuckFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        DuckCareer.Detach(path);
        foreach (var file in new[] { path, path + ".wal" })
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    private static void CopyRows(SqliteConnection source, DuckDBConnection target, string table, CancellationToken cancellationToken)
    {
        using var select = source.CreateCommand();
        select.CommandText = $"SELECT * FROM {DuckSql.Ident(table)};";
        using var reader = select.ExecuteReader();
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        if (columns.Length == 0)
        {
            return;
        }

        using var writer = DuckRowWriter.Insert(target, table, columns);
        long rows = 0;
        while (reader.Read())
        {
            if ((++rows & 0xFFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            for (var i = 0; i < columns.Length; i++)
            {
                writer.Set(i, reader.IsDBNull(i) ? null : reader.GetValue(i));
            }

            writer.Execute();
        }

        writer.Apply();
    }
}
