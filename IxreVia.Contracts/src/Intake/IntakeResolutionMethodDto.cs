namespace IxreVia.Contracts.Intake;

/// <summary>How an intake's senior career was tied to the game.</summary>
public enum IntakeResolutionMethodDto
{
    /// <summary>
    /// None is 0 and matches default, so keep the order to preserve values.
    /// </summary>
    None,
    Capture,
    BirthYearCohort,
}
