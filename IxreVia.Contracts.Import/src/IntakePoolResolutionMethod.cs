namespace IxreVia.Contracts.Import;

/// <summary>
/// How an intake pool was located, so the tool can say what it did.
/// </summary>
public enum IntakePoolResolutionMethod
{
    /// <summary>No pool came out of the search.</summary>
    None,

    /// <summary>The pool was found through its recorded path.</summary>
    Capture,

    /// <summary>The pool was found through its birth-year cohort.</summary>
    BirthYearCohort,

    /// <summary>No search could run: there was no save to read, or it was refused.</summary>
    Unresolved,
}
