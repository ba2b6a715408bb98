/*
 * Stores season review filings keyed by start year as a string, each holding competitions, totals,
 * squad and youth ids and optional matches.
 */
using IxreVia.Contracts.SeasonReview;

namespace FMDbApp.Services;

public sealed class SeasonReviewDocument
{
    public Dictionary<string, SeasonFiling> Seasons { get; set; } = new();

    /// <summary>
    /// Invariant culture keeps keys locale-independent; missing seasons yield null.
    /// </summary>
    public SeasonFiling? Season(int startYear) => Seasons.GetValueOrDefault(startYear.ToString(System.Globalization.CultureInfo.InvariantCulture));
}

public sealed record SeasonFiling(
    DateOnly? GameDate,
    IReadOnlyList<SeasonCompetitionDto> Competitions,
    SeasonTotalsDto Totals,
    IReadOnlyList<long> Squad,
    IReadOnlyList<long> Youth,
    Dictionary<long, int> EffectiveCa,
    IReadOnlyList<SeasonPositionMatchDto>? Matches = null);
