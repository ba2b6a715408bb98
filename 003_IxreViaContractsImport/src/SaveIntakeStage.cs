namespace IxreVia.Contracts.Import;

/// <summary>
/// Where a save is in its intake cycle.
/// </summary>
public enum SaveIntakeStage
{
    /// <summary>No record of a previous intake.</summary>
    NoSave,

    /// <summary>An intake record exists but names no pool.</summary>
    NoPool,

    /// <summary>A pool exists, but nothing more.</summary>
    PoolOnly,

    /// <summary>The intake has been announced.</summary>
    Announced,

    /// <summary>The intake starts at <c>Unsigned</c>.</summary>
    Unsigned,

    // Other names callers give the same stages.
    NoSaves = NoSave,
    NotReadable = NoSave,
    AwaitingSource = NoSave,
    None = NoPool,
    InactiveSave = NoPool,
    AwaitingTheIntake = NoPool,
    Pool = PoolOnly,
    Active = PoolOnly,
    Preview = PoolOnly,
    Built = PoolOnly,
    BuiltWithDevelopmentData = PoolOnly,
    BuiltWithoutDevelopmentData = PoolOnly,
    PostIntake = Announced,
    Arrived = Unsigned,
    SigningPeriod = Unsigned,
    Past = Unsigned,
}
