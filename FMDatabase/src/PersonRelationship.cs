namespace FMDatabase;

/// <summary>
/// One 16-byte entry of a person's relationship list: what kind of thing it points at
/// (<see cref="PersonRelationshipKind"/>), the relationship type (<see cref="PersonRelationshipType"/>),
/// the target's ordinal, a level, the nationality-info byte (<see cref="FMDatabase.NationalityInfo"/>)
/// and the entry's payload word.
/// </summary>
public readonly record struct PersonRelationship(
    int Kind, int Type, uint TargetOrdinal, int Level, int NationalityInfo, int Payload);

/// <summary>
/// Reads a person's relationship list: a count byte at the layout's
/// <see cref="PersonRecordLayout.BioRelationshipCount"/> past the biography start, then that many
/// 16-byte entries. An entry holds the target ordinal at +0, the payload at +4, the kind at +10,
/// the type at +11, the level at +12, the nationality info at +14 and ends in 0xFF, the same
/// entry shape as a club's relationship list (<see cref="ClubTable"/>).
/// </summary>
public static class PersonRelationships
{
    private const int EntrySize = 16;

    /// <summary>
    /// The person's entries in list order. Empty when the count is zero, the list runs past the
    /// end of the file or any entry does not end in 0xFF.
    /// </summary>
    public static IReadOnlyList<PersonRelationship> Read(MappedFile data, long bioStart, PersonRecordLayout layout)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(layout);
        long countAt = bioStart + layout.BioRelationshipCount;
        if (bioStart < 0 || countAt >= data.Length) return [];

        int count = data[countAt];
        long first = bioStart + layout.BioRelationshipList;
        if (count == 0 || first + (long)EntrySize * count > data.Length) return [];

        var entries = new PersonRelationship[count];
        for (int k = 0; k < count; k++)
        {
            long entry = first + (long)EntrySize * k;
            if (data[entry + 15] != 0xFF) return [];
            entries[k] = new PersonRelationship(
                Kind: data[entry + 10],
                Type: data[entry + 11],
                TargetOrdinal: data.U32(entry),
                Level: data[entry + 12],
                NationalityInfo: data[entry + 14],
                Payload: (int)data.U32(entry + 4));
        }

        return entries;
    }
}
