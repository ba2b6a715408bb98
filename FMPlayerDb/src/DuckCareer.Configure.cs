using System.Collections.Concurrent;
using System.Data.Common;
using DuckDB.NET.Data;

namespace FMPlayerDb;

#region Connection configuration: writes, and shared options

public static partial class DuckCareer
{
    /// <summary>
    /// Opens a career file itself for writing, after detaching any shared read-only 
    /// attachment of it, and records the path as held writable: until 
    /// <see cref="Release"/>, <see cref="Open"/> without a save and 
    /// <see cref="OpenForWrite"/> open the file writable as well. The caller disposes.
    /// </summary>
    public static DuckDBConnection OpenWritable(string careerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(careerPath);
        string file = Normalise(careerPath);
        Detach(file); // no read-only shared attachment may coexist with the writer
        // The byte value is unused and the dictionary acts as a set. An overwrite makes repeated
        // calls idempotent.
        HeldWritable[file] = 0;
        // This is a direct file connection, so the tables live in the file's own catalog rather
        // than under an f alias.
        DuckDBConnection connection = Writer(file);
        connection.Open();
        try
        {
            // If configuration fails, the connection is disposed so the file isn't left open
            // before the rethrow. The hold recorded above is kept.
            Configure(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The settings every connection opens with – integer division and SQLite's NULL 
    /// ordering – and the SQL functions the queries use. Connection-scoped, so each 
    /// opener calls this once.
    /// </summary>
    internal static void Configure(DbConnection connection)
    {
        // Set on every connection, so queries written against SQLite semantics
        // read the same here:
        //   – integer_division: '/' between integers is integer division, as in
        //     SQLite.
        //   – default_null_order: NULLs sort first ascending and last descending,
        //     as in SQLite.
        //   – order_by_non_integer_literal: ordering by a non-integer literal is
        //     allowed.
        Execute(connection, """
            SET integer_division = true;
            SET default_null_order = 'nulls_first_on_asc_last_on_desc';
            SET order_by_non_integer_literal = true;
            """);
        // The SQL functions the queries use, registered once per connection like
        // the settings above.
        SeasonStatSqlFunctions.Register(connection);
    }
}
#endregion

#region Column and table helpers, and single-command execution

public static partial class DuckCareer
{
    // The databases on the connection's search path, or the current database when
    // the search path is empty.
    private const string OwnCatalogs = "table_catalog IN (SELECT split_part(entry, '.', 1) FROM (SELECT unnest(string_split(coalesce(nullif(current_setting('search_path'), ''), current_database()), ',')) AS entry))";

    /// <summary>
    /// The column names of <paramref name="table"/>, for guarded SQL that adapts to 
    /// the build of the file rather than assuming a newer one. Resolved through the 
    /// connection's own search path (the save and the career while reading a save, 
    /// the plain file's otherwise).
    /// </summary>
    public static HashSet<string> Columns(DbConnection connection, string table)
    {
        // Case-insensitive, so a caller's lookup of a column name ignores case.
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        using DbCommand command = connection.CreateCommand();
        // Constrained to the search-path databases, so other attached files don't
        // answer.
        command.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_name = $table AND " + OwnCatalogs + ";";
        command.Parameters.Add(new DuckDBParameter("table", table));
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(0));
        }
        return columns;
    }

    private static HashSet<string> TableColumns(DbConnection connection, string catalog, string table)
    {
        // Unlike Columns, this looks at one catalog's main schema only, so a save's extra columns
        // never count.
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        using DbCommand command = connection.CreateCommand();
        // Constrained to one database's main schema.
        command.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_catalog = $catalog AND table_schema = 'main' AND table_name = $table;";
        command.Parameters.Add(new DuckDBParameter("catalog", catalog));
        command.Parameters.Add(new DuckDBParameter("table", table));
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(0));
        }
        return columns;
    }

    /// <summary>
    /// Whether a table exists anywhere on the connection's search path (so a save 
    /// and the career it reads are covered together).
    /// </summary>
    public static bool TableExists(DbConnection connection, string table)
    {
        using DbCommand command = connection.CreateCommand();
        // Constrained to the search-path databases, exactly like Columns above.
        command.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = $table AND " + OwnCatalogs + ";";
        command.Parameters.Add(new DuckDBParameter("table", table));
        // A match in any search-path catalog counts. Convert copes with whatever integer type
        // COUNT comes back as.
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    private static void Execute(DbConnection connection, string sql)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Backslashes become forward slashes and single quotes are doubled. For example, C:\a\o'b.db
    /// becomes 'C:/a/o''b.db'.
    /// </summary>
    private static string Literal(string path)
        => "'" + path.Replace('\\', '/').Replace("'", "''") + "'";

}
#endregion
