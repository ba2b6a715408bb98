namespace FMTools.Projection;

/// <summary>
/// Piecewise-constant lookup over an ordered list of inclusive upper-band
/// bounds. The first band whose upper bound is at or above the
/// looked-up input returns its multiplier; values above the final band use
/// the final band's multiplier (no extrapolation). A curve with no bands is
/// the identity (always 1.0).
/// </summary>
public sealed class PiecewiseCurve
{
    public double Evaluate(int input)
    {
        // Bands must ascend by upper bound, because the first match wins. With bands (10, 0.5) and
        // (20, 0.8), inputs 15 and 25 both give 0.8.
        foreach (var (upperBound, multiplier) in Bands)
        {
            if (input <= upperBound)
            {
                return multiplier;
            }
        }
        return Bands.Count > 0 ? Bands[^1].Multiplier : 1.0;
    }

    public List<(int UpperBound, double Multiplier)> Bands { get; set; } = [];
}
