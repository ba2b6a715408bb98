namespace FMDatabase;

/// <summary>
/// A nation's ladder of transfer value amounts, optionally paired with the band each amount belongs to.
/// </summary>
public sealed record NationTransferValueLadder(
    int NationId,
    IReadOnlyList<int> AmountsGbp,
    IReadOnlyList<int>? Bands = null)
{
    /// <summary>The band of the amount at <paramref name="index"/>; the index itself when no bands are set.</summary>
    public int BandAt(int index) => Bands?[index] ?? index;

    /// <summary>
    /// Max and Min throw on an empty ladder.
    /// </summary>
    public int Ceiling => AmountsGbp.Max();
    public int Floor => AmountsGbp.Min();

    /// <summary>The amount at a quantile of the ladder, interpolated between neighbouring amounts.</summary>
    public double AtQuantile(double quantile)
    {
        var clamped = Math.Clamp(quantile, 0, 1);
        if (AmountsGbp.Count == 1)
        {
            return AmountsGbp[0];
        }

        // Amounts 100, 200, 400 at quantile 0.75 give ratio 1.5, so 200 + (400 - 200) × 0.5 = 300.
        var ratio = clamped * (AmountsGbp.Count - 1);
        var lower = (int)Math.Floor(ratio);
        // Quantile 1 lands on the last index, which has no upper neighbour.
        if (lower >= AmountsGbp.Count - 1)
        {
            return AmountsGbp[^1];
        }

        return AmountsGbp[lower] + ((AmountsGbp[lower + 1] - AmountsGbp[lower]) * (ratio - lower));
    }
}
