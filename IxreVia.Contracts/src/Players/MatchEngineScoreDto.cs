namespace IxreVia.Contracts.Players;

/// <summary>
/// One position's slice of the scout's-eye match-engine score
/// (<c>MatchEngineScoringService</c>). It holds the raw score, and the adjusted
/// score after the positional-familiarity multiplier has been applied.
/// </summary>
public sealed record MatchEngineScoreDto(
    string PositionKey,
    string PositionId,
    string Label,
    int Raw,
    int Adjusted,
    int FamiliarityRating,
    string FamiliarityLabel,
    double FamiliarityMultiplier,
    int? Efficiency,
    int? EffectiveCa,
    double? AbilityPercentile,
    double? EfficiencyPercentile,
    int? CurrentAbility,
    int? EffectiveCaNow = null) {

    /// <summary>Point change from <see cref="CurrentAbility"/> to
    /// <see cref="EffectiveCa"/>. <c>null</c> when either figure is unknown or
    /// <see cref="CurrentAbility"/> is not positive.</summary>
    public int? CaDelta =>
        EffectiveCa is { } future && CurrentAbility is > 0 and { } now ? future - now : null;
}
