namespace IxreVia.Contracts.Holiday;

/// <summary>A holiday-mode week table, with optional further tables.</summary>
public sealed record HolidayWeekTableDto(int Number, DateOnly First, DateOnly Last, IReadOnlyList<HolidayTableRowDto> Table,
    IReadOnlyList<IReadOnlyList<HolidayTableRowDto>>? Tables = null);

/// <summary>A position held on a given date during a holiday window.</summary>
public sealed record HolidayPositionDto(DateOnly Date, int Position);

/// <summary>A named round with its optional date and its ties.</summary>
public sealed record HolidayRoundDto(string Name, DateOnly? Date, IReadOnlyList<HolidayFixtureDto> Ties);

/// <summary>One holiday-mode fixture.</summary>
public sealed record HolidayFixtureDto(DateOnly Date, long CompetitionId, string Competition, string Home, string Away,
    string Score, string Note, bool IsPlayed, bool IsMine, bool IsLeague, string Round = "", int RoundNumber = 0, int KickOffOrder = 0);

/// <summary>The match sheet for a holiday-mode fixture: date, both clubs and the listed players.</summary>
public sealed record HolidayMatchSheetDto(DateOnly Date, string Home, string Away, IReadOnlyList<HolidaySheetPlayerDto> Players);
