/*
 * Turns a position familiarity into a score multiplier and carries the other suitability settings,
 * with Baseline as a ready-made profile. A numeric rating is interpolated between the band-centre
 * anchors from PositionRatingFamiliarity.BandCentres, each anchor contributing its band's
 * multiplier through MultiplierOf; an inferred familiarity skips interpolation and uses its band's
 * multiplier directly.
 */
using FMTools.Models;

namespace FMTools.Suitability;

/// <summary>
/// Suitability scoring configuration: tier weights, per-familiarity-band multipliers and the
/// score-to-stars thresholds.
/// </summary>
public sealed record SuitabilityScoringProfile(
    string Id,
    TierWeights TierWeights,
    IReadOnlyDictionary<FamiliarityBand, FamiliarityProfile> FamiliarityProfiles,
    IReadOnlyList<StarThreshold> StarThresholds,
    bool IsCalibrated = false,
    double PrimaryShapeExponent = 0.5)
{
    /// <summary>
    /// Piecewise-linear interpolation of the band multipliers across the band-centre ratings,
    /// clamped to the first and last band outside that range.
    /// </summary>
    public double FamiliarityMultiplier(double rating)
    {
        var anchors = PositionRatingFamiliarity.BandCentres;
        // Ratings at or beyond either end anchor take that end band's multiplier instead of
        // extending the line past it.
        if (rating <= anchors[0].Rating)
        {
            return MultiplierOf(anchors[0].Band);
        }

        if (rating >= anchors[^1].Rating)
        {
            return MultiplierOf(anchors[^1].Band);
        }

        for (var i = 1; i < anchors.Count; i++)
        {
            // Picks the first anchor whose rating is not below the input; the end checks above
            // mean a match can only come after the first anchor, and the pair brackets the rating
            // only when anchors ascend by rating. A NaN rating fails every comparison, lands here
            // with i = 1 and yields NaN.
            if (!(anchors[i].Rating < rating))
            {
                var lowerRating = anchors[i - 1].Rating;
                var upperRating = anchors[i].Rating;
                // t is the fraction of the way from the lower to the upper anchor; for example,
                // neighbouring multipliers 0.91 and 0.97 with t = 0.5 give 0.91 + 0.5 × 0.06 =
                // 0.94.
                var t = (rating - lowerRating) / (upperRating - lowerRating);
                var lowerMultiplier = MultiplierOf(anchors[i - 1].Band);
                var upperMultiplier = MultiplierOf(anchors[i].Band);
                return lowerMultiplier + (t * (upperMultiplier - lowerMultiplier));
            }
        }

        return MultiplierOf(anchors[^1].Band);
    }

    public double FamiliarityMultiplier(PositionFamiliarity familiarity)
    {
        return familiarity.IsInferred ? MultiplierOf(familiarity.Band) : FamiliarityMultiplier(familiarity.NumericValue);
    }

    /// <summary>
    /// A band with no entry in FamiliarityProfiles gets 1.0, leaving the score unscaled.
    /// </summary>
    public double MultiplierOf(FamiliarityBand band) =>
        FamiliarityProfiles.TryGetValue(band, out var profile) ? profile.Multiplier : 1.0;

    /// <summary>
    /// The baseline profile.
    /// </summary>
    public static SuitabilityScoringProfile Baseline { get; } =
    new(
        Id: "fm26-baseline-v2",
        TierWeights: new(0.55, 0.3, 0.15),
        FamiliarityProfiles: new Dictionary<FamiliarityBand, FamiliarityProfile>
        {
            [FamiliarityBand.Natural] = new(Multiplier: 1.0, CanShowFmStyleStars: true),
            [FamiliarityBand.Accomplished] = new(Multiplier: 0.97, CanShowFmStyleStars: true),
            [FamiliarityBand.Competent] = new(Multiplier: 0.91, CanShowFmStyleStars: true),
            [FamiliarityBand.Unconvincing] = new(Multiplier: 0.82, CanShowFmStyleStars: false),
            [FamiliarityBand.Awkward] = new(Multiplier: 0.68, CanShowFmStyleStars: false),
            [FamiliarityBand.Ineffectual] = new(Multiplier: 0.5, CanShowFmStyleStars: false),
        },
        StarThresholds:
        [
            new(MinimumScore20: 0.0, Stars: 0.5),
            new(MinimumScore20: 5.0, Stars: 1.0),
            new(MinimumScore20: 7.0, Stars: 1.5),
            new(MinimumScore20: 9.0, Stars: 2.0),
            new(MinimumScore20: 11.0, Stars: 2.5),
            new(MinimumScore20: 13.0, Stars: 3.0),
            new(MinimumScore20: 15.0, Stars: 3.5),
            new(MinimumScore20: 17.0, Stars: 4.0),
            new(MinimumScore20: 18.5, Stars: 4.5),
            new(MinimumScore20: 19.5, Stars: 5.0),
        ]);
}
