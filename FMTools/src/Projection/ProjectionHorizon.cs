namespace FMTools.Projection;

/// <summary>
/// OneSeason is the first member and so the default value.
/// </summary>
public enum ProjectionHorizon
{
    OneSeason,
    Scout,
    Peak,
}
