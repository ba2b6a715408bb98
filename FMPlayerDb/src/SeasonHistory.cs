using System.Data.Common;
using DuckDB.NET.Data;
using IxreVia.Contracts.Import;

namespace FMPlayerDb;

/// <summary>
/// The seasons a career file has captured over its imports: the per-season statistics and
/// attribute snapshots. Counting and clearing them, and carrying them from the file a build
/// replaces into the build.
/// </summary>
/// <remarks>
/// A carried row never replaces a row the build already holds: rows are matched on the table's
/// key, and the build's own, newer read of a row wins.
/// </remarks>
public static class SeasonHistory
{
    private const string Stats = "player_season_stats";
    private const string Attributes = "player_season_attributes";

    /// <summary>The tables a carry copies, in order.</summary>
    private static readonly string[] CarriedTables = [Stats, Attributes, "player_season_positions"];

    /// <summary>How many statistics rows and attribute snapshots the file holds, and over which seasons.</summary>
    public static SeasonHistoryCounts Count(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        using DuckDBConnection connection = DuckCareer.Open(databasePath);
        return Measure(connection);
    }

    /// <summary>
    /// Deletes every captured season from the file and returns what was deleted. The seasons'
    /// ranks and positions go with them.
    /// </summary>
    public static SeasonHistoryCounts Clear(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException($"No career database at {databasePath}.", databasePath);
        }

        using DuckDBConnection connection = DuckBuild.Open(databasePath);
        SeasonHistoryCounts counts = Measure(connection);
        using (DuckDBTransaction transaction = connection.BeginTransaction())
        {
            foreach (string table in CarriedTables.Append(PlayerDbSchema.SeasonPercentileTable))
            {
                if (DuckBuild.TableExists(connection, table))
                {
                    DuckBuild.Execute(connection, $"DELETE FROM {table};");
                }
            }

            transaction.Commit();
        }

        DuckBuild.CheckpointPublished(connection);
        return counts;
    }

    /// <summary>
    /// Carries every season row of <paramref name="prior"/> the build at
    /// <paramref name="working"/> lacks: the prior is newer than the save the build read, so all
    /// it holds is kept as it stands.
    /// </summary>
    public static SeasonHistoryCounts CarryForward(string prior, string working, CancellationToken cancellationToken = default)
        => Carry(prior, working, null, null, null, cancellationToken);

    /// <summary>
    /// Carries the rows of <paramref name="prior"/> for the seasons before
    /// <paramref name="season"/> (the build's own season, which the save supplies) that the build
    /// at <paramref name="working"/> lacks.
    /// </summary>
    /// <param name="tables">The season tables to carry; null for all of them.</param>
    /// <param name="progress">Called with each table's name as it is carried.</param>
    public static SeasonHistoryCounts CarryIntoBuild(string prior, string working, string season,
        IReadOnlyCollection<string>? tables = null, Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(season);
        return Carry(prior, working, season, tables, progress, cancellationToken);
    }

    private static SeasonHistoryCounts Carry(string prior, string working, string? before,
        IReadOnlyCollection<string>? tables, Action<string>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prior);
        ArgumentException.ThrowIfNullOrWhiteSpace(working);
        if (!File.Exists(prior))
        {
            return SeasonHistoryCounts.None;
        }

        using DuckDBConnection connection = DuckBuild.Open(working);
        string alias = "carry_" + Guid.NewGuid().ToString("N");
        DuckBuild.Execute(connection,
            $"ATTACH '{Path.GetFullPath(prior).Replace('\\', '/').Replace("'", "''")}' AS {alias} (READ_ONLY);");
        try
        {
            DuckBuild.Execute(connection, $"DROP TABLE IF EXISTS temp.carried_seasons; CREATE TEMP TABLE carried_seasons (Season VARCHAR);");
            int statRows = 0, attributeRows = 0;
            using (DuckDBTransaction transaction = connection.BeginTransaction())
            {
                foreach (string table in CarriedTables.Where(t => tables is null || tables.Contains(t, StringComparer.OrdinalIgnoreCase)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    List<string> from = CatalogColumns(connection, alias, table);
                    if (!from.Contains("Season", StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    progress?.Invoke(table);
                    DuckSchema.EnsureTable(connection, table);
                    HashSet<string> to = DuckBuild.Columns(connection, table);
                    string list = string.Join(", ", from.Where(to.Contains).Select(DuckSql.Ident));
                    string where = before is null ? "" : " WHERE Season < $season";
                    (string, object?)[] parameters = before is null ? [] : [("season", before)];
                    // The build's key decides: a row it already holds stays as it is.
                    DuckBuild.Execute(connection,
                        $"INSERT INTO temp.carried_seasons SELECT DISTINCT Season FROM {alias}.main.{table}{where};", parameters);
                    int carried = DuckBuild.Execute(connection,
                        $"INSERT OR IGNORE INTO {table} ({list}) SELECT {list} FROM {alias}.main.{table}{where};", parameters);
                    if (table == Stats) statRows = carried;
                    else if (table == Attributes) attributeRows = carried;
                }

                transaction.Commit();
            }

            var seasons = new List<string>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT DISTINCT Season FROM temp.carried_seasons WHERE Season IS NOT NULL ORDER BY Season;";
                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    seasons.Add(reader.GetString(0));
                }
            }

            return new SeasonHistoryCounts(statRows, attributeRows, statRows + attributeRows == 0 ? [] : seasons);
        }
        finally
        {
            DuckBuild.Execute(connection, "DROP TABLE IF EXISTS temp.carried_seasons;");
            DuckBuild.Execute(connection, $"DETACH {alias};");
        }
    }

    /// <summary>The rows of the season tables and their seasons, on the connection's own file.</summary>
    private static SeasonHistoryCounts Measure(DbConnection connection)
    {
        int Rows(string table) => DuckBuild.TableExists(connection, table)
            ? (int)DuckBuild.Count(connection, $"SELECT COUNT(*) FROM {table};")
            : 0;

        var seasons = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string table in new[] { Stats, Attributes }.Where(t => DuckBuild.TableExists(connection, t)))
        {
            using DbCommand command = connection.CreateCommand();
            command.CommandText = $"SELECT DISTINCT Season FROM {table} WHERE Season IS NOT NULL;";
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                seasons.Add(reader.GetString(0));
            }
        }

        return new SeasonHistoryCounts(Rows(Stats), Rows(Attributes), [.. seasons]);
    }

    /// <summary>A table's column names in one catalog, in column order; empty when it has no such table.</summary>
    private static List<string> CatalogColumns(DbConnection connection, string catalog, string table)
    {
        var columns = new List<string>();
        using DbCommand command = connection.CreateCommand();
        command.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_catalog = $catalog " +
            "AND table_schema = 'main' AND table_name = $table ORDER BY ordinal_position;";
        command.Parameters.AddNamed("catalog", catalog);
        command.Parameters.AddNamed("table", table);
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }
}
