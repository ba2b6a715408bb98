/*
 * Rolls current and potential ability for a new player from intake report ranges. Potential is a
 * random quantile of report maxima plus a triangular jitter of up to 6. Current ability is
 * potential times a random quantile of minimum/maximum ratios, or 0.32 when no report has both
 * bounds. All draws come from the supplied Random in a fixed order, so a seeded Random repeats its
 * results.
 */
namespace FMTools.Builder;

/// <summary>
/// Roluje CA a PA nového hráče z intervalů intake reportů: PA jako kvantil
/// maxim s trojúhelníkovým jitterem, CA jako podíl PA z kvantilu poměrů
/// minimum/maximum.
/// </summary>
public static class NewgenAbilityRoller
{
    public const int PotentialJitter = 6;
    public const double ShareJitter = 0.03d;

    public static (int CurrentAbility, int PotentialAbility)? Roll(
        IReadOnlyList<(int Minimum, int Maximum)> intake,
        Random random)
    {
        ArgumentNullException.ThrowIfNull(intake);
        ArgumentNullException.ThrowIfNull(random);

        var reports = intake
            .Where(pair => pair.Maximum > 0)
            .Select(pair => (double)Math.Clamp(pair.Maximum, 1, 200))
            .Order()
            .ToArray();
        // Returns null when no report has a positive maximum.
        if (reports.Length == 0)
            return null;
        var widthRatios = intake
            .Where(pair => pair.Maximum > 0 && pair.Minimum > 0)
            .Select(pair => Math.Clamp((double)pair.Minimum / pair.Maximum, 0d, 1d))
            .Order()
            .ToArray();

        var potential = (int)Math.Clamp(
            Math.Round(Quantile(reports, random.NextDouble()) + Triangular(random) * PotentialJitter,
                MidpointRounding.AwayFromZero),
            1,
            200);
        var widthCap = widthRatios.Length == 0
            ? 0.32d
            : Quantile(widthRatios, random.NextDouble()) + Triangular(random) * ShareJitter;
        var currentAbility = (int)Math.Clamp(
            Math.Round(potential * Math.Clamp(widthCap, 0d, 1d), MidpointRounding.AwayFromZero),
            1,
            potential);

        return (currentAbility, potential);
    }

    /// <summary>
    /// Linear interpolation between sorted values; [100, 140, 160] at u 0.75 gives index 1.5 and
    /// returns 150.
    /// </summary>
    private static double Quantile(double[] sorted, double u)
    {
        if (sorted.Length == 1)
            return sorted[0];
        var index = u * (sorted.Length - 1);
        var lower = (int)Math.Floor(index);
        var upper = Math.Min(lower + 1, sorted.Length - 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (index - lower);
    }

    /// <summary>
    /// Sum of two uniforms minus one, in [-1, 1) and peaked at 0.
    /// </summary>
    private static double Triangular(Random random)
        => random.NextDouble() + random.NextDouble() - 1d;
}
