namespace IxreVia.Contracts.Players;

/// <summary>Which kernels a near-match ranking combines.</summary>
public enum SimilarityRanking
{
    /// <summary>
    /// Unweighted is 0, so default(SimilarityRanking) selects it.
    /// </summary>
    Unweighted,

    MatchEngineWeighted,
}
