namespace FMScoring;

/// <summary>
/// One progress update, for a caller to report however it likes.
/// </summary>
public sealed record ScoringProgress(string Stage, long Done, long Total);
