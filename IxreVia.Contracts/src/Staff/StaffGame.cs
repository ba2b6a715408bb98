namespace IxreVia.Contracts.Staff;

/// <summary>Which game's schema a reader passes.</summary>
public enum StaffGame
{
    /// <summary>
    /// Fm26 is 0 and the default, so add new games after Fm27.
    /// </summary>
    Fm26,
    Fm27,

    /// <summary>No staff to read a game from.</summary>
    None,

    /// <summary>FM24's schema.</summary>
    Fm24,
}
