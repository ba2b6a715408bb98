namespace FMDatabase.Save;

/// <summary>
/// One player's contract start as the save holds it.
/// </summary>
/// <param name="Uid">The record's unique player id.</param>
/// <param name="JoinedClub">
/// The date decoded from the u32 at
/// <see cref="SaveContractReader.JoinedClubOffset"/> in the record.
/// </param>
public readonly record struct SaveContract(uint Uid, DateOnly JoinedClub);

/// <summary>
/// Reads the contract start dates the save holds for a set of records.
/// </summary>
public static class SaveContractReader
{
    // offset of the u32 in a record
    public const int JoinedClubOffset = 102;

    /// <summary>
    /// Dates that fall outside the range from this year to 2100 do not decode, so their records are
    /// skipped.
    /// </summary>
    private const int MinYear = 1960;

    /// <summary>
    /// The contract start of every record in <paramref name="records"/> that
    /// has a uid and a date that decodes; other records are skipped.
    /// </summary>
    public static IEnumerable<SaveContract> Read(
        MappedFile save, IEnumerable<LiveRecord> records)
    {
        // This is an iterator, so these checks run when enumeration starts rather than at the
        // call.
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(records);

        foreach (var record in records)
        {
            if (record.Uid is not { } uid) continue;

            long at = record.Offset + JoinedClubOffset;
            // All four bytes of the u32 must lie inside the file.
            if (at < 0 || at + 4 > save.Length) continue;

            if (FmDate.DecodeSlotted(save.U32(at), MinYear, 2100) is not { } joined)
                continue;

            yield return new(uid, joined);
        }
    }
}
