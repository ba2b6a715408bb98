using System.Data.Common;

namespace FMPlayerDb;

/// <summary>
/// The season ranks (<c>player_season_percentile</c>) of the career file a build replaces, staged
/// inside the build as <c>__prior_season_ranks</c>, so the close-out's season ranking can keep the
/// ranks of the seasons the build carried over rather than work them out again.
/// </summary>
public static class SeasonRankCarry
{
    internal const string StagedTable = "__prior_season_ranks";

    /// <summary>
    /// Stages the ranks of <paramref name="from"/> in the build at <paramref name="working"/>,
    /// replacing anything staged before. A file without ranks stages nothing.
    /// </summary>
    public static void Stage(string from, string working, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(working);
        if (!File.Exists(from) || !File.Exists(working))
        {
            return;
        }

        using DbConnection connection = DuckBuild.Open(working);
        Discard(connection);
        string alias = "ranks_" + Guid.NewGuid().ToString("N");
        DuckBuild.Execute(connection,
            $"ATTACH '{Path.GetFullPath(from).Replace('\\', '/').Replace("'", "''")}' AS {alias} (READ_ONLY);");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (DuckValues.Int64(DuckBuild.Scalar(connection,
                    "SELECT COUNT(*) FROM duckdb_tables() WHERE database_name = $alias AND schema_name = 'main' AND table_name = $table;",
                    ("alias", alias), ("table", PlayerDbSchema.SeasonPercentileTable))) > 0)
            {
                DuckBuild.Execute(connection,
                    $"CREATE TABLE {StagedTable} AS SELECT * FROM {alias}.main.{PlayerDbSchema.SeasonPercentileTable};");
            }
        }
        finally
        {
            DuckBuild.Execute(connection, $"DETACH {alias};");
        }
    }

    /// <summary>Whether earlier ranks are staged in the connection's file.</summary>
    public static bool IsStaged(DbConnection connection)
        => DuckBuild.TableExists(connection, StagedTable);

    /// <summary>Drops the staged ranks, if they are there.</summary>
    public static void Discard(DbConnection connection)
        => DuckBuild.Execute(connection, $"DROP TABLE IF EXISTS {StagedTable};");
}
