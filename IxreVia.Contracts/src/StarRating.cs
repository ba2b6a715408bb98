using IxreVia.Contracts.Squad;

namespace IxreVia.Contracts;

/// <summary>
/// How an effective-CA number becomes stars. Half-star steps from 3 upwards; below that, one half star less for
/// every 8 CA under the lowest threshold, never under half a star. A league's scale comes from its own clubs' bests,
/// the fixed scale is used otherwise.
/// </summary>
public sealed class StarScale
{
    /// <summary>The fewest clubs a league needs for its own scale.</summary>
    public const int MinimumClubs = 6;

    /// <summary>
    /// Every 8 CA, or part of 8, below the lowest threshold costs another half star.
    /// </summary>
    public const double StepBelow = 8;

    private readonly double _p10, _p25, _p50, _p75, _p90;

    private StarScale(double p10, double p25, double p50, double p75, double p90, bool isLeague)
    {
        _p10 = p10; _p25 = p25; _p50 = p50; _p75 = p75; _p90 = p90;
        IsLeague = isLeague;
    }

    public bool IsLeague { get; }

    /// <summary>The scale from a league's own per-club bests. Null below MinimumClubs.</summary>
    public static StarScale FromClubBests(IEnumerable<int> clubBests)
    {
        // Sorted ascending first, because Percentile reads neighbouring ranks.
        double[] sorted = clubBests.Select(v => (double)v).Order().ToArray();
        if (sorted.Length < MinimumClubs) return null;
        return new StarScale(Percentile(sorted, 0.10), Percentile(sorted, 0.25), Percentile(sorted, 0.50),
            Percentile(sorted, 0.75), Percentile(sorted, 0.90), true);
    }

    /// <summary>Every position's scale from one league's per-club bests, position for position — a position with
    /// too few clubs simply has none.</summary>
    public static IReadOnlyDictionary<string, StarScale> FromLeague(LeagueEffectiveCaDto league)
    {
        ArgumentNullException.ThrowIfNull(league);
        var scales = new Dictionary<string, StarScale>(StringComparer.Ordinal);
        // A position is scaled only against the clubs reporting it; one with fewer than six bests
        // gets no entry.
        foreach (var group in league.Best.GroupBy(b => b.PositionKey, StringComparer.Ordinal))
        {
            StarScale scale = FromClubBests(group.Select(b => b.EffectiveCa));
            if (scale is not null) scales[group.Key] = scale;
        }
        return scales;
    }

    /// <summary>The fixed scale's thresholds.</summary>
    public static StarScale Fixed { get; } = new(110, 120, 135, 150, 165, false);

    /// <summary>Linear interpolation between the two nearest ranks of a sorted array.</summary>
    private static double Percentile(double[] sorted, double fraction)
    {
        // With six values and fraction 0.10 the rank is 0.5, halfway between the two lowest; upper
        // is capped at the last index for fraction 1.
        double rank = fraction * (sorted.Length - 1);
        int lower = (int)Math.Floor(rank);
        int upper = Math.Min(lower + 1, sorted.Length - 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower);
    }

    public double Stars(double effectiveCa)
    {
        if (effectiveCa >= _p90) return 5;
        if (effectiveCa >= _p75) return 4.5;
        if (effectiveCa >= _p50) return 4;
        if (effectiveCa >= _p25) return 3.5;
        if (effectiveCa >= _p10) return 3;
        // On the fixed scale, 95 is 15 under 110, two steps, so 2 stars; 109.9 is one step, so
        // 2.5.
        double steps = Math.Ceiling((_p10 - effectiveCa) / StepBelow);
        return Math.Max(0.5, 3 - steps * 0.5);
    }
}

public static class StarRating
{
    /// <summary>
    /// Each tenth adds half a star: 47 is decile 5, so 2.5 stars; 100 would give 5.5 and is clamped
    /// to 5.
    /// </summary>
    public static double FromPercentile(double percentile)
    {
        double clamped = Math.Clamp(percentile, 0, 100);
        double decile = Math.Floor(clamped / 10) + 1;
        return Math.Clamp(decile / 2, 0.5, 5);
    }

    public static string Glyphs(double stars)
    {
        // Rounded to whole halves and padded to five glyphs: 3.3 becomes 7 halves, three full, one
        // half, one empty.
        int halves = (int)Math.Round(Math.Clamp(stars, 0, 5) * 2, MidpointRounding.AwayFromZero);
        int full = halves / 2;
        bool half = halves % 2 == 1;
        return new string('★', full) + (half ? "½" : "") + new string('☆', 5 - full - (half ? 1 : 0));
    }

    public static string Describe(double stars)
    {
        // Whole numbers print without decimals, others with one, in the current culture's
        // separator; only exactly 1 is singular.
        string plural = stars % 1 == 0 ? "0" : "0.0";
        string number = stars.ToString(plural, System.Globalization.CultureInfo.CurrentCulture);
        return number + (stars == 1 ? " star" : " stars");
    }
}
