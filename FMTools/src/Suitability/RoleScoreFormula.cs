namespace FMTools.Suitability;

/// <summary>
/// Blends the attributes weighted <em>Necessary</em> /
/// <em>Preferred</em> / <em>Nice to Have</em> into a single 0–20 role score.
///
/// Per tier the representative score is the <b>mean</b> of that tier's attributes:
/// <list type="bullet">
///   <item><b>Necessary</b> uses a shaped mean — <c>(Σ vᵖ / n)^(1/p)</c>, with <c>p</c> taken
///         from the scoring profile.</item>
///   <item><b>Preferred</b> and <b>Nice to Have</b> are plain means.</item>
/// </list>
/// Tiers are then combined by a weighted sum using the profile's tier weights and clamped to 0–20.
///
/// When a tier is empty its weight is removed and the remaining weights are renormalised, so a
/// role without a Tertiary list is scored on the other tiers alone rather than dragged
/// towards zero by an attribute that was never in play.
/// </summary>
public static class RoleScoreFormula
{
    /// <summary>
    /// The weighted blend of the three tiers, clamped onto the 0–20 scale, with each tier's contribution.
    /// </summary>
    public readonly record struct Blend(
        double Score20,
        Tier Primary,
        Tier Secondary,
        Tier Tertiary)
    {
        /// <summary>
        /// Whether any tier contributed, i.e. the role could be scored at all.
        /// </summary>
        public bool HasScore => Primary.AppliedWeight > 0 || Secondary.AppliedWeight > 0 || Tertiary.AppliedWeight > 0;

        /// <summary>
        /// The number of attributes that entered the blend across all three tiers.
        /// </summary>
        public int Considered => Primary.Count + Secondary.Count + Tertiary.Count;
    }

    /// <summary>
    /// One tier's contribution to the blend.
    /// </summary>
    public readonly record struct Tier(double Mean, int Count, double AppliedWeight);

    /// <summary>
    /// Blends the three attribute tiers into a single 0–20 score.
    /// </summary>
    public static Blend Combine(
        ReadOnlySpan<double> primary,
        ReadOnlySpan<double> secondary,
        ReadOnlySpan<double> tertiary,
        SuitabilityScoringProfile profile)
    {
        // Only the Necessary tier is shaped by the profile exponent. The other two tiers always
        // use a plain mean.
        double primaryMean = Mean(primary, profile.PrimaryShapeExponent);
        double secondaryMean = Mean(secondary, 1.0);
        double tertiaryMean = Mean(tertiary, 1.0);

        var weights = profile.TierWeights;
        // Only tiers that actually contain attributes count towards the weight total. This lets an
        // empty tier give its share to the others.
        double weightSum =
            (primary.Length > 0 ? weights.Primary : 0) +
            (secondary.Length > 0 ? weights.Secondary : 0) +
            (tertiary.Length > 0 ? weights.Tertiary : 0);

        // This is reached when every tier is empty or the tier weights sum to zero or less. The
        // score is 0 and every applied weight is 0, so Blend.HasScore reports false.
        if (weightSum <= 0)
        {
            return new Blend(
                Score20: 0,
                Primary: new Tier(primaryMean, primary.Length, 0),
                Secondary: new Tier(secondaryMean, secondary.Length, 0),
                Tertiary: new Tier(tertiaryMean, tertiary.Length, 0));
        }

        // Each share is renormalised over the non-empty tiers. For example, weights of 0.6, 0.3
        // and 0.1 with an empty tertiary tier become shares of about 0.667 and 0.333.
        double primaryShare = primary.Length > 0 ? weights.Primary / weightSum : 0;
        double secondaryShare = secondary.Length > 0 ? weights.Secondary / weightSum : 0;
        double tertiaryShare = tertiary.Length > 0 ? weights.Tertiary / weightSum : 0;

        // The clamp keeps the result on the 0–20 scale even if inputs or weights push the weighted
        // sum outside it.
        double score20 = Math.Clamp(
            (primaryMean * primaryShare) +
            (secondaryMean * secondaryShare) +
            (tertiaryMean * tertiaryShare),
            0,
            20);

        return new Blend(
            Score20: score20,
            Primary: new Tier(primaryMean, primary.Length, primaryShare),
            Secondary: new Tier(secondaryMean, secondary.Length, secondaryShare),
            Tertiary: new Tier(tertiaryMean, tertiary.Length, tertiaryShare));
    }

    /// <summary>
    /// Plain mean for an exponent of 1, generalised mean <c>(Σ vᵖ / n)^(1/p)</c> otherwise.
    /// </summary>
    public static double Mean(ReadOnlySpan<double> values, double exponent)
    {
        // An empty tier returns 0. Combine excludes that tier's weight, so this 0 never pulls the
        // score down.
        if (values.Length == 0)
        {
            return 0;
        }

        // An exponent of 1 is the generalised mean with p = 1. This path skips the Pow calls.
        if (exponent == 1)
        {
            double sum0 = 0;

            foreach (double v in values)
            {
                sum0 += v;
            }

            return sum0 / values.Length;
        }

        double sum = 0;

        foreach (double v in values)
        {
            sum += Math.Pow(v, exponent);
        }

        // For example, the values 10 and 20 with p = 2 give √((100 + 400) / 2) ≈ 15.81, where the
        // plain mean is 15. An exponent above 1 leans towards the stronger attributes, and one
        // below 1 leans towards the weaker ones.
        return Math.Pow(sum / values.Length, 1.0 / exponent);
    }
}
