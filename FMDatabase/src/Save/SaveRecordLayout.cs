namespace FMDatabase.Save;

/// <summary>Chooses the person-record layout for a save by weight.</summary>
/// <remarks>
/// A record's length disagrees between releases, so the layout is not a fact about a save: it
/// is chosen from a sample of this save's records, by the share of them that read a known
/// nationality under each layout.
/// </remarks>
public static class SaveRecordLayout
{
    /// <summary>A share at or above this keeps the expected layout without searching.</summary>
    public const double AcceptableScore = 0.8;

    const int SampleSize = 300;

    /// <summary>The layout to read with, the share of the sample it carries, and the share
    /// the expected layout carries.</summary>
    public static (PersonRecordLayout Layout, double Share, double Expected) Choose(
        MappedFile save, NameTables names, IReadOnlyList<LiveRecord> records,
        PersonRecordLayout expected, NationIndex nationIndex)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(nationIndex);

        var bios = new List<long>(SampleSize);
        // Spacing aims at twice the sample, so if every record reads, the sample covers about the
        // first half: 60,000 records give a step of 100 and reach 300 starts at index 29,900.
        int step = Math.Max(1, records.Count / (SampleSize * 2));
        for (int i = 0; i < records.Count && bios.Count < SampleSize; i += step)
            if (records[i].Uid is { } u && LiveBioReader.Read(save, names, records[i], expected) is { } live)
                bios.Add(live.BioStart);
        if (bios.Count == 0)
            return (expected, 0, 0);

        // Bio starts come from the expected layout, and a layout only moves where the nation code
        // is read. The share runs from 0 to 1.
        double Share(PersonRecordLayout layout) =>
            (double)bios.Count(b => nationIndex.NationId(LiveBioReader.NationCodeAt(save, b, layout)) != 0)
            / bios.Count;

        // The configured layout is the floor. Where its record reads as expected there is
        // nothing to search; the search is for when it does not.
        double expectedShare = Share(expected);
        if (expectedShare >= AcceptableScore)
            return (expected, expectedShare, expectedShare);

        var best = expected;
        double bestShare = expectedShare;
        foreach (var candidate in PersonRecordLayout.Known)
        {
            double share = Share(candidate);
            // Only a strictly higher share replaces, so a tie keeps the expected layout.
            if (share > bestShare) { best = candidate; bestShare = share; }
        }
        return (best, bestShare, expectedShare);
    }
}
