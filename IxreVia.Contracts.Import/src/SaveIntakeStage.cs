namespace IxreVia.Contracts.Import;

/// <summary>
/// Where a save is in its intake cycle.
/// </summary>
public enum SaveIntakeStage
{
    /// <summary>No record of a previous intake.</summary>
    NoSaves,

    /// <summary>An intake record exists but names no pool.</summary>
    InactiveSave,

    /// <summary>A pool exists, but nothing more.</summary>
    Pool,

    /// <summary>The intake has been announced.</summary>
    Announced,

    /// <summary>The intake starts at <c>Unsigned</c>.</summary>
    Unsigned,
}
