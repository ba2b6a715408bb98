using FMPlayerDb.Decode;

namespace FMPlayerDb.Ingest.Holders;

/// <summary>Whether a sighting and a holder describe the same person (ADR 0002, ADR 0003).</summary>
public static partial class HolderMatch
{
    /// <summary>How close a birth date stored in a save must be to a shipped player's, in days.</summary>
    public const int ShippedBirthDateToleranceDays = 730;

    /// <summary>
    /// Same person when both carry identity and agree on birth date and name ids. Otherwise, fall back to the live
    /// record: exact potential ability and goalkeeper status, and sex where both sides know it.
    /// </summary>
    public static bool IsSame(HolderSighting sighting, PlayerHolder holder, out HolderRule rule)
    {
        ArgumentNullException.ThrowIfNull(sighting);
        ArgumentNullException.ThrowIfNull(holder);

        // Both sides need usable identity for this rule. If only one side has it, the live-record
        // rule decides instead.
        if (HasUsableIdentity(sighting) && HasUsableIdentity(holder))
        {
            rule = HolderRule.Identity;

            // When both sides have identity, a mismatch here is final and the live record is not
            // tried.
            return sighting.DateOfBirth == holder.DateOfBirth
                && sighting.FirstNameId == holder.FirstNameId
                && sighting.SurnameId == holder.SurnameId;
        }

        rule = HolderRule.LiveRecord;

        // Potential ability must match exactly, so any change in it between sightings makes this
        // rule miss.
        return sighting.PotentialAbility == holder.PotentialAbility
            && sighting.IsGoalkeeper == holder.IsGoalkeeper
            && (sighting.IsFemale is null || holder.IsFemale is null
                || sighting.IsFemale == holder.IsFemale);
    }

    /// <summary>
    /// Whether a person shipped in the game's own data is this sighting's person.
    /// A sighting without usable identity is taken as the same person.
    /// </summary>
    public static bool IsShippedPerson(HolderSighting sighting, ShippedPerson shipped)
    {
        ArgumentNullException.ThrowIfNull(sighting);
        ArgumentNullException.ThrowIfNull(shipped);

        // A sighting without usable identity is never reported as replacing the shipped person.
        return !HasUsableIdentity(sighting) || ShippedIdentity.IsSamePerson(
            sighting.Name,
            sighting.DateOfBirth,
            shipped.Name,
            shipped.DateOfBirth);
    }
}
