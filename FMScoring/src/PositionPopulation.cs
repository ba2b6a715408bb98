namespace FMScoring;

/// <summary>
/// The reference population for one position key.
/// </summary>
/// <remarks>
/// <para>
/// Below <see cref="MinimumPopulation"/> members the frame is every scored player.
/// </para>
/// <para>
/// The ability curve is built from the natural cohort when it holds at least
/// <see cref="MinimumPopulation"/> players, and from the frame otherwise. Beyond the top curve node
/// the curve carries a linear tail, capped at the highest CA behind the curve.
/// </para>
/// </remarks>
public sealed class PositionPopulation
{
    /// <summary>Position rating at which a player counts as competent.</summary>
    public const int CompetentFamiliarity = 10;

    /// <summary>Position rating at which a player counts as natural.</summary>
    public const int NaturalFamiliarity = 20;

    /// <summary>
    /// Below this many members the population falls back to every scored player.
    /// </summary>
    public const int MinimumPopulation = 200;

    /// <summary>
    /// Width of the CA bands the curve is built from.
    /// </summary>
    public const int CaBandWidth = 5;

    /// <summary>Bands with fewer players than this are pooled with the bands above them.</summary>
    public const int MinimumBandCount = 20;

    /// <summary>
    /// Efficiency points per standard deviation of surplus, before the 0–100 clamp.
    /// </summary>
    public const double EfficiencyPointsPerDeviation = 16d;

    private readonly double[] _sortedAbility;
    private readonly double[] _sortedSurplus;
    private readonly double[] _bandAbility;
    private readonly double[] _bandExpected;
    private readonly double _surplusDeviation;
    private readonly double _maxCurveAbility;

    private PositionPopulation(string positionKey, bool isFallback,
        PopulationCurveSource curveSource, int curveCount,
        double[] sortedAbility, double[] sortedSurplus, double[] bandAbility,
        double[] bandExpected, double surplusDeviation, double maxCurveAbility)
    {
        PositionKey = positionKey;
        IsFallback = isFallback;
        CurveSource = curveSource;
        CurveCount = curveCount;
        _sortedAbility = sortedAbility;
        _sortedSurplus = sortedSurplus;
        _bandAbility = bandAbility;
        _bandExpected = bandExpected;
        _surplusDeviation = surplusDeviation;
        _maxCurveAbility = maxCurveAbility;
    }

    /// <summary>The position the population was built for — the population's own key, never a request's.</summary>
    public string PositionKey { get; }

    /// <summary>Players in the reference frame.</summary>
    public int Count => _sortedAbility.Length;

    /// <summary>True when the key was too small and the frame is every scored player.</summary>
    public bool IsFallback { get; }

    /// <summary>The population the ability curve was built over: natural cohort, blended frame, or whole frame.</summary>
    public PopulationCurveSource CurveSource { get; }

    /// <summary>Players behind the curve — the reference's own size, not the frame's.</summary>
    public int CurveCount { get; }

    /// <summary>
    /// Whether comparable surplus can be computed at all. A population with fewer than two ability
    /// bands cannot support a curve; efficiency and percentile are absent, ability percentile is not.
    /// </summary>
    public bool HasAbilityCurve => _bandAbility.Length >= 2;

    /// <summary>
    /// Fits the reference from a frame of ability/CA pairs. Pure: the caller injects the frame, so the
    /// fit can be tested without a database.
    /// </summary>
    /// <param name="positionKey">The position the frame was built for.</param>
    /// <param name="members">The position's eligible players.</param>
    /// <param name="everyone">
    /// Every scored player — the frame when <paramref name="members"/> is too small to fit from.
    /// </param>
    /// <param name="naturals">
    /// The natural cohort the ability curve is built from. Null, or below
    /// <see cref="MinimumPopulation"/>, both fall back to the frame.
    /// </param>
    public static PositionPopulation Build(
        string positionKey,
        IReadOnlyList<(double Ability, int CA)> members,
        IReadOnlyList<(double Ability, int CA)> everyone,
        IReadOnlyList<(double Ability, int CA)>? naturals = null)
    {
        // A position with fewer than 200 members is scored against every scored player instead.
        // Ability percentiles then compare against the whole frame.
        var isFallback = members.Count < MinimumPopulation;
        var frame = isFallback ? everyone : members;

        // The ability percentile always ranks against the frame, even when the curve below is
        // built from the natural cohort.
        var sortedAbility = frame.Select(player => player.Ability).ToArray();
        Array.Sort(sortedAbility);

        // Below MinimumPopulation naturals the natural cohort is too small to carry its own curve, so
        // the reference falls back to the frame. Otherwise the natural cohort.
        var (curveSource, reference) = naturals is not null && naturals.Count >= MinimumPopulation
            ? (PopulationCurveSource.Natural, naturals)
            : (isFallback ? PopulationCurveSource.Everyone : PopulationCurveSource.Competent, frame);

        // Curve and surplus share the same reference, so the surplus spread matches the curve it
        // is measured against.
        var (bandAbility, bandExpected) = BuildAbilityCurve(reference);
        // A player with CA 0 or below is left out of the bands but still gets a surplus here.
        // Their CA falls below the first node, so the lowest node's expected ability is used.
        var sortedSurplus = bandAbility.Length >= 2
            ? reference.Select(player => player.Ability - Expected(bandAbility, bandExpected, player.CA)).ToArray()
            : Array.Empty<double>();
        // Sorting an empty array does nothing. EfficiencyPercentile checks for that case and
        // returns null.
        Array.Sort(sortedSurplus);

        // The highest CA behind the curve caps the top extrapolation.
        var maxCurveAbility = reference
            .Where(player => player.CA > 0)
            .Select(player => (double)player.CA)
            .DefaultIfEmpty(0d)
            .Max();

        // CurveCount is the reference's size, including players with non-positive CA. Count is the
        // frame's size.
        return new PositionPopulation(positionKey, isFallback, curveSource,
            reference.Count, sortedAbility, sortedSurplus, bandAbility, bandExpected,
            StandardDeviation(sortedSurplus), maxCurveAbility);
    }

    /// <summary>
    /// Ability this player should hold for their current CA, interpolated between the CA bands of the
    /// curve. Null when the key's population cannot support a curve.
    /// </summary>
    public double? ExpectedAbility(int currentAbility)
        => HasAbilityCurve ? Expected(_bandAbility, _bandExpected, currentAbility) : null;

    /// <summary>0–100, 50 at the reference population's norm for this ability.</summary>
    public double? Efficiency(double ability, int currentAbility)
    {
        if (StandardisedSurplus(ability, currentAbility) is not { } zScore)
            return null;

        // Sixteen efficiency points per standard deviation of surplus.
        return Math.Clamp(50 + EfficiencyPointsPerDeviation * zScore, 0, 100);
    }

    /// <summary>
    /// Surplus over expected ability divided by the surplus standard deviation, before scaling and clamping.
    /// </summary>
    public double? StandardisedSurplus(double ability, int currentAbility)
    {
        if (ExpectedAbility(currentAbility) is not { } expected)
            return null;

        // With zero spread every surplus counts as 0, so efficiency comes out at exactly 50.
        return _surplusDeviation <= 0
            ? 0
            : (ability - expected) / _surplusDeviation;
    }

    /// <summary>
    /// CA implied by an ability under this key's reference-population curve. Null when the reference
    /// cannot support an ability curve.
    /// </summary>
    public double? EffectiveCurrentAbility(double ability)
    {
        // Inverts the fitted CA -> expected-ability curve.

        if (!HasAbilityCurve)
            return null;

        // At or below the lowest expected ability, the result is the lowest node's CA and never
        // anything lower.
        if (ability <= _bandExpected[0])
            return _bandAbility[0];

        if (ability >= _bandExpected[^1])
            return TopExtrapolation(ability);

        // Expected abilities never decrease, so the first node at or above the ability has a lower
        // predecessor. That keeps span above zero, even across flat stretches.
        for (var i = 1; i < _bandExpected.Length; i++)
        {
            if (_bandExpected[i] < ability)
                continue;

            var span = _bandExpected[i] - _bandExpected[i - 1];
            var fraction = (ability - _bandExpected[i - 1]) / span;
            return _bandAbility[i - 1] + fraction * (_bandAbility[i] - _bandAbility[i - 1]);
        }

        return _bandAbility[^1];
    }

    /// <summary>
    /// Extends beyond the top curve node along the trend of the top curve nodes, capped at the highest
    /// CA behind the curve (or the top node, when that is higher).
    /// </summary>
    private double TopExtrapolation(double ability)
    {
        var lastAbility = _bandAbility[^1];
        var projected = lastAbility + (ability - _bandExpected[^1]) * TopSlope();
        // The cap is the larger of the highest CA and the top node. Example: top node CA 150,
        // slope 2, ability 3 above the top expected value, highest CA 154. The projection is 156,
        // so the result is 154.
        return Math.Min(projected, Math.Max(_maxCurveAbility, _bandAbility[^1]));
    }

    private double TopSlope()
    {
        // Least-squares slope of CA on expected ability over the top three curve nodes.
        var window = Math.Min(3, _bandExpected.Length);
        // HasAbilityCurve guarantees at least two nodes, so the window is 2 or 3.
        var start = _bandExpected.Length - window;

        var sumExpected = 0d;
        var sumAbility = 0d;
        for (var i = start; i < _bandExpected.Length; i++)
        {
            sumExpected += _bandExpected[i];
            sumAbility += _bandAbility[i];
        }

        var meanExpected = sumExpected / window;
        var meanAbility = sumAbility / window;

        var numerator = 0d;
        var denominator = 0d;
        for (var i = start; i < _bandExpected.Length; i++)
        {
            var expectedDelta = _bandExpected[i] - meanExpected;
            numerator += expectedDelta * (_bandAbility[i] - meanAbility);
            denominator += expectedDelta * expectedDelta;
        }

        // Equal expected abilities across the window, for example after the running maximum
        // flattened them, give slope 0. The extrapolation then stays at the top node's CA.
        return denominator > 1e-9 ? numerator / denominator : 0d;
    }

    /// <summary>0–100, ahead of the reference population for this ability.</summary>
    public double AbilityPercentile(double ability) => Percentile(_sortedAbility, ability);

    /// <summary>Standing of this player's surplus within the reference population's surplus.</summary>
    public double? EfficiencyPercentile(double ability, int currentAbility)
        => ExpectedAbility(currentAbility) is not { } expected || _sortedSurplus.Length == 0
            ? null
            : Percentile(_sortedSurplus, ability - expected);

    /// <summary>
    /// Curve nodes built from CA bands of <see cref="CaBandWidth"/>. Bands are pooled from low to high
    /// until a bin holds at least twenty players; each bin contributes its mean CA and its median
    /// ability. A short remainder joins the top bin, and the expected abilities are made
    /// non-decreasing. Fewer than two bins yield no curve.
    /// </summary>
    private static (double[] BandAbility, double[] BandExpected) BuildAbilityCurve(IReadOnlyList<(double Ability, int CA)> population)
    {
        // This has the same value as MinimumBandCount.
        const int minimumBinPopulation = 20;

        var anchors = new Dictionary<int, List<(double Ability, int CA)>>();
        foreach (var (ability, ca) in population)
        {
            // Non-positive CA has no band. Such players add nothing to any node.
            if (ca <= 0)
                continue;

            // Integer division puts CA 120–124 in band 24 and CA 125–129 in band 25.
            var band = ca / CaBandWidth;
            if (!anchors.TryGetValue(band, out var players))
                anchors[band] = players = [];

            players.Add((ability, ca));
        }

        // Low to high: a thin band pools with the bands above it until the bin is full.
        var ordered = anchors.OrderBy(band => band.Key).ToArray();

        var bandAbility = new List<double>();
        var bandExpected = new List<double>();
        var bandAnchorGroups = new List<List<double>>();
        var bandWeightSums = new List<double>();

        var pooledAbility = new List<double>();
        var pooledWeightSum = 0d;

        foreach (var (_, memberValues) in ordered)
        {
            pooledAbility.AddRange(memberValues.Select(member => member.Ability));
            // The CA sum is kept so a bin's mean CA can be recomputed if the remainder is merged
            // into it.
            pooledWeightSum += memberValues.Sum(member => (double)member.CA);

            if (pooledAbility.Count >= minimumBinPopulation)
            {
                // Bins cover disjoint, ascending CA ranges, so mean CAs strictly increase.
                // Expected relies on that for a non-zero span.
                bandAbility.Add(pooledWeightSum / pooledAbility.Count);
                bandExpected.Add(Median(pooledAbility));
                bandAnchorGroups.Add(pooledAbility);
                bandWeightSums.Add(pooledWeightSum);
                // A new list is needed rather than Clear, because the old one is now owned by
                // bandAnchorGroups.
                pooledAbility = [];
                pooledWeightSum = 0;
            }
        }

        // The top bin may still be short; its players join the last full bin.
        if (pooledAbility.Count > 0 && bandAbility.Count > 0)
        {
            // When no bin ever filled, the remainder is dropped and there is no curve.
            var last = bandAbility.Count - 1;
            bandAnchorGroups[last].AddRange(pooledAbility);
            bandWeightSums[last] += pooledWeightSum;
            bandAbility[last] = bandWeightSums[last] / bandAnchorGroups[last].Count;
            // Median sorts the group in place, so the stored group ends up in ability order.
            bandExpected[last] = Median(bandAnchorGroups[last]);
        }

        // A single bin cannot give an interpolation segment or a slope.
        if (bandAbility.Count < 2)
            return ([], []);

        // Running maximum keeps the expected abilities non-decreasing.
        var runningExpected = double.MinValue;
        for (var i = 0; i < bandExpected.Count; i++)
        {
            // Example: medians 40, 38, 45 become 40, 40, 45.
            runningExpected = Math.Max(runningExpected, bandExpected[i]);
            bandExpected[i] = runningExpected;
        }

        return (bandAbility.ToArray(), bandExpected.ToArray());
    }

    private static double Expected(double[] bandAbility, double[] bandExpected, int currentAbility)
    {
        // Below the first node or above the last, the curve is flat and does not extrapolate.
        if (currentAbility <= bandAbility[0])
            return bandExpected[0];

        if (currentAbility >= bandAbility[^1])
            return bandExpected[^1];

        for (var i = 1; i < bandAbility.Length; i++)
        {
            if (bandAbility[i] < currentAbility)
                continue;

            // Between two anchors.
            var span = bandAbility[i] - bandAbility[i - 1];
            // Example: nodes at CA 100 and 110 with expected 40 and 50. CA 104 gives 40 + 0.4 × 10
            // = 44.
            var fraction = (currentAbility - bandAbility[i - 1]) / span;
            return bandExpected[i - 1] + fraction * (bandExpected[i] - bandExpected[i - 1]);
        }

        return bandExpected[^1];
    }

    /// <summary>
    /// Mid-rank percentile — half the ties count each way:
    /// <c>(#&lt; + #≤) / 2N</c>. Empty reference: 0.
    /// </summary>
    private static double Percentile(double[] sorted, double value)
    {
        if (sorted.Length == 0)
            return 0;

        var below = LowerBound(sorted, value);
        var atOrBelow = UpperBound(sorted, value);

        // Example: sorted {1, 2, 2, 3} and value 2 give below 1 and atOrBelow 3. The result is 100
        // × 4 / 8 = 50.
        return 100.0 * (below + atOrBelow) / (2.0 * sorted.Length);
    }

    private static int LowerBound(double[] sorted, double value)
    {
        var lo = 0;
        var hi = sorted.Length;
        while (lo < hi)
        {
            // This form of the midpoint cannot overflow the way (lo + hi) / 2 can.
            var mid = lo + (hi - lo) / 2;
            if (sorted[mid] < value)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    /// <summary>First index holding a value greater than <paramref name="value"/> — so the count of values <c>value</c> itself carries is <c>UpperBound(value) - LowerBound(value)</c>.</summary>
    private static int UpperBound(double[] sorted, double value)
    {
        var lo = 0;
        var hi = sorted.Length;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (sorted[mid] <= value)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    private static double Median(List<double> values)
    {
        // The caller's list is reordered.
        values.Sort();
        var mid = values.Count / 2;
        return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2.0;
    }

    /// <summary>
    /// Sample SD (n−1) of the surplus. Fewer than two members: 0.
    /// </summary>
    private static double StandardDeviation(double[] values)
    {
        if (values.Length < 2) return 0;
        var mean = values.Average();
        return Math.Sqrt(values.Sum(value => (value - mean) * (value - mean)) / (values.Length - 1));
    }
}
