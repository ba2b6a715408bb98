namespace FMDatabase.Save;

/// <summary>
/// One row of a holiday league table: position, team, results and points.
/// </summary>
public sealed record HolidayTableRow(
    int Position, uint Team, string Club, int Played, int Won, int Drawn, int Lost, int GoalsFor, int GoalsAgainst, int Points, bool IsMine)
{
    /// <summary>
    /// Negative when more goals were conceded, e.g. 12 - 15 = -3.
    /// </summary>
    public int GoalDifference => GoalsFor - GoalsAgainst;
}
