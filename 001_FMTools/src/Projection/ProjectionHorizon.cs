namespace FMTools.Projection;

/// <summary>
/// ShortTerm is the first member and so the default value.
/// </summary>
public enum ProjectionHorizon
{
    ShortTerm,
    MediumTerm,
    LongTerm,
}
