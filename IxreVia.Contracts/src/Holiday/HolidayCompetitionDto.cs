namespace IxreVia.Contracts.Holiday;

/// <summary>
/// When Tables is set, even to an empty list, AllTables returns it unchanged and ignores Table, so
/// both must agree for tiered competitions.
/// </summary>
public sealed record HolidayCompetitionDto(long Id,
    string Name,
    string? Nation,
    bool IsLeague,
    bool IsMine,
    IReadOnlyList<HolidayTableRowDto> Table,
    IReadOnlyList<HolidayWeekTableDto> PastWeeks,
    IReadOnlyList<HolidayPositionDto> PositionHistory,
    IReadOnlyList<HolidayRoundDto> Rounds,
    IReadOnlyList<int>? Zones = null,
    int Tier = 0,
    IReadOnlyList<IReadOnlyList<HolidayTableRowDto>>? Tables = null)
{
    /// <summary>
    /// Every populated table for display purposes — the tiered list when this is
    /// a multi-tier comp, otherwise a single-element list wrapping <see cref="Table"/>.
    /// Empty when the comp has no league table (knockouts).
    /// </summary>
    public IReadOnlyList<IReadOnlyList<HolidayTableRowDto>> AllTables =>
        Tables ?? (Table.Count > 0 ? [Table] : []);
}
