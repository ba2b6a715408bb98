namespace IxreVia.Contracts;

/// <summary>How the game had the run recorded.</summary>
public enum AtMcRecording
{
    /// <summary>
    /// Implicit values are Kept 0, Dropped 1 and PartlyKept 2, so reordering changes them.
    /// </summary>
    Kept,

    Dropped,

    PartlyKept,

    // Other names callers give the same three: recorded in full, not recorded for the AI matches (so
    // a figure needs the recorded share of the minutes), recorded in part.
    Complete = Kept,
    NotSimulated = Dropped,
    Required = Dropped,
    Partial = PartlyKept,
}
