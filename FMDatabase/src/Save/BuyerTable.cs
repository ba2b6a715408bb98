namespace FMDatabase.Save;

/// <summary>
/// Maps table rows to person identifiers. The mapping is rebuilt from position/identifier pairs found in a
/// decompressed save. Pairs that lie close together in the file form a group, and each group keeps its longest
/// run of rising rows. The run that agrees most with the strictly framed pairs wins.
/// </summary>
public sealed class BuyerTable
{
    // Pairs further apart than this in the file start a new group.
    private const int MaxGap = 20_000;

    /// <summary>
    /// Build passes this to Windows, and each scan stops TripleLength + 1 bytes short of its span's
    /// end.
    /// </summary>
    private const int TripleLength = 12;

    private readonly Dictionary<int, uint> _uidByRow;
    private readonly Dictionary<uint, int> _rowByUid;

    private BuyerTable(Dictionary<int, uint> uidByRow, Dictionary<uint, int> rowByUid, int gaplessFrom, int gaplessTo)
    {
        _uidByRow = uidByRow;
        _rowByUid = rowByUid;
        GaplessFrom = gaplessFrom;
        GaplessTo = gaplessTo;
    }

    /// <summary>The number of rows the table answers for.</summary>
    public int Count => _uidByRow.Count;

    /// <summary>The start of the longest stretch of rows, ending at <see cref="GaplessTo"/>, in which consecutive
    /// known rows lie no more than the bridge gap plus one apart.</summary>
    public int GaplessFrom { get; }

    public int GaplessTo { get; }

    /// <summary>
    /// Null for any row the chosen run does not cover, including rows inside the gapless stretch
    /// that it skips.
    /// </summary>
    public uint? Uid(int row) => _uidByRow.TryGetValue(row, out uint uid) ? uid : null;

    /// <summary>
    /// When one identifier appears at several rows, this gives the lowest of them.
    /// </summary>
    public int? Row(uint uid) => _rowByUid.TryGetValue(uid, out int row) ? row : null;

    /// <summary>Every row in the gapless stretch that the table answers for, in row order.</summary>
    public IEnumerable<(int Row, uint Uid)> Rows()
    {
        // An empty table has GaplessFrom 1 and GaplessTo 0, so nothing is yielded.
        for (int row = GaplessFrom; row <= GaplessTo; row++)
        {
            if (_uidByRow.TryGetValue(row, out uint uid))
            {
                yield return (row, uid);
            }
        }
    }

    // Person identifiers lie in two ranges: a thousand up to a billion, and two billion up to 2.15 billion.
    private static bool IsPersonUid(uint v) => v is >= 1000 and < 1_000_000_000 or >= 2_000_000_000 and < 2_150_000_000;

    /// <summary>Whether a pair could stand for a row: a person's identifier under a row between 1 and
    /// 400,000.</summary>
    public static bool IsCandidate(uint row, uint uid) => IsPersonUid(uid) && row is >= 1 and <= 400_000;

    /// <summary>Whether a pair at an offset is preceded by the person type word and lies clear of the end of
    /// the save.</summary>
    public static bool IsStrict(long offset, uint prefix, long saveLength) =>
        offset >= 4 && offset + 4 < saveLength - 12 && prefix == 4;

    /// <summary>Decides the table from candidate pairs that have already been scanned.</summary>
    public static BuyerTable FromCandidates(
        IReadOnlyList<long> offsets,
        IReadOnlyList<int> rows,
        IReadOnlyList<uint> uids,
        IReadOnlyList<bool> strict,
        int bridgeGap = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bridgeGap);
        // The four lists are parallel: entry i of each describes one pair. Offsets should rise, as
        // Build collects them, because groups are cut between neighbouring entries.
        if (rows.Count != offsets.Count || uids.Count != offsets.Count || strict.Count != offsets.Count)
        {
            throw new ArgumentException("the candidate lists must be the same length.");
        }

        return Decide(offsets, rows, uids, StrictSeed(rows, uids, strict), bridgeGap);
    }

    /// <summary>
    /// Builds the table from a save <paramref name="save"/>. One pass over the file collects the candidate
    /// pairs, and then the table is decided from them.
    /// </summary>
    public static BuyerTable Build(MappedFile save, int bridgeGap = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bridgeGap);
        ArgumentNullException.ThrowIfNull(save);

        List<long> offsets = [];
        List<int> rows = [];
        List<uint> uids = [];
        List<bool> strict = [];
        foreach (MappedFile.FileWindow window in save.Windows(TripleLength))
        {
            ReadOnlySpan<byte> span = window.Bytes.Span;
            // The scan ends at ScanLength, and never comes nearer than TripleLength + 1 bytes to
            // the span's end.
            int last = Math.Min(window.ScanLength - 1, span.Length - TripleLength - 1);
            for (int i = 0; i <= last; i++)
            {
                // Next moves to the next match at or after i. A negative result means none remain
                // up to last.
                i = RepeatedU32Scan.Next(span, i, last);
                if (i < 0)
                {
                    break;
                }

                long at = window.Start + i;
                uint uid = save.U32(at + 4);
                if (!IsPersonUid(uid))
                {
                    continue;
                }

                // The record is position then identifier, so the word past the position is 4.
                uint row = save.U32(at);
                if (row is < 1 or > 400_000)
                {
                    continue;
                }

                offsets.Add(at);
                rows.Add((int)row);
                uids.Add(uid);
                // A pair in the first four bytes has no prefix word, and passing 0 makes it
                // non-strict.
                strict.Add(IsStrict(at, at >= 4 ? save.U32(at - 4) : 0, save.Length));
            }
        }

        return Decide(offsets, rows, uids, StrictSeed(rows, uids, strict), bridgeGap);
    }

    // Groups break where two pairs are more than MaxGap bytes apart.
    private static BuyerTable Decide(
        IReadOnlyList<long> offsets,
        IReadOnlyList<int> rows,
        IReadOnlyList<uint> uids,
        Dictionary<int, uint> seed,
        int bridgeGap)
    {
        List<int> bestChain = [];
        int bestScore = -1;
        int windowStart = 0;
        // end runs one past the last pair, so the final group is always judged. With no pairs the
        // loop never runs and the table is empty.
        for (int end = 1; end <= offsets.Count; end++)
        {
            if (end < offsets.Count && offsets[end] - offsets[end - 1] <= MaxGap)
            {
                continue;
            }

            List<int> chain = LongestIncreasing(rows, windowStart, end);
            int score = chain.Count(k => seed.TryGetValue(rows[k], out uint uid) && uid == uids[k]);
            // bestScore starts at -1, so the first group is taken even with no agreement. A tie on
            // score goes to the longer run, and a full tie keeps the earlier group.
            if (score > bestScore || (score == bestScore && chain.Count > bestChain.Count))
            {
                bestChain = chain;
                bestScore = score;
            }

            windowStart = end;
        }

        Dictionary<int, uint> uidByRow = new(bestChain.Count);
        Dictionary<uint, int> rowByUid = new(bestChain.Count);
        foreach (int i in bestChain)
        {
            // Rows rise strictly along the run, so each row is written once.
            uidByRow[rows[i]] = uids[i];
            // TryAdd keeps the first row for an identifier seen more than once, which is also the
            // lowest.
            rowByUid.TryAdd(uids[i], rows[i]);
        }

        // The widest stretch between gaps of at most the bridge.
        int[] touched = uidByRow.Keys.Order().ToArray();
        int run = touched.Length > 0 ? 1 : 0;
        int best = run;
        int bestEnd = touched.Length > 0 ? touched[0] : 0;
        for (int i = 1; i < touched.Length; i++)
        {
            // run counts the rows spanned, gaps included. With rows 5, 6, 8 and a bridge of 1, run
            // goes 1, 2, 4 and the stretch is 5 to 8. With a bridge of 0 it resets at 8 and the
            // stretch is 5 to 6.
            run = touched[i] - touched[i - 1] <= bridgeGap + 1 ? run + touched[i] - touched[i - 1] : 1;
            // Strictly greater, so among equal stretches the lowest one is kept.
            if (run > best)
            {
                best = run;
                bestEnd = touched[i];
            }
        }

        // With no rows, best and bestEnd are both 0, which gives the empty stretch 1 to 0.
        return new BuyerTable(uidByRow, rowByUid, bestEnd - best + 1, bestEnd);
    }

    // One identifier per row from the strict pairs; a row that strict pairs give different identifiers for
    // is dropped.
    private static Dictionary<int, uint> StrictSeed(
        IReadOnlyList<int> candidateRows, IReadOnlyList<uint> candidateUids, IReadOnlyList<bool> strict)
    {
        Dictionary<int, uint> seed = [];
        HashSet<int> contested = [];
        for (int i = 0; i < candidateRows.Count; i++)
        {
            if (!strict[i])
            {
                continue;
            }

            int row = candidateRows[i];
            uint uid = candidateUids[i];
            // The first disagreement marks the row and the entry is not overwritten. The removal
            // below drops the row whatever later pairs say.
            if (seed.TryGetValue(row, out uint existing) && existing != uid)
            {
                contested.Add(row);
            }
            else
            {
                seed[row] = uid;
            }
        }

        foreach (int row in contested)
        {
            seed.Remove(row);
        }

        return seed;
    }

    // The longest run of pairs ordered by strictly rising row.
    private static List<int> LongestIncreasing(IReadOnlyList<int> values, int start, int end)
    {
        // tails[k] holds the index of the smallest row ending a rising run of length k + 1.
        // previous links each index, counted from start, to the one before it in its run.
        List<int> tails = [];
        int[] previous = new int[end - start];
        Array.Fill(previous, -1);
        for (int at = start; at < end; at++)
        {
            int low = 0;
            int high = tails.Count;
            while (low < high)
            {
                int mid = (low + high) / 2;
                // This is a lower-bound search, so an equal row replaces a tail rather than
                // extending it, and the run stays strictly rising. Rows 3, 1, 2, 2, 5 give the run
                // 1, 2, 5, using the second 2.
                if (values[tails[mid]] < values[at])
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            if (low > 0)
            {
                previous[at - start] = tails[low - 1];
            }

            if (low == tails.Count)
            {
                tails.Add(at);
            }
            else
            {
                tails[low] = at;
            }
        }

        List<int> chain = [];
        // An empty range gives an empty run.
        int cursor = tails.Count == 0 ? -1 : tails[^1];
        while (cursor >= 0)
        {
            chain.Add(cursor);
            cursor = previous[cursor - start];
        }

        chain.Reverse();
        return chain;
    }
}
