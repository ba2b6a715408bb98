namespace FMTools.Suitability;

/// <summary>
/// A player's familiarity with a position: its band, the numeric value it was derived from,
/// whether it was inferred, and a note explaining where it came from.
/// </summary>
public sealed record PositionFamiliarity(
    FamiliarityBand Band,
    double NumericValue,
    bool IsInferred,
    string Note);
