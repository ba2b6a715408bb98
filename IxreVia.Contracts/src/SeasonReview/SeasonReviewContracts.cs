/*
 * Immutable records carry player season data: summary rows, per-season club stat lines, roster
 * entries whose stat line may be null, and per-season ability readings.
 */
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.SeasonReview;

public sealed record SeasonPlayerDto(
    long UniqueId,
    string Name,
    int Age,
    string? Position,
    int Appearances,
    int Minutes,
    int Goals,
    int Assists,
    int? RatingX100,
    int? PreviousRatingX100,
    int? EffectiveCaStart,
    int? EffectiveCaNow,
    string? LoanClub = null,
    string? Level = null,
    int? EffectiveCaPeak = null)
{
    /// <summary>
    /// Computed as now minus start, so 120 to 135 gives 15; null if either value is missing, and
    /// left out of JSON serialization.
    /// </summary>
    [JsonIgnore]
    public int? EffectiveCaChange => EffectiveCaStart is int a && EffectiveCaNow is int b ? b - a : null;
}

public sealed record SeasonStatLine(
    long UniqueId,
    string Season,
    long? ClubId,
    string? ClubName,
    string? Division,
    int Appearances,
    int Minutes,
    int Goals,
    int Assists,
    int? RatingX100);

public sealed record SeasonClubPlayer(
    long UniqueId,
    string Name,
    int? Age,
    SeasonStatLine? Line);

public sealed record SeasonAbilityLine(
    long UniqueId,
    string Season,
    int CurrentAbility,
    int? Age);
