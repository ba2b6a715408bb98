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
}
