/*
 * Scans a memory-mapped save for tactic blocks and rebuilds the managed club's tactics from them.
 * A candidate header is a quote byte followed by a 16-bit value in 0x41..0x7F, and the 16-bit type
 * just before the quote must be 1 to 5. TryParse validates each candidate as four strings,
 * position masks and eleven two-entry slots read by ReadSlot. SquadScore then looks back for a
 * squad list and counts managed person rows in it. ReadManaged keeps the best-scoring block and
 * reads a run of up to `type` tactics from it, while Candidates and ReadAll expose the raw
 * matches.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FMDatabase.Save;

/// <summary>
/// Recovers managed clubs' lineups from the tactic blocks of a save file.
/// </summary>
public static class SaveTacticReader
{
    // Role bits compared against a slot's suffix row types.
    public const ulong DutyMask = 0xFFFF_FFFB_F91F_FFFFUL;

    private const int MaxTactics = 5;
    /// <summary>
    /// Caps on a string's length prefix: the first string field may be at most 200 bytes and the
    /// others 4096, and a larger prefix rejects the whole candidate.
    /// </summary>
    private const int MaxNameLength = 200;
    private const int MaxTextLength = 4096;
    /// <summary>
    /// Largest allowed distance in ReadManaged's follow-on run from the end of the last accepted
    /// tactic to the next header tried.
    /// </summary>
    private const int MaxGapBetweenTactics = 4096;
    private const int MaxRoleSets = 40;
    // Backstep from a candidate block to its squad list.
    private const int SquadListLookBack = 1024;
    // Overlap between scan windows so a straddled block stays whole in one window.
    private const int Overlap = 64 << 10;

    /// <summary>
    /// ReadSlot rejects an entry whose 32-bit slot value is not in this set, which weeds out false
    /// header matches.
    /// </summary>
    private static readonly HashSet<uint> PositionMasks = new()
    {
        0x000001, 0x000004, 0x200010, 0x000010, 0x100010, 0x000008, 0x000020, 0x200080, 0x000080, 0x100080,
        0x000040, 0x000100, 0x200400, 0x000400, 0x100400, 0x000200, 0x000800, 0x202000, 0x002000, 0x102000,
        0x001000, 0x008000, 0x204000, 0x004000, 0x104000, 0x010000,
    };

    /// <summary>
    /// The squad whose committed lineup the save holds. Several squads under one
    /// club each leave a battery of tactic blocks; rank by how many of the
    /// squad's own names the block's squad list names.
    /// </summary>
    public static IReadOnlyList<SavedTactic> ReadManaged(MappedFile save, IReadOnlySet<uint> managedRows)
    {
        ArgumentNullException.ThrowIfNull(save);
        // Without managed rows no block can score above zero and every candidate would be
        // discarded, so return early.
        if (managedRows.Count == 0)
        {
            return [];
        }
        (long at, int index, int score)? best = null;
        foreach (MappedFile.FileWindow window in save.Windows(Overlap))
        {
            ReadOnlySpan<byte> bytes = window.Bytes.Span;
            // Starting at 2 lets the two bytes before a header be read as the type. The loop's
            // increment moves the next search past the quote just found.
            for (int at = 2; at < window.ScanLength; at++)
            {
                at = IndexOfHeader(bytes, at, window.ScanLength);
                if (at < 0)
                {
                    break;
                }
                // This type is also how many tactics ReadManaged later collects from the winning
                // block.
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(at - 2));
                if (type is < 1 or > 5)
                {
                    continue;
                }
                (SavedTactic tactic, int end)? parsed = TryParse(bytes, at, 0);
                if (parsed is null)
                {
                    continue;
                }
                long blockStart = window.Start + at;
                // The squad list search ends at the type field, two bytes before the quote.
                int score = SquadScore(save, blockStart - 2, managedRows);
                if (score <= 0)
                {
                    continue;
                }
                // The strict comparison keeps the first block found among equal scores, so the
                // same block met again in an overlapping window never replaces itself.
                if (best is null || score > best.Value.score)
                {
                    best = (blockStart, type, score);
                }
            }
        }
        if (best is null)
        {
            return [];
        }
        List<SavedTactic> lineup = new(best.Value.index);
        // Each tactic is given up to 32768 bytes, clipped to the end of the file. For example,
        // type 3 gives a slice of min(98304, bytes remaining).
        ReadOnlySpan<byte> span = save.Slice(best.Value.at, (int)Math.Min(best.Value.index * 32768L, save.Length - best.Value.at));
        // The loop stops once `type` tactics are collected, when no further header exists, when
        // the gap is too large, or when the first block fails to parse.
        for (int at = 0, last = 0; lineup.Count < best.Value.index && at >= 0;)
        {
            // For example, if the last tactic ended at 5000 and the next header sits at 9200, the
            // gap is 4200, which exceeds 4096 and ends the run.
            if (lineup.Count > 0 && at - last > MaxGapBetweenTactics)
            {
                break;
            }
            int next;
            (SavedTactic tactic, int end)? parsed = TryParse(span, at, lineup.Count);
            if (parsed is not null)
            {
                lineup.Add(parsed.Value.tactic);
                last = parsed.Value.end;
                next = last;
            }
            else
            {
                // The winning block sits at offset 0 of this slice. If it does not parse within
                // the slice, nothing is returned.
                if (lineup.Count == 0)
                {
                    break;
                }
                // A later failure only skips one byte, so junk between tactics is tolerated within
                // the gap limit.
                next = at + 1;
            }
            at = next < span.Length ? IndexOfHeader(span, next, span.Length) : -1;
        }
        return lineup;
    }

    /// <summary>
    /// Lists every block that parses as a tactic, with its absolute offset, type and squad score
    /// (zero included), plus a one-element list holding the tactic's name. The seen set drops
    /// blocks met again in the overlap between windows.
    /// </summary>
    public static IReadOnlyList<(long Offset, int Type, int Score, IReadOnlyList<string> Names)> Candidates(MappedFile save, IReadOnlySet<uint> managedRows)
    {
        ArgumentNullException.ThrowIfNull(save);
        List<(long, int, int, IReadOnlyList<string>)> result = [];
        HashSet<long> seen = [];
        foreach (MappedFile.FileWindow window in save.Windows(Overlap))
        {
            ReadOnlySpan<byte> bytes = window.Bytes.Span;
            for (int at = 2; at < window.ScanLength; at++)
            {
                at = IndexOfHeader(bytes, at, window.ScanLength);
                if (at < 0)
                {
                    break;
                }
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(at - 2));
                if (type is < 1 or > 5)
                {
                    continue;
                }
                (SavedTactic tactic, int end)? parsed = TryParse(bytes, at, 0);
                if (parsed is not null && seen.Add(window.Start + at))
                {
                    result.Add((window.Start + at, type, SquadScore(save, window.Start + at - 2, managedRows), new[] { parsed.Value.tactic.Name }));
                }
            }
        }
        return result;
    }

    // Squads of the managed clubs: a club's chosen squad first, all of its squads as a fallback.
    public static IReadOnlyList<SavedTactic> ReadManaged(MappedFile save, IEnumerable<SaveClubSquads> managedClubs, PersonIndexTable index)
    {
        // Squads with TeamOrder 0 are tried first. If they map to no rows or their search finds no
        // tactics, every squad of the managed clubs is tried instead.
        List<SaveSquadTeam> squads = managedClubs.SelectMany(c => c.Teams).ToList();
        HashSet<uint> managed = any(squads.Where(team => team.TeamOrder == 0), index);
        IReadOnlyList<SavedTactic> tactics = managed.Count > 0 ? ReadManaged(save, managed) : [];
        return tactics.Count > 0 ? tactics : ReadManaged(save, any(squads, index));

        static HashSet<uint> any(IEnumerable<SaveSquadTeam> of, PersonIndexTable index) =>
            of.SelectMany(team => team.PlayerUids).Select(index.RowOf).OfType<uint>().ToHashSet();
    }

    /// <summary>
    /// Parses every block in a span with no type check and no scoring. Offsets are relative to the
    /// span, and each tactic's index is its position in the result. A successful parse resumes the
    /// search at the block's end; otherwise the search resumes one byte past the quote.
    /// </summary>
    public static IReadOnlyList<(int Offset, SavedTactic Tactic)> ReadAll(ReadOnlySpan<byte> bytes)
    {
        List<(int, SavedTactic)> result = [];
        for (int at = IndexOfHeader(bytes, 0, bytes.Length); at >= 0;)
        {
            int next = at + 1;
            (SavedTactic tactic, int end)? parsed = TryParse(bytes, at, result.Count);
            if (parsed is not null)
            {
                result.Add((at, parsed.Value.tactic));
                next = parsed.Value.end;
            }
            at = next < bytes.Length ? IndexOfHeader(bytes, next, bytes.Length) : -1;
        }
        return result;
    }

    // A tactic block opens with a quote byte followed by a 16-bit value in 0x41..0x7F.
    private static int IndexOfHeader(ReadOnlySpan<byte> span, int from, int end)
    {
        while (from < end)
        {
            // The quote itself must lie before end, but the following bytes are bounds-checked
            // against the whole span. They may therefore fall in the window's overlap beyond end.
            int quote = span.Slice(from, end - from).IndexOf((byte)'"');
            if (quote < 0)
            {
                return -1;
            }
            int at = from + quote;
            if (at + 3 <= span.Length)
            {
                ushort first = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(at + 1));
                // For example, bytes 22 41 00 give first = 0x0041 and are accepted, while 22 20 00
                // give 0x0020 and the search moves on.
                if (first is >= 0x41 and < 0x80)
                {
                    return at;
                }
            }
            from = at + 1;
        }
        return -1;
    }

    private static int SquadScore(MappedFile save, long arrayStart, IReadOnlySet<uint> managedRows)
    {
        // Looks back at most 1024 bytes, fewer near the start of the file.
        long floor = Math.Max(0, arrayStart - SquadListLookBack);
        ReadOnlySpan<byte> span = save.Slice(floor, (int)(arrayStart - floor));
        int best = 0;
        // Every byte offset is tried as a 32-bit count from 5 to 80, followed by that many 5-byte
        // entries, each a tag byte of 2 and a 32-bit row. For example, a count of 22 needs 4 + 110
        // = 114 bytes to fit before arrayStart.
        for (int at = 0; at + 4 <= span.Length; at++)
        {
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(at));
            if (count is < 5 or > 80 || at + 4 + 5 * count > span.Length)
            {
                continue;
            }
            int named = 0;
            bool squad = true;
            for (int position = 0; position < count; position++)
            {
                int entry = at + 4 + 5 * position;
                if (span[entry] != 2)
                {
                    squad = false;
                    break;
                }
                if (managedRows.Contains(BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(entry + 1))))
                {
                    named++;
                }
            }
            if (squad)
            {
                // The result is the largest number of managed rows over all valid lists found, or
                // 0 when none qualifies.
                best = Math.Max(best, named);
            }
        }
        return best;
    }

    private static (SavedTactic Tactic, int End)? TryParse(ReadOnlySpan<byte> span, int at, int index)
    {
        try
        {
            if (span[at] != (byte)'"')
            {
                return null;
            }
            // The seven bytes after the quote are skipped; the byte at at + 7 becomes the tactic's
            // Flags.
            int p = at + 8;
            string? name = null;
            for (int field = 0; field < 4; field++)
            {
                string? text = ReadString(span, ref p, field == 0 ? MaxNameLength : MaxTextLength);
                if (text is null)
                {
                    return null;
                }
                // Only the first field becomes the name; the other three strings are read just to
                // step over them.
                name ??= text;
            }
            // This flag byte decides which optional parts follow: one more byte when it is at
            // least 4, a string when at least 2, and four bytes when at least 3.
            int flag = span[p++];
            p++;
            if (flag >= 4)
            {
                p++;
            }
            p++;
            byte count = span[p++];
            ulong positions = 0;
            ulong high = 0;
            // With a count of 2 or more, the mask is stored as a word count and then 32-bit words.
            // Words 0 and 1 go into positions and words 2 and 3 into high, so more than four words
            // are rejected. Otherwise a fixed 8-byte value is read.
            if (count >= 2)
            {
                byte words = span[p++];
                if (words > 4)
                {
                    return null;
                }
                for (int word = 0; word < words; word++, p += 4)
                {
                    ulong value = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(p));
                    if (word < 2)
                    {
                        positions |= value << (32 * word);
                    }
                    else
                    {
                        high |= value << (32 * (word - 2));
                    }
                }
            }
            else
            {
                positions = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(p));
                p += 8;
            }
            p++;
            if (flag >= 2 && ReadString(span, ref p, MaxTextLength) is null)
            {
                return null;
            }
            if (flag >= 3)
            {
                p += 4;
            }
            SavedTacticSlot[] slots = new SavedTacticSlot[11];
            // Each of the eleven slots is two ReadSlot entries followed by one trailing byte, and
            // any bad entry rejects the whole block.
            for (int slot = 0; slot < slots.Length; slot++)
            {
                (uint Slot, ulong Role, ulong Mask)? corner = ReadSlot(span, ref p);
                (uint Slot, ulong Role, ulong Mask)? mark = corner is null ? null : ReadSlot(span, ref p);
                if (mark is null)
                {
                    return null;
                }
                slots[slot] = new SavedTacticSlot(corner!.Value.Slot, corner.Value.Role, corner.Value.Mask, mark.Value.Slot, mark.Value.Role, mark.Value.Mask, span[p++]);
            }
            // The returned end offset lets callers continue searching right after this block.
            return (new(index, name ?? string.Empty, positions, high, slots) { Flags = span[at + 7] }, p);
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return null; // a stream cut inside a block
        }
    }

    /// <summary>
    /// One slot entry: its position mask, its role, and the mask of the suffix
    /// row whose type matches the role.
    /// </summary>
    private static (uint Slot, ulong Role, ulong Mask)? ReadSlot(ReadOnlySpan<byte> span, ref int p)
    {
        // Layout: a 16-bit key type in 0x43..0x7F, the slot value at p + 3, and a suffix row count
        // at p + 10.
        ushort keyType = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(p));
        if (keyType is < 0x43 or >= 0x80)
        {
            return null;
        }
        uint slot = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(p + 3));
        if (!PositionMasks.Contains(slot))
        {
            return null;
        }
        int q = p + 10;
        uint left = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(q));
        q += 4;
        if (left > 40)
        {
            return null;
        }
        // Each suffix row is an 8-byte type, two bytes whose second is a tag, a mask (word-counted
        // when the tag is at least 2, otherwise 8 bytes), then five skipped bytes.
        List<(ulong Type, ulong Mask)> suffix = new((int)left);
        for (int i = 0; i < left; i++)
        {
            ulong toggles = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(q));
            q += 8;
            byte entityTag = span[q + 1];
            q += 2;
            ulong mask = 0;
            if (entityTag >= 2)
            {
                byte words = span[q++];
                for (int word = 0; word < words; word++, q += 4)
                {
                    mask |= (ulong)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(q)) << (32 * word);
                }
            }
            else
            {
                mask = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(q));
                q += 8;
            }
            q += 5;
            // The mask is cut to its low 43 bits.
            suffix.Add((toggles, mask & 0x7FF_FFFF_FFFFUL));
        }
        uint right = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(q));
        q += 4;
        if (right > 40)
        {
            return null;
        }
        // The right-hand list is not kept; only its 12-byte entries are skipped to reach the
        // 8-byte role.
        q += 12 * (int)right;
        ulong role = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(q));
        p = q + 8;
        ulong roleIds = role & DutyMask;
        // The first suffix row whose type equals the role with the DutyMask bits cleared supplies
        // the mask. With no match, FirstOrDefault yields a default tuple, so the mask is 0.
        return (slot, role, suffix.FirstOrDefault(s => s.Type == roleIds).Mask);
    }

    // Returns null when the length exceeds maxLength.
    private static string? ReadString(ReadOnlySpan<byte> span, ref int p, int maxLength)
    {
        // The 32-bit little-endian length prefix is followed by that many UTF-8 bytes. A length
        // within the cap that runs past the span throws, and TryParse catches it.
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(p));
        if (length > maxLength)
        {
            return null;
        }
        string text = Encoding.UTF8.GetString(span.Slice(p + 4, (int)length));
        p += 4 + (int)length;
        return text;
    }
}
