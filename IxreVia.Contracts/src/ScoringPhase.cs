namespace IxreVia.Contracts;

/// <summary>Which phase's goals a per-90 goal figure counts.</summary>
public enum ScoringPhase
{
    /// <summary>
    /// InPossession is 0, and declaration order fixes the numbers both sides share.
    /// </summary>
    InPossession,
    OutOfPossession,
}
