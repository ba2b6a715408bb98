using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace FMDatabase.Save;

/// <summary>Reads the <c>AgreedPlayerImportanceList</c> record for a person. Records open with an
/// <c>FF FF FF FF</c> marker inside the cluster's scan window; the record's owner is named by a
/// row-index and uid pair after it, which must also resolve through the person index.
/// <para>Of the dated records the latest expiry wins; a tie at that expiry with a different tier
/// voids the result. Open-ended records are used only when no dated one is found, the latest start
/// winning; a tie at that start with a different tier or wage voids it.</para></summary>
public static class AgreedImportanceReader
{
    /// <summary>Start of the scan window, relative to the cluster.</summary>
    public const int SearchStart = -2048;

    /// <summary>End of the scan window, relative to the cluster.</summary>
    public const int SearchEnd = 0x3000;

    /// <summary>How far past a record its owner marker is looked for.</summary>
    public const int OwnerWindow = 0x640;

    /// <summary>Offset of <see cref="SaveAgreedImportance.AvailableForTeam"/> from a record's
    /// start.</summary>
    public const int AvailableSlot = 4;

    private const int ExpirySlot = 8;
    private const int StartSlot = 12;
    private const int TierSlot = 16;
    private const int PreviousSlot = 17;

    /// <summary>Header through tier and previous-tier bytes.</summary>
    public const int RecordExtent = PreviousSlot + 1;

    private const int MinYear = 1990;
    private const int MaxYear = 2050;

    /// <summary>The <c>ExpiryDate</c> value that marks an open-ended record.</summary>
    public const uint OpenEndedExpiry = 124518402u;

    /// <summary>Offset of the list entry count from a record's start.</summary>
    public const int ListCountSlot = 22;

    /// <summary>Offset of the first list entry from a record's start.</summary>
    public const int ListStart = 26;

    /// <summary>Size of one list entry.</summary>
    public const int ListEntrySize = 29;

    /// <summary>The largest list entry count a record may carry.</summary>
    public const int MaxListEntries = 64;

    /// <summary>Offset of the weekly wage from the start of a record's tail.</summary>
    public const int TailWageSlot = 37;

    private const int TailExtent = 44;
    private const uint MaxWage = 2000000u;

    public static SaveAgreedImportance? Read(MappedFile save, LiveRecord record, PersonIndexTable index)
    {
        ArgumentNullException.ThrowIfNull(record);
        // RecIndex + 1 turns the record's index into the 1-based row index that IsOwnedBy
        // compares.
        return record.Uid is { } uid
            ? Read(save, record.Offset, uid, record.RecIndex + 1, index)
            : null;
    }

    /// <summary>Reads the record owned by <paramref name="uid"/> within the cluster that begins at
    /// <paramref name="cluster"/>, or <c>null</c> when no record or no owner match is visible or
    /// the candidates conflict.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static SaveAgreedImportance? Read(MappedFile save, long cluster, uint uid, uint rowIndex,
        PersonIndexTable index)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(index);

        // Capping end at Length minus RecordExtent keeps every header byte up to PreviousSlot in
        // bounds for any marker found.
        var end = Math.Min(cluster + SearchEnd, save.Length - RecordExtent);
        SaveAgreedImportance? best = null;
        var conflicted = false;
        SaveAgreedImportance? openEnded = null;
        var openEndedConflict = false;

        var start = Math.Max(0, cluster + SearchStart);
        // The slice runs three bytes past end so that a marker starting just before end is still
        // whole; the loop condition below therefore accepts only markers that start before end.
        var window = end > start ? save.Slice(start, (int)(end - start) + RecordStart.Length - 1) : default;
        var i = 0;
        while (i < window.Length - (RecordStart.Length - 1))
        {
            var found = window[i..].IndexOf(RecordStart);
            if (found < 0)
            {
                break;
            }

            var offset = start + i + found;
            // Advance one byte rather than four, so a run of more than four FF bytes is tried at
            // each starting position; five FF bytes give two candidate records.
            i += found + 1;
            var expiryRaw = save.U32(offset + ExpirySlot);
            var contractStart = DecodeDate(save.U32(offset + StartSlot));
            if (expiryRaw == OpenEndedExpiry)
            {
                if (contractStart is null || !IsOwnedBy(save, offset, uid, rowIndex, index))
                {
                    continue;
                }

                // An open-ended record needs a wage because ties between open-ended records
                // compare wages; dated records keep a null wage.
                if (WageAt(save, offset) is not { } tieWage)
                {
                    continue;
                }

                var tieTier = save[offset + TierSlot];
                var tiePrevious = save[offset + PreviousSlot];
                var tieAvailable = save.U32(offset + AvailableSlot);
                var tieCandidate = new SaveAgreedImportance(offset, tieTier,
                    Name(tieTier), tiePrevious, Name(tiePrevious), null, contractStart, tieWage)
                {
                    AvailableForTeam = tieAvailable != uint.MaxValue ? tieAvailable : null,
                    OpenEnded = true,
                    Listing = ContractListingReader.Read(save, offset),
                };

                // A later start replaces the candidate and clears the flag, since a tie at an
                // earlier start no longer matters.
                if (openEnded is null || contractStart > openEnded.ContractStart)
                {
                    openEnded = tieCandidate;
                    openEndedConflict = false;
                    continue;
                }

                // The same tier and wage at the same start count as a duplicate, and the record
                // found first is kept.
                if (contractStart == openEnded.ContractStart &&
                    !(tieTier == openEnded.Code && tieWage == openEnded.WageGbpPerWeek))
                {
                    openEndedConflict = true;
                }

                continue;
            }

            var expiry = DecodeDate(expiryRaw);
            // A dated record must expire strictly after it starts.
            if (expiry is null || contractStart is null || expiry <= contractStart ||
                !IsOwnedBy(save, offset, uid, rowIndex, index))
            {
                continue;
            }

            var available = save.U32(offset + AvailableSlot);
            var tier = save[offset + TierSlot];
            var previous = save[offset + PreviousSlot];
            var imp = new SaveAgreedImportance(offset, tier, Name(tier), previous, Name(previous),
                expiry, contractStart, WageAt(save, offset))
            {
                AvailableForTeam = available != uint.MaxValue ? available : null,
                Listing = ContractListingReader.Read(save, offset),
            };

            if (best is null || expiry > best.ContractExpiry)
            {
                best = imp;
                conflicted = false;
                continue;
            }

            // Dated ties compare only the tier, so a differing wage does not void the result.
            if (expiry == best.ContractExpiry && tier != best.Code)
            {
                conflicted = true;
            }
        }

        // A conflict among dated records returns null here, without falling back to the open-ended
        // result.
        if (best is not null)
        {
            return !conflicted ? best : null;
        }

        return !openEndedConflict ? openEnded : null;
    }

    private static ReadOnlySpan<byte> RecordStart => [0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>Decodes a record date, ignoring the bits above the day field's nine bits within the
    /// low half; <c>null</c> for a zero day or the free-agent date 124518401.</summary>
    internal static DateOnly? DecodeDate(uint raw)
    {
        var day = raw & 0x1FFu;
        if (day == 0)
        {
            return null;
        }

        // Bits 9 to 15 are dropped before decoding; raw 0x07DA8064 has day 100 and becomes
        // 0x07DA0064.
        var normalized = (raw & 0xFFFF0000u) | day;
        return normalized != 124518401u ? FmDate.Decode(normalized, MinYear, MaxYear) : null;
    }

    /// <summary>The sibling-record marker (row index / uid) after the record: the first pair whose
    /// row index resolves to its uid in the person index names the owner.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static bool IsOwnedBy(MappedFile save, long offset, uint uid, uint rowIndex,
        PersonIndexTable index)
    {
        var end = Math.Min(offset + OwnerWindow, save.Length - 8);
        if (end <= offset + sizeof(uint))
        {
            return false;
        }

        var length = (int)(end - offset);
        // The four extra bytes let the uid at the last position below length be read whole.
        var span = save.Slice(offset, length + sizeof(uint));
        for (var i = sizeof(uint); i < length; i++)
        {
            // The skip returns only a candidate position, so the scalar checks below still decide.
            // Without vector hardware, i comes back unchanged and these checks test every
            // position.
            i = NextRowAndUid(span, i, length, index.RowLimit);
            if (i >= length)
            {
                break;
            }

            var raw = BinaryPrimitives.ReadUInt32LittleEndian(span[(i - sizeof(uint))..]);
            // Row indexes are 1-based, hence the range check against RowLimit and the lookup with
            // Resolve(raw - 1).
            if (raw < 1 || raw > index.RowLimit)
            {
                continue;
            }

            var ownerUid = BinaryPrimitives.ReadUInt32LittleEndian(span[i..]);
            if (ownerUid < 1000 || index.Resolve(raw - 1) != ownerUid)
            {
                continue;
            }

            // Only the first pair that resolves through the index counts; if it names someone
            // else, the search stops with false rather than looking further.
            return ownerUid == uid && raw == rowIndex;
        }

        return false;
    }

    /// <summary>Skips ahead to the next position that may hold a row index and uid pair: the row
    /// index's top byte zero, its third byte within the row limit, and neither value zero. Returns
    /// <paramref name="from"/> unchanged when vector hardware is missing or for the window's
    /// tail.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static int NextRowAndUid(ReadOnlySpan<byte> window, int from, int end, int rowLimit)
    {
        var i = from;
        if (!Vector128.IsHardwareAccelerated)
        {
            return i;
        }

        ref var origin = ref MemoryMarshal.GetReference(window);
        var zero = Vector128<byte>.Zero;
        // This bound keeps the load at i + 3 inside the span; the loads at i - 4 rely on from
        // being at least 4.
        var last = Math.Min(end - 1, window.Length - 3 - Vector128<byte>.Count);
        for (; i <= last; i += Vector128<byte>.Count)
        {
            var row0 = Vector128.LoadUnsafe(ref origin, (nuint)(i - 4));
            var row1 = Vector128.LoadUnsafe(ref origin, (nuint)(i - 3));
            var row2 = Vector128.LoadUnsafe(ref origin, (nuint)(i - 2));
            var row3 = Vector128.LoadUnsafe(ref origin, (nuint)(i - 1));
            var uid1 = Vector128.LoadUnsafe(ref origin, (nuint)(i + 1));
            var uid2 = Vector128.LoadUnsafe(ref origin, (nuint)(i + 2));
            var uid3 = Vector128.LoadUnsafe(ref origin, (nuint)(i + 3));
            // Lane j tests position i + j. The row index is little-endian in the four bytes before
            // that position, so row3 is its top byte. Of the uid, only bytes 1 to 3 are tested for
            // all-zero.
            var matches = Vector128.Equals(row3, zero)
                          & Vector128.LessThanOrEqual(row2, Vector128.Create((byte)(rowLimit >> 16)))
                          & ~(Vector128.Equals(row0, zero) & Vector128.Equals(row1, zero) & Vector128.Equals(row2, zero))
                          & ~(Vector128.Equals(uid1, zero) & Vector128.Equals(uid2, zero) & Vector128.Equals(uid3, zero));
            if (!(matches == zero))
            {
                var hit = i + BitOperations.TrailingZeroCount(matches.ExtractMostSignificantBits());
                // Clamping to end makes the caller's loop stop.
                return hit >= end ? end : hit;
            }
        }

        return i;
    }

    /// <summary>Maps the raw tier byte to its enum member, null for a byte carried only as
    /// <see cref="SaveAgreedImportance.Code"/>.</summary>
    private static AgreedPlayerImportance? Name(byte code) =>
        Named.Contains(code) ? (AgreedPlayerImportance)code : null;

    /// <summary>The weekly wage in the record's tail, or <c>null</c> when the tail check fails or
    /// the wage is zero or above the ceiling.</summary>
    public static int? WageAt(MappedFile save, long record)
    {
        ArgumentNullException.ThrowIfNull(save);
        if (TailAt(save, record) is not { } tail)
        {
            return null;
        }

        var wage = save.U32(tail + TailWageSlot);
        // The ceiling keeps the cast to int in range.
        return wage > MaxWage || wage == 0 ? null : (int)wage;
    }

    /// <summary>The offset of the record's tail, past its list entries, or <c>null</c> when the
    /// tail is out of bounds or not shaped as expected.</summary>
    internal static long? TailAt(MappedFile save, long record)
    {
        // The count read at ListCountSlot ends exactly at ListStart, so this check keeps that read
        // in bounds.
        if (record < 0 || record + ListStart > save.Length)
        {
            return null;
        }

        var count = save.U32(record + ListCountSlot);
        if (count > MaxListEntries)
        {
            return null;
        }

        // The count is at most 64, so the list spans at most 1,856 bytes; two entries put the tail
        // at record + 84 and the wage at record + 121.
        var tail = record + ListStart + (int)(ListEntrySize * count);
        if (tail + TailExtent > save.Length)
        {
            return null;
        }

        if (save[tail] != 0 || !IsDateShaped(save.U32(tail + 1)) || !IsDateShaped(save.U32(tail + 20)))
        {
            return null;
        }

        if (save[tail + 41] > 1 || save[tail + 43] != 0)
        {
            return null;
        }

        return tail;
    }

    private static bool IsDateShaped(uint raw)
    {
        // Unlike DecodeDate, this check counts the free-agent value as date-shaped.
        if (raw == 124518401u)
        {
            return true;
        }

        var year = raw >> 16;
        var day = raw & 0x1FFu;
        return year >= MinYear && year <= MaxYear && day >= 1 && day <= 366;
    }

    private static readonly HashSet<byte> Named = [0, 1, 2, 3, 4, 7, 10, 11, 15, 20];
}
