/*
 * Registers SEASON_WEIGHT, a per-connection DuckDB macro weighting a season by minutes played and
 * doubling every 1.75 seasons after 2020.
 */
using System.Data.Common;
using System.Globalization;

namespace FMPlayerDb;

public static class SeasonStatSqlFunctions
{
    public const double DecayHalfLifeSeasons = 1.75;

    public static void Register(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var command = connection.CreateCommand();
        // Minutes below 1 count as 1, and an unparseable season counts as 2020. For example, 900
        // minutes in "2023/24" gives 900 × 2^(3/1.75) ≈ 2953.
        command.CommandText = "CREATE OR REPLACE TEMP MACRO SEASON_WEIGHT(minutes, season) AS\n" +
            "    CASE WHEN minutes IS NULL THEN NULL\n" +
            "         ELSE greatest(CAST(minutes AS DOUBLE), 1.0)\n" +
            "              * pow(2.0, (coalesce(try_cast(substr(season, 1, 4) AS INTEGER), 2020) - 2020)\n" +
            "                         / " + DecayHalfLifeSeasons.ToString(CultureInfo.InvariantCulture) + ")\n" +
            "    END;";
        // A temp macro exists only for this connection, so Register must run before each
        // connection's queries use it.
        command.ExecuteNonQuery();
    }
}
