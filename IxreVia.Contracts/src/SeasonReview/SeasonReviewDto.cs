using System.Collections.Generic;

namespace IxreVia.Contracts.SeasonReview;

/// <summary>
/// Season recap for the season starting in <see cref="StartYear"/>.
///
/// <see cref="Competitions"/> — one entry per competition played in the season.
/// <see cref="Totals"/> — per-position player totals.
/// <see cref="Squad"/> — players the manager used this season. <see cref="Youth"/> — the
/// season's youth players. <see cref="Slots"/> — positions with their players over the season.
/// <see cref="Formation"/> and <see cref="Positions"/> are optional and null when not known.
/// </summary>
public sealed record SeasonReviewDto(
    int StartYear,
    IReadOnlyList<SeasonCompetitionDto> Competitions,
    IReadOnlyList<SeasonTotalsDto> Totals,
    IReadOnlyList<SeasonPlayerDto> Squad,
    IReadOnlyList<SeasonPlayerDto> Youth,
    IReadOnlyList<SeasonSlotDto> Slots,
    string? Formation = null,
    IReadOnlyList<SeasonPositionPlayerDto>? Positions = null)
{
    /// <summary>
    /// All five lists are empty rather than null, so callers can enumerate them without checks,
    /// while Formation and Positions keep their null defaults, meaning not known. Array.Empty
    /// returns one shared instance per element type.
    /// </summary>
    public static SeasonReviewDto Empty(int startYear) => new(
        startYear, System.Array.Empty<SeasonCompetitionDto>(), System.Array.Empty<SeasonTotalsDto>(),
        System.Array.Empty<SeasonPlayerDto>(), System.Array.Empty<SeasonPlayerDto>(),
        System.Array.Empty<SeasonSlotDto>());
}
