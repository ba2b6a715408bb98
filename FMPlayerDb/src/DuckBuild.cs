using System.Data.Common;
using System.Globalization;
using DuckDB.NET.Data;

namespace FMPlayerDb;

/// <summary>
/// Opens the DuckDB career file a build or a derived pass is writing, and the small helpers those
/// writers share: running a statement, reading a count, the file's tables, columns and meta.
/// </summary>
/// <remarks>
/// The DuckDB twin of <see cref="BuildConnection"/>. Connections to one file in one process share
/// one database instance, so a catalog one of them attaches is seen by the others.
/// </remarks>
public static class DuckBuild
{
    /// <summary>
    /// Opens <paramref name="databasePath"/> for writing, creating it when it does not exist. Any
    /// shared read-only attachment of the file is dropped first, and the connection gets the
    /// settings and functions every career connection has.
    /// </summary>
    public static DuckDBConnection Open(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        return DuckCareer.OpenForWrite(databasePath);
    }

    /// <summary>
    /// Runs <paramref name="sql"/> with the named parameters bound, and returns the rows it
    /// changed. Names may carry a leading '$'.
    /// </summary>
    public static int Execute(DbConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using DbCommand command = Command(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>The first column of the first row, or null when there is no row or it is NULL.</summary>
    public static object? Scalar(DbConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using DbCommand command = Command(connection, sql, parameters);
        object? value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>A count query's answer; 0 when it gives no row.</summary>
    public static long Count(DbConnection connection, string sql)
        => Scalar(connection, sql) is { } value ? DuckValues.Int64(value) : 0;

    /// <summary>Whether the table exists in one of the connection's own databases.</summary>
    public static bool TableExists(DbConnection connection, string table)
        => DuckCareer.TableExists(connection, table);

    /// <summary>The table's column names, compared without case; empty when it does not exist.</summary>
    public static HashSet<string> Columns(DbConnection connection, string table)
        => DuckCareer.Columns(connection, table);

    /// <summary>
    /// The table's columns with their DuckDB types (BIGINT, VARCHAR, DOUBLE ...), in column order;
    /// empty when it does not exist.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ColumnTypes(DbConnection connection, string table)
    {
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using DbCommand command = Command(connection,
            "SELECT column_name, data_type FROM information_schema.columns " +
            "WHERE table_schema = 'main' AND table_name = $table AND " + OwnCatalogs("table_catalog") + " " +
            "ORDER BY table_catalog = current_database() DESC, ordinal_position;",
            ("table", table));
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A table of the same name further down the search path does not add to the first.
            types.TryAdd(reader.GetString(0), reader.GetString(1).ToUpperInvariant());
        }

        return types;
    }

    /// <summary>
    /// An SQL predicate that holds when <paramref name="catalogColumn"/> names one of the
    /// connection's own databases: those on its search path, or its current database when the
    /// search path is empty.
    /// </summary>
    public static string OwnCatalogs(string catalogColumn)
        => $"{catalogColumn} IN (SELECT split_part(entry, '.', 1) FROM (SELECT unnest(string_split(coalesce(nullif(current_setting('search_path'), ''), current_database()), ',')) AS entry))";

    /// <summary>
    /// The database the table lives in: the first of the connection's own databases holding it,
    /// else the current database (where a new table of that name would go).
    /// </summary>
    public static string CatalogOf(DbConnection connection, string table)
    {
        object? found = Scalar(connection,
            "SELECT table_catalog FROM information_schema.tables " +
            "WHERE table_schema = 'main' AND table_name = $table AND " + OwnCatalogs("table_catalog") + " " +
            "ORDER BY table_catalog = current_database() DESC LIMIT 1;",
            ("table", table));
        return found as string ?? (string)Scalar(connection, "SELECT current_database();")!;
    }

    /// <summary>The file's meta table as key and value; empty when there is none. A NULL value reads as "".</summary>
    public static Dictionary<string, string> ReadMeta(DbConnection connection)
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!TableExists(connection, "meta"))
        {
            return meta;
        }

        using DbCommand command = Command(connection, "SELECT Key, Value FROM meta;");
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(0))
            {
                meta[reader.GetString(0)] = reader.IsDBNull(1) ? "" : DuckValues.String(reader.GetValue(1));
            }
        }

        return meta;
    }

    /// <summary>
    /// Sets each key in the meta table, replacing a value already there. Runs inside whatever
    /// transaction the connection has open; the table is created when the file has none.
    /// </summary>
    public static void WriteMeta(DbConnection connection, IEnumerable<KeyValuePair<string, string>> meta)
    {
        ArgumentNullException.ThrowIfNull(meta);
        Execute(connection, "CREATE TABLE IF NOT EXISTS meta (Key VARCHAR PRIMARY KEY, Value VARCHAR);");
        using DbCommand command = Command(connection, "INSERT OR REPLACE INTO meta (Key, Value) VALUES ($k, $v);");
        var key = new DuckDBParameter("k", "");
        var value = new DuckDBParameter("v", "");
        command.Parameters.Add(key);
        command.Parameters.Add(value);
        foreach (var (k, v) in meta)
        {
            key.Value = k;
            value.Value = (object?)v ?? DBNull.Value;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rewrites every row of <paramref name="table"/> (aliased <c>p</c>) through
    /// <paramref name="joinSql"/>, taking the columns named in <paramref name="overrides"/> from
    /// their expressions and the rest as they are. Key columns can change this way, which an
    /// UPDATE of a keyed table would refuse; the rows keep their order of columns and the table
    /// keeps its definition.
    /// </summary>
    public static void RewriteTable(DbConnection connection, string table, string joinSql,
        IDictionary<string, string> overrides)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentNullException.ThrowIfNull(overrides);
        IReadOnlyDictionary<string, string> columns = ColumnTypes(connection, table);
        if (columns.Count == 0)
        {
            throw new InvalidOperationException($"There is no {table} table to rewrite.");
        }

        string select = string.Join(", ", columns.Keys.Select(column =>
            (overrides.TryGetValue(column, out string? expression) ? expression : "p." + DuckSql.Ident(column))
            + " AS " + DuckSql.Ident(column)));
        string staging = DuckSql.Ident("__rewrite_" + table);
        string target = DuckSql.Ident(CatalogOf(connection, table)) + ".main." + DuckSql.Ident(table);
        // The new rows are taken whole before any is deleted, so the join reads the table as it was.
        Execute(connection, $"DROP TABLE IF EXISTS temp.{staging};");
        Execute(connection, $"CREATE TEMP TABLE {staging} AS SELECT {select} FROM {target} p {joinSql};");
        try
        {
            Execute(connection, $"DELETE FROM {target};");
            Execute(connection, $"INSERT INTO {target} SELECT * FROM temp.{staging};");
        }
        finally
        {
            Execute(connection, $"DROP TABLE IF EXISTS temp.{staging};");
        }
    }

    /// <summary>
    /// The statement as it runs on <paramref name="connection"/>. A build connection is opened on
    /// the file itself, whose database is the current one, so unqualified names already resolve
    /// there and <c>temp.</c> names to the connection's own temporary catalog; the statement runs
    /// as written.
    /// </summary>
    public static string Route(DbConnection connection, string sql)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(sql);
        return sql;
    }

    /// <summary>
    /// The save file <paramref name="databasePath"/> is staged inside, or null. Career files are
    /// built and written as standalone DuckDB files, so none is held inside a save file and each
    /// build runs under its own transaction.
    /// </summary>
    public static object? SaveFileOf(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        return null;
    }

    /// <summary>
    /// Folds everything committed on the connection's database into the file, so a reader that
    /// opens it next sees the published writes without replaying the write-ahead log.
    /// </summary>
    public static void CheckpointPublished(DbConnection connection)
        => Execute(connection, "CHECKPOINT;");

    private static DbCommand Command(DbConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        ArgumentNullException.ThrowIfNull(connection);
        DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddNamed(name, value);
        }

        return command;
    }
}
