using System.Diagnostics.CodeAnalysis;

namespace FMDatabase.Save;

/// <summary>Identifies a player out on loan from the player's own records, and finds them.</summary>
public static class SaveRegistrationReader
{
    /// <summary>How far apart two fields may sit and still read as one record.</summary>
    public const int MaxRecordSpan = 0x4000;

    /// <summary>The club the records say the player is registered with, where that differs
    /// from where the save places them.</summary>
    /// <param name="registrations">Where the player is registered, from each matching record.</param>
    /// <param name="currentClub">Where the save places the player.</param>
    /// <param name="clubByTeam">The club each registered team belongs to, where the team is a
    /// club of the game.</param>
    /// <param name="sameFamily">Whether two clubs are one family.</param>
    public static uint? ParentClubIfOnLoan(
        IReadOnlyList<uint> registrations, uint currentClub,
        IReadOnlyDictionary<uint, uint> clubByTeam, Func<uint, uint, bool> sameFamily)
    {
        ArgumentNullException.ThrowIfNull(registrations);
        ArgumentNullException.ThrowIfNull(clubByTeam);
        ArgumentNullException.ThrowIfNull(sameFamily);
        // A team that is no club of the game says nothing about where the player is.
        uint? registered = null;
        // This counts runs of one club, not distinct clubs: clubs [7, 7, 12] give 2 and [7, 12, 7]
        // give 3.
        int distinct = 0;
        bool named = false;
        uint previous = 0;
        foreach (uint team in registrations)
        {
            if (!clubByTeam.TryGetValue(team, out uint club))
                continue;
            if (distinct == 0 || club != previous)
                distinct++;
            previous = club;
            // The first club a known team maps to is kept, whatever follows.
            registered ??= club;
            if (club == currentClub)
                named = true;
        }
        // Clubs [7, 12] with the player at 12 return 7 unless 7 and 12 are one family, while [12,
        // 7] returns null.
        if (registered is not { } club2 || (distinct < 2 || !named))
            return null;
        // The records must name more than one club, one of them where the player is; the
        // first one named is then the parent, unless it is that same club or its family.
        return club2 == currentClub || sameFamily(club2, currentClub) ? null : club2;
    }
}
