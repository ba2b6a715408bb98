namespace FMScoring;

using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts;

/// <summary>
/// Maps a player's ability onto the role ratings at his position. A player's quality for a role is measured in
/// standard deviations against his own ability cohort, so a 140 CA player is compared with other 140 CA players.
/// The standardised projection is then mapped through one fixed affine scale, so 10.0 stays typical, and the
/// result is clamped to the 0-20 range.
/// </summary>
public sealed class RoleFitPopulation
{
    private readonly PositionPopulation?[] _skills;
    private readonly RoleFitDemandVector[] _roles;
    private readonly int[] _roleIndexes;
    private readonly double[] _scale;
    private readonly double[] _bandAbility;
    private readonly double[][] _bandScale;

    /// <summary>Width of an ability band.</summary>
    public const int SpreadBinWidth = 10;

    /// <summary>A band may not hold fewer players than this; adjacent bands are merged until it does.</summary>
    public const int MinimumSpreadBand = 100;

    private const int MaximumAbility = 200;

    /// <summary>The score a typical player receives for any role at his position.</summary>
    public const double TypicalFit = 10.0;

    /// <summary>Points of fit-score change per standard deviation of the projection.</summary>
    public const double PointsPerDeviation = 3.2;

    private RoleFitPopulation(string positionKey, int count, PositionPopulation?[] skills,
        RoleFitDemandVector[] roles, int[] roleIndexes, double[] scale, double[] bandAbility,
        double[][] bandScale)
    {
        PositionKey = positionKey;
        Count = count;
        _skills = skills;
        _roles = roles;
        _roleIndexes = roleIndexes;
        _scale = scale;
        _bandAbility = bandAbility;
        _bandScale = bandScale;
    }

    public string PositionKey { get; }
    public int Count { get; }
    public bool HasAbilityCurves => _skills.All(skill => skill is { HasAbilityCurve: true });
    public int ScoredRoles => _scale.Count(scale => scale > 0);

    public double? SkillSurplusPercentile(int skill, double score, int currentAbility)
        => _skills[skill]?.EfficiencyPercentile(score, currentAbility);

    public static RoleFitPopulation? Build(
        string positionKey,
        IReadOnlyList<RoleFitDemandVector> roles,
        IReadOnlyList<RoleFitMember> members)
    {
        // Returns null when there are no roles or fewer than 200 members, so a thin position gets
        // no population at all.
        if (roles.Count == 0 || members.Count < MaximumAbility) return null;
        var skillCount = roles[0].SkillIndexes.Count;
        var skills = new PositionPopulation?[skillCount];
        for (var i = 0; i < skillCount; i++)
        {
            var values = new List<(double value, int ability)>(members.Count);
            foreach (var m in members)
                if (m.Skills[i] is { } v) values.Add((v, m.CurrentAbility));
            // A skill with fewer than 200 recorded values stays null, which makes Standardise fail
            // for every player and leaves the whole position unscored.
            skills[i] = values.Count >= MaximumAbility
                ? PositionPopulation.Build($"RoleFit:{positionKey}:{i}", values, values, null)
                : null;
        }

        var z = new double?[skillCount];
        // Abilities clamp to 0-200 and divide by 10, giving indexes 0-20: 145 lands in bin 14 and
        // 200 in bin 20.
        var bins = new SpreadBin[21];
        for (var i = 0; i < bins.Length; i++) bins[i] = new SpreadBin(roles.Count);
        var overallBin = new SpreadBin(roles.Count);
        foreach (var m in members)
        {
            // Players with any skill that cannot be standardised are left out of every spread
            // statistic.
            if (!Standardise(skills, m.Skills, m.CurrentAbility, z)) continue;
            var band = bins[Math.Clamp(m.CurrentAbility, 0, MaximumAbility) / SpreadBinWidth];
            for (var r = 0; r < roles.Count; r++)
            {
                var projection = Project(roles[r].Unit, z);
                band.Add(r, projection);
                overallBin.Add(r, projection);
            }
            band.Count++;
            band.AbilitySum += m.CurrentAbility;
            overallBin.Count++;
        }

        var overall = new double[roles.Count];
        for (var r = 0; r < roles.Count; r++)
            if (roles[r].IsScored && overallBin.Count >= MaximumAbility)
                overall[r] = overallBin.Deviation(r);
        var (bandAbility, bandScale) = SpreadBands(bins, roles.Count, overall);

        var roleIndexes = roles
            .Select(role => MatchEngineRoleFitColumns.IndexOf(role.Column))
            .ToArray();
        // Every role must map to a known column, because Score writes through these indexes.
        if (roleIndexes.Any(index => index < 0))
            throw new InvalidOperationException($"A role-fit vector at {positionKey} has no column in {nameof(MatchEngineRoleFitColumns)}.");
        return new RoleFitPopulation(positionKey, members.Count, skills, roles.ToArray(), roleIndexes, overall,
            bandAbility, bandScale);
    }

    // Builds the per-band divisors, merging adjacent bins until each holds at least MinimumSpreadBand players.
    // Empty when fewer than two bands form, in which case every query falls back to the overall deviation.
    private static (double[] At, double[][] Scale) SpreadBands(SpreadBin[] bins, int roles, double[] overall)
    {
        var merged = new List<SpreadBin>();
        var current = new SpreadBin(roles);
        foreach (var bin in bins)
        {
            current.Absorb(bin);
            if (current.Count >= MinimumSpreadBand)
            {
                merged.Add(current);
                current = new SpreadBin(roles);
            }
        }
        // A tail of fewer than MinimumSpreadBand players joins the last band instead of forming
        // its own. If no band ever filled, merged stays empty.
        if (current.Count > 0 && merged.Count > 0)
            merged[^1].Absorb(current);
        if (merged.Count < 2) return ([], []);

        // Each band holds at least MinimumSpreadBand players, so the count is never zero here.
        var at = merged.Select(band => band.AbilitySum / band.Count).ToArray();
        var scale = new double[roles][];
        for (var r = 0; r < roles; r++)
            scale[r] = overall[r] > 0
                ? merged.Select(band => band.Deviation(r) is > 0 and var d ? d : overall[r]).ToArray()
                : [];
        return (at, scale);
    }

    private sealed class SpreadBin
    {
        private readonly double[] _sum;
        private readonly double[] _sumOfSquares;
        public int Count;
        public double AbilitySum;

        public SpreadBin(int roles)
        {
            _sum = new double[roles];
            _sumOfSquares = new double[roles];
        }

        public void Add(int role, double projection)
        {
            _sum[role] += projection;
            _sumOfSquares[role] += projection * projection;
        }

        public void Absorb(SpreadBin other)
        {
            for (var role = 0; role < _sum.Length; role++)
            {
                _sum[role] += other._sum[role];
                _sumOfSquares[role] += other._sumOfSquares[role];
            }
            Count += other.Count;
            AbilitySum += other.AbilitySum;
        }

        public double Deviation(int role)
        {
            if (Count < 2) return 0;
            var mean = _sum[role] / Count;
            // This is the sample variance from running sums. For projections 1 and 3, mean 2, 10/2
            // - 4 = 1, times 2/1 gives 2. Rounding can push it slightly negative, hence the check
            // below.
            var variance = (_sumOfSquares[role] / Count - mean * mean) * Count / (Count - 1.0);
            return variance > 0 ? Math.Sqrt(variance) : 0;
        }
    }

    /// <summary>
    /// Interpolates linearly between band mean abilities and holds the end values beyond them. For
    /// bands at 100 and 140 with scales 1.0 and 1.4, ability 120 gets 1.2.
    /// </summary>
    private double ScaleAt(int role, int currentAbility)
    {
        var curve = _bandScale.Length == 0 ? [] : _bandScale[role];
        if (curve.Length == 0) return _scale[role];
        if (currentAbility <= _bandAbility[0]) return curve[0];
        if (currentAbility >= _bandAbility[^1]) return curve[^1];
        var index = 1;
        while (_bandAbility[index] < currentAbility) index++;
        var weight = (currentAbility - _bandAbility[index - 1]) / (_bandAbility[index] - _bandAbility[index - 1]);
        return curve[index - 1] + weight * (curve[index] - curve[index - 1]);
    }

    /// <summary>Writes a 0-20 fit score into the column of every scored role; writes nothing when a skill cannot be standardised.</summary>
    public void Score(double?[] skills, int currentAbility, double?[] into)
    {
        var z = new double?[_skills.Length];
        if (!Standardise(_skills, skills, currentAbility, z)) return;
        for (var i = 0; i < _roles.Length; i++)
        {
            if (_scale[i] <= 0) continue;
            var surplus = Project(_roles[i].Unit, z) / ScaleAt(i, currentAbility);
            // A surplus of 1.5 deviations gives 10 + 4.8 = 14.8; one of -4 clamps to 0.
            var score = Math.Clamp(TypicalFit + PointsPerDeviation * surplus, 0.0, 20.0);
            // Columns of unscored roles are left as the caller had them.
            into[_roleIndexes[i]] = Math.Round(score, 1);
        }
    }

    // Into a caller-held array, overwriting position by position: every entry is set on the true path and
    // never read on the false, and a caller that treats false as all-NULL never reads the entries at all.
    private static bool Standardise(PositionPopulation?[] populations, double?[] skills,
        int currentAbility, double?[] into)
    {
        for (var i = 0; i < populations.Length; i++)
        {
            if (populations[i] is not { } population || skills[i] is not { } value
                || population.StandardisedSurplus(value, currentAbility) is not { } z)
                return false;
            into[i] = z;
        }
        return true;
    }

    private static double Project(double[] unit, double?[] z)
    {
        var sum = 0.0;
        // The null-forgiving access relies on Standardise having succeeded for every skill index
        // the unit covers.
        for (var i = 0; i < unit.Length; i++) sum += unit[i] * z[i]!.Value;
        return sum;
    }
}
