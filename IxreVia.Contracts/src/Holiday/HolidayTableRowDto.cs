/*
 * Immutable record for one league table row: position, results, goals and points.
 */
namespace IxreVia.Contracts.Holiday;

public sealed record HolidayTableRowDto(int Position,
    string Team,
    int Played,
    int Won,
    int Drawn,
    int Lost,
    int GoalsFor,
    int GoalsAgainst,
    int Points,
    bool IsMine)
{
    /// <summary>
    /// Computed on each read, not stored: 30 for and 12 against gives 18.
    /// </summary>
    public int GoalDifference => GoalsFor - GoalsAgainst;
}
