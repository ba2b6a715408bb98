/*
 * Blends three ratings with weights totalling 100, then rescales the mean so that 1 maps to 0 and
 * 20 maps to 100, rounding half away from zero and clamping.
 */
namespace FMScoring;

public static class Reliability
{
    public const int ConsistencyWeight = 75;
    public const int PressureWeight = 15;
    public const int ImportantMatchesWeight = 10;

    public static int Score(int consistency, int pressure, int importantMatches)
    {
        var mean = (ConsistencyWeight * consistency + PressureWeight * pressure + ImportantMatchesWeight * importantMatches) / 100.0;
        // With all three at 10, the mean is 10 and 900 / 19 ≈ 47.4, which rounds to 47.
        return Math.Clamp((int)Math.Round(((mean - 1) * 100.0 / 19.0), MidpointRounding.AwayFromZero), 0, 100);
    }
}
