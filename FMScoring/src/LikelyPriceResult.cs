namespace FMScoring;

/// <summary>The finished price for loaded data.</summary>
public sealed record LikelyPriceResult(
    string DatabasePath,
    long FromSave,
    long Estimated,
    long Unknown,
    DateOnly? GameDate,
    TimeSpan Elapsed);
