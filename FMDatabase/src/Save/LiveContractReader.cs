namespace FMDatabase.Save;

/// <summary>The contract cluster's club relation id. FM writes NullDate in
/// unset date slots, which is accepted as a date. An unresolved club rel id
/// (0 or the 0xFFFFFFFF value) is never attributed.</summary>
public static class LiveContractReader
{
    public const uint NullDate = 124_518_401; // year 1900, day 1: an unset date

    /// <summary>The search window past the cluster start.</summary>
    public const int SearchStart = 128;
    public const int SearchEnd = 680;

    const int DateSlot2 = 5, DateSlot3 = 9, ZeroSlot = 13, MoveWageSlot = 25;
    /// <summary>How far short of the file's end the search stops.</summary>
    public const int MarkerExtent = 29;
    const int ClubSlot = 17;

    /// <summary>The contract's club relation id; null when the cluster holds
    /// no match, conflicting matches, or an unresolved id.</summary>
    public static uint? ContractClubId(MappedFile save, long cluster)
    {
        ArgumentNullException.ThrowIfNull(save);
        // Stopping MarkerExtent short of the file end keeps every read, up to p + 20, inside the
        // file.
        long end = Math.Min(cluster + SearchEnd, save.Length - MarkerExtent);
        uint? found = null;
        // The pattern is three dates at p, p+5 and p+9, a zero word at p+13 and the club id at
        // p+17.
        for (long p = cluster + SearchStart; p < end; p++)
            if (IsDate(save.U32(p)) && IsDate(save.U32(p + DateSlot2)) && IsDate(save.U32(p + DateSlot3))
                && save.U32(p + ZeroSlot) == 0)
            {
                uint id = save.U32(p + ClubSlot);
                // The same id may match repeatedly, but two different ids make the contract
                // ambiguous, so nothing is returned.
                if (found is { } prior && prior != id) return null;
                found = id;
            }
        return found is 0 or uint.MaxValue ? null : found;
    }

    /// <summary>
    /// A packed date: the year (1990..2045) in the high half and the day of
    /// the year (1..366) in the low half, or NullDate.
    /// </summary>
    static bool IsDate(uint value) => value == NullDate
        || value >> 16 is >= 1990 and <= 2045 && (value & 0xFFFF) is >= 1 and <= 366;
}
