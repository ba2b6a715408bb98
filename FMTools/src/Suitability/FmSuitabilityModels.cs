using System.Collections.Generic;
using System.Linq;
using FMTools.Models;

namespace FMTools.Suitability
{
    /// <summary>
    /// Represents the final Football Manager role suitability result for one player-role-position combination.
    /// </summary>
    /// <param name="RoleId">The canonical FM role identifier.</param>
    /// <param name="RoleDisplayName">The display name of the FM role.</param>
    /// <param name="PositionId">The canonical FM position identifier.</param>
    /// <param name="PositionDisplayName">The display name of the FM position.</param>
    /// <param name="Phase">The analytical phase represented by the role.</param>
    /// <param name="AttributeScore20">The natural suitability score on a normalized 20-point scale.</param>
    /// <param name="AttributeScore100">The natural suitability score on a normalized 100-point scale.</param>
    /// <param name="FamiliarityBand">The inferred user familiarity classification.</param>
    /// <param name="FamiliarityMultiplier">The multiplier applied to the natural score.</param>
    /// <param name="AdjustedScore20">The familiarity-adjusted score on a 20-point scale.</param>
    /// <param name="AdjustedScore100">The familiarity-adjusted score on a 100-point scale.</param>
    /// <param name="EstimatedStars">The estimated Football Manager-style star rating when supported by current familiarity.</param>
    /// <param name="CanShowFmStyleStars">Determines whether FM-style star presentation is reliable for this result.</param>
    /// <param name="ProjectedNaturalScore100">The natural suitability projected onto a 100-point scale.</param>
    /// <param name="Confidence">
    /// Confidence in the calculation from 0.0 to 1.0.
    /// </param>
    /// <param name="TierBreakdowns">Tier-level weighted score breakdowns.</param>
    /// <param name="Warnings">Calculator warnings and caveats.</param>
    public sealed record SuitabilityResult(
        string RoleId,
        string RoleDisplayName,
        string PositionId,
        string PositionDisplayName,
        RolePhase Phase,
        double AttributeScore20,
        double AttributeScore100,
        FamiliarityBand FamiliarityBand,
        double FamiliarityMultiplier,
        double AdjustedScore20,
        double AdjustedScore100,
        double? EstimatedStars,
        bool CanShowFmStyleStars,
        double ProjectedNaturalScore100,
        double Confidence,
        IReadOnlyList<TierScoreBreakdown> TierBreakdowns,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Represents FM-style weighting tiers for role suitability calculations.
    /// </summary>
    /// <param name="Primary">Weight applied to primary role attributes.</param>
    /// <param name="Secondary">Weight applied to secondary role attributes.</param>
    /// <param name="Tertiary">Weight applied to tertiary role attributes.</param>
    public sealed record TierWeights(
        double Primary,
        double Secondary,
        double Tertiary);

    /// <summary>
    /// Represents familiarity-aware score adjustment metadata.
    /// </summary>
    /// <param name="Multiplier">The familiarity multiplier applied to calculations.</param>
    /// <param name="CanShowFmStyleStars">Determines whether FM-style stars are reliable.</param>
    public sealed record FamiliarityProfile(
        double Multiplier,
        bool CanShowFmStyleStars);

    /// <summary>
    /// Represents one estimated Football Manager star threshold.
    /// </summary>
    /// <param name="MinimumScore20">The minimum adjusted score required for this rating.</param>
    /// <param name="Stars">The estimated star rating.</param>
    public sealed record StarThreshold(
        double MinimumScore20,
        double Stars);
}
