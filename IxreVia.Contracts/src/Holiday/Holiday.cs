using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.Contracts.Holiday;

/// <summary>
/// A club's world at a game date: its squads, competitions, fixtures and,
/// optionally, the match sheets of played fixtures.
/// </summary>
public sealed record HolidayWorldDto(
    string Club,
    DateOnly GameDate,
    DateTimeOffset ReadAtUtc,
    IReadOnlyList<HolidaySquadDto> Squads,
    IReadOnlyList<HolidayCompetitionDto> Competitions,
    IReadOnlyList<HolidayFixtureDto> Fixtures,
    IReadOnlyList<HolidayMatchSheetDto>? Sheets = null)
{
    /// <summary>The match sheet for a played fixture of ours. Null for a
    /// fixture not yet played, not ours, or without a sheet.</summary>
    public HolidayMatchSheetDto? SheetFor(HolidayFixtureDto fixture)
    {
        // A null fixture gets null rather than an exception. Unplayed fixtures and fixtures that
        // are not ours never match, even when a sheet has the same date and teams.
        if (fixture is null || !fixture.IsMine || !fixture.IsPlayed) return null;
        // A sheet matches on an equal date and equal home and away values. Null Sheets, the
        // default, gives null, and if several sheets match, the first in list order wins.
        return this.Sheets?.FirstOrDefault(s =>
            s.Date == fixture.Date && s.Home == fixture.Home && s.Away == fixture.Away);
    }
}

/// <summary>
/// One squad — a club's own squad or its loans squad — with its players.
/// </summary>
public sealed record HolidaySquadDto(
    string Name,
    IReadOnlyList<HolidaySquadPlayerDto> Players,
    bool IsLoans = false);
