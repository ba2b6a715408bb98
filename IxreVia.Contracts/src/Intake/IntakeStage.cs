namespace IxreVia.Contracts.Intake;

/// <summary>Where an intake sits in the save's lifecycle.</summary>
public enum IntakeStage
{
    /// <summary>
    /// NoSave is 0 and the default, and declaration order sets each later value.
    /// </summary>
    NoSave,
    NoPool,
    PoolOnly,
    Announced,
    Unsigned,
}
