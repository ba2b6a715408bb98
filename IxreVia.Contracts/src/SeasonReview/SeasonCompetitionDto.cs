using System.Collections.Generic;

namespace IxreVia.Contracts.SeasonReview;

/// <summary>
/// One competition's final standings. Leagues have a <see cref="Table"/> and a
/// <see cref="Position"/> (null when the manager's team isn't in it); cups have ties instead.
/// <see cref="Round"/> = the furthest round reached. <see cref="WonOn"/> = the date the
/// competition was decided. <see cref="Zones"/> = the league table's optional zone markers.
/// </summary>
public sealed record SeasonCompetitionDto(
    long CompetitionId,
    string Name,
    bool IsLeague,
    int? Position,
    string? Round,
    System.DateOnly? WonOn,
    IReadOnlyList<SeasonTableRowDto> Table,
    IReadOnlyList<SeasonTieDto> Ties,
    IReadOnlyList<int>? Zones = null)
{
    /// <summary>Whether the manager's team won it: a won competition carries the date it was won.</summary>
    public bool IsWon => WonOn is not null;
}
