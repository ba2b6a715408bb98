namespace IxreVia.Contracts.Careers;

/// <summary>Which limited use an allowance permits.</summary>
public enum AllowanceKind
{
    /// <summary>
    /// Numbering starts at 2, so default 0 names no member; keep the numbers fixed.
    /// </summary>
    IntakeEdit = 2,
    Titans = 3,
}
