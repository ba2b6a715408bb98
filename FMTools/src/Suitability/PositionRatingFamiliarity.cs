namespace FMTools.Suitability;

using FMTools.Models;
using FMTools.Models.AllPositions;
using FMTools.Models.Attributes;

/// <summary>
/// Handles familiarity when the save carries real <see cref="PositionRatings"/>
/// (the "Position Ratings" setting is on).
///
/// Band cut-offs on the 1–20 rating are 5 / 10 / 15 / 20 for Unconvincing, Competent,
/// Accomplished and Natural; anything lower is Ineffectual.
/// </summary>
public static class PositionRatingFamiliarity
{
    /// <summary>
    /// Maps a raw 1–20 rating onto a familiarity band.
    /// </summary>
    public static FamiliarityBand Band(int rating)
        => rating switch
        {
            >= 20 => FamiliarityBand.Natural,
            >= 15 => FamiliarityBand.Accomplished,
            >= 10 => FamiliarityBand.Competent,
            >= 5 => FamiliarityBand.Unconvincing,
            _ => FamiliarityBand.Ineffectual,
        };

    /// <summary>
    /// Builds a full <see cref="PositionFamiliarity"/> from a raw 1–20 rating, with the
    /// numeric value kept alongside the band.
    /// </summary>
    public static PositionFamiliarity Resolve(int rating)
    {
        // HasAny only proves that some rating is positive, so this family's rating can still be 0
        // or out of range. Clamping keeps it on the 1–20 scale. For example, 0 becomes 1, which
        // gives Ineffectual with a NumericValue of 1.
        int clamped = Math.Clamp(rating, 1, 20);

        return new PositionFamiliarity(
            Band: Band(clamped),
            NumericValue: clamped,
            IsInferred: false,
            Note: $"Positional familiarity {clamped}/20, read from the player's stored position ratings.");
    }

    /// <summary>
    /// Whether the save actually carries position ratings. A player whose block was absent is
    /// parsed as zeros throughout, which is indistinguishable from Ineffectual everywhere —
    /// so the resolver must not trust the block for them.
    /// </summary>
    public static bool HasAny(PositionRatings? positions)
        => positions is not null
           && (positions.Goalkeeper > 0
               || positions.DefenderLeft > 0
               || positions.DefenderCentre > 0
               || positions.DefenderRight > 0
               || positions.WingBackLeft > 0
               || positions.WingBackRight > 0
               || positions.DefensiveMidfielder > 0
               || positions.MidfielderLeft > 0
               || positions.MidfielderCentre > 0
               || positions.MidfielderRight > 0
               || positions.AttackingMidfielderLeft > 0
               || positions.AttackingMidfielderCentre > 0
               || positions.AttackingMidfielderRight > 0
               || positions.Striker > 0);

    /// <summary>
    /// The player's best familiarity for the target position, read from its family.
    /// Returns <c>null</c> for any position without a matching rating.
    /// </summary>
    public static int? GroupRating(PositionRatings positions, Position target)
    {
        // Where a family covers both sides of the pitch, the player's stronger side is used. For
        // example, DL 8 and DR 14 give 14, which is Competent. Winger takes the best of the four
        // wide midfield and wide attacking-midfield slots. Any other position type returns null,
        // so its familiarity is inferred from the text.
        return target switch
        {
            Goalkeeper => positions.Goalkeeper,

            CentralDefender => positions.DefenderCentre,

            FullBack => Math.Max(positions.DefenderLeft, positions.DefenderRight),

            WingBack => Math.Max(positions.WingBackLeft, positions.WingBackRight),

            DefensiveMidfielder => positions.DefensiveMidfielder,

            CentralMidfielder => positions.MidfielderCentre,

            AttackingMidfielder => positions.AttackingMidfielderCentre,

            Winger => Math.Max(
                Math.Max(positions.MidfielderLeft, positions.MidfielderRight),
                Math.Max(positions.AttackingMidfielderLeft, positions.AttackingMidfielderRight)),

            Striker => positions.Striker,

            _ => null,
        };
    }

    /// <summary>
    /// The representative 1–20 value of each familiarity band.
    /// </summary>
    public static IReadOnlyList<(FamiliarityBand Band, double Rating)> BandCentres { get; } =
    [
        (FamiliarityBand.Ineffectual, 2.5),
        (FamiliarityBand.Unconvincing, 7),
        (FamiliarityBand.Competent, 12),
        (FamiliarityBand.Accomplished, 17),
        (FamiliarityBand.Natural, 20),
    ];
}
