using System.Collections.Generic;

namespace IxreVia.Contracts.Players;

/// <summary>
/// Response for <c>GET /players/project</c> carrying perspective-filtered player projections.
/// </summary>
/// <param name="Players">Projected players visible under the requested perspective.</param>
public sealed record ProjectPlayersResponse(IReadOnlyList<ProjectedPerspectiveDto> Players);

/// <summary>
/// Likely-price estimate payload returned by <c>GET /players/projection/{uniqueId}</c>.
/// </summary>
/// <param name="UniqueId">Player unique identifier.</param>
/// <param name="AskingPriceGbp">Likely asking price in GBP when available, otherwise null.</param>
/// <param name="IsEstimate">True when the price is heuristic.</param>
/// <param name="Basis">Human-readable basis for the price value.</param>
/// <param name="Reasons">Ordered reasoning bullets explaining or qualifying the estimate.</param>
public sealed record LikelyPriceDto(
    long UniqueId,
    long? AskingPriceGbp,
    bool IsEstimate,
    string Basis,
    IReadOnlyList<string> Reasons);

/// <summary>
/// Focused player detail payload returned by <c>GET /players/projection/{uniqueId}</c>.
/// </summary>
/// <param name="Player">Current player view suitable for detailed inspection.</param>
/// <param name="Projected">Projected version of the player under an equivalent perspective.</param>
/// <param name="ProjectedAbility">Calibrated engine score of the projected version.</param>
/// <param name="LikelyPrice">Likely-price estimate or fallback placeholder.</param>
/// <param name="Positions">Per-position suitability rows for the current build.</param>
/// <param name="ProjectedPositions">Per-position suitability rows for the projected build.</param>
/// <param name="MatchEngine">Engine-authored evidence English prose can be audited against.</param>
/// <param name="ProjectedHeight">Forward-looking height projection; null when not computed.</param>
/// <param name="ProjectionWithheld">True when the caller's perspective hid the projected version.</param>
public sealed record PlayerDetailDto(
    PlayerRow Player,
    PlayerRow Projected,
    int ProjectedAbility,
    LikelyPriceDto LikelyPrice,
    IReadOnlyList<PositionSuitabilityDto> Positions,
    IReadOnlyList<PositionSuitabilityDto> ProjectedPositions,
    IReadOnlyList<MatchEngineBreakdownDto> MatchEngine,
    ProjectedHeightDto? ProjectedHeight = null,
    bool ProjectionWithheld = false);

/// <summary>
/// Forward-looking height figures for the detail panel.
/// </summary>
/// <param name="CurrentCm">Height being seen right now.</param>
/// <param name="ExpectedCm">Mid-range adult-height estimate.</param>
/// <param name="LowCm">Low-range adult-height estimate.</param>
/// <param name="HighCm">High-range adult-height estimate.</param>
public sealed record ProjectedHeightDto(int CurrentCm, int ExpectedCm, int LowCm, int HighCm)
{
    /// <summary>
    /// True when the high-range estimate indicates additional growth before plateau.
    /// </summary>
    public bool MayGrow => HighCm > CurrentCm;
}

/// <summary>
/// Position-level suitability summary used by the player detail panel.
/// </summary>
/// <param name="PositionId">Identifier for the concrete position row.</param>
/// <param name="PositionKey">Stable per-position key.</param>
/// <param name="DisplayName">Display label for the position.</param>
/// <param name="AssignmentScore">Calibrated assignment score.</param>
/// <param name="InPossession">Per-role rows for the in-possession phase.</param>
/// <param name="OutOfPossession">Per-role rows for the out-of-possession phase.</param>
public sealed record PositionSuitabilityDto(
    string PositionId,
    string PositionKey,
    string DisplayName,
    int AssignmentScore,
    IReadOnlyList<RoleSuitabilityDto> InPossession,
    IReadOnlyList<RoleSuitabilityDto> OutOfPossession);
