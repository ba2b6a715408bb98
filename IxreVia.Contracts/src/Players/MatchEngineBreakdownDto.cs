namespace IxreVia.Contracts.Players;

/// <summary>
/// Scout's-eye window onto the match engine's scoring algorithm — the subject
/// evaluated at their current ability *and* at their future (PA-projected)
/// ability, side by side.
/// </summary>
public sealed record MatchEngineBreakdownDto(
    string PositionKey,
    MatchEngineScoreDto Now,
    MatchEngineScoreDto Future);
