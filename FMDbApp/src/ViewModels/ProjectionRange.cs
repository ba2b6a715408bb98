namespace FMDbApp.ViewModels;

/// <summary>
/// How wide the allowance around a player's <em>expected</em> ability is, for a player at a given age.
/// </summary>
public static class ProjectionRange
{
    /// <summary>The same allowance for anyone — used when the age isn't known.</summary>
    public const string General =
        "It is an expected outcome, not a promise. On a test career it never saw, 87 % of players 21 and " +
        "under who went on to play regularly finished within 10 of their projected ability, and about " +
        "four in five of everyone that age. Young players who got their football finished a point or two " +
        "above it on average; those who rarely played, level with it or a little below.";

    /// <summary>Up to this age, how many points either side of the expected his final ability fell, by percentile.</summary>
    private readonly record struct Band(int MaxAge, int P10, int P25, int P75, int P90);

    /// <summary>
    /// Bands must stay in ascending MaxAge order because First takes the first band that fits. The
    /// int.MaxValue entry guarantees a match for any positive age.
    /// </summary>
    private static readonly Band[] Bands =
    {
        new(16, -12, -5, 7, 14), new(18, -10, -5, 4, 10), new(20, -8, -4, 3, 8),
        new(22,  -5, -3, 3,  8), new(24,  -3, -1, 2,  6), new(27, -2, -1, 0, 2),
        new(int.MaxValue, -1, -1, 0, 1),
    };

    /// <summary>The prose beside a player of this age — general when the age isn't known.</summary>
    public static string For(int age)
    {
        // Zero or a negative age means the age is unknown.
        if (age <= 0) return General;

        // Example: age 19 skips the 16 and 18 bands and lands on 20, giving -8/-4/3/8.
        var band = Bands.First(b => age <= b.MaxAge);
        // Ages 25 to 27 have a spread of 4 and use the third sentence. Older players have a spread
        // of 2 and get the at-peak sentence.
        var outcome = age <= 24
            ? $"Of players his age, half finished between {Describe(band.P25)} and {Describe(band.P75)} it, " +
              $"and four in five between {Describe(band.P10)} and {Describe(band.P90)} it."
            : band.P90 - band.P10 <= 2
                ? "At his age players are at or past their peak, and four in five finished within a point of it."
                : $"At his age most players are close to their peak: four in five finished between " +
                  $"{Describe(band.P10)} and {Describe(band.P90)} it.";

        return age <= 18
            ? outcome + " Teenagers who went on to play regularly finished a point or two above it on average; " +
              "those who rarely played, level with it or a little below."
            : outcome;
    }

    /// <summary>The window of abilities this player's outcome is drawn from, or null where there is nothing to draw from.</summary>
    /// <remarks>
    /// Capped at his potential ability where that is known and floored at his current ability;
    /// the window always includes the expected value itself.
    /// </remarks>
    public static (int Low, int High)? Bounds(int age, int expected, int currentAbility, int potentialAbility)
    {
        // Without a known age or a positive expected value, there is no window to show.
        if (age <= 0 || expected <= 0) return null;

        var band = Bands.First(b => age <= b.MaxAge);
        // Example: age 19, expected 140, CA 135, PA 150. Low is max(132, 135) = 135 and high is
        // min(148, 150) = 148.
        var low = Math.Max(expected + band.P10, currentAbility);
        var high = potentialAbility > 0
            ? Math.Min(expected + band.P90, potentialAbility)
            : expected + band.P90;
        // If CA is above expected or PA is below it, the clamps would exclude expected. Example:
        // CA 145 makes low 145, which is pulled back to 140.
        return (Math.Min(low, expected), Math.Max(high, expected));
    }

    /// <summary>Words for a signed number of points — "13 above", "2 below", "level with" for zero.</summary>
    private static string Describe(int miss) => miss switch
    {
        0 => "level with",
        > 0 => $"{miss} above",
        _ => $"{-miss} below",
    };
}
