namespace IxreVia.Contracts;

/// <summary>Constants behind an At MC reading.</summary>
public static class AtMcCoverage
{
    /// <summary>
    /// These are consts, so callers compile the values in and need rebuilding after a change.
    /// </summary>
    public const double FullKmPerNinety = 10.0;

    public const double DroppedFloor = 0.25;

    public const double PartlyKeptFloor = 0.8;
}
