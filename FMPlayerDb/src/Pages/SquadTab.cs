using System;
using System.Collections.Generic;
using FMDatabase.Save;

namespace FMPlayerDb.Pages;

public sealed record HolidaySquadPlayer(
    long UniqueId,
    string Name,
    string Position,
    string PositionInFull,
    int Starts,
    int Substitutes,
    int Goals,
    int Assists,
    int? RatingX100,
    string? LoanClub = null );

/// <summary>
/// Record equality compares Players by reference, so two squads with identical player lists in
/// different instances are not equal.
/// </summary>
public sealed record HolidaySquad( string Name,
    IReadOnlyList<HolidaySquadPlayer> Players,
    bool IsLoans = false );

/// <summary>
/// Per-player line from a single fixture's match sheet, used to
/// attribute minutes, position and rating to each fixture.
/// UniqueId can be null when the player could not be identified.
/// </summary>
public sealed record HolidaySheetPlayer(
    long? UniqueId,
    string Name,
    string Position,
    bool Started,
    int? RatingX100,
    int? OnMinute,
    int? OffMinute,
    string? Role = null );

/// <summary>
/// Matches uses ordinal, case-sensitive string equality, so team names differing only in case or
/// spacing will not link a sheet to its fixture.
/// </summary>
public sealed record HolidayMatchSheet(
    DateOnly Date,
    string Home,
    string Away,
    IReadOnlyList<HolidaySheetPlayer> Players )
{
    // Matches a HolidayFixture to its corresponding sheet by
    // date + home + away.
    public bool Matches( HolidayFixture fixture ) =>
        fixture.Date == Date && fixture.Home == Home && fixture.Away == Away;
}
