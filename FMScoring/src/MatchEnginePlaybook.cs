/*
 * Compiles two sets of match-engine scoring profiles once, in the static constructor, and lays
 * each set out in RolePlaybook.Groups order. Startup fails if a group has no profile, if a group's
 * display name differs from its profile's, or if a profile matches no group. Compiling resolves
 * attribute names to stored indices and collects warnings for skipped rules. It also builds a
 * table of familiarity multipliers indexed by band.
 */
using IxreVia.Contracts;
using FMTools.MatchEngine;
using FMTools.Suitability;

namespace FMScoring;

/// <summary>
/// The match engine's scoring recipes for every position group, FM26's and FM27's.
///
/// Compiled once, so every player then pays only for the ability attributes the profiles read.
/// </summary>
public static class MatchEnginePlaybook
{
    /// <summary>
    /// Holds one entry per FamiliarityBand value, indexed by the band's integer value.
    /// </summary>
    private static readonly double[] FamiliarityMultipliers;

    public static IReadOnlyList<CompiledMatchEngineProfile> Profiles { get; }

    public static IReadOnlyList<CompiledMatchEngineProfile> ProfilesFm27 { get; }

    /// <summary>
    /// Edition 27 and above gets the second set, and anything lower, including 26, gets the first.
    /// </summary>
    public static IReadOnlyList<CompiledMatchEngineProfile> ProfilesFor(int gameEdition) =>
        gameEdition >= 27 ? ProfilesFm27 : Profiles;

    public static MatchEngineModelIdentity IdentityFor(int gameEdition) => MatchEngineProfiles.IdentityFor(gameEdition);

    public static IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// Always the first set's identity, whatever the edition.
    /// </summary>
    public static MatchEngineModelIdentity Identity => Fm26MatchEngineProfiles.Identity;

    /// <summary>
    /// Any exception thrown here surfaces as a TypeInitializationException on the first use of the
    /// class. Both sets share one warnings list, so Warnings holds entries from both.
    /// </summary>
    static MatchEnginePlaybook()
    {
        FamiliarityMultipliers = BuildFamiliarityMultipliers();
        var warnings = new List<string>();
        Profiles = CompileSet(Fm26MatchEngineProfiles.All, nameof(Fm26MatchEngineProfiles), warnings);
        ProfilesFm27 = CompileSet(Fm27MatchEngineProfiles.All, nameof(Fm27MatchEngineProfiles), warnings);
        Warnings = warnings;
    }

    private static List<CompiledMatchEngineProfile> CompileSet(
        IReadOnlyList<MatchEngineScoringProfile> set,
        string setName,
        List<string> warnings
    )
    {
        // ToDictionary throws if the set has two profiles with the same PositionKey.
        var byPositionKey = set.ToDictionary(profile => profile.PositionKey, StringComparer.Ordinal);

        // The result follows group order, not the set's own order.
        var compiled = new List<CompiledMatchEngineProfile>(RolePlaybook.Groups.Count);
        foreach (var group in RolePlaybook.Groups)
        {
            if (!byPositionKey.TryGetValue(group.Key, out var profile))
            {
                throw new InvalidOperationException(
                    $"Position group '{group.Key}' has match-engine score columns but no profile in {setName}. "
                        + "Add one, or drop the columns."
                );
            }
            // The display name is written from two places -- the columns and the profile -- so a renamed
            // position must be renamed on both, or one grid would call the same position two names.
            if (!string.Equals(profile.DisplayName, group.DisplayName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Position group '{group.Key}' is called '{group.DisplayName}' by the score columns "
                        + $"and '{profile.DisplayName}' by its match-engine profile. One grid would show both."
                );
            }
            compiled.Add(Compile(profile, warnings));
        }

        // A reverse check: a profile whose key matches no group would otherwise be silently
        // ignored.
        foreach (var profile in set)
        {
            if (compiled.All(c => c.PositionKey != profile.PositionKey))
            {
                throw new InvalidOperationException(
                    $"Match-engine profile '{profile.PositionKey}' has no position group in {nameof(PlayerScoreColumns)}.{nameof(PlayerScoreColumns.Positions)}."
                );
            }
        }
        return compiled;
    }

    /// How fit a player is to play at <paramref name="rating"/>, as a 0-1 multiplier applied to his score.
    public static double Familiarity(int rating) =>
        FamiliarityMultipliers[(int)PositionRatingFamiliarity.Band(rating)];

    /// <summary>
    /// Keeps the first weight of a duplicated attribute and drops attributes that are not stored,
    /// adding a warning for each. For example, a profile listing one attribute twice plus an
    /// unknown name yields a single rule and two warnings.
    /// </summary>
    internal static CompiledMatchEngineProfile Compile(MatchEngineScoringProfile profile, List<string> warnings)
    {
        var attributes = new List<CompiledAttributeRule>(profile.Attributes.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rule in profile.Attributes)
        {
            if (!seen.Add(rule.Attribute))
            {
                warnings.Add($"{profile.PositionKey}: attribute '{rule.Attribute}' is weighted more than once; only the first weight was used.");
                continue;
            }
            var index = ScoringAttributes.IndexOf(rule.Attribute);
            if (index < 0)
            {
                warnings.Add($"{profile.PositionKey}: attribute '{rule.Attribute}' is not a stored attribute and was excluded from the match-engine score.");
                continue;
            }
            attributes.Add(new CompiledAttributeRule(index, MatchEngineCurves.For(rule.CurveType), rule.Weight, rule));
        }
        return new CompiledMatchEngineProfile(profile, attributes);
    }

    private static double[] BuildFamiliarityMultipliers()
    {
        // The array is sized to the number of band values, and each slot is filled by casting its
        // index back to the band.
        var multipliers = new double[Enum.GetValues<FamiliarityBand>().Length];
        for (var i = 0; i < multipliers.Length; i++)
        {
            multipliers[i] = Fm26MatchEngineProfiles.FamiliarityMultiplier((FamiliarityBand)i);
        }
        return multipliers;
    }
}
