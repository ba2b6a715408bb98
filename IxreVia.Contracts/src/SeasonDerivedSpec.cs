using System.Globalization;

namespace IxreVia.Contracts;

/// <summary>
/// A per-season rate metric: a weighted linear expression over season columns in
/// the numerator, optional weighted terms in the denominator. <see cref="Per90"/>
/// and <see cref="Percent"/> are applied as multipliers. The same value drives both
/// the SQL and the exact check, so the two cannot disagree.
/// </summary>
/// <param name="Numerator">Weighted terms added together on the top of the rate.</param>
/// <param name="Denominator">Weighted terms added together on the bottom; empty for a plain total.</param>
/// <param name="DenominatorFloor">Seasons with a denominator below this are treated as missing, not zero.</param>
/// <param name="Per90">Scale the rate to a 90-minute figure.</param>
/// <param name="Percent">Scale the rate by 100.</param>
/// <param name="LowerIsBetter">Lower values of the rate are the better ones.</param>
/// <param name="CoverageSafe">
/// The denominator is a count that goes to zero when it was not collected, so a
/// season with no coverage is distinguishable from a real zero.
/// </param>
public sealed record SeasonDerivedSpec(
    (string Field, double Weight)[] Numerator,
    (string Field, double Weight)[] Denominator,
    double DenominatorFloor = 0,
    bool Per90 = false,
    bool Percent = false,
    bool LowerIsBetter = false,
    bool CoverageSafe = false
)
{
    /// <summary>
    /// The flags combine: Per90 and Percent together give 90 × 100 = 9000.
    /// </summary>
    private double Multiplier => (Per90 ? 90d : 1d) * (Percent ? 100d : 1d);

    /// <summary>
    /// The SQL expression for this spec. <paramref name="prefix"/> qualifies every
    /// column by source — <c>s.</c> for a player, <c>t.</c> for a team. Every
    /// multiplication by a weight is explicitly floating-point: SQLite divides
    /// integers as integers, so an unintended <c>count / weight</c> truncates
    /// without warning.
    /// </summary>
    public string SqlExpression(string prefix, string? minutesFactor = null)
    {
        string num = Linear(prefix, Numerator, minutesFactor);
        if (Denominator.Length == 0)
        {
            return Multiplier == 1d ? num : $"({num}) * {Sql(Multiplier)}";
        }

        string den = Linear(prefix, Denominator, minutesFactor);
        // There is no ELSE, so a denominator below the floor yields NULL. With a floor of 0, a
        // zero denominator passes the test and SQLite returns NULL for division by zero, which
        // Evaluate matches with its den == 0 check.
        return $"CASE WHEN ({den}) >= {Sql(DenominatorFloor)} " +
               $"THEN ({num}) * {Sql(Multiplier)} / ({den}) END";
    }

    private static string Linear(string prefix, (string Field, double Weight)[] terms,
        string? minutesFactor)
    {
        return string.Join(" + ", terms.Select(t =>
        {
            // Only the two minutes columns are scaled by minutesFactor. Every other field is
            // emitted unchanged.
            string column = minutesFactor is { } && t.Field is "MinutesAll" or "MinutesMeasured"
                ? $"({prefix}{t.Field} * {minutesFactor})"
                : prefix + t.Field;
            // A unit weight still emits "* 1.0", so an integer column becomes REAL before any
            // division.
            return t.Weight == 1d ? column + " * 1.0" : column + " * " + Sql(t.Weight);
        }));
    }

    /// <summary>
    /// The format always prints a decimal point, so every literal is REAL: 90 gives "90.0" and 1/3
    /// gives "0.33333333". The invariant culture keeps a comma from ever becoming the separator.
    /// </summary>
    private static string Sql(double value) =>
        value.ToString("0.0#######", CultureInfo.InvariantCulture);

    /// <summary>Exact re-evaluation from per-season sums. <c>null</c> when undecidable.</summary>
    public double? Evaluate(Func<string, double?> sum)
    {
        double? num = Linear(sum, Numerator);
        if (num is null) return null;
        if (Denominator.Length == 0) return num.Value * Multiplier;
        double? den = Linear(sum, Denominator);
        // This mirrors the SQL CASE, and the zero test also stops a division by zero when the
        // floor is 0.
        if (den is null || den < DenominatorFloor || den == 0) return null;
        return num.Value * Multiplier / den.Value;
    }

    private static double? Linear(Func<string, double?> sum, (string Field, double Weight)[] terms)
    {
        double total = 0;
        foreach ((string field, double weight) in terms)
        {
            // A single missing field makes the whole term null, never zero.
            if (sum(field) is not { } v) return null;
            total += v * weight;
        }
        return total;
    }
}
