using IxreVia.Contracts.Import;
using FMDatabase.Save;

namespace FMPlayerDb;

/// <summary>
/// Builds an intake identity from a youth intake player read out of the save.
/// </summary>
public static class IntakeIdentityMapper
{
    /// <param name="personality">The personality attributes to carry on the identity, in display
    /// order. <see langword="null"/> when not read; this record just carries the numbers.</param>
    public static IntakeIdentity FromSave(YouthIntakePlayer saved, IReadOnlyList<int>? personality = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        // The club name is a fixed label, not read from the save. Account name and preferred
        // nation repeat the player's own name and nation id, and the attribute and position lists
        // are passed on uncopied.
        return new IntakeIdentity(
            Uid: saved.Uid,
            Name: saved.Name,
            Age: saved.Age,
            Nation: saved.Nation,
            NationId: saved.NationId,
            PositionSummary: saved.PositionSummary,
            IsGoalkeeper: saved.IsGoalkeeper,
            Positions: saved.Record.Positions,
            Attributes: saved.Record.Attributes,
            CurrentAbility: saved.CurrentAbility,
            PotentialAbility: saved.Record.PotentialAbility,
            Source: "your save",
            GameName: saved.Name,
            RecordNationId: saved.NationId,
            Personality: personality);
    }
}
