/*
 * Holds one season's totals by start year; the rating may be absent.
 */
namespace IxreVia.Contracts.SeasonReview;

public sealed record SeasonSlotSeasonDto(
    int StartYear,
    int? RatingX100,
    int Minutes,
    int Games);
