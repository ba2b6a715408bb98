/*
 * Holds one role's suitability result: adjusted score, phase, per-attribute tiers, and optional
 * match-engine fit.
 */
namespace IxreVia.Contracts.Players;

/// <summary>
/// MatchEngineFit defaults to null when the caller leaves it out.
/// </summary>
public sealed record RoleSuitabilityDto(
    string RoleId,
    string DisplayName,
    ScoringPhase Phase,
    int AdjustedScore,
    IReadOnlyDictionary<string, string> TierByAttribute,
    double? MatchEngineFit = null);
