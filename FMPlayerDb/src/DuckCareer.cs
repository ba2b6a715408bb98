using System.Collections.Concurrent;
using System.Data.Common;
using DuckDB.NET.Data;

namespace FMPlayerDb;

#region Copying a set of tables from one file to another

public static partial class DuckCareer
{
    /// <summary>
    /// Copies base tables of a career file's main schema into a new file at 
    /// <paramref name="destination"/>. Any existing file there, and its WAL, is deleted 
    /// first, so the result is always a fresh file and never a merge.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The career is opened with <see cref="Open"/>. Each table is copied with 
    /// CREATE TABLE … AS SELECT, so the source's column types carry over unchanged.
    /// </para>
    /// <para>
    /// <paramref name="include"/> chooses the tables by name. <paramref name="columnsOf"/> 
    /// may narrow a table to some of its columns; wanted columns the source table 
    /// doesn't have are skipped. <paramref name="whereOf"/> may give a row filter, as 
    /// the body of a WHERE clause over the source table.
    /// </para>
    /// </remarks>
    public static void CopyTables(string careerPath, string destination,
        Func<string, bool> include,
        Func<string, IReadOnlyCollection<string>>? columnsOf = null,
        Func<string, string?>? whereOf = null)
    {
        // careerPath goes to Open, so it names the career as Open resolves it. A held-writable
        // path comes back as a direct writable connection rather than the shared read-only one.
        ArgumentException.ThrowIfNullOrWhiteSpace(careerPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(include);
        // ATTACH would open an existing file, whose tables would then already exist,
        // so any previous copy and its WAL go first.
        foreach (string stale in new[] { destination, destination + ".wal" })
        {
            if (File.Exists(stale))
            {
                File.Delete(stale);
            }
        }
        using DuckDBConnection source = Open(careerPath);
        // The career's own catalog (the connection's current database), whose
        // main-schema base tables are the candidates.
        string catalog;
        using (DuckDBCommand catalogCommand = source.CreateCommand())
        {
            catalogCommand.CommandText = "SELECT current_database();";
            // Through the shared instance this is the career's attachment alias, since Open runs
            // USE on it. The table list and each SELECT are pinned to this catalog so that no
            // other attached file's tables are read.
            catalog = (string)catalogCommand.ExecuteScalar()!;
        }
        List<string> tables = [];
        using (DuckDBCommand tableCommand = source.CreateCommand())
        {
            // Only base tables are listed, so views in the career's main schema are never copied.
            tableCommand.CommandText = "SELECT table_name FROM information_schema.tables WHERE table_catalog = $catalog AND table_schema = 'main' AND table_type = 'BASE TABLE';";
            tableCommand.Parameters.Add(new DuckDBParameter("catalog", catalog));
            using DuckDBDataReader reader = tableCommand.ExecuteReader();
            while (reader.Read())
            {
                tables.Add(reader.GetString(0));
            }
        }
        // The destination is attached under a unique alias; Literal quotes its path.
        string destinationAlias = $"copy_{Guid.NewGuid():N}";
        // This attach is writable and creates the destination file. Its full path is used, and
        // Literal escapes it.
        Execute(source, $"ATTACH {Literal(Path.GetFullPath(destination))} AS {destinationAlias};");
        try
        {
            foreach(string table in tables.Where(include))
            {
                string identifier = Identifier(table);

                // Column choice: only the wanted columns the source table has.
                string projection = "*";
                // A null columnsOf, or a null result for this table, keeps every column.
                IReadOnlyCollection<string>? wanted = columnsOf?.Invoke(table);
                if (wanted is not null)
                {
                    // Wanted names match the source case-insensitively but are emitted in the
                    // caller's order and spelling. For example, wanted [Name, Age, Foo] over a
                    // table with name and age gives "Name", "Age".
                    HashSet<string> present = TableColumns(source, catalog, table);
                    projection = string.Join(", ",
                        wanted.Where(present.Contains).Select(Identifier));
                }
                // Row choice: an optional WHERE clause over the source table.
                string? filter = whereOf?.Invoke(table);
                // A null or empty filter adds no WHERE clause.
                if (filter is { Length: > 0 })
                {
                    filter = " WHERE " + filter;
                }
                Execute(source,
                    $"CREATE TABLE {destinationAlias}.main.{identifier} AS SELECT {projection} FROM \"{catalog}\".main.{identifier}{filter};");
            }
        }
        finally
        {
            // The detach sits in finally so that a failing table doesn't leave the destination
            // attached to the shared instance.
            Execute(source, $"DETACH {destinationAlias};");
        }

        // Embedded quotes are doubled, so my"t becomes "my""t".
        static string Identifier(string name)
            => "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Releases the writable hold on <paramref name="careerPath"/>, so access on it 
    /// goes back through the shared read-only copy (<see cref="Open"/>'s default
    /// attachment). The 
    /// writable connection itself is the caller's to dispose – this is only the
    /// bookkeeping the next open reads.
    /// </summary>
    public static void Release(string careerPath)
        => HeldWritable.TryRemove(Normalise(careerPath), out _);

    /// <summary>
    /// The career file for writing: when the path is held writable, a connection 
    /// through <see cref="OpenWritable"/>; otherwise a direct open, the file detached 
    /// from the shared read-only attachment first.
    /// </summary>
    public static DuckDBConnection OpenForWrite(string careerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(careerPath);
        if (IsHeldWritable(careerPath))
        {
            // OpenWritable re-records the hold, which is harmless because it is an overwrite.
            return OpenWritable(careerPath);
        }
        string file = Normalise(careerPath);
        Detach(file); // drop any shared read-only attachment of the file first
        // This connection goes to the file itself, not the shared instance. Unlike OpenWritable,
        // it records no hold, so HeldWritable is left unchanged.
        DuckDBConnection writable = Writer(file);
        writable.Open();
        try
        {
            // If configuration fails, the connection is disposed so the file isn't left open, and
            // the exception still propagates.
            Configure(writable);
            return writable;
        }
        catch
        {
            writable.Dispose();
            throw;
        }
    }

    private static bool IsHeldWritable(string careerPath)
        => HeldWritable.ContainsKey(Normalise(careerPath));
}
#endregion
