/*
 * Immutable records carry season positional data: a player holds per-position lines, each line
 * holds role entries, and a match record links one player appearance to a position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.Contracts.SeasonReview;

public sealed record SeasonPositionRoleDto(
    string Role,
    int Appearances,
    int RatingX100);

public sealed record SeasonPositionLineDto(
    string Position,
    double Left,
    double Top,
    bool InTactic,
    int Appearances,
    int Starts,
    int Minutes,
    int RatingX100,
    IReadOnlyList<SeasonPositionRoleDto> Roles);

/// <summary>
/// Appearances is recomputed on each read, not stored, and is 0 when Positions is empty.
/// </summary>
public sealed record SeasonPositionPlayerDto(
    long UniqueId,
    string Name,
    IReadOnlyList<SeasonPositionLineDto> Positions)
{
    // derived by summing the appearances over all positions
    public int Appearances => Positions.Sum(p => p.Appearances);
}

/// <summary>
/// Role stays null when a caller omits it.
/// </summary>
public sealed record SeasonPositionMatchDto(
    DateOnly Date,
    string Home,
    string Away,
    long UniqueId,
    string Position,
    bool Started,
    int RatingX100,
    int Minutes,
    string? Role = null);
