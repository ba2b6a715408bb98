using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace FMDatabase.Save;

/// <summary>
/// Maps the references stored throughout a save's record data to the UID they name.
/// The game stores these as a 1-based position in the save's player-table order. The
/// mapping is derived from the data itself rather than from a fixed table order.
/// </summary>
public sealed class PersonIndexTable
{
    /// <summary>The smallest row count assumed however small the indexed data.</summary>
    private const int FloorRowLimit = 400_000;

    /// <summary>The largest row count assumed however large the indexed data.</summary>
    public const int CeilingRowLimit = 4_000_000;

    private readonly Dictionary<int, uint> _uidByRow;
    private readonly Dictionary<uint, bool> _femaleByUid;
    private Dictionary<uint, int>? _rowByUid;

    /// <summary>The lowest length accepted for a run of strict rows worth counting as a page.</summary>
    private const int DenseRun = 16;

    /// <summary>How wide a run into which <see cref="DenseRun"/> positions count as a page.</summary>
    private const int DenseSpan = 4096;

    /// <summary>Slack allowed past the end of the last sizeable run below the limit.</summary>
    private const int EndMargin = 8192;

    /// <summary>The size of the chunks the scans read the save in.</summary>
    private const int AnchorReach = 1024 * 1024;

    /// <summary>
    /// How near a UID a record for the row it is stored with can sit.
    /// </summary>
    private const int OwnRowNearest = 128;

    /// <summary>As <see cref="OwnRowNearest"/>, but the furthest.</summary>
    private const int OwnRowFurthest = 8192;

    private PersonIndexTable(Dictionary<int, uint> uidByRow, Dictionary<uint, bool> femaleByUid, int rowLimit)
    {
        _uidByRow = uidByRow;
        _femaleByUid = femaleByUid;
        RowLimit = rowLimit;
    }

    /// <summary>
    /// How many rows the table resolves.
    /// </summary>
    public int Count => _uidByRow.Count;

    /// <summary>
    /// Highest 1-based reference position the table defines rows for.
    /// </summary>
    public int RowLimit { get; }

    /// <summary>The UID a 1-based stored reference row names, or <c>null</c> outside the table.</summary>
    public uint? ResolveRow(uint rowIndex)
    {
        // A rowIndex above int.MaxValue casts to a negative key, which no row has.
        return _uidByRow.TryGetValue((int)rowIndex, out uint uid) ? uid : null;
    }

    /// <summary>The 1-based stored reference row a UID occupies, or <c>null</c> when it has no
    /// row in the table.</summary>
    public uint? RowOf(uint uid)
    {
        // Built once and never refreshed, which holds because _uidByRow is not changed after
        // construction and WithRows copies it.
        _rowByUid ??= BuildInverse();
        return _rowByUid.TryGetValue(uid, out int row) ? (uint)row : null;
    }

    private Dictionary<uint, int> BuildInverse()
    {
        var inverse = new Dictionary<uint, int>(_uidByRow.Count);
        foreach ((int row, uint uid) in _uidByRow)
            inverse.TryAdd(uid, row);
        return inverse;
    }

    /// <summary>
    /// Adds rows at positions the table leaves unclaimed, for UIDs it does not yet hold.
    /// </summary>
    /// <remarks>
    /// A row is dropped when another offered row has the same UID or the same position.
    /// Returns this table unchanged when no row is accepted.
    /// </remarks>
    public PersonIndexTable WithRows(IEnumerable<(int Row, uint Uid)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        _rowByUid ??= BuildInverse();

        // Distinct lets a pair offered twice count once.
        var offered = rows
            .Where(r => r.Row > 0 && !_uidByRow.ContainsKey(r.Row) && !_rowByUid.ContainsKey(r.Uid))
            .Distinct()
            .ToList();

        // A UID or row appearing in two different surviving pairs rejects both pairs.
        var accepted = offered
            .Where(r => offered.Count(o => o.Uid == r.Uid) == 1 &&
                        offered.Count(o => o.Row == r.Row) == 1)
            .ToList();

        if (accepted.Count == 0)
            return this;

        var grown = new Dictionary<int, uint>(_uidByRow);
        foreach ((int row, uint uid) in accepted)
            grown[row] = uid;

        // The new table shares this table's female map, and its inverse is rebuilt on first use.
        return new PersonIndexTable(grown, _femaleByUid, RowLimit);
    }

    /// <summary>
    /// The UID at a 0-based reference index – its 1-based record – or <c>null</c> outside the table.
    /// </summary>
    public uint? Resolve(uint recIndex)
    {
        return _uidByRow.TryGetValue((int)recIndex + 1, out uint uid) ? uid : null;
    }

    /// <summary>True where the person's record carries the female flag; null when the UID has no entry.</summary>
    public bool? IsFemale(uint uid)
    {
        return _femaleByUid.TryGetValue(uid, out bool female) ? female : null;
    }

    /// <summary>
    /// Where a save's player table is believed to end, given its strict rows.
    /// </summary>
    /// <remarks>
    /// The end of the last run of <see cref="DenseRun"/> rows lying within <see cref="DenseSpan"/>
    /// positions, plus <see cref="EndMargin"/>, kept between the floor and ceiling limits.
    /// </remarks>
    private static int RowLimitOf(IEnumerable<int> strictRows)
    {
        int[] rows = [.. strictRows.Order()];

        // A hit needs 17 rows, rows[i - DenseRun] through rows[i]. Example: a cluster ending at
        // row 250_000 gives 258_192, raised to the 400_000 floor. Fewer than 17 strict rows give
        // the floor.
        for (int i = rows.Length - 1; i >= DenseRun; i--)
        {
            if (rows[i] - rows[i - DenseRun] <= DenseSpan)
                return Math.Clamp(rows[i] + EndMargin, FloorRowLimit, CeilingRowLimit);
        }

        return FloorRowLimit;
    }

    /// <summary>
    /// True for a value in the ranges a person UID can take.
    /// </summary>
    private static bool IsPersonUid(uint value) =>
        value is >= 1000 and < 1_000_000_000 or >= 2_000_000_000 and < 2_150_000_000;

    /// <summary>
    /// Builds the position-to-UID mapping for one save stream.
    /// </summary>
    /// <remarks>
    /// <paramref name="extraAnchors"/> admits 0-based rows defined elsewhere, added to the
    /// strict anchors the scan finds.
    /// </remarks>
    public static PersonIndexTable Build(MappedFile save, IReadOnlyList<(uint Row, uint Uid)>? extraAnchors = null)
    {
        ArgumentNullException.ThrowIfNull(save);

        Dictionary<int, uint> strict = ScanStrict(save);
        int rowLimit = RowLimitOf(strict.Keys);

        // Only rows up to the limit serve as anchors.
        List<(int Row, uint Uid)> anchors =
            [.. strict.Where(pair => pair.Key <= rowLimit).Select(pair => (pair.Key, pair.Value))];

        if (extraAnchors is not null)
            anchors.AddRange(extraAnchors.Select(a => ((int)a.Row + 1, a.Uid)));

        if (anchors.Count == 0)
            throw new InvalidDataException("No Person-table rows found; is this a decompressed save?");

        (int Row, uint Uid)[] backbone = [.. anchors.OrderBy(a => a.Row)];
        int[] anchorRows = [.. backbone.Select(a => a.Row)];
        uint[] anchorUids = [.. backbone.Select(a => a.Uid)];

        // A UID of 0 marks an empty row, and IsPersonUid never admits 0.
        var firstUid = new uint[rowLimit + 1];
        var firstOffset = new long[rowLimit + 1];
        Dictionary<int, Dictionary<uint, long>>? ambiguous = null;

        // Candidates must fall inside their own row's bracket between the neighbouring
        // anchor UIDs, inclusive at both ends. With strictly increasing anchor rows the
        // brackets are computed once for every row.
        uint[]? bracketLow = null;
        uint[]? bracketHigh = null;

        // Array.BinarySearch in Bracket may land on any of several equal rows, as when an extra
        // anchor repeats a strict row. So the per-row tables are built only for strictly
        // increasing rows.
        if (StrictlyIncreasing(anchorRows))
        {
            bracketLow = new uint[rowLimit + 1];
            bracketHigh = new uint[rowLimit + 1];

            for (int r = 0, prev = 0; r <= rowLimit; r++)
            {
                // prev stops at the first anchor whose row is at least r, the index Bracket's
                // search yields. Example: anchors at rows 100 and 200 with UIDs 5000 and 9000 give
                // rows 101..200 the bracket 5000..9000.
                while (prev < anchorRows.Length && anchorRows[prev] < r)
                    prev++;

                bracketLow[r] = prev > 0 ? anchorUids[prev - 1] : 0;
                // 2_150_000_000 is the exclusive top of IsPersonUid, so rows past the last anchor
                // accept any person UID. A low of 0 does the same below the first anchor.
                bracketHigh[r] = prev < anchorUids.Length ? anchorUids[prev] : 2_150_000_000u;
            }
        }

        // Ending 12 bytes short keeps the UID read in the file. Starting at 8 keeps the row read
        // at offset - 4, and NextCandidate's slice from there, inside it too.
        long limit = save.Length - 12;

        var parts = Math.Max(1, ReadConcurrency.Threads);
        var sweeps = new Sweep[parts];

        if (parts == 1)
        {
            sweeps[0] = SweepRange(save, 8, limit, rowLimit, anchorRows, anchorUids, bracketLow, bracketHigh);
        }
        else
        {
            long span = (limit - 8) / parts;

            // Parts are contiguous ranges in offset order, and the last takes the remainder. A
            // part may read a row up to four bytes before its start.
            Parallel.For(0, parts, part =>
            {
                long from = 8 + part * span;
                long to = part == parts - 1 ? limit : from + span;

                sweeps[part] = SweepRange(save, from, to, rowLimit, anchorRows, anchorUids, bracketLow, bracketHigh);
            });
        }

        // Folded part by part, in part order: the first UID seen at a row keeps it, and any
        // other UID for that row is recorded as ambiguous with its offset.
        foreach ((uint[] partFirstUid, long[] partFirstOffset, Dictionary<int, Dictionary<uint, long>>? partAmbiguous) in sweeps)
        {
            for (int at = 1; at <= rowLimit; at++)
            {
                uint uid = partFirstUid[at];

                if (uid == 0)
                    continue;

                // Folding in part order makes each row's first UID, and each disputed UID's kept
                // offset, the lowest offset in the file, as one sweep would give.
                fold(at, uid, partFirstOffset[at]);

                if (partAmbiguous is not null && partAmbiguous.TryGetValue(at, out Dictionary<uint, long>? cross))
                {
                    foreach ((uint disputedUid, long disputedOffset) in cross)
                        fold(at, disputedUid, disputedOffset);
                }
            }
        }

        var result = new Dictionary<int, (uint Uid, long Offset)>(200_000);
        var known = new List<int>(200_000);

        for (int row = 1; row <= rowLimit; row++)
        {
            if (firstUid[row] == 0)
                continue;

            // Ambiguous rows are decided afterwards, against their unambiguous neighbours.
            if (ambiguous is null || !ambiguous.ContainsKey(row))
            {
                result[row] = (firstUid[row], firstOffset[row]);
                known.Add(row);
            }
        }

        int[] knownRows = [.. known];

        if (ambiguous is not null)
        {
            foreach ((int row, Dictionary<uint, long> candidates) in ambiguous)
            {
                (uint low, uint high) = Neighbours(knownRows, result, row);

                // These bounds are exclusive, unlike the anchor bracket. A row with no candidate
                // or several between its neighbours gets no entry. knownRows leaves out every
                // ambiguous row, so rows settled here do not bound each other.
                KeyValuePair<uint, long>[] inBracket = [.. candidates.Where(v => v.Key > low && v.Key < high)];

                if (inBracket.Length == 1)
                    result[row] = (inBracket[0].Key, inBracket[0].Value);
            }
        }

        Dictionary<int, uint> byRow = result.ToDictionary(pair => pair.Key, pair => pair.Value.Uid);

        // Own-row matches may replace a swept UID, but femaleByUid is built from result, so rows
        // added or changed here add no female entries.
        ApplyOwnRows(save, byRow, rowLimit);

        // A UID whose records disagree on the female flag gets no entry.
        var femaleByUid = new Dictionary<uint, bool>(result.Count);
        var conflicted = new HashSet<uint>();
        foreach ((int _, (uint Uid, long Offset) entry) in result)
        {
            // The flag is bit 0x10 of the byte 11 before the UID. Offsets below 11 count as not
            // female.
            bool female = entry.Offset >= 11 && (save[entry.Offset - 11] & 0x10) != 0;
            if (femaleByUid.TryGetValue(entry.Uid, out bool previous) && previous != female)
                conflicted.Add(entry.Uid);
            else
                femaleByUid[entry.Uid] = female;
        }

        foreach (uint uid in conflicted)
            femaleByUid.Remove(uid);

        return new PersonIndexTable(byRow, femaleByUid, rowLimit);

        void fold(int at, uint uid, long offset)
        {
            if (firstUid[at] == 0)
            {
                firstUid[at] = uid;
                firstOffset[at] = offset;
                return;
            }

            if (firstUid[at] != uid)
            {
                ambiguous ??= [];

                if (!ambiguous.TryGetValue(at, out Dictionary<uint, long>? candidates))
                    ambiguous[at] = candidates = new Dictionary<uint, long>(2) { [firstUid[at]] = firstOffset[at] };

                candidates.TryAdd(uid, offset);
            }
        }
    }

    private readonly record struct Sweep(uint[] FirstUid, long[] FirstOffset, Dictionary<int, Dictionary<uint, long>>? Ambiguous);

    /// <summary>
    /// One sweep over a byte range of the save's reference records, building the same
    /// partial tables either way <see cref="Build"/> splits the work.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Sweep SweepRange(
        MappedFile save, long from, long to, int rowLimit,
        int[] anchorRows, uint[] anchorUids, uint[]? bracketLow, uint[]? bracketHigh)
    {
        var firstUid = new uint[rowLimit + 1];
        var firstOffset = new long[rowLimit + 1];
        Dictionary<int, Dictionary<uint, long>>? ambiguous = null;

        for (long offset = from; offset < to; offset++)
        {
            // The loop's offset++ then steps past a returned candidate.
            offset = NextCandidate(save, offset, to, rowLimit);

            if (offset >= to)
                break;

            uint row = save.U32(offset - 4);

            if (row < 1 || row > rowLimit)
                continue;

            uint uid = save.U32(offset);

            if (!IsPersonUid(uid))
                continue;

            uint low, high;

            if (bracketLow is not null)
            {
                low = bracketLow[row];
                high = bracketHigh![row];
            }
            else
            {
                (low, high) = Bracket(anchorRows, anchorUids, (int)row);
            }

            if (uid < low || uid > high)
                continue;

            int at = (int)row;

            if (firstUid[at] == 0)
            {
                firstUid[at] = uid;
                firstOffset[at] = offset;
            }
            else if (firstUid[at] != uid)
            {
                // Two UIDs for one position: keep each distinct UID's first offset.
                ambiguous ??= [];

                if (!ambiguous.TryGetValue(at, out Dictionary<uint, long>? candidates))
                    ambiguous[at] = candidates = new Dictionary<uint, long> { [firstUid[at]] = firstOffset[at] };

                candidates.TryAdd(uid, offset);
            }
        }

        return new(firstUid, firstOffset, ambiguous);
    }

    /// <summary>
    /// Advances to the next offset whose preceding four bytes could be a row of a reference
    /// record, checking 16 offsets at a time where the hardware allows it.
    /// </summary>
    /// <remarks>
    /// Without hardware acceleration the offset is returned unchanged, leaving every offset
    /// to the caller's own checks.
    /// </remarks>
    private static long NextCandidate(MappedFile save, long from, long to, int rowLimit)
    {
        long at = from;

        if (!Vector128.IsHardwareAccelerated)
            return at;

        // A row passes only with the byte at -1 zero and the byte at -2 at most rowLimit >> 16.
        // With rowLimit at most 4_000_000 (0x3D0900), that byte is at most 0x3D. This admits every
        // row 1..rowLimit and more, and the caller checks the row exactly.
        Vector128<byte> rowMaxHigh = Vector128.Create((byte)(rowLimit >> 16));

        // Offsets from save.Length - 18 up to to are not filtered. The loop is skipped for them,
        // so each is returned unchanged for the caller's own checks.
        long scanLimit = Math.Min(to, save.Length - 18);

        while (at < scanLimit)
        {
            int span = (int)Math.Min(AnchorReach, scanLimit - at);
            // The slice starts 4 bytes before at so the row bytes come first. The last load starts
            // at i + 7 with i at most span - 1, so it reaches i + 22, hence span + 22 bytes. With
            // at below save.Length - 18, the slice ends within the file.
            ref byte basePtr = ref MemoryMarshal.GetReference(save.Slice(at - 4, span + 22));

            for (int i = 0; i < span; i += Vector128<byte>.Count)
            {
                // Offsets are relative to at + i, read little-endian as the comparisons assume.
                // bHigh, bMid and bLow are the bytes at -4, -3 and -2, and lenHigh is the byte at
                // -1, all from the row. lenMid, lenLow and lenCount are the UID's bytes at +1, +2
                // and +3.
                Vector128<byte> bHigh = Vector128.LoadUnsafe(in basePtr, (nuint)i);
                Vector128<byte> bMid = Vector128.LoadUnsafe(in basePtr, (nuint)(i + 1));
                Vector128<byte> bLow = Vector128.LoadUnsafe(in basePtr, (nuint)(i + 2));
                Vector128<byte> lenHigh = Vector128.LoadUnsafe(in basePtr, (nuint)(i + 3));
                Vector128<byte> lenMid = Vector128.LoadUnsafe(in basePtr, (nuint)(i + 5));
                Vector128<byte> lenLow = Vector128.LoadUnsafe(in basePtr, (nuint)(i + 6));
                Vector128<byte> lenCount = Vector128.LoadUnsafe(in basePtr, (nuint)(i + 7));

                Vector128<byte> zero = Vector128<byte>.Zero;

                Vector128<byte> rowCandidate =
                    Vector128.Equals(lenHigh, zero) &
                    Vector128.LessThanOrEqual(bLow, rowMaxHigh) &
                    ~(Vector128.Equals(bHigh, zero) & Vector128.Equals(bMid, zero) & Vector128.Equals(bLow, zero));

                // The UID's three upper bytes must not all be zero. Its top byte must be at most
                // 0x3b or within 0x77..0x80, the top bytes of 1_000_000_000 (0x3B9ACA00),
                // 2_000_000_000 (0x77359400) and 2_150_000_000 (0x80266A80). This admits more than
                // IsPersonUid, which the caller applies.
                Vector128<byte> lenCandidate =
                    ~(Vector128.Equals(lenMid, zero) &
                      Vector128.Equals(lenLow, zero) &
                      Vector128.Equals(lenCount, zero)) &
                    (Vector128.LessThanOrEqual(lenCount, Vector128.Create((byte)0x3b)) |
                     (Vector128.GreaterThanOrEqual(lenCount, Vector128.Create((byte)0x77)) &
                      Vector128.LessThanOrEqual(lenCount, Vector128.Create((byte)0x80))));

                Vector128<byte> candidate = rowCandidate & lenCandidate;

                if (candidate != Vector128<byte>.Zero)
                {
                    // A matching lane is all ones, so its top bit marks it, and the lowest set bit
                    // is the earliest offset.
                    int bit = BitOperations.TrailingZeroCount(candidate.ExtractMostSignificantBits());

                    // The final vector can run past span. Lanes beyond it are not returned from
                    // this chunk.
                    if (i + bit < span)
                        return at + i + bit;
                }
            }

            at += span;
        }

        return at;
    }

    /// <summary>
    /// UIDs per 1-based position from records that follow a <c>04 00 00 00</c> marker and
    /// store their UID twice.
    /// </summary>
    /// <remarks>
    /// Positions claimed by two different UIDs are dropped.
    /// </remarks>
    private static Dictionary<int, uint> ScanStrict(MappedFile save)
    {
        var uidByRow = new Dictionary<int, uint>();
        var conflicted = new HashSet<int>();

        ReadOnlySpan<byte> pattern = [0x04, 0x00, 0x00, 0x00];

        foreach (MappedFile.FileWindow window in save.Windows(AnchorReach))
        {
            ReadOnlySpan<byte> span = window.Bytes.Span;

            for (int from = 0; from < window.ScanLength;)
            {
                int i = span[from..].IndexOf(pattern);

                if (i < 0)
                    break;

                int found = from + i;
                from = found + 1;

                if (found >= window.ScanLength)
                    break;

                long offset = window.Start + found + 8;

                // Offsets only grow, so once one leaves no room for both UID reads, no later match
                // can.
                if (offset >= save.Length - 12)
                    break;

                uint uid = save.U32(offset);

                if (!IsPersonUid(uid) || save.U32(offset + 4) != uid)
                    continue;

                uint row = save.U32(offset - 4);

                // Matches CeilingRowLimit, since rowLimit is derived from these rows later.
                if (row < 1 || row > CeilingRowLimit)
                    continue;

                // A row seen twice with the same UID stays. One seen with two UIDs is removed at
                // the end, first claim included.
                if (uidByRow.TryGetValue((int)row, out uint seen))
                {
                    if (seen != uid)
                        conflicted.Add((int)row);
                }
                else
                {
                    uidByRow[(int)row] = uid;
                }
            }
        }

        foreach (int row in conflicted)
            uidByRow.Remove(row);

        return uidByRow;
    }

    /// <summary>
    /// Rows a UID's own record places it at directly, kept out of <paramref name="table"/> when two UIDs claim a row.
    /// </summary>
    /// <remarks>
    /// Looks for records after a <c>04</c> or <c>05</c> marker that store their UID twice and
    /// follow a record of their own row, as checked by <see cref="AfterItsOwnRecord"/>.
    /// </remarks>
    private static void ApplyOwnRows(MappedFile save, Dictionary<int, uint> table, int rowLimit)
    {
        long limit = save.Length - 16;

        Dictionary<int, uint>? additions = null;
        HashSet<int>? disputed = null;

        for (byte marker = 4; marker <= 5; marker++)
        {
            ReadOnlySpan<byte> pattern = [marker, 0, 0, 0];

            foreach (MappedFile.FileWindow window in save.Windows(AnchorReach))
            {
                ReadOnlySpan<byte> span = window.Bytes.Span;

                for (int from = 0; from < window.ScanLength;)
                {
                    int i = span[from..].IndexOf(pattern);

                    if (i < 0)
                        break;

                    int found = from + i;
                    from = found + 1;

                    if (found >= window.ScanLength)
                        break;

                    long offset = window.Start + found;

                    if (offset > limit)
                        break;

                    uint row = save.U32(offset + 4);

                    if (row < 1 || row > rowLimit)
                        continue;

                    uint uid = save.U32(offset + 8);

                    if (!IsPersonUid(uid) || save.U32(offset + 12) != uid)
                        continue;

                    if (table.TryGetValue((int)row, out uint existing) && existing == uid)
                        continue;

                    if (!AfterItsOwnRecord(save, (int)row, offset))
                        continue;

                    additions ??= new Dictionary<int, uint>();

                    // Both markers feed one set, so a 04 and a 05 record naming different UIDs
                    // dispute the row.
                    if (additions.TryGetValue((int)row, out uint seen))
                    {
                        if (seen != uid)
                            (disputed ??= []).Add((int)row);
                    }
                    else
                    {
                        additions[(int)row] = uid;
                    }
                }
            }
        }

        if (additions is null)
            return;

        foreach ((int row, uint uid) in additions)
        {
            if (disputed is not null && disputed.Contains(row))
                continue;

            // An undisputed addition overrides whatever the sweep put at that row.
            table[row] = uid;
        }
    }

    /// <summary>
    /// True if a record of <paramref name="row"/> with the expected shape sits between
    /// <see cref="OwnRowNearest"/> and <see cref="OwnRowFurthest"/> bytes before
    /// <paramref name="anchorAt"/>.
    /// </summary>
    /// <remarks>
    /// The record's key byte must be 2, or 3 with a byte 125 past it in 0x8c..0xdc; the value
    /// before it must lie just below a person UID; and its width and the two counts after it
    /// must lie in plausible ranges.
    /// </remarks>
    private static bool AfterItsOwnRecord(MappedFile save, int row, long anchorAt)
    {
        Span<byte> rowBytes = stackalloc byte[4];
        // The earlier record stores the row 0-based, so row - 1 is searched for.
        BitConverter.TryWriteBytes(rowBytes, (uint)(row - 1));

        // The 15 turns marker bounds into rowAt bounds (marker = rowAt + 15). Example: anchorAt
        // 10_000 searches rowAt 1_793..9_857, which is markers 1_808..9_872.
        long scanFrom = Math.Max(0, anchorAt - OwnRowFurthest - 15);
        long scanTo = anchorAt - OwnRowNearest - 15;

        if (scanTo < scanFrom)
            return false;

        // The extra 4 bytes let a match starting at scanTo be read whole.
        ReadOnlySpan<byte> view = save.Slice(scanFrom, (int)(scanTo - scanFrom) + 4);
        int start = 0;

        while (true)
        {
            int i = view[start..].IndexOf(rowBytes);

            if (i < 0)
                return false;

            long rowAt = scanFrom + start + i;
            long marker = rowAt + 15;
            // Stepping by one keeps overlapping matches in view.
            start += i + 1;

            byte key = save[marker - 3];

            if (key != 2 && !(key == 3 && marker + 126 <= save.Length &&
                save[marker + 125] is >= 0x8c and <= 0xdc))
                continue;

            // This keeps reads up to marker + 7 in the file. The value at marker - 11, plus one,
            // must be a person UID.
            if (marker + 8 > save.Length || !IsPersonUid(save.U32(marker - 11) + 1))
                continue;

            uint recordWidth = save.U16(marker);
            uint wage = save.U16(marker + 4);

            if (recordWidth is > 12000 or 0 || wage is > 200 or 0 || save.U16(marker + 6) < wage || save.U16(marker + 6) > 200)
                continue;

            return true;
        }
    }

    private static bool StrictlyIncreasing(int[] values)
    {
        for (int i = 1; i < values.Length; i++)
        {
            if (values[i] <= values[i - 1])
                return false;
        }

        return true;
    }

    /// <summary>The id bracket around a row, from the anchors adjacent to it.</summary>
    private static (uint Low, uint High) Bracket(int[] rows, uint[] uids, int row)
    {
        int at = Array.BinarySearch(rows, row);
        if (at < 0)
            at = ~at;

        uint low = at > 0 ? uids[at - 1] : 0;
        uint high = at < uids.Length ? uids[at] : 2_150_000_000u;
        return (low, high);
    }

    /// <summary>The id bracket around a row, from the rows adjacent to it.</summary>
    private static (uint Low, uint High) Neighbours(int[] backbone, Dictionary<int, (uint Uid, long Offset)> table, int row)
    {
        int at = Array.BinarySearch(backbone, row);
        if (at < 0)
            at = ~at;

        uint low = at > 0 ? table[backbone[at - 1]].Uid : 0;
        uint high = at < backbone.Length ? table[backbone[at]].Uid : 2_150_000_000u;
        return (low, high);
    }
}
