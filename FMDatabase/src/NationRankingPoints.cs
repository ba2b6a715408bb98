namespace FMDatabase;

/// <summary>
/// Reads every nation's ranking points from the game's <c>ServerDb</c> table.
/// </summary>
/// <remarks>
/// The table section is split into records by its trailers. A record counts only when its id is a known
/// nation; its value is a little-endian <c>f32</c> that follows a fixed lead inside the record's head.
/// </remarks>
public static class NationRankingPoints
{
    /// <summary>The ServerDb table holding every nation's ranking points.</summary>
    public const int TableIndex = 12;

    private static ReadOnlySpan<byte> Lead => [0xE8, 0x03, 0, 0, 0, 0, 0, 0]; // u32(1000), u32(0)
    private const int HeadLength = 256;

    private const double Ceiling = 2500.0;

    public static IReadOnlyDictionary<int, double> Read(MappedFile serverDb, Func<int, bool> isKnownNation)
    {
        ArgumentNullException.ThrowIfNull(serverDb);
        ArgumentNullException.ThrowIfNull(isKnownNation);

        var result = new Dictionary<int, double>();
        var data = serverDb.Span;
        if (DatTableIndex.Section(data, TableIndex) is not { } section)
        {
            return result;
        }

        var trailers = DatTableIndex.Walk(data, section);
        if (trailers.Count == 0)
        {
            return result;
        }

        // The first record has no trailer before it, so its span runs from the section start to
        // the first trailer, and its id is looked up separately.
        var spans = new List<(uint Id, int Start, int End)>(trailers.Count)
        {
            (FirstRecordId(data, trailers[0], section.End, isKnownNation), section.Start, trailers[0].Offset),
        };
        spans.AddRange(DatTableIndex.Spans(trailers));
        foreach (var (id, start, end) in spans)
        {
            var nation = (int)id;
            // Ids above int.MaxValue turn negative in the cast and are dropped here; a nation seen
            // more than once keeps the value from the first record that yields one.
            if (nation <= 0 || !isKnownNation(nation) || result.ContainsKey(nation))
            {
                continue;
            }

            if (Find(data, start, end) is { } value)
            {
                result[nation] = value;
            }
        }

        return result;
    }

    // The first record's id is taken from the bytes at its trailer when they read as a zero followed by the
    // same known nation id twice; otherwise the trailer's own id is used.
    private static uint FirstRecordId(ReadOnlySpan<byte> data, DatRecordTrailer first, int end, Func<int, bool> isKnownNation)
    {
        // Tries the trailer offset and up to three bytes after it.
        for (var skip = 0; skip <= 3 && first.Offset + skip + TableIndex <= end; skip++)
        {
            var at = first.Offset + skip;
            var id = DatTableIndex.ReadU32(data, at + 4);
            if (DatTableIndex.ReadU32(data, at) == 0 && id is > 0 and <= int.MaxValue && DatTableIndex.ReadU32(data, at + 8) == id && isKnownNation((int)id))
            {
                return id;
            }
        }

        return first.Id;
    }

    private static double? Find(ReadOnlySpan<byte> data, int start, int end)
    {
        // Only the record's first 256 bytes are searched, or the whole record when it is shorter.
        var window = data[start..Math.Min(end, start + HeadLength)];
        var at = window.IndexOf(Lead);
        if (at < 0 || at + Lead.Length + 4 > window.Length)
        {
            return null;
        }

        var points = BitConverter.ToSingle(window.Slice(at + Lead.Length, 4));
        // Values outside (0, 2500], and NaN, count as no reading.
        return points is > 0 and <= (float)Ceiling ? points : null;
    }
}
