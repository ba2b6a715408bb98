namespace FMScoring;

/// <summary>Progress reported while computing prices.</summary>
public sealed record LikelyPriceProgress(string Stage, long Done, long Total);
