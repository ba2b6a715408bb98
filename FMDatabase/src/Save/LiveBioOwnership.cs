namespace FMDatabase.Save;

/// <summary>
/// Which live record owns each bio, when several claim the same one.
///
/// Records whose bios share a name block start are claimants of one bio. Only the record
/// furthest along the player section keeps it; every other claimant has the bio withheld
/// (null) rather than reading another person's details.
/// </summary>
public static class LiveBioOwnership
{
    /// <summary>
    /// Withholds every bio another record also claims, returning how many records lost
    /// one. The one that survives is the record with the highest <c>Offset</c>.
    /// </summary>
    public static int Resolve(IReadOnlyList<LiveRecord> records, LiveBio?[] bios)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(bios);
        // The bios are matched to records by index and are changed in place.
        if (bios.Length != records.Count)
            throw new ArgumentException("A bio per record is required.", nameof(bios));

        // Records with a null bio make no claim.
        Dictionary<long, List<int>> byStart = new(records.Count);
        for (int i = 0; i < records.Count; i++)
        {
            if (bios[i] is not { } bio)
                continue;
            if (!byStart.TryGetValue(bio.Name.NameBlockStart, out List<int>? slots))
                byStart[bio.Name.NameBlockStart] = slots = [];
            slots.Add(i);
        }

        int withheld = 0;
        foreach (List<int> slots in byStart.Values)
        {
            // A sole claimant keeps its bio.
            if (slots.Count == 1)
                continue;

            int owner = slots.MaxBy(i => records[i].Offset);
            foreach (int slot in slots)
            {
                if (slot == owner)
                    continue;
                // The count is of records that lost a bio, not of contested bios.
                bios[slot] = null;
                withheld++;
            }
        }

        return withheld;
    }
}
