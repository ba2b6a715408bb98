namespace FMDatabase.Save;

/// <summary>
/// The areas of a tactic's instructions.
/// </summary>
public enum ExposureArea
{
    /// <summary>The attacking mindset.</summary>
    LineOfEngagement = 0,

    /// <summary>The pressing intensity.</summary>
    PressingIntensity = 1,

    /// <summary>The pressing trap.</summary>
    PressingTrap = 2,

    /// <summary>The passing style.</summary>
    PassingStyle = 3,

    /// <summary>The build-up.</summary>
    BuildUp = 4,

    /// <summary>The chance creation.</summary>
    ChanceCreation = 5,
}
