/*
 * Immutable record for one keyed slot, its coordinates, optional league best and players.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.SeasonReview;

public sealed record SeasonSlotDto(
    string Label,
    string PositionKey,
    double Left,
    double Top,
    int? LeagueBest,
    IReadOnlyList<SeasonSlotPlayerDto> Players
);
