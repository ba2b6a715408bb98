/*
 * Turns the save's match stats entry into match sheets for one team. The image overload finds the
 * first directory entry whose name begins with match_stats_cfg and reads its bytes. The byte
 * overload hands those bytes to EachMatch, and for each match id and frame it receives, Sides
 * parses the header. When the team is home or away, Players collects that side's records. Frames,
 * IsRecord, RecordOffsets and RatingOffset find their data at fixed byte offsets and marker bytes,
 * so moving one offset changes what every later step reads.
 */
using System.Buffers.Binary;

namespace FMDatabase.Save;

/// Reads the save's <c>match_stats_cfg</c> entry: <c>pks_</c> frame tables over zstd-compressed match frames.
/// Each match frame holds a header (season, an optional competition, and the home and away team ids). After the
/// header come fixed-size player records. Each record holds an id, a byte below 100, and start and end position
/// masks with one bit each. It also holds on- and off-minutes (minute × 256) and a rating at one of two offsets;
/// the reader uses the offset that gives plausible values.
public static partial class SaveMatchSheetReader
{
    /// <summary>
    /// Both the stride after a found record and the scan bound: a record is accepted only when 222
    /// bytes remain from its start, which covers every fixed read, the furthest being the rating at
    /// +141..+142.
    /// </summary>
    private const int MinRecord = 222;
    /// <summary>
    /// Once a record of the requested side has been kept, the scan stops after more than 400 bytes
    /// without a record.
    /// </summary>
    private const int MaxGap = 400;
    /// <summary>
    /// The two candidate rating offsets; RatingOffset picks one per match by voting.
    /// </summary>
    private const int ShortRatingOffset = 141;
    private const int LongRatingOffset = 136;
    private const int OnMinuteOffset = 101;
    private const int OffMinuteOffset = 105;

    private static ReadOnlySpan<byte> ZstdMagic => [0x28, 0xB5, 0x2F, 0xFD];

    /// <summary>
    /// Returns an empty list when the directory holds no match_stats_cfg entry.
    /// </summary>
    public static IReadOnlyList<SaveMatchSheet> Read(SaveContainer.Image image, uint team)
    {
        ArgumentNullException.ThrowIfNull(image);
        var entry = SaveContainer.Walk(image.Directory)
            .FirstOrDefault(e => e.Name.StartsWith("match_stats_cfg", StringComparison.Ordinal));
        if (entry is not null)
            return Read(SaveContainer.ReadEntry(image, entry.Name), team);
        return [];
    }

    public static IReadOnlyList<SaveMatchSheet> Read(byte[] entry, uint team)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var sheets = new List<SaveMatchSheet>();
        EachMatch(entry, (id, match) =>
        {
            // Frames whose header cannot be parsed, or where the team is on neither side, are
            // skipped. Side 0 is home and side 1 away; a team on both sides is read as home.
            if (Sides(match) is not { } head || (head.Home != team && head.Away != team))
                return;
            var players = Players(match, head.TeamsEnd, head.Home == team ? 0 : 1);
            // A match with no records for the side gives no sheet.
            if (players.Count > 0)
                sheets.Add(new SaveMatchSheet(id, head.Season, head.CompetitionId, head.Home, head.Away, players));
        });
        return sheets;
    }

    /// <summary>
    /// Only a single-bit mask has a name: 1024 gives "MC", while 0 or a combined mask such as
    /// 1024|16384 gives "".
    /// </summary>
    public static string PositionName(int position) => position switch
    {
        1 => "GK",
        2 => "SW",
        4 => "DR",
        8 => "DL",
        16 => "DC",
        32 => "WBR",
        64 => "WBL",
        128 => "DM",
        256 => "MR",
        512 => "ML",
        1024 => "MC",
        2048 => "AMR",
        4096 => "AML",
        8192 => "AMC",
        16384 => "ST",
        _ => "",
    };

    /// <summary>
    /// Yields each table row's id and its slice. The int32 count sits 11 bytes after "pks_",
    /// followed by count rows of 12 bytes (id, offset, length). Offsets are relative to the zstd
    /// magic found within 64 bytes after the table.
    /// </summary>
    internal static IEnumerable<(uint, ReadOnlyMemory<byte>)> Frames(byte[] entry)
    {
        var at = 0;
        while (true)
        {
            var found = entry.AsSpan(at).IndexOf("pks_"u8);
            if (found < 0)
                yield break;
            found += at;
            var countAt = found + 11;
            if (countAt + 4 > entry.Length)
                yield break;
            var count = BinaryPrimitives.ReadInt32LittleEndian(entry.AsSpan(countAt));
            var table = countAt + 4;
            // Computed as long so a huge count cannot wrap: 0x20000000 × 12 would overflow int.
            var tableEnd = table + 12L * count;
            if (count <= 0 || tableEnd > entry.Length)
            {
                // A bad count only skips this marker, so a later "pks_" is still found.
                at = found + 4;
                continue;
            }

            var magic = entry.AsSpan((int)tableEnd, Math.Min(64, entry.Length - (int)tableEnd)).IndexOf(ZstdMagic);
            if (magic < 0)
            {
                // No compressed data follows, so the search resumes after the table.
                at = (int)tableEnd;
                continue;
            }

            var data = (int)tableEnd + magic;
            var end = data;
            for (var k = 0; k < count; k++)
            {
                var row = table + 12 * k;
                var id = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(row));
                var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(row + 4));
                var length = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(row + 8));
                var start = data + offset;
                // Rows with zero length, or whose slice would run past the entry, are skipped
                // without ending the table.
                if (length != 0 && start + length <= entry.Length)
                {
                    end = Math.Max(end, (int)(start + length));
                    yield return (id, entry.AsMemory((int)start, (int)length));
                }
            }
            // Resuming after the furthest yielded frame keeps compressed bytes from being scanned
            // for "pks_". If no row was yielded, the search restarts at the magic.
            at = end;
        }
    }

    /// <summary>
    /// Season is a uint16 at 19, and the competition is a uint32 at 43 only when byte 37 is 2. The
    /// team ids follow a length-prefixed string, each as a 3,2 tag with the id after it.
    /// </summary>
    internal static Head? Sides(ReadOnlySpan<byte> match)
    {
        if (match.Length < 64)
            return null;
        int season = BinaryPrimitives.ReadUInt16LittleEndian(match[19..]);
        uint? competition = match[37] == 2 ? BinaryPrimitives.ReadUInt32LittleEndian(match[43..]) : null;
        var strings = 0;
        var at = 32;
        while (at + 4 < match.Length)
        {
            if (StringAt(match, at) is not { } length)
            {
                // Bytes that do not start a plausible string are stepped over one at a time.
                at++;
                continue;
            }

            var next = at + 4 + length;
            strings++;
            if (next + 6 <= match.Length && match[next] == 3 && match[next + 1] == 2)
            {
                var home = BinaryPrimitives.ReadUInt32LittleEndian(match[(next + 2)..]);
                // The away tag is searched from 12 bytes past the home tag, beyond the tag and the
                // home id.
                var gap = match[(next + 12)..].IndexOf(new byte[] { 3, 2 });
                if (gap < 0 || next + 12 + gap + 6 > match.Length)
                    return null;
                var awayAt = next + 12 + gap;
                var away = BinaryPrimitives.ReadUInt32LittleEndian(match[(awayAt + 2)..]);
                return new Head(season, competition, home, away, awayAt);
            }

            // The tag must follow one of the first seven strings found, otherwise there is no
            // header.
            if (strings > 6)
                return null;
            at = next;
        }
        return null;
    }

    /// <summary>
    /// Accepts an int32 length from 3 to 79 whose bytes are all printable ASCII and whose first
    /// byte is not a space.
    /// </summary>
    private static int? StringAt(ReadOnlySpan<byte> match, int at)
    {
        var length = BinaryPrimitives.ReadInt32LittleEndian(match[at..]);
        if (length is < 3 or >= 80 || at + 4 + length > match.Length || match[at + 4] is <= 32 or 127)
            return null;
        for (var i = at + 4; i < at + 4 + length; i++)
        {
            if (match[i] is < 32 or 127)
                return null;
        }
        return length;
    }

    /// <summary>
    /// A player counts as played when either position mask is nonzero. Only played players get a
    /// rating and off-minute. The on-minute is set only for a player with no start position, who
    /// came on during the match.
    /// </summary>
    private static List<SaveMatchPlayer> Players(ReadOnlySpan<byte> match, int from, int side)
    {
        var records = RecordOffsets(match, from, side);
        var rating = RatingOffset(match, records);
        var players = new List<SaveMatchPlayer>(records.Count);
        foreach (var record in records)
        {
            var startPosition = BinaryPrimitives.ReadUInt16LittleEndian(match[(record + 8)..]);
            var endPosition = BinaryPrimitives.ReadUInt16LittleEndian(match[(record + 13)..]);
            var played = startPosition != 0 || endPosition != 0;
            players.Add(new SaveMatchPlayer(
                BinaryPrimitives.ReadUInt32LittleEndian(match[(record + 1)..]),
                match[record + 5],
                startPosition,
                endPosition,
                played ? BinaryPrimitives.ReadUInt16LittleEndian(match[(record + rating)..]) : null,
                startPosition == 0 && played ? Minute(match, record + OnMinuteOffset) : null,
                played ? Minute(match, record + OffMinuteOffset) : null));
        }
        return players;
    }

    /// <summary>
    /// Records of both sides are walked in 222-byte steps, and only those whose byte 6 equals side
    /// are kept. The gap check starts only after the first kept record, so leading records of the
    /// other side never end the scan.
    /// </summary>
    internal static List<int> RecordOffsets(ReadOnlySpan<byte> match, int from, int side)
    {
        var offsets = new List<int>();
        var last = -1;
        var at = from;
        while (at + MinRecord <= match.Length)
        {
            if (IsRecord(match, at))
            {
                if (match[at + 6] == side)
                {
                    last = at;
                    offsets.Add(at);
                }
                at += MinRecord;
            }
            else
            {
                if (last >= 0 && at - last > MaxGap)
                    break;
                at++;
            }
        }
        return offsets;
    }

    /// <summary>
    /// The offset where more played records hold a value from 300 to 1000 wins. Ties, including 0
    /// to 0, go to 141.
    /// </summary>
    internal static int RatingOffset(ReadOnlySpan<byte> match, IReadOnlyList<int> offsets) =>
        RatingHits(match, offsets, LongRatingOffset) > RatingHits(match, offsets, ShortRatingOffset)
            ? LongRatingOffset
            : ShortRatingOffset;

    private static int RatingHits(ReadOnlySpan<byte> match, IReadOnlyList<int> offsets, int offset)
    {
        var hits = 0;
        foreach (var record in offsets)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(match[(record + 8)..]) == 0
                && BinaryPrimitives.ReadUInt16LittleEndian(match[(record + 13)..]) == 0)
                continue;
            var value = BinaryPrimitives.ReadUInt16LittleEndian(match[(record + offset)..]);
            if (value is >= 300 and <= 1000)
                hits++;
        }
        return hits;
    }

    /// <summary>
    /// Reads the same position fields as Players, but 32 bits wide.
    /// </summary>
    internal static (uint, uint) PositionMasks(ReadOnlySpan<byte> match, int record) =>
        (BinaryPrimitives.ReadUInt32LittleEndian(match[(record + 8)..]),
         BinaryPrimitives.ReadUInt32LittleEndian(match[(record + 13)..]));

    internal static int? OnMinute(ReadOnlySpan<byte> match, int record) => Minute(match, record + OnMinuteOffset);

    internal static int? OffMinute(ReadOnlySpan<byte> match, int record) => Minute(match, record + OffMinuteOffset);

    /// <summary>
    /// A record needs marker byte 2 at +0, +7, +12, +109 and +122, a side byte of 0 or 1, a byte at
    /// +5 below 100, a nonzero id, and two valid positions.
    /// </summary>
    private static bool IsRecord(ReadOnlySpan<byte> match, int at)
    {
        if (match[at] != 2 || match[at + 6] > 1 || match[at + 7] != 2 || match[at + 12] != 2 || match[at + 5] >= 100
            || match[at + 109] != 2 || match[at + 122] != 2)
            return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(match[(at + 1)..]) == 0)
            return false;
        return ValidPosition(BinaryPrimitives.ReadUInt16LittleEndian(match[(at + 8)..]),
                   BinaryPrimitives.ReadUInt16LittleEndian(match[(at + 10)..]))
            && ValidPosition(BinaryPrimitives.ReadUInt16LittleEndian(match[(at + 13)..]),
                   BinaryPrimitives.ReadUInt16LittleEndian(match[(at + 15)..]));
    }

    /// <summary>
    /// Zero passes too, since 0 &amp; -1 is 0; a value such as 48 has two bits and fails.
    /// </summary>
    private static bool ValidPosition(int position, int flags) =>
        position is >= 0 and <= 16384 && (position & (position - 1)) == 0 && flags is 0 or 16 or 32;

    /// <summary>
    /// Raw is minutes × 256: 11648 gives 45.5, which rounds to 46. A negative raw value means no
    /// minute.
    /// </summary>
    private static int? Minute(ReadOnlySpan<byte> match, int at)
    {
        var raw = BinaryPrimitives.ReadInt32LittleEndian(match[at..]);
        return raw >= 0 ? (int)Math.Round(raw / 256d, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>
    /// TeamsEnd is the offset of the away tag, where the record scan begins.
    /// </summary>
    internal readonly record struct Head(int Season, uint? CompetitionId, uint Home, uint Away, int TeamsEnd);

    internal delegate void MatchAction(uint id, ReadOnlySpan<byte> match);
}
