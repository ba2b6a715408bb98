namespace FMDatabase.Save;

/// <summary>Finds a club's state of events in a save file.</summary>
/// <remarks>
/// Each row is twelve bytes: bytes one to three are <c>01 03 00</c>, then the person's
/// reference at four, the area code at eight and the team at nine. A table is a run of such
/// rows, taken when it is long enough and names at least one person.
/// </remarks>
public static class SaveResponsibilityReader
{
    /// <summary>The area code of the assignment that provides player reports.</summary>
    public const byte ProvidesPlayerReports = 162;

    const int EntryLength = 12;

    /// <summary>The fewest rows a table can have.</summary>
    const int MinimumEntries = 20;
    const uint Nobody = uint.MaxValue;

    /// <summary>Every table of the shape this file uses for a club's state of events, in the
    /// order they lie.</summary>
    public static IReadOnlyList<IReadOnlyList<Assignment>> Tables(MappedFile save,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        var tables = new List<IReadOnlyList<Assignment>>();
        foreach (var w in save.Windows(48))
        {
            var bytes = w.Bytes.Span;
            // A row may start only below ScanLength, with a full row after it, but a run found
            // there may carry on past ScanLength.
            int limit = Math.Min(w.ScanLength, bytes.Length - EntryLength);
            for (int at = 0; at < limit; at++)
            {
                // Cancellation is checked where the offset is a multiple of 0x100000, and a jump
                // past a run can step over one.
                if ((at & 0xFFFFF) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                if (!IsEntry(bytes, at))
                    continue;
                // A row right after another lies inside a run already read, so only a run's first
                // row starts a table.
                if (at >= EntryLength && IsEntry(bytes, at - EntryLength))
                    continue;
                var table = new List<Assignment>();
                int q = at;
                for (; q + EntryLength <= bytes.Length && IsEntry(bytes, q); q += EntryLength)
                    table.Add(new Assignment(BitConverter.ToUInt32(bytes.Slice(q + 4, 4)), bytes[q + 8], bytes[q + 9]));
                if (table.Count >= MinimumEntries && table.Any(a => a.PersonRef != Nobody))
                    tables.Add(table);
                // With the loop's increment, the scan resumes at the first byte after the run.
                at = q - 1;
            }
        }
        return tables;
    }

    static bool IsEntry(ReadOnlySpan<byte> bytes, int at) =>
        bytes[at + 1] == 1 && bytes[at + 2] == 3 && bytes[at + 3] == 0;

    /// <summary>The person holding a club's assignment of the given area, from the table of
    /// them; <c>null</c> when no table holds at least two of the club's staff, or the area
    /// has no holder.</summary>
    public static uint? Holder(IReadOnlyList<IReadOnlyList<Assignment>> tables,
        IReadOnlySet<uint> clubStaffRefs, byte code)
    {
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(clubStaffRefs);
        IReadOnlyList<Assignment>? board = null;
        int kept = 0;
        foreach (var table in tables)
        {
            // The club's table is the one naming the most distinct members of its staff.
            int held = table.Where(a => a.PersonRef != Nobody).Select(a => a.PersonRef)
                .Distinct().Count(clubStaffRefs.Contains);
            // Only strictly more wins, so on a tie the table lying first is kept.
            if (held > kept) { board = table; kept = held; }
        }
        if (board is null || kept < 2)
            return null;
        var a = board.FirstOrDefault(a => a.Code == code && a.Team == 255 && a.PersonRef != Nobody);
        // When no row matches, FirstOrDefault yields a default row with reference 0, so a
        // reference of 0 also reads as no holder.
        return a.PersonRef is not 0 and not Nobody ? a.PersonRef : null;
    }

    /// <summary>One responsibility: who it is with, what it is, and about what.</summary>
    public readonly record struct Assignment(uint PersonRef, byte Code, byte Team);
}
