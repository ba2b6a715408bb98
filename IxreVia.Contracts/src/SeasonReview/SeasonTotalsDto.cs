/*
 * Immutable record of season totals by start year, each total optional.
 */
namespace IxreVia.Contracts.SeasonReview;

public sealed record SeasonTotalsDto(
    int StartYear,
    int? Points,
    int? GoalsFor,
    int? GoalsAgainst,
    double? SquadAge
);
