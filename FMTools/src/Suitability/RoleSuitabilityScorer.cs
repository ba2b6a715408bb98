using System.Runtime.InteropServices;
using FMReader.Models;
using FMTools.Models;
using AllPositions = FMTools.Models.AllPositions;

namespace FMTools.Suitability;

/// <summary>
/// The suitability engine: turns a player's attributes plus one role/position configuration into a
/// <see cref="SuitabilityResult"/> with a per-tier <see cref="TierScoreBreakdown" />.
/// </summary>
/// <remarks>
/// <para>
/// Everything is deterministic. Given the same inputs the score is the same on every machine and
/// every run: there is no randomness, no sampling, and no state of any kind.
/// </para>
/// <para>
/// The arithmetic itself lives in <see cref="RoleScoreFormula" />. This class gathers attribute
/// values per tier (resolving them in the goalkeeping domain for goalkeepers), asks the
/// formula to blend them, tags how trustworthy the familiarity input is, and packages the outcome
/// with its warnings.
/// </para>
/// </remarks>
public static class RoleSuitabilityScorer
{
    /// <summary>
    /// Scores how suited <paramref name="attributes" /> are to fill <paramref name="role" /> in
    /// <paramref name="position" /> at the given <paramref name="phase" />, assuming the given
    /// familiarity.
    /// </summary>
    /// <param name="attributes">The player's attributes, as captured in-game.</param>
    /// <param name="role">The role being filled. Its type name is recorded on the result.</param>
    /// <param name="position">The position (used to pick the goalkeeping attribute domain).</param>
    /// <param name="phase">Which possession phase this configuration is for.</param>
    /// <param name="familiarity">How comfortable the player is in the position.</param>
    /// <param name="profile">The calibrated scoring parameters; defaults to <see cref="SuitabilityScoringProfile.Baseline" />.</param>
    public static SuitabilityResult Score(
        PlayerAttributes attributes,
        Role role,
        Position position,
        RolePhase phase,
        PositionFamiliarity familiarity,
        SuitabilityScoringProfile? profile = null)
    {
        var prof = profile ?? SuitabilityScoringProfile.Baseline;
        var goalkeeperDomain = position is AllPositions.Goalkeeper;
        List<string> warnings = [];

        var primary = GatherTier(attributes, role.PrimaryAttributes, AttributeTier.Primary, goalkeeperDomain, warnings);
        var secondary = GatherTier(attributes, role.SecondaryAttributes, AttributeTier.Secondary, goalkeeperDomain, warnings);
        var tertiary = GatherTier(attributes, role.TertiaryAttributes, AttributeTier.Tertiary, goalkeeperDomain, warnings);

        // The spans point into the lists' backing storage, so the lists must not be added to while
        // Combine runs.
        var blend = RoleScoreFormula.Combine(
            CollectionsMarshal.AsSpan(primary.Values),
            CollectionsMarshal.AsSpan(secondary.Values), 
            CollectionsMarshal.AsSpan(tertiary.Values),
            prof);

        var breakdowns = Breakdowns(blend, primary, secondary, tertiary);

        var baseScore = blend.Score20;
        var baseScorePercent = baseScore * 5.0;

        // A band with no profile still shows stars. Only CanShowFmStyleStars is read from this
        // profile; the multiplier comes from FamiliarityMultiplier below.
        var familiarityProfile = prof.FamiliarityProfiles.TryGetValue(familiarity.Band, out var matched)
            ? matched
            : new FamiliarityProfile(1.0, true);

        var appliedMultiplier = prof.FamiliarityMultiplier(familiarity);
        // The multiplier can push the score past 20, so it is clamped back to the 0–20 scale
        // before conversion to /100.
        var scoreFamiliarised = Math.Clamp(baseScore * appliedMultiplier, 0.0, 20.0);
        var scorePercentFamiliarised = scoreFamiliarised * 5.0;

        // What the score would be with the same attributes at natural familiarity. This makes
        // the cost (or the absence of cost) of playing the player out of position explicit.
        var scoreAtNatural = Math.Clamp(baseScore * prof.MultiplierOf(FamiliarityBand.Natural), 0.0, 20.0);
        var scorePercentAtNatural = scoreAtNatural * 5.0;

        // Stars come from the unrounded familiarised score; rounding is applied only to the values
        // stored on the result.
        var visibleStars = familiarityProfile.CanShowFmStyleStars ? (double?)MapStars(scoreFamiliarised, prof.StarThresholds) : null;
        if (!familiarityProfile.CanShowFmStyleStars)
        {
            warnings.Add($"FM-style stars are hidden because {familiarity.Band} familiarity is below the game's usual competence threshold; the /100 score is still a valid comparison.");
        }

        if (!string.IsNullOrEmpty(familiarity.Note))
        {
            warnings.Add(familiarity.Note!);
        }

        var considered = blend.Considered;
        var eligible = primary.Total + secondary.Total + tertiary.Total;
        // With no eligible attributes, coverage is 0 rather than a division by zero.
        var coverage = eligible == 0 ? 0.0 : (double)considered / eligible;
        var inferredFactor = familiarity.IsInferred ? 0.6 : 1.0;
        var calibratedFactor = prof.IsCalibrated ? 1.0 : 0.8;
        // The weights sum to 1.0. For example, 8 of 10 considered, inferred familiarity and a
        // calibrated profile give 0.8*0.7 + 0.6*0.2 + 1.0*0.1 = 0.78.
        var confidence = Math.Clamp((coverage * 0.7) + (inferredFactor * 0.2) + (calibratedFactor * 0.1), 0.0, 1.0);

        return new SuitabilityResult(
            role.GetType().Name,
            DisplayNameFormatter.Humanize(role.GetType().Name),
            position.GetType().Name,
            DisplayNameFormatter.Humanize(position.GetType().Name),
            phase,
            Math.Round(baseScore, 2),
            Math.Round(baseScorePercent, 1),
            familiarity.Band,
            appliedMultiplier,
            Math.Round(scoreFamiliarised, 2),
            Math.Round(scorePercentFamiliarised, 1),
            visibleStars,
            familiarityProfile.CanShowFmStyleStars,
            Math.Round(scorePercentAtNatural, 1),
            Math.Round(confidence, 2),
            breakdowns,
            warnings);
    }

    private static GatheredTier GatherTier(
        PlayerAttributes attributes,
        IReadOnlyList<string> attributeNames,
        AttributeTier tier,
        bool goalkeeperDomain,
        List<string> warnings)
    {
        // Duplicate names count once, so a repeated attribute neither gains extra weight nor
        // inflates the tier's Total used for coverage.
        List<string> distinctNames = attributeNames.Distinct(StringComparer.Ordinal).ToList();

        var contributions = new List<AttributeContribution>();
        var recognised = new List<double>();

        foreach (var name in distinctNames)
        {
            var value = PlayerAttributeResolver.Resolve(attributes, name, goalkeeperDomain);
            var display = DisplayNameFormatter.Humanize(name);

            // An unresolved name is dropped from the mean but still counts toward the tier's
            // Total.
            if (value is null)
            {
                warnings.Add($"{tier} attribute '{display}' is not recognised and was excluded from scoring.");
                continue;
            }

            // A zero reading means no recorded value, not a low skill value. Including it would
            // average the tier down by an arbitrary amount, so it is excluded here.
            if (value.Value <= 0)
            {
                warnings.Add($"{tier} attribute '{display}' has no recorded value and was excluded from scoring.");
                continue;
            }

            recognised.Add(value.Value);
            contributions.Add(new AttributeContribution(name, display, value.Value, tier));
        }

        // Total counts every distinct name, including excluded ones, so exclusions lower coverage
        // and confidence in Score.
        return new GatheredTier(tier, recognised, distinctNames.Count, contributions);
    }

    private static IReadOnlyList<TierScoreBreakdown> Breakdowns(
        RoleScoreFormula.Blend blend,
        GatheredTier primary,
        GatheredTier secondary,
        GatheredTier tertiary) =>
    [
        Breakdown(blend.Primary, primary),
        Breakdown(blend.Secondary, secondary),
        Breakdown(blend.Tertiary, tertiary),
    ];

    private static TierScoreBreakdown Breakdown(RoleScoreFormula.Tier scored, GatheredTier gathered) =>
        new(
            gathered.Tier,
            Math.Round(scored.Mean, 2),
            Math.Round(scored.AppliedWeight, 3),
            scored.Count,
            gathered.Total,
            gathered.Contributions);

    private static double MapStars(double score20, IReadOnlyList<StarThreshold> thresholds)
    {
        switch (thresholds.Count)
        {
            case 0:
                // With no thresholds, stars scale linearly: 20 maps to 5, and 13.1 gives 3.275,
                // which rounds to 3.5. Even a zero score shows at least half a star.
                return Math.Clamp(RoundToNearestHalf(score20 / 4.0), 0.5, 5.0);
            case >= 1:
                break;
        }

        // If the score is below every minimum, the first threshold as listed, not the lowest,
        // supplies the stars.
        var stars = thresholds[0].Stars;
        // Thresholds are visited in ascending order, so the highest minimum the score reaches
        // wins.
        foreach (var threshold in thresholds.OrderBy(t => t.MinimumScore20))
        {
            switch (score20)
            {
                case var _ when score20 >= threshold.MinimumScore20:
                    stars = threshold.Stars;
                    break;
            }
        }
        return Math.Clamp(stars, 0.5, 5.0);
    }

    private static double RoundToNearestHalf(double value) =>
        Math.Round(value * 2.0, MidpointRounding.AwayFromZero) / 2.0;

    private readonly record struct GatheredTier(
        AttributeTier Tier,
        List<double> Values,
        int Total,
        IReadOnlyList<AttributeContribution> Contributions);
}
