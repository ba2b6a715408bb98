namespace FMTools.Projection;

/// <summary>
/// Result of projecting a person's adult height.
/// </summary>
/// <param name="CurrentCm">Printed height today, in whole centimetres.</param>
/// <param name="ExpectedCm">Expected projection.</param>
/// <param name="LowCm">Low projection.</param>
/// <param name="HighCm">High projection.</param>
/// <param name="ExpectedGrowthCm">Expected growth on top of the current height.</param>
public sealed record HeightProjectionResult(
    int CurrentCm,
    int ExpectedCm,
    int LowCm,
    int HighCm,
    double ExpectedGrowthCm)
{
    /// <summary>
    /// True when the person has headroom to grow — i.e. the high projection exceeds their
    /// current height.
    /// </summary>
    public bool MayGrow => HighCm > CurrentCm;
}
