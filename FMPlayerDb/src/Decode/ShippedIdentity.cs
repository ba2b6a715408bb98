using FMPlayerDb.Ingest.Holders;

namespace FMPlayerDb.Decode;

/// <summary>
/// Whether a person a save shows under a uid is the person the shipped database holds under it.
/// </summary>
public static class ShippedIdentity
{
    /// <summary>
    /// The same person when the names agree, ignoring case and surrounding space, and the birth
    /// dates lie within <see cref="HolderMatch.ShippedBirthDateToleranceDays"/> of each other: a
    /// save's stored birth date can drift from the shipped one. A side that lacks a name or a
    /// date does not count against the match on that field.
    /// </summary>
    public static bool IsSamePerson(string? savedName, DateOnly? savedBirth, string? shippedName, DateOnly? shippedBirth)
    {
        if (!string.IsNullOrWhiteSpace(savedName) && !string.IsNullOrWhiteSpace(shippedName)
            && !string.Equals(savedName.Trim(), shippedName.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        if (savedBirth is { } saved && shippedBirth is { } shipped
            && Math.Abs(saved.DayNumber - shipped.DayNumber) > HolderMatch.ShippedBirthDateToleranceDays)
            return false;

        return true;
    }
}
