namespace FMTools.Projection;

/// <summary>
/// AsFound is the first member, so an unset value reads as AsFound.
/// </summary>
public enum PlayingTime
{
    AsFound,
    Regular,
    Rotation,
    Rarely,
    None,
}
