using FMTools.Models;
using FMTools.Models.AllPositions;
using FMTools.Projection;

namespace FMTools.Suitability;

/// <summary>
/// Infers familiarity from the displayed position text when the save carries no position ratings.
/// The first listed position is Natural and any other listed one Accomplished. A position the text
/// leaves out is Unconvincing when it shares a line of the pitch with a listed one, otherwise
/// Ineffectual. Text that names no position gives Competent for every position.
/// </summary>
public static class PlayerPositionFamiliarityResolver
{
    public static PositionFamiliarity Resolve(string? positionText, Position target)
    {
        var listed = PlayerPositionParser.ParseAll(positionText);
        if (listed.Count == 0)
        {
            return Inferred(FamiliarityBand.Competent, "No position recorded; familiarity assumed Competent.");
        }

        var targetType = target.GetType();
        if (listed[0].GetType() == targetType)
        {
            return Inferred(FamiliarityBand.Natural, $"Inferred from the position text '{positionText}': listed first.");
        }

        if (listed.Any(p => p.GetType() == targetType))
        {
            return Inferred(FamiliarityBand.Accomplished, $"Inferred from the position text '{positionText}': listed.");
        }

        var band = listed.Any(p => SharesLine(p, target)) ? FamiliarityBand.Unconvincing : FamiliarityBand.Ineffectual;
        return Inferred(band, $"Inferred from the position text '{positionText}': not listed.");
    }

    private static PositionFamiliarity Inferred(FamiliarityBand band, string note) =>
        new(band, PositionRatingFamiliarity.BandCentres.First(c => c.Band == band).Rating, IsInferred: true, note);

    /// <summary>Defence, midfield and attack; AM and W sit in both midfield and attack.</summary>
    private static bool SharesLine(Position a, Position b) => (Lines(a) & Lines(b)) != 0;

    private static int Lines(Position position) => position switch
    {
        Goalkeeper => 1,
        CentralDefender or FullBack or WingBack => 2,
        DefensiveMidfielder or CentralMidfielder => 4,
        AttackingMidfielder or Winger => 4 | 8,
        Striker => 8,
        _ => 0,
    };
}
