using DuckDB.NET.Data;

namespace FMScoring;

/// <summary>
/// A club reputation worked out from its squad when the save gives none: the mean current reputation of
/// the club's best-known players, or the division's reputation for a club with no rated player.
/// </summary>
public static class ClubReputationEstimate
{
    /// <summary>How many of the club's most reputed players the mean is taken over.</summary>
    public const int SquadCount = FmInterestSum.SquadCount;

    /// <summary>The estimate, or null when neither the squad nor the division gives one.</summary>
    public static int? FromSquad(DuckDBConnection connection, uint clubId, int? divisionReputation)
    {
        ArgumentNullException.ThrowIfNull(connection);
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT AVG(CurrentReputation) FROM (SELECT CurrentReputation FROM players " +
            "WHERE ClubId = $club AND CurrentReputation > 0 ORDER BY CurrentReputation DESC LIMIT $count);";
        command.Parameters.Add(new DuckDBParameter("club", (long)clubId));
        command.Parameters.Add(new DuckDBParameter("count", SquadCount));
        var mean = command.ExecuteScalar();
        return mean is null or DBNull
            ? divisionReputation is > 0 ? divisionReputation : null
            : (int)Math.Round(Convert.ToDouble(mean, System.Globalization.CultureInfo.InvariantCulture));
    }
}
