namespace FMDatabase;

using System;

/// <summary>
/// Optional time-bounded agreement membership assignment for nation matching.
/// </summary>
public sealed record NationAgreementMembership(
    int NationId,
    int AgreementId,
    DateOnly? StartDate,
    DateOnly? EndDate)
{
    /// <summary>
    /// Inclusive on both ends; a null start or end leaves that side unbounded.
    /// </summary>
    public bool AppliesOn(DateOnly date)
    {
        if (StartDate is { } start && date < start)
        {
            return false;
        }

        if (EndDate is { } end && date > end)
        {
            return false;
        }

        return true;
    }
}
