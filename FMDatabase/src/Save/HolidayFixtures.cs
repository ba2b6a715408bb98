/*
 * Immutable records for fixtures, rounds, weekly tables and positions; a round groups fixtures as
 * ties under one date, and a week table holds several tables spanning First to Last.
 */
using System;
using System.Collections.Generic;

namespace FMDatabase.Save;

/// <summary>
/// Round and RoundNumber default to empty and zero, so callers may leave them out.
/// </summary>
public sealed record HolidayFixture(DateOnly Date, uint CompetitionId, string Competition, string Home, string Away,
    string Score, string Note, bool IsPlayed, bool IsMine, bool IsLeague, int KickOffOrder, string Round = "",
    int RoundNumber = 0);

public sealed record HolidayRound(string Name, DateOnly Date, IReadOnlyList<HolidayFixture> Ties);

public sealed record HolidayWeekTable(
    int Number, DateOnly First, DateOnly Last,
    IReadOnlyList<IReadOnlyList<HolidayTableRow>> Tables
);

public sealed record HolidayPosition(DateOnly Date, int Position);
