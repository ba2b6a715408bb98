using System.Globalization;
using IxreVia.Contracts;

namespace FMPlayerDb;

/// <summary>
/// Removes current-season stat rows that only repeat the previous season.
/// </summary>
/// <remarks>
/// Around the season change a save can still carry the previous season's figures under the new
/// season's label. Such a row is recognised by matching the previous season's line for the same
/// player and holder in minutes, starts, substitute appearances, goals, assists and pass attempts.
/// </remarks>
public static class SeasonLeftovers
{
    /// <summary>Deletes the repeated rows and returns how many were removed; 0 when the season label is not recognised or nothing matches.</summary>
    public static int Remove(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? transaction, string currentSeason)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // For an unrecognised label no command is built or run.
        if (!TryPrevious(currentSeason, out string previous))
            return 0;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql();
        AddParameter(command, "$season", currentSeason);
        AddParameter(command, "$previous", previous);
        return command.ExecuteNonQuery();
    }

    /// <summary>The label of the season before the given one. Only a label of the form <c>YYYY/YY</c> that matches the label for its start year is accepted.</summary>
    public static bool TryPrevious(string? season, out string previous)
    {
        previous = "";
        // Length 7 with '/' at index 4 fixes the shape. NumberStyles.None rejects signs and
        // spaces, so "2024/25" yields year 2024.
        if (season is null || season.Length != 7 || season[4] != '/' || !int.TryParse(season.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int year))
            return false;
        string label = FmSeason.LabelForStartYear(year);
        // This round trip rejects a correctly shaped label whose suffix is not the one its start
        // year produces.
        if (label != season)
            return false;
        previous = FmSeason.LabelForStartYear(year - 1);
        return true;
    }

    private static void AddParameter(System.Data.Common.DbCommand command, string name, string value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <remarks>
    /// A current-season row of any scope goes when the player's overall row for the same holder and stint
    /// has minutes and matches a previous-season row. Rows whose scope starts with <c>other</c> also go when
    /// their own figures match a previous-season row.
    /// </remarks>
    private static string Sql() => """
        DELETE FROM player_season_stats
        WHERE Season = $season
          AND (EXISTS (
            SELECT 1 FROM player_season_stats o
            WHERE o.Season = $season AND o.ScopeKey = 'overall'
              AND o.PlayerUniqueId = player_season_stats.PlayerUniqueId
              AND o.HolderId = player_season_stats.HolderId
              AND o.Stint = player_season_stats.Stint
              AND o.Minutes > 0
              AND EXISTS (
                SELECT 1 FROM player_season_stats p
                WHERE p.Season = $previous
                  AND p.PlayerUniqueId = o.PlayerUniqueId AND p.HolderId = o.HolderId
                  AND p.Minutes = o.Minutes
                  AND COALESCE(p.Starts, -1) = COALESCE(o.Starts, -1)
                  AND COALESCE(p.SubAppearances, -1) = COALESCE(o.SubAppearances, -1)
                  AND COALESCE(p.Goals, -1) = COALESCE(o.Goals, -1)
                  AND COALESCE(p.Assists, -1) = COALESCE(o.Assists, -1)
                  AND COALESCE(p.PassAttempts, -1) = COALESCE(o.PassAttempts, -1)))
            OR (ScopeKey LIKE 'other%' AND Minutes > 0 AND EXISTS (
                SELECT 1 FROM player_season_stats p
                WHERE p.Season = $previous
                  AND p.PlayerUniqueId = player_season_stats.PlayerUniqueId AND p.HolderId = player_season_stats.HolderId
                  AND p.Minutes = player_season_stats.Minutes
                  AND COALESCE(p.Starts, -1) = COALESCE(player_season_stats.Starts, -1)
                  AND COALESCE(p.SubAppearances, -1) = COALESCE(player_season_stats.SubAppearances, -1)
                  AND COALESCE(p.Goals, -1) = COALESCE(player_season_stats.Goals, -1)
                  AND COALESCE(p.Assists, -1) = COALESCE(player_season_stats.Assists, -1)
                  AND COALESCE(p.PassAttempts, -1) = COALESCE(player_season_stats.PassAttempts, -1))));
        """;
}
