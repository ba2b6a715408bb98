namespace FMScoring;

/// <summary>A role scored at a position, with its primary, secondary and tertiary attributes.</summary>
public sealed record ScoredRole(
    string Id,
    string DisplayName,
    string Column,
    int[] Primary,
    int[] Secondary,
    int[] Tertiary)
{
    /// <summary>
    /// This is computed once when the record is created, so later changes to the arrays do not
    /// update it.
    /// </summary>
    public int MappedAttributes { get; } = Primary.Length + Secondary.Length + Tertiary.Length;
}

/// <summary>One positional group: its roles in and out of possession and its familiarity columns.</summary>
public sealed record ScoredPositionGroup(
    string Key,
    string DisplayName,
    string PositionId,
    ScoredRole[] InPossession,
    ScoredRole[] OutOfPossession,
    int[] FamiliarityColumns);
