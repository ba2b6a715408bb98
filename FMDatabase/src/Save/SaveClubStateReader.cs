/*
 * Reads live per-club state straight from a mapped save's bytes. Two windowed scans bound the club
 * records: a forward scan for the first valid head, and a backward, vector-accelerated scan for
 * the last one, whose end plus a fixed padding closes the range. Inside that slice, each
 * occurrence of a 12-byte landmark starts one record, which runs to the next landmark. The
 * identity row is sought after the landmark, the balance and tally around it, and the budgets in
 * the head lying between the previous landmark and this one. Head validates heads for every
 * search, and results are keyed by club id, with later duplicates only counted.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace FMDatabase.Save;

/// <summary>Live per-club state, read off the club records of a save: identity, account balance, budgets and the record position.</summary>
public static class SaveClubStateReader
{
    /// <summary>Ids at or above this band are taken as clubs even when they are not among the known clubs.</summary>
    public const uint CreatedClubBand = 2_000_000_000;

    /// <summary>The highest ordinal a club record may carry.</summary>
    public const uint MaxOrdinal = 60_000;

    /// <summary>Bytes past the last head's end that still belong to the club records.</summary>
    public const int RecordHeadPadding = 12_000;

    /// <summary>
    /// Three repeats of the same four bytes; each match marks one club record, and its first byte
    /// is also what Budgets expects right after a head's end.
    /// </summary>
    private static ReadOnlySpan<byte> Landmark => [1, 0, 108, 7, 1, 0, 108, 7, 1, 0, 108, 7];

    /// <summary>
    /// Four 0xFF bytes; a head is found by locating this run and then checking the bytes around it
    /// with Head.
    /// </summary>
    private static ReadOnlySpan<byte> Unset => [0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>
    /// Offset from the landmark of the money list's one-byte count; each money entry is
    /// MoneyEntryLength bytes.
    /// </summary>
    private const int MoneyCountOffset = 37;
    private const int MoneyEntryLength = 25;

    /// <summary>
    /// Length of one identity row (ordinal, id, id) and of one entry in the list skipped before the
    /// end tally.
    /// </summary>
    private const int PersonEntryLength = 12;
    /// <summary>
    /// The balance is a 32-bit word this many bytes before the landmark.
    /// </summary>
    private const int BalanceOffset = -8;

    /// <summary>
    /// Head places the record's first byte 19 bytes before the unset run, so runs below this offset
    /// are not taken as heads; Budgets allows one byte less.
    /// </summary>
    private const int HeadUnsetOffset = 20;
    /// <summary>
    /// A head must end more than this many bytes before the landmark for its detail block to be
    /// read.
    /// </summary>
    private const int PlainHeadToLandmark = 9;

    /// <summary>
    /// Offsets from a head's end at which the wage budget, chosen by edition, and the transfer
    /// budget are read as 32-bit words.
    /// </summary>
    private const int WageBudgetAtP0Fm27 = 63;
    private const int WageBudgetAtP0Fm26 = 67;
    private const int TransferBudgetAtP0 = 5;

    /// <summary>The window size the save is scanned in.</summary>
    private const int HeadReach = 1024 * 1024;

    /// <param name="knownClubs">Club ids accepted as clubs below the created-club band.</param>
    /// <param name="edition">The save's game edition, or null when unknown; editions 26 and 27 pick where the wage budget is read.</param>
    public static IReadOnlyDictionary<uint, SaveClubState> Read(
        MappedFile save,
        IReadOnlySet<uint> knownClubs,
        int? edition = null) =>
        Read(save, knownClubs, out _, edition);

    /// <param name="counts">Filing records found, whether read or not; rejects split by why.</param>
    public static IReadOnlyDictionary<uint, SaveClubState> Read(
        MappedFile save,
        IReadOnlySet<uint> knownClubs,
        out SaveClubStateCounts counts,
        int? edition = null)
    {
        // Any other edition leaves wageAt null, so every wage budget comes back null while
        // transfer budgets are still read.
        var wageAt = edition switch
        {
            26 => WageBudgetAtP0Fm26,
            27 => WageBudgetAtP0Fm27,
            _ => (int?)null,
        };
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(knownClubs);

        var clubs = new Dictionary<uint, SaveClubState>();
        counts = new(0, 0, 0, 0);
        // Both bounds come from scans over the whole file; if either finds no valid head, nothing
        // is read and all counts stay zero.
        var first = FirstHeadStart(save);
        var last = LastHeadEnd(save);
        if (first is null || last is null)
        {
            return clubs;
        }

        var lo = first.Value;
        // The end includes RecordHeadPadding and may run past the file, so it is clamped to the
        // file length.
        var hi = Math.Min(last.Value, save.Length);
        if (lo >= hi)
        {
            return clubs;
        }

        // One span slice holds at most int.MaxValue bytes, so a larger range is refused rather
        // than cut short.
        if (hi - lo > int.MaxValue)
        {
            throw new NotSupportedException(
                $"the club records of {save.Path} span {hi - lo:N0} bytes, past the {int.MaxValue:N0} one slice can hold; this reader would need windowing too.");
        }

        var data = save.Slice(lo, (int)(hi - lo));
        // searchFrom is the end of the previous landmark, so each record's head is sought only
        // between it and the current landmark; for the first record it is the slice start.
        var searchFrom = 0;
        var limitBound = data.Length;
        var total = 0;
        var rejected = 0;
        var noBalance = 0;
        var clubCollisions = 0;

        var landmarkAt = FindLandmark(data, 0, limitBound);
        while (landmarkAt >= 0)
        {
            // Each record ends where the next landmark begins, or at the slice end for the last
            // one; this limit bounds only the identity scan.
            var next = FindLandmark(data, landmarkAt + Landmark.Length, limitBound);
            var limit = next >= 0 ? next : limitBound;
            total++;

            if (!TryIdentity(data, landmarkAt + Landmark.Length, limit, limitBound, knownClubs, out var localOrdinal, out var club))
            {
                rejected++;
            }
            else if (Values(data, landmarkAt) is not var (endTally, balance))
            {
                noBalance++;
            }
            else
            {
                var (budget, wages, headEnd) = Budgets(data, landmarkAt, searchFrom, wageAt);
                // Budgets returns the head end relative to the slice, so lo is added to give a
                // file position.
                var keptPosition = headEnd is int local ? lo + local : (long?)null;
                // A club id seen again keeps its first state; the later record only counts as a
                // collision.
                if (!clubs.TryAdd(
                    club,
                    new SaveClubState(club, localOrdinal, endTally, balance, budget, wages, keptPosition)))
                {
                    clubCollisions++;
                }
            }

            searchFrom = landmarkAt + Landmark.Length;
            landmarkAt = next;
        }

        counts = new(total, rejected, noBalance, clubCollisions);
        return clubs;
    }

    private static int FindLandmark(ReadOnlySpan<byte> data, int from, int hi)
    {
        if (from >= hi)
        {
            return -1;
        }

        var at = data[from..hi].IndexOf(Landmark);
        return at < 0 ? -1 : from + at;
    }

    /// <summary>Finds the first row after the landmark whose id is repeated at +4 and +8, is a club, and is preceded by an ordinal in range.</summary>
    private static bool TryIdentity(
        ReadOnlySpan<byte> data, int from, int limit, int hi, IReadOnlySet<uint> knownClubs,
        out uint ordinal, out uint club)
    {
        // A row is 12 bytes, so no row may start closer than that to the slice end; the scan moves
        // one byte at a time and takes the first match.
        var lastStart = Math.Min(limit - 1, hi - PersonEntryLength);
        for (var i = from; i <= lastStart; i++)
        {
            var id = BinaryPrimitives.ReadUInt32LittleEndian(data[(i + 4)..]);
            // Zero and all-ones are excluded so that blank or unset words that happen to repeat
            // are not taken as ids.
            if (id is not (0 or uint.MaxValue) &&
                id == BinaryPrimitives.ReadUInt32LittleEndian(data[(i + 8)..]) &&
                (id >= CreatedClubBand || knownClubs.Contains(id)))
            {
                var localOrdinal = BinaryPrimitives.ReadUInt32LittleEndian(data[i..]);
                // A match whose ordinal is above MaxOrdinal does not end the scan; the next byte
                // offset is tried.
                if (localOrdinal <= MaxOrdinal)
                {
                    ordinal = localOrdinal;
                    club = id;
                    return true;
                }
            }
        }

        ordinal = club = 0;
        return false;
    }

    private static (int EndTally, long Balance)? Values(ReadOnlySpan<byte> data, int at)
    {
        var money = at + MoneyCountOffset;
        // The balance word sits before the landmark, so a landmark within 8 bytes of the slice
        // start has none.
        if (at + BalanceOffset < 0 || money >= data.Length)
        {
            return null;
        }

        // The tally follows two lists, each led by a one-byte count. For example, counts of 2 and
        // 3 give debts = at+37+1+50 = at+88 and people = at+88+1+36 = at+125, where a 16-bit tally
        // is read.
        var debts = money + 1 + (MoneyEntryLength * data[money]);
        if (debts >= data.Length)
        {
            return null;
        }

        var people = debts + 1 + (PersonEntryLength * data[debts]);
        if (people + 2 > data.Length)
        {
            return null;
        }

        return (
            BinaryPrimitives.ReadUInt16LittleEndian(data[people..]),
            BinaryPrimitives.ReadInt32LittleEndian(data[(at + BalanceOffset)..]));
    }

    private static (long? Budget, long? WageBudget, int? HeadEnd) Budgets(ReadOnlySpan<byte> data, int at, int from, int? wageAt)
    {
        // Walks back from the landmark toward from, trying the latest 0xFF run first, until one
        // passes Head and ends before the landmark.
        var headEnd = at;
        while (headEnd > from)
        {
            var unset = data[from..headEnd].LastIndexOf(Unset);
            if (unset < 0)
            {
                return (null, null, null);
            }

            var headStart = from + unset;
            // At 19 the run's reported first byte falls exactly at zero.
            if (headStart >= HeadUnsetOffset - 1 &&
                Head(data, headStart) is (_, var end) &&
                end < at)
            {
                var detail = (int)end;
                // Once a valid head is found, its detail must lie more than 9 bytes before the
                // landmark, have 9 readable bytes and start with the landmark's first byte;
                // otherwise the search gives up rather than trying an earlier head.
                if (at - detail <= PlainHeadToLandmark ||
                    detail + 9 > data.Length ||
                    data[detail] != Landmark[0])
                {
                    return (null, null, null);
                }

                long? wage = null;
                // The wage word must end by the landmark, and a negative value is treated as
                // absent.
                if (wageAt is int position &&
                    detail + position + 4 <= at)
                {
                    var word = BinaryPrimitives.ReadInt32LittleEndian(data[(detail + position)..]);
                    wage = word >= 0 ? word : null;
                }

                return (BinaryPrimitives.ReadInt32LittleEndian(data[(detail + TransferBudgetAtP0)..]), wage, detail);
            }

            // The next search covers only runs starting before this one, including runs that
            // overlap it.
            headEnd = headStart + Unset.Length - 1;
        }

        return (null, null, null);
    }

    private static long? FirstHeadStart(MappedFile save)
    {
        // Windows are scanned in file order, and the first run that Head accepts wins; run starts
        // are limited to each window's ScanLength.
        foreach (var window in save.Windows(HeadReach))
        {
            var data = window.Bytes.Span;
            var at = HeadUnsetOffset;
            while (at < window.ScanLength)
            {
                var unset = data[at..].IndexOf(Unset);
                if (unset < 0)
                {
                    break;
                }

                var headStart = at + unset;
                if (headStart >= window.ScanLength)
                {
                    break;
                }

                if (Head(data, headStart) is { } head)
                {
                    return window.Start + head.FirstByte;
                }

                // Advancing by a single byte lets overlapping 0xFF runs each be tried.
                at = headStart + 1;
            }
        }

        return null;
    }

    private static long? LastHeadEnd(MappedFile save)
    {
        // Windows are walked from the file's end backward; the first head Head accepts fixes the
        // end, padded by RecordHeadPadding.
        var windows = save.Windows(HeadReach).ToList();
        for (var w = windows.Count - 1; w >= 0; w--)
        {
            var window = windows[w];
            var data = window.Bytes.Span;
            var before = Math.Min(window.ScanLength, data.Length);
            do
            {
                var headStart = LastHeadCandidate(data, before);
                if (headStart < HeadUnsetOffset)
                {
                    break;
                }

                if (Head(data, headStart) is (_, var end))
                {
                    return window.Start + end + RecordHeadPadding;
                }

                before = headStart + Unset.Length - 1;
            }
            while (before > 0);
        }

        return null;
    }

    /// <summary>The latest head-unset candidate in data[..before].</summary>
    private static int LastHeadCandidate(ReadOnlySpan<byte> data, int before)
    {
        var to = before - Unset.Length;
        // topByte is the highest start the vector loop may use: its furthest load reads 16 bytes
        // from 11 past the lane start, ending exactly at the span's end.
        var topByte = data.Length - 11 - Vector128<byte>.Count;
        if (to > topByte)
        {
            // Starts above topByte go through a plain search, and any 0xFF run found there is
            // returned unfiltered, leaving Head to judge it.
            var prefixFrom = Math.Max(0, topByte + 1);
            var at = data[prefixFrom..before].LastIndexOf(Unset);
            if (at >= 0)
            {
                return prefixFrom + at;
            }

            to = topByte;
        }

        if (Vector128.IsHardwareAccelerated)
        {
            ref var origin = ref MemoryMarshal.GetReference(data);
            for (var i = to; i >= 4; i -= Vector128<byte>.Count)
            {
                var from = Math.Max(4, i - Vector128<byte>.Count + 1);
                // Each block covers the starts from..i; if none of the bytes from+3 to from+18 is
                // 0xFF, no run can start in the block and it is skipped.
                if ((Vector128.Equals(Vector128.LoadUnsafe(in origin, (nuint)(from + 3)), Vector128<byte>.AllBitsSet) == Vector128<byte>.Zero))
                {
                    continue;
                }

                // Lane k stands for start from+k and survives only if bytes from+k to from+k+3 are
                // 0xFF and the words at from+k-4, from+k+4 and from+k+8 are equal, the repeated
                // counter that Head checks.
                var nonBand = Vector128<byte>.AllBitsSet;
                var neighbourhood = Vector128<byte>.AllBitsSet;
                for (var o = 0; o < 4; o++)
                {
                    var lower = Vector128.LoadUnsafe(in origin, (nuint)(from - 4 + o));
                    var at = Vector128.LoadUnsafe(in origin, (nuint)(from + o));
                    var higher = Vector128.LoadUnsafe(in origin, (nuint)(from + 4 + o));
                    var higher2 = Vector128.LoadUnsafe(in origin, (nuint)(from + 8 + o));
                    nonBand &= Vector128.Equals(at, Vector128<byte>.AllBitsSet);
                    neighbourhood &= Vector128.Equals(lower, higher) & Vector128.Equals(higher, higher2);
                }

                // The byte just before the run is the counter's top byte, which is zero for any
                // counter Head accepts, since that counter is at most 65536.
                var submask = Vector128.Equals(Vector128.LoadUnsafe(in origin, (nuint)(from - 1)), Vector128<byte>.Zero);
                // Bits above i-from are masked off so a block never reports starts past i; for
                // example, i-from = 5 keeps bits 0 to 5, and the highest set bit gives the latest
                // start.
                var mask = Vector128.ExtractMostSignificantBits(nonBand & neighbourhood & submask)
                    & ((2u << (i - from)) - 1);
                if (mask != 0)
                {
                    return from + 31 - System.Numerics.BitOperations.LeadingZeroCount(mask);
                }
            }

            // from stays at 4 or more so the loads at from-4 and from-1 stay in bounds; starts 0
            // to 3 are left to the plain search below.
            to = Math.Min(to, 3);
        }

        return to >= 0 ? data[..(to + Unset.Length)].LastIndexOf(Unset) : -1;
    }

    private static (int FirstByte, long End)? Head(ReadOnlySpan<byte> data, int i)
    {
        // Around the run at i there must be a counter of 1 to 65536 at i-4, repeated at i+4 and
        // i+8, then at i+22 two length-prefixed UTF-8 strings of 2 to 96 bytes, then 8 bytes and a
        // count of 4-byte entries. Lengths 10 and 12 put third at i+52, and a count of 3 ends the
        // head at i+73.
        var debtStart = i + 22;
        if (debtStart + 8 >= data.Length)
        {
            return null;
        }

        var counter = BinaryPrimitives.ReadUInt32LittleEndian(data[(debtStart - 26)..]);
        if (counter is > 65_536 or 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(data[(debtStart - 18)..]) != counter ||
            BinaryPrimitives.ReadUInt32LittleEndian(data[(debtStart - 14)..]) != counter)
        {
            return null;
        }

        var season = BinaryPrimitives.ReadUInt32LittleEndian(data[debtStart..]);
        if (season is < 2 or > 96)
        {
            return null;
        }

        var second = debtStart + 4 + (int)season;
        if (second + 4 > data.Length)
        {
            return null;
        }

        var us = BinaryPrimitives.ReadUInt32LittleEndian(data[second..]);
        if (us is < 2 or > 96)
        {
            return null;
        }

        var third = second + 4 + (int)us;
        if (third + 9 > data.Length ||
            !System.Text.Unicode.Utf8.IsValid(data.Slice(debtStart + 4, (int)season)) ||
            !System.Text.Unicode.Utf8.IsValid(data.Slice(second + 4, (int)us)))
        {
            return null;
        }

        // The record's first byte is taken as 19 bytes before the run, and the end lies just past
        // the last 4-byte entry.
        return (debtStart - 41, third + 9 + (4L * data[third + 8]));
    }
}
