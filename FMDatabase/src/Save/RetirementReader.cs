/*
 * Finds the run of 24-byte retirement records inside a mapped save and decodes it, optionally
 * turning person rows into uids through the person index. Locate uses a cheap byte test to find
 * candidate offsets and IsRecord to confirm them. It keeps the longest back-to-back run of
 * confirmed records and treats runs under 64 records as absent. TryRead decodes each slot of that
 * run. Read and ReadUids return empty lists where the Try forms return false.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace FMDatabase.Save;

/// Each has the retired player's row in the person index (stored one past it),
/// a related row if any, three dates and the flags.
public sealed record RetirementEntry(
    uint PersonRow,
    uint? RelatedPersonRow,
    DateOnly? First,
    DateOnly? Second,
    DateOnly? Third,
    uint Flags);

/// A world-history event strip. Standard entries, 24 bytes each.
/// Date sentinel is 0x076C0001.
public static class RetirementReader
{
    /// <summary>
    /// Record layout: the person row at offset 0, the related row at 4, three dates at 8, 12 and
    /// 16, and the flags at 20.
    /// </summary>
    public const int Stride = 24;

    private const uint NullDate = 0x076C0001;
    private const uint NoPerson = 0xFFFFFFFF;
    private const uint FlagMarker = 0x02000000;
    private const uint FlagMask = 0xFF000000;

    private const uint MaxPersonRow = 4_000_000;

    /// <summary>
    /// A run shorter than 64 × 24 = 1536 bytes makes Locate return null.
    /// </summary>
    private const int MinimumRun = 64;

    private const int MinYear = 1990;
    private const int MaxYear = 2060;

    public static IReadOnlyList<uint> ReadUids(MappedFile save, PersonIndexTable index)
        => TryReadUids(save, index, out var uids) ? uids : [];

    public static bool TryReadUids(MappedFile save, PersonIndexTable index,
        out IReadOnlyList<uint> uids)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (!TryRead(save, out var entries))
        {
            uids = [];
            return false;
        }

        var output = new List<uint>(entries.Count);
        foreach (var entry in entries)
        {
            // Rows are stored one past their index, so zero means no person, and a stored 5
            // resolves row 4. Rows the index cannot resolve are dropped, so the uid list can be
            // shorter than the entry list.
            if (entry.PersonRow == 0) continue;
            if (index.Resolve(entry.PersonRow - 1) is { } uid) output.Add(uid);
        }

        uids = output;
        return true;
    }

    /// <summary>
    /// Same as the overload above, but it also hands back the decoded entries, so the caller needs
    /// no second pass over the save.
    /// </summary>
    public static bool TryReadUids(MappedFile save, PersonIndexTable index,
        out IReadOnlyList<uint> uids, out IReadOnlyList<RetirementEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (!TryRead(save, out entries))
        {
            uids = [];
            return false;
        }

        var output = new List<uint>(entries.Count);
        foreach (var entry in entries)
        {
            if (entry.PersonRow == 0) continue;
            if (index.Resolve(entry.PersonRow - 1) is { } uid) output.Add(uid);
        }

        uids = output;
        return true;
    }

    public static IReadOnlyList<RetirementEntry> Read(MappedFile save)
        => TryRead(save, out var entries) ? entries : [];

    public static bool TryRead(MappedFile save, out IReadOnlyList<RetirementEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(save);

        if (Locate(save) is not (long start, long end) || end <= start)
        {
            entries = [];
            return false;
        }

        var output = new List<RetirementEntry>((int)((end - start) / Stride));

        // The loop stops once a whole 24-byte slot no longer fits before the end of the run.
        for (long position = start; position + Stride <= end; position += Stride)
        {
            uint relatedPersonRow = save.U32(position + 4);

            output.Add(new RetirementEntry(
                save.U32(position),
                relatedPersonRow == NoPerson ? null : relatedPersonRow,
                DecodeDate(save.U32(position + 8)),
                DecodeDate(save.U32(position + 12)),
                DecodeDate(save.U32(position + 16)),
                save.U32(position + 20)));
        }

        entries = output;
        return true;
    }

    // ---- finding the entry run ----

    private static (long Start, long End)? Locate(MappedFile save)
    {
        long start = 0, end = 0;
        // The last offset where a full record can start; a file shorter than one record gives a
        // negative limit and null.
        long limit = save.Length - Stride;
        if (limit < 0) return null;

        // The file is sliced by int, so a save past 2 GB is scanned in 1 GiB walks.
        for (long position = 0; position <= limit;)
        {
            position = NextCandidate(save, position, limit);
            if (position < 0) break;
            if (!IsRecord(save, position))
            {
                // The candidate passed only the byte test. Advancing by one byte rather than by
                // Stride means offsets that overlap it are still tried.
                position++;
                continue;
            }

            long runStart = position;
            long runEnd = position;
            // runEnd is the exclusive end; the run grows one slot at a time while the next slot
            // also checks out.
            while (runEnd + Stride <= limit && IsRecord(save, runEnd))
                runEnd += Stride;

            // The comparison is strictly greater, so of two equally long runs the earlier one is
            // kept.
            if (runEnd - runStart > end - start)
            {
                start = runStart;
                end = runEnd;
            }

            position = runEnd + 1;
        }

        return end - start < MinimumRun * Stride ? null : (start, end);
    }

    private static long NextCandidate(MappedFile save, long from, long limit)
    {
        for (long anchor = from; anchor <= limit; anchor += 1L << 30)
        {
            // Windows of at most 2^30 − 1 offsets keep local positions within int. The slice adds
            // Stride bytes so the reads up to 19 bytes past a candidate stay inside it.
            int chunk = (int)Math.Min((1L << 30) - 1, limit - anchor);
            int local = NextCandidate(save.Slice(anchor, chunk + Stride), 0, chunk);
            if (local >= 0) return anchor + local;
        }
        return -1;
    }

    private static int NextCandidate(ReadOnlySpan<byte> data, int from, int limit)
    {
        int position = from;

        if (Vector128.IsHardwareAccelerated)
        {
            // The load at offset 19 must still be in bounds, hence the margin.
            int end = Math.Min(limit, data.Length - 19 - Vector128<byte>.Count);
            ref byte first = ref MemoryMarshal.GetReference(data);

            for (; position <= end; position += Vector128<byte>.Count)
            {
                // Lane i tests start offset position + i. Its three date words need a top byte in
                // the allowed set (bytes 11, 15 and 19), and byte 3 must be zero, the top byte of
                // a person row no larger than 4,000,000.
                Vector128<byte> hits =
                    IsDateHigh(Vector128.LoadUnsafe(in first, (nuint)(position + 11)))
                    & IsDateHigh(Vector128.LoadUnsafe(in first, (nuint)(position + 15)))
                    & IsDateHigh(Vector128.LoadUnsafe(in first, (nuint)(position + 19)))
                    & Vector128.Equals(Vector128.LoadUnsafe(in first, (nuint)(position + 3)), Vector128<byte>.Zero);

                if (hits != Vector128<byte>.Zero)
                {
                    // The mask has one bit per lane, and the trailing zero count picks the lowest
                    // matching offset. Because the scan rises, a hit past limit means nothing is
                    // left in range.
                    int found = position + System.Numerics.BitOperations.TrailingZeroCount(hits.ExtractMostSignificantBits());
                    return found > limit ? -1 : found;
                }
            }
        }

        // Finishes the offsets the vector loop could not reach, or scans all of them without
        // hardware acceleration.
        for (; position <= limit; position++)
        {
            if (IsDateHighByte(data[position + 11]) && IsDateHighByte(data[position + 15])
                && IsDateHighByte(data[position + 19]) && data[position + 3] == 0)
                return position;
        }
        return -1;
    }

    private static Vector128<byte> IsDateHigh(Vector128<byte> bytes)
        => Vector128.Equals(bytes, Vector128.Create((byte)0x07))
         | Vector128.Equals(bytes, Vector128.Create((byte)0x08))
         | Vector128.Equals(bytes, Vector128.Create((byte)0xFF));

    /// Signature, flag marker, person rows in range, dates shaped like dates.
    private static bool IsRecord(MappedFile save, long p)
    {
        if (!IsDateHighByte(save[p + 11]) || !IsDateHighByte(save[p + 15])
            || !IsDateHighByte(save[p + 19]))
            return false;

        if (save.U32(p) > MaxPersonRow) return false;
        uint related = save.U32(p + 4);
        if (related != NoPerson && related > MaxPersonRow) return false;

        // Only the top byte of the flag word must equal 0x02; the lower 24 bits may hold anything.
        if ((save.U32(p + 20) & FlagMask) != FlagMarker) return false;

        return IsDateShaped(save.U32(p + 8)) && IsDateShaped(save.U32(p + 12))
            && IsDateShaped(save.U32(p + 16));
    }

    private static bool IsDateHighByte(byte value)
        => value == 0x07 || value == 0x08 || value == 0xFF;

    /// A real date, the null sentinel, or not stored.
    private static bool IsDateShaped(uint value)
    {
        if (value == NullDate || value == NoPerson) return true;
        // Nine bits allow days up to 511, hence the check. For example, 0x07D0003C gives year 2000
        // and day 60.
        uint year = value >> 16, day = value & 0x1FF;
        return year is >= MinYear and <= MaxYear && day is >= 1 and <= 366;
    }

    /// A stored date is the year in the top two bytes and the 1-based day of that
    /// year in the low nine bits.
    private static DateOnly? DecodeDate(uint raw)
    {
        if (raw == NullDate || raw == NoPerson) return null;

        int year = (int)(raw >> 16), day = (int)(raw & 0x1FF);
        if (year is < MinYear or > MaxYear || day is < 1 or > 366) return null;

        // Day 366 in a non-leap year yields null. Day 60 of 2000 is 1 January plus 59 days, 29
        // February, because 2000 is a leap year.
        return day <= (DateTime.IsLeapYear(year) ? 366 : 365)
            ? new DateOnly(year, 1, 1).AddDays(day - 1)
            : null;
    }
}
