namespace FMScoring;

/// <summary>
/// Projected-reference groups: each group's sorted surplus distribution over projected players.
/// </summary>
public sealed class ProjectedMarket
{
    private readonly double[][] _sorted;

    private ProjectedMarket(double[][] sorted)
    {
        _sorted = sorted;
    }

    /// <summary>
    /// Derives every group's sorted surplus. Each player must carry one projected value per
    /// calibration group, in the same order as <paramref name="baselines"/>. Null projected cells and
    /// players outside a group's membership are ignored.
    /// </summary>
    public static ProjectedMarket Build(
        IReadOnlyList<MarketBaseline> baselines,
        IEnumerable<Player> players)
    {
        ArgumentNullException.ThrowIfNull(baselines);
        ArgumentNullException.ThrowIfNull(players);

        var surplus = new List<double>[baselines.Count];
        for (var i = 0; i < surplus.Length; i++)
            surplus[i] = [];

        foreach (var player in players)
        {
            // If Raw is shorter than baselines, the groups past its end get nothing from this
            // player.
            for (var i = 0; i < baselines.Count && i < player.Raw.Length; i++)
            {
                // A null baseline entry is skipped like a null cell.
                if (player.Raw[i] is not { } projected || baselines[i] is not { } baseline || !baseline.IsMember(player.UniqueId))
                    continue;

                var score = baseline.Surplus(projected, player.Reputation, player.Age, player.CurrentAbility);
                if (score is not null)
                    surplus[i].Add(score.Value);
            }
        }

        // Groups under the population floor report no percentile.
        var sortedByGroup = new double[baselines.Count][];
        for (var i = 0; i < sortedByGroup.Length; i++)
        {
            // The 200 floor has the same value as PositionPopulation.MinimumPopulation.
            if (surplus[i].Count >= 200)
            {
                var sorted = surplus[i].ToArray();
                Array.Sort(sorted);
                // Groups below the floor keep a null entry. Percentile turns that entry into null.
                sortedByGroup[i] = sorted;
            }
        }

        return new ProjectedMarket(sortedByGroup);
    }

    /// <summary>0-100 percentile of one surplus value in a projected group; null under the population floor.</summary>
    public double? Percentile(int group, double surplus)
        => group < _sorted.Length && _sorted[group] is { } sorted ? MarketBaseline.PercentileIn(sorted, surplus) : null;

    /// <summary>
    /// One player's projected value per group plus the inputs the baselines score with.
    /// </summary>
    public readonly record struct Player(
        long UniqueId,
        int?[] Raw,
        int Reputation,
        int Age,
        int CurrentAbility);
}
