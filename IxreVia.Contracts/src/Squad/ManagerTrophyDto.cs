/*
 * Immutable trophy record whose nullable WonOn lets an entry carry no date.
 */
using System;

namespace IxreVia.Contracts.Squad;

public sealed record ManagerTrophyDto(
    long CompetitionId,
    string CompetitionName,
    int Season,
    string ClubName,
    DateOnly? WonOn);
