/*
 * Immutable record of one tie: round, date, opponent, venue, score and optional result.
 */
using System;

namespace IxreVia.Contracts.SeasonReview;

public sealed record SeasonTieDto(
    string Round,
    DateOnly Date,
    string Opponent,
    bool IsHome,
    string Score,
    char? Result
);
