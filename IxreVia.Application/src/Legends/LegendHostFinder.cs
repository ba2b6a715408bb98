using System.Data.Common;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using FMPlayerDb;

namespace IxreVia.Application.Legends;

/// <summary>
/// Picks the players behind the legends — people already sitting at a club, young and
/// anonymous enough that overwriting them costs little.
/// </summary>
public static class LegendHostFinder
{
    /// <summary>
    /// Hosts for one legend. These are young, low-ability players at the legend's club or,
    /// for a free agent, unattached players. The search looks for goalkeepers or
    /// outfielders, as asked. Squad members come last. When a preferred position is given,
    /// players in that position come first among the rest, then those with the lowest
    /// reputation and ability.
    /// </summary>
    public static IReadOnlyList<HostCandidate> Find(string databasePath, HostSearch search,
        string? savePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(search);

        using var connection = DuckCareer.Open(databasePath, savePath);
        using var command = connection.CreateCommand();

        // Free-agent searches take only unattached rows (ClubId 0), and of those only rows that
        // have a ClubSource or sit outside a loaded league. Both this fragment and the goalkeeper
        // one below are fixed text; every caller value goes in through a parameter.
        var filter = search.FreeAgent
            ? "p.ClubId = 0 AND (p.ClubSource IS NOT NULL OR p.IsInLoadedLeague = 0)"
            : $"p.ClubId = $club";
        // Outfield searches keep players with no best position. A bare <> 'GK' would drop NULL
        // rows, because a comparison with NULL is never true.
        var gk = search.GoalkeeperWanted ? "AND p.BestPositionKey = 'GK'" : "AND (p.BestPositionKey IS NULL OR p.BestPositionKey <> 'GK')";
        // LIMIT applies before the squad-member reordering below. Only the take lowest by
        // reputation, ability and age are ever reordered, and a non-squad player beyond the take
        // is never pulled in.
        command.CommandText =
            $"""
            SELECT p.UniqueId, p.Name, p.Age, p.CurrentAbility, p.PotentialAbility,
                   p.HomeReputation, p.CurrentReputation, p.WorldReputation,
                   p.ClubId, p.ClubName, p.SquadStatusName, p.PositionSummary, p.BestPositionKey
            FROM   players p
            WHERE  {filter}
              AND  p.Age BETWEEN $minAge AND $maxAge
              AND  p.CurrentAbility > 0
              AND  p.CurrentAbility <= $maxCa
              {gk}
            ORDER BY p.HomeReputation ASC, p.CurrentAbility ASC, p.Age ASC
            LIMIT $take;
            """;

        DuckParameters.AddNamed(command.Parameters, "$club", search.ClubId);
        DuckParameters.AddNamed(command.Parameters, "$minAge", search.MinAge);
        DuckParameters.AddNamed(command.Parameters, "$maxAge", search.MaxAge);
        DuckParameters.AddNamed(command.Parameters, "$maxCa", search.MaxCurrentAbility);
        DuckParameters.AddNamed(command.Parameters, "$take", search.Take);

        var list = new List<HostCandidate>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(new HostCandidate(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt32(3),
                reader.GetInt32(4),
                reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                reader.GetInt64(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12)));

        // OrderBy is stable and false sorts before true. Non-squad players come first, and each
        // group keeps the SQL order.
        if (string.IsNullOrWhiteSpace(search.PreferPositionKey))
            return list.OrderBy(c => c.IsSquadMember).ToList();

        // ThenByDescending puts true first, so the preferred position leads. Age still breaks the
        // remaining ties through the stable sort.
        return list
            .OrderBy(c => c.IsSquadMember)
            .ThenByDescending(c => string.Equals(
                c.BestPositionKey, search.PreferPositionKey, StringComparison.OrdinalIgnoreCase))
            .ThenBy(c => c.HomeReputation)
            .ThenBy(c => c.CurrentAbility)
            .ToList();
    }

    /// <summary>
    /// A host carries the legend's ability rather than its own: both current and
    /// potential ability are overwritten. Pass <paramref name="reputationCap"/> to hold
    /// the host's reputations at or below it; current reputation stays at least 1.
    /// </summary>
    public static PlayerRow Project(PlayerRow host, int currentAbility, int potentialAbility,
                                    int? reputationCap = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        host.CurrentAbility = currentAbility;
        host.PotentialAbility = potentialAbility;
        // The cap only lowers reputations. Current reputation is floored at 1 even for a cap of 0:
        // with cap 0, a home 40 and a current 40 become 0 and 1.
        if (reputationCap is { } cap)
        {
            host.HomeReputation = Math.Min(host.HomeReputation, cap);
            host.CurrentReputation = Math.Max(1, Math.Min(host.CurrentReputation, cap));
            host.WorldReputation = Math.Min(host.WorldReputation, cap);
        }
        return host;
    }
}
