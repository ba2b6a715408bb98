/*
 * Splits a byte buffer into tables at each accepted six-byte marker, then finds numbered records
 * inside one table and turns them into ranges and an id lookup. Sections finds the markers and
 * reads each table's declared record count, and Section picks one table by position and screens
 * it. Walk turns a table into an ordered list of record trailers, which Spans and OrdinalToId then
 * consume. Integers are read little-endian by ReadU32.
 */
namespace FMDatabase;

public static class DatTableIndex
{
    private const int MarkerLength = 6;
    public const int SectionHeader = 12;
    
    private static ReadOnlySpan<byte> MarkerA => [0x03, 0x01, (byte)'t', (byte)'a', (byte)'d', (byte)'.'];
    private static ReadOnlySpan<byte> MarkerB => [0x03, 0x01, (byte)'t', (byte)'a', (byte)'d', (byte)'c'];
    private static ReadOnlySpan<byte> MarkerPrefix => [0x03, 0x01, (byte)'t', (byte)'a', (byte)'d'];

    public static List<DatTable> Sections(ReadOnlySpan<byte> data)
    {
        List<int> marks = [];
        int p = 0;
        while (p + MarkerLength <= data.Length)
        {
            // The search resumes one byte past each hit rather than past the whole marker, so
            // overlapping prefixes are not skipped; a hit is kept only when its sixth byte matches
            // the last byte of either full marker.
            int i = data[p..].IndexOf(MarkerPrefix);
            if (i < 0)
                break;
            int m = p + i;
            if (m + MarkerLength <= data.Length && (data[m + MarkerLength - 1] == MarkerA[5] || data[m + MarkerLength - 1] == MarkerB[5]))
                marks.Add(m);
            p = m + 1;
        }

        List<DatTable> sections = new(marks.Count);
        for (int k = 0; k < marks.Count; k++)
        {
            int at = marks[k];
            // A table's data runs from 12 bytes past its marker to the next accepted marker, or to
            // the end of the buffer; its record count is the value at marker + 8.
            int end = k + 1 < marks.Count ? marks[k + 1] : data.Length;
            int count = (int)ReadU32(data, at + 8);
            sections.Add(new DatTable(k, at + SectionHeader, end, count));
        }
        return sections;
    }

    public static DatTable? Section(ReadOnlySpan<byte> data, int index)
    {
        // Each call rescans the whole buffer; an empty range or a count outside 1 to 999,999 gives
        // null.
        List<DatTable> sections = Sections(data);
        if (index < 0 || index >= sections.Count)
            return null;

        DatTable count = sections[index];
        return count.Start < count.End && count.Count is > 0 and < 1_000_000 ? count : null;
    }

    public static List<DatRecordTrailer> Walk(ReadOnlySpan<byte> data, DatTable table)
    {
        Dictionary<uint, List<int>> byOrdinal = new();
        // Every byte offset is tried: a trailer is 12 bytes holding an ordinal below the table's
        // count, then the same id twice, with 0 and 0xFFFFFFFF refused as ids; each ordinal's list
        // fills in rising offset order.
        for (int off = table.Start; off + 12 <= table.End; off++)
        {
            uint id = ReadU32(data, off + 4);
            if (id is 0 or uint.MaxValue || ReadU32(data, off + 8) != id)
                continue;
            uint ordinal = ReadU32(data, off);
            if (ordinal >= table.Count)
                continue;
            if (!byOrdinal.TryGetValue(ordinal, out List<int>? offsets))
                byOrdinal[ordinal] = offsets = new();
            offsets.Add(off);
        }

        List<DatRecordTrailer> records = new(capacity: table.Count);
        int previous = -1;
        // Per ordinal, the first candidate past the previously chosen offset wins, so offsets
        // strictly increase; ordinal 0 at 100 with ordinal 1 found at 50 and 200 picks 200, and an
        // ordinal with no later candidate is dropped.
        for (uint ordinal = 0; ordinal < table.Count; ordinal++)
        {
            if (!byOrdinal.TryGetValue(ordinal, out List<int>? offsets))
                continue;
            foreach (int off in offsets)
            {
                if (off <= previous)
                    continue;
                records.Add(new DatRecordTrailer(off, ReadU32(data, off + 4)));
                previous = off;
                break;
            }
        }
        return records;
    }

    public static List<(uint Id, int Start, int End)> Spans(List<DatRecordTrailer> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        List<(uint Id, int Start, int End)> spans = new(Math.Max(records.Count - 1, 0));
        // Offsets 100, 160, 230 give (id2, 100, 160) and (id3, 160, 230): each span ends at its
        // own trailer, and the first trailer's id gets no span.
        for (int i = 1; i < records.Count; i++)
            spans.Add((records[i].Id, records[i - 1].Offset, records[i].Offset));
        return spans;
    }

    public static Dictionary<uint, uint> OrdinalToId(List<DatRecordTrailer> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        Dictionary<uint, uint> ids = new(records.Count);
        // Keys are positions in the list, not ordinals read from the trailers.
        for (int ordinal = 0; ordinal < records.Count; ordinal++)
            ids[(uint)ordinal] = records[ordinal].Id;
        return ids;
    }

    internal static uint ReadU32(ReadOnlySpan<byte> data, int offset)
        => data[offset] | (uint)data[offset + 1] << 8 | (uint)data[offset + 2] << 16 | (uint)data[offset + 3] << 24;

    public const int NationTable = 11;
    public const int NationalTeamTable = 12;
    public const int CurrencyTable = 7;
}
