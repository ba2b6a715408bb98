namespace IxreVia.Contracts.Players;

/// <summary>
/// Query shape for <c>GET /api/players/{playerId}/similar</c> — the tunable
/// parameters of the similar-player comparison
/// (<see cref="UseProjectedAttributes"/> .. <see cref="Take"/>).
/// </summary>
public sealed record SimilarPlayersRequest(
    /// <summary><c>true</c> substitutes each target's PA-projected ceiling
    /// peaks (<c>FMPlayerData.Base.ProjectedAttributes</c>) for the current
    /// attributes — "closest to the player they will become".</summary>
    bool UseProjectedAttributes = false,
    /// <summary>`threshold t ∈ [0,1]` for which positions shape the core.
    /// <c>1.0</c> ("Traits only") switches the positional shape off.</summary>
    double PositionalThreshold = 0.6,
    /// <summary><c>level weight w ∈ [0,1]</c> — within-position closeness
    /// tiers; <c>1.0</c> keeps them all one band.</summary>
    double LevelWeight = 0.5,
    /// <summary><c>score</c> re-ranks tier-first by weighted similarity
    /// inside each band; <c>unweighted</c> keeps the raw lexicographic
    /// order.</summary>
    SimilarityRanking RankBy = SimilarityRanking.Unweighted,
    /// <summary><c>Optional M ≥ 0</c> — floor on shared canonical traits
    /// against each target. <c>0</c> and <c>null</c> both read as
    /// "off".</summary>
    int? MinSharedTraits = null,
    /// <summary>Drops the target's own effective club from the candidate
    /// pool.</summary>
    bool ExcludeTargetClub = false,
    PlayerFilter? Filter = null,
    int Take = 20) {
    /// <summary>Hard cap on <c>Take</c>.</summary>
    public const int MaxTake = 100;

    /// <summary>MatchEngine points that make up one shape unit.</summary>
    public const double MatchEnginePointsPerShapeUnit = 15.0;
}
