using System.Data.Common;
using IxreVia.Contracts;
using FMPlayerDb;
using static FMPlayerDb.DuckBuild;

namespace FMScoring;

/// <summary>
/// Copies the players' score columns into the season snapshot rows of the save date: every effective-CA column
/// both tables carry, and the surplus percentile columns of the positions that are a player's best now or best
/// raw.
/// </summary>
public static class SnapshotScores
{
    public static int Fill(DbConnection connection)
    {
        // Missing tables, or a save date that is missing, not a string or empty, make this a no-op
        // that reports 0.
        if (!TableExists(connection, "player_season_attributes") ||
            !TableExists(connection, "players") ||
            Scalar(connection, "SELECT Value FROM meta WHERE Key = 'SaveGameDate' LIMIT 1;") is not string date ||
            date.Length == 0)
        {
            return 0;
        }

        var snapshot = Columns(connection, "player_season_attributes");
        var players = Columns(connection, "players");
        // Only columns present in both tables can be copied. Item1 is the column name.
        var columns = SnapshotScoreColumns.EffectiveCa
            .Select(c => c.Item1)
            .Where(column => snapshot.Contains(column) && players.Contains(column))
            .ToList();
        // With no effective-CA column in common, nothing is written, and that includes the surplus
        // percentiles.
        if (columns.Count == 0)
        {
            return 0;
        }

        var keys = ScoredPositions.All.Select(p => p.Key).ToList();
        // Prefers the current figure and falls back to the raw one where the current figure is
        // NULL or players lacks its column.
        var bestNow = Best(keys, key => players.Contains(MatchEngineScoreColumns.EffectiveCaNow(key))
            ? $"COALESCE({Quote(MatchEngineScoreColumns.EffectiveCaNow(key))}, {Quote(MatchEngineScoreColumns.EffectiveCa(key))})"
            : Quote(MatchEngineScoreColumns.EffectiveCa(key)), players);
        var bestRaw = Best(keys, key => Quote(MatchEngineScoreColumns.EffectiveCa(key)), players);

        // Surplus percentiles are kept only for a player's best position now and best raw position.
        var surplus = keys.SelectMany(key => MatchEngineSkillScoreColumns.Skills
                .Select(skill => (Key: key, Column: MatchEngineSkillScoreColumns.SurplusPercentile(skill, key))))
            .Where(c => snapshot.Contains(c.Column) && players.Contains(c.Column))
            .ToList();

        // The CASE has no ELSE, so the percentile for any other position is written as NULL,
        // replacing what the snapshot row held. The alias keeps the column name so the SET can
        // read it from s.
        var selected = columns.Select(Quote)
            .Concat(surplus.Select(c => $"CASE WHEN '{c.Key}' IN (BestNow, BestRaw) THEN {Quote(c.Column)} END AS {Quote(c.Column)}"));
        var assigned = columns.Concat(surplus.Select(c => c.Column))
            .Select(c => $"{Quote(c)} = s.{Quote(c)}");
        // Only loaded-league players are read. A snapshot row is updated only when player, holder
        // and save date all match, and the date is bound as a parameter.
        var sql = $"UPDATE player_season_attributes SET {string.Join(", ", assigned)}\n" +
                  $"  FROM (SELECT UniqueId, HolderId, {string.Join(", ", selected)}\n" +
                  $"          FROM (SELECT *, {bestNow} AS BestNow, {bestRaw} AS BestRaw\n" +
                  $"                  FROM players WHERE IsInLoadedLeague = 1)) AS s\n" +
                  $" WHERE s.UniqueId = player_season_attributes.PlayerUniqueId\n" +
                  $"   AND s.HolderId = player_season_attributes.HolderId\n" +
                  $"   AND player_season_attributes.GameDate = $date;";
        return Execute(connection, sql, ("date", date));
    }

    /// <summary>
    /// An expression for the key with the highest figure among the keys whose effective-CA column players
    /// carries, so no figure references a column that cannot be bound. An exact tie goes to the first-listed
    /// key. With no such key the expression is NULL.
    /// </summary>
    static string Best(IReadOnlyList<string> keys, Func<string, string> figure, IReadOnlySet<string> players)
    {
        var reachable = keys.Where(key => players.Contains(MatchEngineScoreColumns.EffectiveCa(key))).ToList();
        if (reachable.Count == 0)
        {
            return "NULL";
        }
        var scores = "list_value(" + string.Join(", ", reachable.Select(figure)) + ")";
        var names = "list_value(" + string.Join(", ", reachable.Select(key => $"'{key}'")) + ")";
        // list_position and list indexing are 1-based, and list_position returns the first match.
        // For example, figures (120, 140, 140) for keys (GK, CB, FB) give position 2, which
        // selects 'CB'.
        return $"{names}[list_position({scores}, list_max({scores}))]";
    }

    static string Quote(string column) => "\"" + column + "\"";
}
