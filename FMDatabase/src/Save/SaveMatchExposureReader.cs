/*
 * Finds match-exposure blocks in a mapped save file by scanning for a marker byte and checking a
 * fixed binary layout, then ties each block to the nearest preceding live player record by file
 * offset and flattens it into rows. Read walks the file windows and calls TryParse at each
 * candidate byte, ByPlayer assigns the parsed blocks to players, and Rows chains both.
 * RoleRatingRows reads ratings straight from the live records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FMDatabase.Save;

public static class SaveMatchExposureReader
{
    public const int Scale = 10_000, Floor = 1_000, StepPenalty = 1_000, DecayPerWeek = 200;
    /// <summary>
    /// MaxLength is the largest block TryParse accepts: 3 + 4 + 64*19 + 6*(4 + 20*5) + 4 + 1 = 1852
    /// bytes, and is the length passed to Windows.
    /// </summary>
    private const int AreaCount = 6, MaxShapes = 64, MaxAreaEntries = 20, ShapeEntryLength = 19, SettingEntryLength = 5, MaxLength = 3 + 4 + MaxShapes * ShapeEntryLength + AreaCount * (4 + MaxAreaEntries * SettingEntryLength) + 4 + 1;
    public const long MaxOwnerDistance = 131_072;
    /// <summary>
    /// Row area index for shapes, one past the setting areas 0 to 5.
    /// </summary>
    public const int ShapeArea = 6;
    public static IReadOnlyList<MatchExposureBlock> Read(MappedFile save)
    {
        ArgumentNullException.ThrowIfNull(save);
        var result = new List<MatchExposureBlock>();
        foreach (var window in save.Windows(MaxLength))
        {
            var span = window.Bytes.Span; int at = 0;
            while (at < window.ScanLength)
            {
                // Only a byte of value 1 can start a block; TryParse may read past ScanLength, so
                // a block starting inside the scan range can end beyond it.
                var rel = span[at..window.ScanLength].IndexOf((byte)1);
                if (rel < 0) break;
                int start = at + rel;
                var parsed = TryParse(span, start);
                // After a match the scan resumes past the block, so its inner bytes are never
                // retried as markers; after a failure it moves on one byte.
                if (parsed != null) { result.Add(parsed with { Offset = window.Start + start }); at = start + parsed.Length; }
                else at = start + 1;
            }
        }
        return result;
    }
    public static IReadOnlyDictionary<uint, MatchExposureBlock> ByPlayer(IReadOnlyList<MatchExposureBlock> blocks, IEnumerable<LiveRecord> live)
    {
        var ordered = live.Where(r => r.Uid != null).OrderBy(r => r.Offset).ToArray();
        var offsets = ordered.Select(r => r.Offset).ToArray();
        var result = new Dictionary<uint, MatchExposureBlock>(); var ambiguous = new HashSet<uint>();
        foreach (var block in blocks)
        {
            // Example: offsets [100, 500] and a block at 300 give ~1 from BinarySearch, so index
            // is 0 and the owner sits 200 bytes earlier; a block before the first record gives -1
            // and is skipped.
            int index = Array.BinarySearch(offsets, block.Offset); if (index < 0) index = ~index - 1;
            if (index < 0 || block.Offset - offsets[index] > MaxOwnerDistance) continue;
            uint uid = ordered[index].Uid!.Value;
            // A player claimed by two or more blocks is dropped below rather than keeping the
            // first block.
            if (!result.TryAdd(uid, block)) ambiguous.Add(uid);
        }
        foreach (uint uid in ambiguous) result.Remove(uid);
        return result;
    }
    public static IEnumerable<MatchExposureRow> Rows(MappedFile save, IEnumerable<LiveRecord> live, Func<uint, bool> keep)
    {
        foreach (var (uid, block) in ByPlayer(Read(save), live).Where(p => keep(p.Key)).OrderBy(p => p.Key))
        {
            // Duplicate settings within an area collapse into one row carrying their largest
            // value.
            for (int area = 0; area < block.Areas.Count; area++) foreach (var entry in block.Areas[area].GroupBy(e => e.Setting).OrderBy(g => g.Key))
                yield return new MatchExposureRow(uid, area, entry.Key, entry.Max(e => e.Value), block.LastUpdate);
            foreach (var shape in block.Shapes.GroupBy(s => s.Key).OrderBy(g => g.Key))
                yield return new MatchExposureRow(uid, ShapeArea, shape.Key, shape.Max(s => s.Value), block.LastUpdate);
        }
    }
    /// <summary>
    /// Ratings come from the first live record of each uid; later records with that uid are
    /// ignored.
    /// </summary>
    public static IEnumerable<(uint PersonUid, int InPossession, int OutOfPossession)> RoleRatingRows(IEnumerable<LiveRecord> live, Func<uint, bool> keep) =>
        live.Where(r => r.Uid is { } uid && keep(uid)).GroupBy(r => r.Uid!.Value).OrderBy(g => g.Key)
            .Select(g => (g.Key, g.First().BestRoleRatingInPossession, g.First().BestRoleRatingOutOfPossession));
    public static MatchExposureBlock? TryParse(ReadOnlySpan<byte> span, int at)
    {
        if (at + 2 + 8 + 1 > span.Length || span[at] != 1) return null;
        byte version = span[at + 1], field22 = span[at + 2];
        if (version is < 1 or > 4 || field22 is < 4 or > 8) return null;
        int p = at + 3;
        if (!TryU32(span, p, out int shapeCount) || shapeCount > MaxShapes) return null;
        p += 4;
        var shapes = new ShapeExposure[shapeCount];
        for (int i = 0; i < shapeCount; i++)
        {
            // Each 19-byte shape has a lead byte above 4, a 16-bit key at +1, 11 bytes copied from
            // +4 and a value at +15 of at most 10,000.
            if (p + ShapeEntryLength > span.Length || span[p] <= 4) return null;
            uint raw = BitConverter.ToUInt32(span.Slice(p + 15));
            if (raw > 10_000) return null;
            shapes[i] = new(BitConverter.ToUInt16(span.Slice(p + 1)), span.Slice(p + 4, 11).ToArray(), (int)raw);
            p += ShapeEntryLength;
        }
        var areas = new IReadOnlyList<SettingExposure>[AreaCount];
        for (int area = 0; area < AreaCount; area++)
        {
            if (!TryU32(span, p, out int count) || count > MaxAreaEntries) return null;
            p += 4; if (p + count * SettingEntryLength > span.Length) return null;
            var entries = new SettingExposure[count];
            for (int i = 0; i < count; i++)
            {
                byte rawKey = span[p]; uint raw = BitConverter.ToUInt32(span.Slice(p + 1));
                if (rawKey > 63 || raw > 10_000) return null;
                // Keys 32 to 63 wrap to negatives: 62 becomes -2 and 32 becomes -32.
                int key = rawKey >= 32 ? (int)(rawKey - 64u) : rawKey;
                entries[i] = new(key, (int)raw);
                p += SettingEntryLength;
            }
            areas[area] = entries;
        }
        if (p + 4 > span.Length) return null;
        uint date = BitConverter.ToUInt32(span.Slice(p)); p += 4;
        DateOnly? parsedDate = null;
        // This exact value leaves the date null; any other value is masked and passed to
        // FmDate.Decode, and a null result rejects the block.
        if (date != 0x076C0001)
        {
            parsedDate = FmDate.Decode(date & 0xFFFF_01FF, 2000, 2100);
            if (parsedDate == null) return null;
        }
        bool? field80 = null;
        if (version >= 2)
        {
            // From version 2 a trailing flag byte must be 0 or 1; version 1 blocks end at the
            // date.
            if (p >= span.Length || span[p] > 1) return null;
            field80 = span[p] == 1; p += 1;
        }
        // A block with no shapes and no setting entries is rejected even when well formed.
        if (shapeCount == 0 && areas.All(e => e.Count == 0)) return null;
        // Length counts bytes from the marker on, which Read uses to skip the block.
        return new MatchExposureBlock(at, p - at, version, field22, shapes, areas, parsedDate, field80);
    }
    private static bool TryU32(ReadOnlySpan<byte> span, int at, out int value)
    {
        value = 0;
        if (at + 4 > span.Length) return false;
        uint raw = BitConverter.ToUInt32(span.Slice(at));
        // Refusing values above int.MaxValue keeps counts non-negative, so callers check only the
        // upper limit.
        if (raw > int.MaxValue) return false;
        value = (int)raw;
        return true;
    }
}

public sealed record SaveMatchRolePlayer(
    uint PersonRow, int Shirt, uint StartPosition, uint EndPosition, int? RatingX100,
    int? OnMinute, int? OffMinute, ulong? InPossessionRole, uint? OutOfPossessionPosition,
    ulong? OutOfPossessionRole, MatchRoleSource Source)
{
    public bool Started => StartPosition != 0;
    public bool Played => StartPosition != 0 || EndPosition != 0;
    /// <summary>
    /// A starter with no OffMinute gets 90; a substitute on at 60 and never off gets 30; Max keeps
    /// a negative difference at 0.
    /// </summary>
    public int Minutes => Played ? Math.Max(0, (OffMinute ?? 90) - (Started ? 0 : OnMinute ?? 90)) : 0;
}

public sealed record SaveMatchRoleSide(
    uint Team, string? TacticName, MatchRoleSource Source,
    IReadOnlyList<SaveMatchRolePlayer> Players)
{
}
