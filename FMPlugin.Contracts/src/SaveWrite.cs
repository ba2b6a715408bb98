namespace FMPlugin.Contracts;

/// <summary>The kinds of write the tools make to a save game.</summary>
public enum SaveWrite
{
    /// <summary>
    /// Members take numbers by position; add new ones last.
    /// </summary>
    YouthIntake,
    Takeover,
    Shortlists,
    ManagerProfile,
    StaffShortlist,
    SetUnsackable,
    PlayerSwap,
}
