namespace FMDatabase;

/// <summary>
/// One row of a nation's treatment lists: the C# mirror of FM's foreignrule record.
///
/// Every target is "any" or a specific node, independently nullable. Dates compare as days - the game's calendar date
/// carries no time.
/// </summary>
public sealed partial record NationForeignRule(
    int OwnerNationId,
    NationTreatmentList List,
    int Index,
    int? NationId,
    int? ContinentId,
    int? ExcludedNationId,
    int? RegionId,
    int? AgreementId,
    DateOnly? StartDate,
    DateOnly? EndDate)
{
    /// <summary>
    /// Both bounds are inclusive, and a missing bound leaves that side open, so a rule with neither
    /// date applies on every day.
    /// </summary>
    public bool AppliesOn(DateOnly date) =>
        (StartDate is not { } start || date >= start) &&
        (EndDate is not { } end || date <= end);
}
