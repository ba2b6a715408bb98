namespace FMDatabase.EllaDex;

/// <summary>
/// world_rankings.dbc - the world ranking, one country per row. Each row is a tagged-field record;
/// a row carrying the ranking-points property gives its nation's points.
///
/// Which property a column carries differs per row, so columns are read by name, and the value is
/// read type-aware, as a real or an integer.
/// </summary>
public static class WorldRankings
{
    // The only property that carries the nation's World Ranking Points.
    private const long RankingPointsProperty = 0x4E667270;

    // Ranking points; a value outside this band is not one.
    private const double PlausibleFloor = 1;
    private const double PlausibleCeiling = 5_000;

    /// <summary>The rankings inside a version folder.</summary>
    public static string PathIn(string versionFolder) =>
        Path.Combine(versionFolder, "dbc", "permanent", "world_rankings.dbc");

    /// <summary>The nations and their ranking points.</summary>
    public static IReadOnlyDictionary<int, double> Read(string path)
    {
        var points = new Dictionary<int, double>();
        // A missing file gives an empty map, not an error.
        if (!File.Exists(path)) { return points; }

        byte[] bytes;
        try
        {
            bytes = DbcFile.ReadPayload(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Security.Cryptography.CryptographicException)
        {
            return points;
        }

        var data = bytes.AsSpan();
        var offset = 0;
        try
        {
            // Two leading record blocks precede the row count. They are read only to move past
            // them.
            ReadBlock(data, ref offset);
            ReadBlock(data, ref offset);

            var rows = BitConverter.ToUInt32(data.Slice(offset, 4));
            offset += 4;
            for (var i = 0; i < rows; i++)
            {
                var row = ReadBlock(data, ref offset);
                // Rows for any other property carry no ranking points.
                if (row.Int("prty") != RankingPointsProperty) { continue; }

                if (NationOf(row) is not { } nation || Value(row.Field("nwvl")) is not { } value) { continue; }

                // A later row for the same nation overwrites an earlier one.
                points[nation] = value;
            }
        }
        catch (Exception ex) when (ex is TypedValueException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // A malformed or truncated payload ends the scan, but nations already read are kept.
            return points;
        }
        return points;
    }

    /// <summary>The row's nation id, taken from its handle.</summary>
    private static int? NationOf(TypedValue record)
    {
        if (record.Int("duni") is not { } handle) { return null; }

        // A real handle writes the same id in its low and high words; a row without that has no nation.
        var low = (uint)(handle & 0xffffffff);
        // For example, 0x0000002A0000002A gives 42, while 0x000000000000002A gives null.
        var high = (uint)(handle >>> 32);
        return low == 0 || low != high || low > int.MaxValue ? null : (int)low;
    }

    /// <summary>A stat cell's points as a plausible number, whichever cell form the builder used.</summary>
    private static double? Value(TypedValue? value)
    {
        switch (value)
        {
            // Both bounds are exclusive: exactly 1 or 5000 is rejected.
            case TypedValue.Real { Value: > PlausibleFloor and < PlausibleCeiling } real:
                return real.Value;
            case TypedValue.Integer whole when whole.Value > PlausibleFloor && whole.Value < PlausibleCeiling:
                return whole.Value;
            default:
                return null;
        }
    }

    /// <summary>A tagged-field record block: a u32 field count, then (tag, value) pairs.</summary>
    private static TypedValue ReadBlock(ReadOnlySpan<byte> data, ref int offset)
    {
        var count = BitConverter.ToUInt32(data.Slice(offset, 4));
        offset += 4;
        // Each field needs at least 6 bytes, so a corrupt count cannot force a huge allocation.
        var fields = new List<(string Tag, TypedValue Value)>((int)Math.Min(count, (uint)(data.Length - offset) / 6));
        Span<char> reversed = stackalloc char[4];
        for (var i = 0; i < count; i++)
        {
            // Tags are reversed as in ReadTag. Block fields have no marker or type byte, so the
            // block itself cannot go through TypedValueReader.Read.
            for (var j = 0; j < 4; j++) { reversed[j] = (char)data[offset + (3 - j)]; }
            offset += 4;
            fields.Add((new string(reversed), TypedValueReader.Read(data, ref offset)));
        }

        return new TypedValue.Fields(fields);
    }

    /// <summary>
    /// Ranking order for the nations that carry points, as 1-based positions, highest points first.
    /// Every nation takes the next position, ties included.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ToPositions(IReadOnlyDictionary<int, double> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // OrderByDescending is stable, so equal points get consecutive, distinct positions in
        // enumeration order. For example, 1500, 1500 and 1200 become 1, 2 and 3.
        var ordered = points.OrderByDescending(entry => entry.Value).ToList();
        var positions = new Dictionary<int, int>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            positions[ordered[i].Key] = i + 1;
        }

        return positions;
    }
}
