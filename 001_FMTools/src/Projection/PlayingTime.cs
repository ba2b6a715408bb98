namespace FMTools.Projection;

/// <summary>
/// Average is the first member, so an unset value reads as Average.
/// </summary>
public enum PlayingTime
{
    Average,
    RegularStarter,
    Rotation,
    Rarely,
    None,
}
