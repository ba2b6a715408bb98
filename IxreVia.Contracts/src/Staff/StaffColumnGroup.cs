namespace IxreVia.Contracts.Staff;

/// <summary>The group a staff column belongs to.</summary>
public enum StaffColumnGroup
{
    /// <summary>
    /// Identity is 0, and appending new groups keeps existing values unchanged.
    /// </summary>
    Identity,
    Contract,
    Ability,
    Roles,
    TrainingStars,
    Coaching,
    Mental,
    Knowledge,
    Medical,
    Management,
    TacticalStyle,
    Board,
    Personality,
}
