namespace FMScoring;

/// <summary>
/// What a player's score is expected to be at his reputation, age and ability -- fitted from the
/// whole population, not assumed.
///
/// The fit is an ordinary least-squares plane. The quantity it leaves over is a player's surplus:
/// how far above or below his expectation he sits.
/// </summary>
public sealed class MarketBaseline
{
    /// Below this a tier is a handful of people, and "the market for reputation 3,200" is not real.
    public const int MinimumPopulation = 200;

    private readonly double[] _coefficients; // intercept, reputation, age, ability
    private readonly double[] _sortedSurpluses;
    private readonly HashSet<long> _memberIds;

    private MarketBaseline(double[] coefficients, double[] sortedSurpluses, HashSet<long> memberIds)
    {
        _coefficients = coefficients;
        _sortedSurpluses = sortedSurpluses;
        _memberIds = memberIds;
    }

    /// Fits the plane over `(score, reputation, age, ability)` tuples.
    public static MarketBaseline? Build(IReadOnlyList<(double Score, int Reputation, int Age, int Ability)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        // Every member gets UniqueId 0 here, so IsMember can only answer true for id 0.
        return Build([.. members.Select(m => (UniqueId: 0L, m.Score, m.Reputation, m.Age, m.Ability))]);
    }

    public static MarketBaseline? Build(
        IReadOnlyList<(long UniqueId, double Score, int Reputation, int Age, int Ability)> members
    )
    {
        ArgumentNullException.ThrowIfNull(members);

        // Players with no reputation or age are left out of the fit. MinimumPopulation is checked
        // against what remains.
        var fitted = members.Where(m => m.Reputation > 0 && m.Age > 0).ToArray();
        if (fitted.Length < MinimumPopulation)
        {
            return null; // no real market to fit; every player is then "the exception" - not a finding
        }

        // Normal equations for four coefficients: 16 numbers, not a statistics library.
        var xtx = new double[4, 4];
        // X'X and X'y are accumulated row by row. xtx[0,0] ends as the member count, and xty[0] as
        // the sum of scores.
        var xty = new double[4];
        Span<double> x = stackalloc double[4];
        foreach (var (_, score, reputation, age, ability) in fitted)
        {
            x[0] = 1;
            x[1] = reputation;
            x[2] = age;
            x[3] = ability;
            for (var i = 0; i < 4; i++)
            {
                xty[i] += x[i] * score;
                for (var j = 0; j < 4; j++)
                {
                    xtx[i, j] += x[i] * x[j];
                }
            }
        }
        // Null when the system is singular. For example, if every member has the same age, the age
        // column is a multiple of the intercept column.
        var coefficients = Solve(xtx, xty);
        if (coefficients is null)
        {
            return null;
        }

        // Surpluses are taken only over the fitted members, so Percentile ranks against the same
        // population the plane came from.
        var surpluses = fitted
            .Select(m => m.Score - Predict(coefficients, m.Reputation, m.Age, m.Ability))
            .ToArray();
        Array.Sort(surpluses);
        return new MarketBaseline(coefficients, surpluses, fitted.Select(m => m.UniqueId).ToHashSet());
    }

    /// True when this player is in the fitted population.
    public bool IsMember(long uniqueId) => _memberIds.Contains(uniqueId);

    /// How far a score sits above this player's expected score at his own reputation, age and
    /// ability -- in score points. Null when the inputs are not numbers the model could use.
    public double? Surplus(double score, int reputation, int age, int currentAbility) =>
        reputation <= 0 || age <= 0 ? null : score - Predict(_coefficients, reputation, age, currentAbility);

    /// Where a surplus sits among every fitted player: 0 is the bottom of the population, 100 the
    /// top.
    public double Percentile(double surplus) => PercentileIn(_sortedSurpluses, surplus);

    /// <summary>
    /// Gives the share of fitted surpluses strictly below the value. For sorted [1, 2, 2, 3] and
    /// value 2, LowerBound is 1, giving 25. A value above every surplus gives 100.
    /// </summary>
    internal static double PercentileIn(double[] sorted, double value) =>
        100.0 * LowerBound(sorted, value) / sorted.Length;

    private static double Predict(double[] c, int reputation, int age, int currentAbility) =>
        c[0] + (c[1] * reputation) + (c[2] * age) + (c[3] * currentAbility);

    /// <summary>
    /// Gaussian elimination with partial pivoting, followed by back substitution. It overwrites
    /// both a and b.
    /// </summary>
    private static double[]? Solve(double[,] a, double[] b)
    {
        var n = b.Length;
        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            for (var row = col + 1; row < n; row++)
            {
                if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
                {
                    pivot = row;
                }
            }
            // A pivot this close to zero after choosing the largest in the column means there is
            // no unique solution.
            if (Math.Abs(a[pivot, col]) < 1e-9)
            {
                return null;
            }
            if (pivot != col)
            {
                for (var k = 0; k < n; k++)
                {
                    (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
                }
                (b[col], b[pivot]) = (b[pivot], b[col]);
            }
            for (var row = col + 1; row < n; row++)
            {
                var factor = a[row, col] / a[col, col];
                for (var k = col; k < n; k++)
                {
                    a[row, k] -= factor * a[col, k];
                }
                b[row] -= factor * b[col];
            }
        }
        var x = new double[n];
        for (var row = n - 1; row >= 0; row--)
        {
            var sum = b[row];
            for (var k = row + 1; k < n; k++)
            {
                sum -= a[row, k] * x[k];
            }
            x[row] = sum / a[row, row];
        }
        return x;
    }

    /// <summary>
    /// Returns the first index whose element is at least the value, or the array length when none
    /// is.
    /// </summary>
    private static int LowerBound(double[] sorted, double value)
    {
        var lo = 0;
        var hi = sorted.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (sorted[mid] < value)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }
}
