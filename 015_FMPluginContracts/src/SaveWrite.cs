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
    Unsackable,
    PlayerSwap,

    // Other names callers give the same writes.
    Players = YouthIntake,
    Shortlist = Shortlists,
    Recomputed = Shortlists,
    HumanManager = ManagerProfile,
    SaveShortlist = StaffShortlist,
    SetUnsackable = Unsackable,
    Structural = PlayerSwap,
}
