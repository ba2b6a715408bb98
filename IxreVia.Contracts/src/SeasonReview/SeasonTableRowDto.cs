namespace IxreVia.Contracts.SeasonReview;

/// <summary>
/// One standings row; <see cref="IsMine"/> marks the manager's own team.
/// </summary>
public sealed record SeasonTableRowDto(
    int Position, string Team, int Played,
    int Won, int Drawn, int Lost,
    int GoalsFor, int GoalsAgainst, int Points,
    bool IsMine)
{
    /// <summary>Signed, computed from <see cref="GoalsFor"/> and <see cref="GoalsAgainst"/>.</summary>
    public int GoalDifference => GoalsFor - GoalsAgainst;
}
