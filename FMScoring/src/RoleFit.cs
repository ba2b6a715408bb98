using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using IxreVia.Contracts;
using FMTools.MatchEngine;
using FMTools.Models;
using FMTools.Suitability;

namespace FMScoring;

/// <summary>
/// Closed-form role fit for the shortlist: how concentrated a skill's demand is at a group cell,
/// relative to its peers. Entropy measures concentration and never direction - a distribution of
/// -16/-4/-3 entries is as peaked as one of +16/+4/+3 - so peakedness is carried as a mean-centred
/// weight over the group's own skill mix and the deviation keeps its sign.
/// The emphasis vector per role and phase is a parameter because the two editions weight
/// attributes differently.
/// </summary>
public static class RoleFitDemand
{
    /// <summary>
    /// Compared against the representative's raw norm and inclusive.
    /// </summary>
    public const double MinimumDistinctness = 0.15;
    /// <summary>
    /// Inclusive. Cosine at or above this value merges two roles.
    /// </summary>
    public const double FamilyCosine = 0.95;

    public const double Fm27KeyWeight = 16.0;
    public const double Fm27PreferableWeight = 4.0;
    public const double Fm27InverseWeight = 3.0;

    /// <summary>Hidden attributes: left out of the demand distributions and out of the spread
    /// factor's numerator.</summary>
    public static readonly IReadOnlySet<string> HiddenAttributes = new HashSet<string>(StringComparer.Ordinal)
    {
        "Consistency", "Pressure", "ImportantMatches", "Temperament",
    };

    public static RoleFitDemandSet Fm26 { get; }
    public static RoleFitDemandSet Fm27 { get; }

    /// <summary>
    /// Editions below 27 use the FM26 set, and every later edition uses FM27.
    /// </summary>
    public static RoleFitDemandSet ForEdition(int gameEdition) => gameEdition < 27 ? Fm26 : Fm27;

    /// <summary>The FM26 model identity.</summary>
    public static MatchEngineModelIdentity Identity => Fm26.Identity;
    /// <summary>FM26 demand vectors for every scored column.</summary>
    public static IReadOnlyList<RoleFitDemandVector> All => Fm26.All;
    /// <summary>
    /// These shortcuts always read the FM26 set. ForEdition selects FM27.
    /// </summary>
    public static RoleFitDemandVector For(string column) => Fm26.For(column);
    public static IReadOnlyList<RoleFitDemandVector> ForGroup(int group) => Fm26.ForGroup(group);

    /// <summary>Indexes of the skills profiled at each group, by group.</summary>
    public static IReadOnlyList<IReadOnlyList<int>> SkillIndexesByGroup { get; }

    /// <summary>
    /// Distributions and spread factors depend only on the playbooks, so they are built once and
    /// shared by both editions. Only the emphasis differs between them.
    /// </summary>
    static RoleFitDemand()
    {
        var groups = RolePlaybook.Groups;
        var skills = MatchEngineSkillPlaybook.Skills;
        var tierWeights = SuitabilityScoringProfile.Baseline.TierWeights;
        var skillIndexes = new IReadOnlyList<int>[groups.Count];
        var distributions = new Dictionary<string, double>[groups.Count][];
        var factors = new double[groups.Count][];
        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var group = groups[groupIndex];
            // Unscored groups still get empty entries, so every array stays indexed like
            // RolePlaybook.Groups.
            if (!MatchEngineRoleFitColumns.IsScoredPosition(group.Key))
            {
                skillIndexes[groupIndex] = Array.Empty<int>();
                distributions[groupIndex] = Array.Empty<Dictionary<string, double>>();
                factors[groupIndex] = Array.Empty<double>();
                continue;
            }

            var compiled = new List<int>();
            for (var skill = 0; skill < skills.Count; skill++)
            {
                // Skills are kept in index order, so slot n of every vector refers to skill
                // skillIndexes[n].
                if (MatchEngineSkillPlaybook.Profiles[skill][groupIndex] is not null)
                    compiled.Add(skill);
            }
            skillIndexes[groupIndex] = compiled;

            // Each skill's visible attribute weights at this group, normalised to sum to one.
            distributions[groupIndex] = compiled.Select(skill =>
            {
                // A mismatch between the profile table and the skill's own profile fails the type
                // initializer.
                var profile = skills[skill].For(group.Key)
                    ?? throw new InvalidOperationException(
                        $"Skill '{skills[skill].Key}' is compiled at {group.Key} but declares no profile there.");
                // Hidden attributes are dropped before normalising, so the visible shares sum to
                // one. When an attribute repeats, its first weight is used.
                var weights = profile.Attributes
                    .Where(rule => !HiddenAttributes.Contains(rule.Attribute))
                    .GroupBy(rule => rule.Attribute, StringComparer.Ordinal)
                    .ToDictionary(pair => pair.Key, pair => (double)pair.First().Weight, StringComparer.Ordinal);
                // For example, weights 3 and 1 become 0.75 and 0.25.
                var total = weights.Values.Sum();
                return weights.ToDictionary(pair => pair.Key, pair => pair.Value / total, StringComparer.Ordinal);
            }).ToArray();
            // The spread factor reads the full profile, hidden attributes included.
            factors[groupIndex] = compiled.Select(skill => SpreadFactor(skills[skill].For(group.Key))).ToArray();
        }

        SkillIndexesByGroup = skillIndexes;
        Fm26 = Build(
            new MatchEngineModelIdentity("FM26", "26.3.0", "rolefit-1.1.0"),
            skillIndexes, distributions, factors,
            (role, _, _) => Fm26Emphasis(role, tierWeights));
        Fm27 = Build(
            new MatchEngineModelIdentity("FM27", "27.0.0", "rolefit-1.1.0"),
            skillIndexes, distributions, factors,
            (_, roleId, phase) => Fm27Emphasis(roleId, phase));
    }

    static RoleFitDemandSet Build(
        MatchEngineModelIdentity identity,
        IReadOnlyList<int>[] skillIndexes,
        Dictionary<string, double>[][] distributionsByGroup,
        double[][] factorsByGroup,
        Func<Role, string, ScoringPhase, Dictionary<string, double>> emphasis)
    {
        var groups = RolePlaybook.Groups;
        var byGroup = new IReadOnlyList<RoleFitDemandVector>[groups.Count];
        var computed = new List<RoleFitDemandVector>();
        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var group = groups[groupIndex];
            if (!MatchEngineRoleFitColumns.IsScoredPosition(group.Key))
            {
                byGroup[groupIndex] = Array.Empty<RoleFitDemandVector>();
                continue;
            }

            // The position is matched by type name, and First throws when no position matches.
            var position = Positions.All.First(p => p.GetType().Name == group.PositionId);
            var vectors = new List<RoleFitDemandVector>();
            // In each group's list, in-possession vectors come before out-of-possession ones.
            vectors.AddRange(Derive(group.Key, ScoringPhase.InPossession, position.InPossessionRoles, skillIndexes[groupIndex], distributionsByGroup[groupIndex], factorsByGroup[groupIndex], emphasis));
            vectors.AddRange(Derive(group.Key, ScoringPhase.OutOfPossession, position.OutOfPossessionRoles, skillIndexes[groupIndex], distributionsByGroup[groupIndex], factorsByGroup[groupIndex], emphasis));
            byGroup[groupIndex] = vectors;
            computed.AddRange(vectors);
        }
        return new RoleFitDemandSet(identity, computed, byGroup);
    }

    static List<RoleFitDemandVector> Derive(
        string positionKey,
        ScoringPhase phase,
        Role[] roles,
        IReadOnlyList<int> skillIndexes,
        Dictionary<string, double>[] distributions,
        double[] factors,
        Func<Role, string, ScoringPhase, Dictionary<string, double>> emphasisOf)
    {
        var k = roles.Length;
        var width = skillIndexes.Count;
        var tacticalNames = roles.Select(role => role.GetType().Name).ToArray();

        // Un-centred per-role shapes: each skill's attribute distribution weighted by the role's
        // emphasis. The shapes are then centred on the group's mean and scaled by the spread
        // factors over the mean's absolute size.
        var shapes = new double[k][];
        for (var role = 0; role < k; role++)
        {
            var emphasis = emphasisOf(roles[role], tacticalNames[role], phase);
            shapes[role] = new double[width];
            for (var slot = 0; slot < width; slot++)
            {
                double weight = 0.0;
                foreach (var (attribute, share) in distributions[slot])
                {
                    // An attribute the role does not emphasise contributes zero.
                    weight += emphasis.GetValueOrDefault(attribute) * share;
                }
                shapes[role][slot] = weight;
            }
        }
        var mean = new double[width];
        for (var slot = 0; slot < width; slot++)
        {
            for (var role = 0; role < k; role++)
            {
                mean[slot] += shapes[role][slot];
            }
            mean[slot] /= k;
        }
        // Mean absolute group demand per slot, weighted by spread factor. For example, means 0.2
        // and -0.4 with factors 1 and 0.5 give (0.2 + 0.2) / 2 = 0.2.
        double normaliser = 0.0;
        for (var slot = 0; slot < width; slot++)
            normaliser += Math.Abs(mean[slot]) * factors[slot];
        normaliser /= width;

        var rawByRole = new double[k][];
        for (var role = 0; role < k; role++)
        {
            rawByRole[role] = new double[width];
            for (var slot = 0; slot < width; slot++)
            {
                // Centring makes each slot sum to zero over the group's roles, and the sign is
                // kept, so below-average demand is negative. When the normaliser is zero, every
                // entry is zero.
                rawByRole[role][slot] =
                    normaliser > 0.0 ? (shapes[role][slot] - mean[slot]) * factors[slot] / normaliser : 0.0;
            }
        }

        // Broad families under relabelling: every pairing at cosine >= 0.95 adopts its
        // representative's label.
        var families = (string[])tacticalNames.Clone();
        // Pairs are visited in role order. A role takes the label role i holds at that moment,
        // which may already be an earlier role's, and a later match overwrites an earlier one.
        for (var i = 0; i < k; ++i)
        {
            for (var j = i + 1; j < k; ++j)
            {
                // Cosine is 0 for a zero shape, so such a shape never joins a family at this
                // threshold.
                if (Cosine(rawByRole[i], rawByRole[j]) >= FamilyCosine)
                    families[j] = families[i];
            }
        }

        // Stored shapes are unit-norm; a family whose representative's norm is below 0.15 is not distinct.
        var norms = rawByRole.Select(shape => Math.Sqrt(shape.Sum(x => x * x))).ToArray();
        // A zero-norm shape is stored as a zero vector rather than NaN.
        var unit = rawByRole.Select((shape, i) =>
            norms[i] > 0.0 ? shape.Select(x => x / norms[i]).ToArray() : new double[width]).ToArray();

        var vectors = new List<RoleFitDemandVector>(k);
        for (var role = 0; role < k; role++)
        {
            // IndexOf returns the first role carrying the family label. The stored unit shape and
            // the distinct flag come from that role, while the raw shape and norm stay the role's
            // own.
            var representative = Array.IndexOf(tacticalNames, families[role]);
            vectors.Add(new RoleFitDemandVector(
                positionKey, phase, tacticalNames[role],
                MatchEngineRoleFitColumns.Column(positionKey, phase, tacticalNames[role]),
                skillIndexes, rawByRole[role], unit[representative], norms[role],
                norms[representative] >= MinimumDistinctness,
                families[role]));
        }
        return vectors;
    }

    /// <summary>FM26 emphasis: each attribute tier's weight, normalised over the non-empty tiers,
    /// split evenly over the tier's distinct attributes.</summary>
    static Dictionary<string, double> Fm26Emphasis(Role role, TierWeights weights)
    {
        var tiers = new[]
        {
            (Tier: role.PrimaryAttributes.Distinct(StringComparer.Ordinal).ToArray(), Weight: weights.Primary),
            (Tier: role.SecondaryAttributes.Distinct(StringComparer.Ordinal).ToArray(), Weight: weights.Secondary),
            (Tier: role.TertiaryAttributes.Distinct(StringComparer.Ordinal).ToArray(), Weight: weights.Tertiary),
        };
        // Only non-empty tiers count, so an empty tier's weight is not lost. With primary 3,
        // secondary 2 and an empty tertiary, the total is 5, and each of two primary attributes
        // gets 0.3.
        var total = tiers.Where(tier => tier.Tier.Length > 0).Sum(tier => tier.Weight);
        var emphasis = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (attributes, weight) in tiers)
        {
            if (attributes.Length == 0) continue;
            var share = weight / total / attributes.Length;
            foreach (var attribute in attributes)
                emphasis[attribute] = emphasis.GetValueOrDefault(attribute) + share;
        }
        return emphasis;
    }

    /// <summary>FM27 emphasis from the tactical fit tables: the key, preferable and inverse
    /// columns, each column's weight normalised over the non-empty columns and split over its
    /// entries.</summary>
    static Dictionary<string, double> Fm27Emphasis(string roleId, ScoringPhase phase)
    {
        var tacticalName = TacticalFitTables.Fm27RoleName(roleId);
        var bundle = TacticalFitTables.Role(
            phase == ScoringPhase.InPossession ? TePhase.InPossession : TePhase.OutOfPossession, tacticalName);
        var names = ScoringAttributes.Names;
        // The inverse column carries a negative weight, so its attributes lower demand.
        ReadOnlySpan<(int[] Column, double Weight)> columns =
        [
            (bundle.Key, Fm27KeyWeight),
            (bundle.Preferable, Fm27PreferableWeight),
            (bundle.Inverse, -Fm27InverseWeight),
        ];
        // Absolute values make the key, preferable and inverse magnitudes sum to one. With all
        // three columns non-empty the total is 23, so each of two key entries gets 16/23/2 ≈
        // 0.348, and inverse entries get negative shares.
        var total = columns.ToArray().Where(column => column.Column.Length > 0).Sum(column => Math.Abs(column.Weight));
        var emphasis = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (column, weight) in columns)
        {
            if (column.Length == 0) continue;
            var share = weight / total / column.Length;
            foreach (var slot in column.Distinct())
                emphasis[names[slot]] = emphasis.GetValueOrDefault(names[slot]) + share;
        }
        return emphasis;
    }

    /// <summary>The share of the profile's normalised weight on visible attributes, over the
    /// root of the sum of the squared normalised weights.</summary>
    static double SpreadFactor(MatchEngineSkillProfile profile)
    {
        // For example, weights 2, 1 and hidden 1 give a total of 4 and a numerator of 3/4 = 0.75.
        // The denominator is sqrt(0.25 + 0.0625 + 0.0625) ≈ 0.612, so the factor is ≈ 1.22. Hidden
        // attributes count in the denominator only.
        var weights = profile.Attributes
            .GroupBy(rule => rule.Attribute, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => (double)pair.First().Weight, StringComparer.Ordinal);
        var total = weights.Values.Sum();
        var numerator = weights.Where(pair => !HiddenAttributes.Contains(pair.Key)).Sum(pair => pair.Value) / total;
        var denominator = Math.Sqrt(weights.Values.Sum(w => (w / total) * (w / total)));
        return numerator / denominator;
    }

    static double Cosine(double[] a, double[] b)
    {
        double dot = 0.0;
        double aa = 0.0;
        double bb = 0.0;
        for (var slot = 0; slot < a.Length; slot++)
        {
            dot += a[slot] * b[slot];
            aa += a[slot] * a[slot];
            bb += b[slot] * b[slot];
        }
        // The negated comparisons also return 0 when a sum is NaN.
        if (!(aa > 0.0) || !(bb > 0.0))
            return 0.0;
        return dot / Math.Sqrt(aa * bb);
    }
}

/// <summary>
/// The apply-time shape of a member: ``Skills`` is the member's row of skill values, indexable by
/// ``RoleFitDemandVector.SkillIndexes``, null for a skill not on the member's scouting;
/// ``CurrentAbility`` is the member's own current ability.
/// </summary>
public readonly record struct RoleFitMember(double?[] Skills, int CurrentAbility);
