/*
 * Immutable record of one player, their seasons and start and current values.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.SeasonReview;

public sealed record SeasonSlotPlayerDto(
    long UniqueId,
    string Name,
    int Age,
    IReadOnlyList<SeasonSlotSeasonDto> Seasons,
    int? EffectiveCaStart,
    int? EffectiveCaNow
)
{
    /// <summary>
    /// Null unless both values exist; start 110 and now 118 give 8.
    /// </summary>
    public int? EffectiveCaChange =>
        EffectiveCaStart is int s && EffectiveCaNow is int n ? n - s : null;
}
