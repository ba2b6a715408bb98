/*
 * Immutable records group competition data: fixtures that carry stage and team ids, table rows
 * grouped under a competition id, and a dictionary from stage ids to competition ids.
 */
using System;
using System.Collections.Generic;

namespace FMDatabase.Save;

public sealed record SaveFixture(
    uint Stage,
    uint Home,
    uint Away,
    int Season,
    uint PackedDate,
    DateOnly Date,
    int? KickOffMinutes,
    int RoundIndex,
    int Matchday,
    bool IsSecondLeg,
    SaveFixtureResult Result);

public sealed record SaveTableRow(
    uint Team,
    int Position,
    int Played,
    int Won,
    int Drawn,
    int Lost,
    int GoalsFor,
    int GoalsAgainst,
    int Points);

public sealed record SaveCompetitionTable(uint CompetitionId, IReadOnlyList<SaveTableRow> Rows);

/// <summary>
/// Fixtures hold a Stage rather than a competition id, so CompetitionByStage maps a fixture's Stage
/// to the CompetitionId used in Tables.
/// </summary>
public sealed record SaveCompetitions(
    IReadOnlyList<SaveFixture> Fixtures,
    IReadOnlyList<SaveCompetitionTable> Tables,
    IReadOnlyDictionary<uint, uint> CompetitionByStage);
