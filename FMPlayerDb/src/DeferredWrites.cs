using System.Data.Common;
using DuckDB.NET.Data;

namespace FMPlayerDb;

/// <summary>
/// The writes the derived passes of one run hand on instead of applying: each pass stages its
/// rows in the career file and registers them here in its turn, and the run applies them all in
/// one transaction once the last pass has finished.
/// </summary>
/// <remarks>
/// Staged rows and the list of registered batches live in the file itself
/// (<c>__deferred_*</c> tables), so a pass on its own connection can register them and the run
/// apply them on another. <see cref="Discard"/> drops whatever an interrupted run left.
/// </remarks>
public static class DeferredWrites
{
    private const string Prefix = "__deferred_";
    private const string Registry = Prefix + "writes";

    /// <summary>
    /// One pass's writes to <paramref name="Table"/>: the columns to clear on every row, then the
    /// staged rows (null when there are none) written by <paramref name="Key"/>. Staged column
    /// <c>c{i}</c> holds <paramref name="Columns"/>[i].
    /// </summary>
    public sealed record Batch(string? Staging, string Table, string Key,
        IReadOnlyList<string> Columns, IReadOnlyList<string> Cleared);

    /// <summary>A batch that only clears <paramref name="cleared"/> on every row of the table.</summary>
    public static Batch PrepareClear(DbConnection connection, string table, string keyColumn,
        IReadOnlyCollection<string> cleared)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(cleared);
        return new Batch(null, table, keyColumn, [], [.. cleared]);
    }

    /// <summary>Queues the batch behind every batch registered before it.</summary>
    public static void Register(DbConnection connection, Batch batch)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(batch);
        string registry = RegistryTable(connection);
        DuckBuild.Execute(connection,
            $"CREATE TABLE IF NOT EXISTS {registry} (Seq BIGINT, Staging VARCHAR, TargetTable VARCHAR, " +
            "KeyColumn VARCHAR, Columns VARCHAR, Cleared VARCHAR);");
        DuckBuild.Execute(connection,
            $"INSERT INTO {registry} SELECT COALESCE(MAX(Seq), 0) + 1, $staging, $table, $key, $columns, $cleared FROM {registry};",
            ("staging", batch.Staging), ("table", batch.Table), ("key", batch.Key),
            ("columns", string.Join('\t', batch.Columns)), ("cleared", string.Join('\t', batch.Cleared)));
    }

    /// <summary>
    /// Applies every registered batch in the order registered, in one transaction, and drops the
    /// staged rows. With nothing registered this changes nothing.
    /// </summary>
    public static void Apply(DuckDBConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        List<Batch> batches = Registered(connection);
        if (batches.Count == 0)
        {
            return;
        }

        using (DuckDBTransaction transaction = connection.BeginTransaction())
        {
            foreach (Batch batch in batches)
            {
                string target = DuckSql.Ident(DuckBuild.CatalogOf(connection, batch.Table)) + ".main." + DuckSql.Ident(batch.Table);
                if (batch.Cleared.Count > 0)
                {
                    DuckBuild.Execute(connection, $"UPDATE {target} SET "
                        + string.Join(", ", batch.Cleared.Select(column => DuckSql.Ident(column) + " = NULL")) + ";");
                }

                if (batch.Staging is not null && batch.Columns.Count > 0)
                {
                    DuckBuild.Execute(connection, UpdateSql(target, batch.Staging, batch.Key, batch.Columns));
                }
            }

            transaction.Commit();
        }

        Discard(connection);
    }

    /// <summary>Drops every staged batch and the register, applied or not.</summary>
    public static void Discard(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        string catalog = DuckBuild.CatalogOf(connection, Registry);
        var tables = new List<string>();
        using (DbCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT table_name FROM duckdb_tables() WHERE database_name = $catalog " +
                "AND schema_name = 'main' AND starts_with(table_name, $prefix);";
            command.Parameters.AddNamed("catalog", catalog);
            command.Parameters.AddNamed("prefix", Prefix);
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                tables.Add(reader.GetString(0));
            }
        }

        foreach (string name in tables)
        {
            DuckBuild.Execute(connection, $"DROP TABLE IF EXISTS {DuckSql.Ident(catalog)}.main.{DuckSql.Ident(name)};");
        }
    }

    /// <summary>
    /// The rows of <paramref name="table"/> as they will read once the registered batches are
    /// applied, over the columns asked for: a temporary table named <paramref name="name"/> when a
    /// batch touches the table, else the table itself. The result names something to select from.
    /// </summary>
    public static string Materialise(DbConnection connection, string table, IEnumerable<string> columns, string name)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(columns);
        List<Batch> batches = Registered(connection)
            .Where(batch => batch.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (batches.Count == 0)
        {
            return table;
        }

        IReadOnlyDictionary<string, string> types = DuckBuild.ColumnTypes(connection, table);
        List<string> wanted = columns.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string key in batches.Select(batch => batch.Key))
        {
            if (!wanted.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                wanted.Insert(0, key);
            }
        }

        var joins = new List<string>();
        var expressions = wanted.ToDictionary(column => column, column => "t." + DuckSql.Ident(column),
            StringComparer.OrdinalIgnoreCase);
        for (int b = 0; b < batches.Count; b++)
        {
            Batch batch = batches[b];
            // A batch's clears come before its own rows, as Apply runs them.
            foreach (string column in batch.Cleared.Where(expressions.ContainsKey))
            {
                expressions[column] = $"CAST(NULL AS {types.GetValueOrDefault(column, "VARCHAR")})";
            }

            if (batch.Staging is null)
            {
                continue;
            }

            string alias = "b" + b;
            joins.Add($"LEFT JOIN ({Latest(batch.Staging)}) {alias} ON {alias}.k = t.{DuckSql.Ident(batch.Key)}");
            for (int i = 0; i < batch.Columns.Count; i++)
            {
                if (expressions.TryGetValue(batch.Columns[i], out string? before))
                {
                    expressions[batch.Columns[i]] =
                        $"CASE WHEN {alias}.k IS NOT NULL THEN CAST({alias}.c{i} AS {types.GetValueOrDefault(batch.Columns[i], "VARCHAR")}) ELSE {before} END";
                }
            }
        }

        string select = string.Join(", ", wanted.Select(column => expressions[column] + " AS " + DuckSql.Ident(column)));
        string target = DuckSql.Ident(DuckBuild.CatalogOf(connection, table)) + ".main." + DuckSql.Ident(table);
        DuckBuild.Execute(connection,
            $"CREATE OR REPLACE TEMP TABLE {DuckSql.Ident(name)} AS SELECT {select} FROM {target} t {string.Join(" ", joins)};");
        return "temp.main." + DuckSql.Ident(name);
    }

    /// <summary>
    /// The UPDATE that writes staged rows (<c>k</c> the key, <c>c{i}</c> the i-th column) to the
    /// target's rows with those keys; of rows staged for one key, the last staged wins.
    /// </summary>
    internal static string UpdateSql(string target, string staging, string key, IReadOnlyList<string> columns)
        => $"UPDATE {target} AS t SET "
           + string.Join(", ", columns.Select((column, i) => $"{DuckSql.Ident(column)} = s.c{i}"))
           + $" FROM ({Latest(staging)}) s WHERE t.{DuckSql.Ident(key)} = s.k;";

    /// <summary>A new, unused name for rows staged in the career file that holds <paramref name="table"/>.</summary>
    internal static (string Catalog, string Name) NewStagingTable(DbConnection connection, string table)
        => (DuckBuild.CatalogOf(connection, table), Prefix + Guid.NewGuid().ToString("N"));

    private static string Latest(string staging)
        => $"SELECT * FROM {staging} QUALIFY row_number() OVER (PARTITION BY k ORDER BY n DESC) = 1";

    private static string RegistryTable(DbConnection connection)
        => DuckSql.Ident(DuckBuild.CatalogOf(connection, Registry)) + ".main." + DuckSql.Ident(Registry);

    /// <summary>The registered batches in the order registered; none when nothing is.</summary>
    private static List<Batch> Registered(DbConnection connection)
    {
        var batches = new List<Batch>();
        if (!DuckBuild.TableExists(connection, Registry))
        {
            return batches;
        }

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT Staging, TargetTable, KeyColumn, Columns, Cleared FROM {RegistryTable(connection)} ORDER BY Seq;";
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            static string[] Split(string text) => text.Length == 0 ? [] : text.Split('\t');
            batches.Add(new Batch(
                reader.IsDBNull(0) ? null : reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                Split(reader.IsDBNull(3) ? "" : reader.GetString(3)),
                Split(reader.IsDBNull(4) ? "" : reader.GetString(4))));
        }

        return batches;
    }
}
