/*
 * Decodes a save's league history from two container entries: a table of fixed 24-byte season
 * rows, and a set of lists whose delta-encoded byte offsets select rows. Parse checks both headers
 * and builds a SaveLeagueSeason for each row. It then turns each list into row indices and finds
 * the leading lists that chain into one contiguous row run; the latest EndYear in that run, plus
 * one, becomes FirstCareerYear. NameLists then gives each list a candidate uint. It caps each
 * ordinal's candidates by how many lists use that ordinal, names leading lists where a forward and
 * a backward increasing chain agree, and fills later lists only when exactly one unused,
 * undisputed candidate remains.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FMDatabase.Save
{
    /// <summary>
    /// Position is stored zero-based and shifted by one in Row. Played is null when its byte holds
    /// 255, and Points is the only signed field.
    /// </summary>
    public sealed record SaveLeagueSeason(int EndYear, int CompetitionOrdinal, int Stage, int Position, int Teams, int? Played, int Won, int Drawn, int Lost, int GoalsFor, int GoalsAgainst, int Points);

    /// <summary>
    /// Lists holds row indices into Seasons. OriginalLists is how many leading lists form the
    /// contiguous run. FirstCareerYear is one past the latest EndYear in that run, or 1 when there
    /// are no lists.
    /// </summary>
    public sealed record SaveLeagueHistory(IReadOnlyList<SaveLeagueSeason> Seasons, IReadOnlyList<int[]> Lists, int OriginalLists, int FirstCareerYear);

    public static class SaveLeagueHistoryReader
    {
        public const string RowsEntry = "tc_league_history_dt";
        public const string ListsEntry = "tc_league_history_ls";
        /// <summary>
        /// Rows start after an 8-byte header, of which only the first six bytes are compared. The
        /// lists header is 16 bytes and carries the list count in its last four.
        /// </summary>
        private const int RowsHeader = 8;
        private const int RowLength = 24;
        private const int ListsHeader = 16;

        private static ReadOnlySpan<byte> RowsMagic => new byte[] { 3, 1, 116, 109, 99, 46 };

        private static ReadOnlySpan<byte> ListsMagic => new byte[] { 3, 1, 116, 97, 100, 46 };

        public static SaveLeagueHistory Read(SaveContainer.Image image)
        {
            ArgumentNullException.ThrowIfNull(image);
            return Parse(SaveContainer.ReadEntry(image, RowsEntry), SaveContainer.ReadEntry(image, ListsEntry));
        }

        /// <summary>
        /// Throws InvalidDataException on a bad header, a rows entry that is not whole rows, a list
        /// running past the entry, or a pointer that is not a row start. An empty rows table is
        /// accepted, but then any list item fails the pointer check.
        /// </summary>
        public static SaveLeagueHistory Parse(ReadOnlySpan<byte> rows, ReadOnlySpan<byte> lists)
        {
            if (rows.Length < RowsHeader || !rows.Slice(0, RowsMagic.Length).SequenceEqual(RowsMagic) || (rows.Length - RowsHeader) % RowLength != 0)
            {
                throw new InvalidDataException($"{RowsEntry} is not a header and whole {RowLength}-byte rows.");
            }
            if (lists.Length < ListsHeader || !lists.Slice(0, ListsMagic.Length).SequenceEqual(ListsMagic))
            {
                throw new InvalidDataException($"{ListsEntry} does not start with the known header.");
            }

            // For example, a 56-byte rows entry gives (56 - 8) / 24 = 2 rows.
            int rowCount = (rows.Length - RowsHeader) / RowLength;
            var seasons = new SaveLeagueSeason[rowCount];
            for (int row = 0; row < rowCount; row++)
            {
                seasons[row] = Row(rows.Slice(RowsHeader + row * RowLength, RowLength));
            }

            // The count comes from header bytes 12 to 15. Lists follow back to back from byte 16,
            // each a 4-byte length and then that many 4-byte values.
            int listCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(lists.Slice(12));
            var parsedLists = new List<int[]>(listCount);
            int offset = ListsHeader;
            for (int list = 0; list < listCount; list++)
            {
                if (offset + 4 > lists.Length)
                {
                    throw new InvalidDataException($"{ListsEntry} ends inside list {list}.");
                }
                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(lists.Slice(offset));
                offset += 4;
                // The bound is computed in long so 4 * length cannot overflow. A stored length of
                // 2^31 or more reads back as negative and is rejected.
                if (length < 0 || offset + 4L * length > lists.Length)
                {
                    throw new InvalidDataException($"{ListsEntry} list {list} runs past the entry.");
                }
                var items = new int[length];
                long previous = 0L;
                for (int item = 0; item < length; item++)
                {
                    long raw = BinaryPrimitives.ReadUInt32LittleEndian(lists.Slice(offset + 4 * item));
                    // A later entry is added to the offset before it. For example, raw 48 then
                    // 24 gives byte offsets 48 and 72, rows 2 and 3.
                    long pointer = item == 0 ? raw : raw + previous;
                    previous = pointer;
                    // Pointers count from the first row, not from the entry start, so pointer 0 is
                    // row 0. A valid pointer is a multiple of 24 below rowCount * 24.
                    if (pointer % RowLength != 0L || pointer / RowLength >= rowCount)
                    {
                        throw new InvalidDataException($"{ListsEntry} list {list} points at {pointer}, not a row.");
                    }
                    items[item] = (int)(pointer / RowLength);
                }
                offset += 4 * length;
                parsedLists.Add(items);
            }

            // This starts by assuming every list is original, and the loop lowers it to the index
            // of the first list that does not start right after the previous run's end. For
            // example, [0,1,2], [3,4], [7] reaches run end 4 after list 1; list 2 breaks the run,
            // so OriginalLists is 2.
            int originalLists = parsedLists.Count;
            int lastOriginalRow = parsedLists.Count > 0 ? RunEnd(parsedLists[0]) : -1;
            for (int list = 1; list < parsedLists.Count; list++)
            {
                if (parsedLists[list].Length == 0 || parsedLists[list][0] != lastOriginalRow + 1)
                {
                    originalLists = list;
                    break;
                }
                lastOriginalRow = RunEnd(parsedLists[list]);
            }

            // Rows 0 through lastOriginalRow are all scanned, including rows that no list points
            // at.
            int lastOriginalYear = 0;
            for (int row = 0; row <= lastOriginalRow && row < rowCount; row++)
            {
                lastOriginalYear = Math.Max(lastOriginalYear, seasons[row].EndYear);
            }

            return new SaveLeagueHistory(seasons, parsedLists, originalLists, lastOriginalYear + 1);
        }

        /// <summary>
        /// Returns the last value of the consecutive ascending prefix, so [4,5,6,9] gives 6. An
        /// empty list gives -1, so a following list would have to start at row 0.
        /// </summary>
        private static int RunEnd(int[] list)
        {
            if (list.Length == 0)
            {
                return -1;
            }
            int end = list[0];
            for (int i = 1; i < list.Length && list[i] == end + 1; i++)
            {
                end = list[i];
            }
            return end;
        }

        /// <summary>
        /// Multibyte fields are little-endian, and bytes 7 to 11 and 13 are not read.
        /// </summary>
        private static SaveLeagueSeason Row(ReadOnlySpan<byte> r)
        {
            byte played = r[12];
            return new SaveLeagueSeason(
                BinaryPrimitives.ReadUInt16LittleEndian(r),
                BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(2)),
                r[6],
                r[4] + 1,
                r[5],
                played != 255 ? played : null,
                r[14],
                r[15],
                BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(16)),
                BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(18)),
                BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(20)),
                BinaryPrimitives.ReadInt16LittleEndian(r.Slice(22)));
        }

        /// <summary>
        /// candidatesByOrdinal maps a competition ordinal to its candidate names in order. The
        /// result has one slot per list, and a slot is null where no name could be settled.
        /// </summary>
        public static uint?[] NameLists(SaveLeagueHistory history, IReadOnlyDictionary<int, IReadOnlyList<uint>> candidatesByOrdinal)
        {
            ArgumentNullException.ThrowIfNull(history);
            ArgumentNullException.ThrowIfNull(candidatesByOrdinal);

            // Only seasons ending in or after FirstCareerYear count, which is the same filter
            // Allowed applies.
            var listsByOrdinal = new Dictionary<int, HashSet<int>>();
            for (int list = 0; list < history.Lists.Count; list++)
            {
                foreach (int row in history.Lists[list])
                {
                    SaveLeagueSeason season = history.Seasons[row];
                    if (season.EndYear >= history.FirstCareerYear && candidatesByOrdinal.ContainsKey(season.CompetitionOrdinal))
                    {
                        if (!listsByOrdinal.TryGetValue(season.CompetitionOrdinal, out HashSet<int> found))
                        {
                            listsByOrdinal[season.CompetitionOrdinal] = found = new HashSet<int>();
                        }
                        found.Add(list);
                    }
                }
            }

            // Each ordinal keeps just its first n candidates, where n is the number of distinct
            // lists holding a qualifying season of that ordinal. An ordinal that no list uses gets
            // an empty set.
            var limited = new Dictionary<int, IReadOnlyCollection<uint>>();
            foreach (var (ordinal, candidates) in candidatesByOrdinal)
            {
                int used = listsByOrdinal.TryGetValue(ordinal, out HashSet<int> found) ? found.Count : 0;
                limited[ordinal] = candidates.Take(Math.Min(used, candidates.Count)).ToHashSet();
            }
            return Name(history, limited);
        }

        private static uint?[] Name(SaveLeagueHistory history, IReadOnlyDictionary<int, IReadOnlyCollection<uint>> candidatesByOrdinal)
        {
            var names = new uint?[history.Lists.Count];
            // Only the first OriginalLists lists go through the chain passes; the rest are named
            // by elimination below.
            var allowed = new HashSet<uint>[history.OriginalLists];
            for (int list = 0; list < history.OriginalLists; list++)
            {
                allowed[list] = Allowed(history, list, candidatesByOrdinal);
            }
            // Both passes look for the longest assignment whose names strictly increase with list
            // index, one built from the front and one from the back. Where several such chains
            // exist, they can differ: allowed {5},{3,7},{6} gives forward null,3,6 and backward
            // 5,7,null.
            uint?[] forward = Chain(allowed, true);
            uint?[] backward = Chain(allowed, false);

            var taken = new HashSet<uint>();
            var uncertain = new HashSet<uint>();
            for (int list = 0; list < history.OriginalLists; list++)
            {
                // A name is settled only when both passes agree. Every name either pass proposed
                // for an unsettled list is marked uncertain and kept away from the later lists.
                if (forward[list] is uint name && backward[list] == name)
                {
                    names[list] = name;
                    taken.Add(name);
                    continue;
                }
                if (forward[list] is uint first)
                {
                    uncertain.Add(first);
                }
                if (backward[list] is uint second)
                {
                    uncertain.Add(second);
                }
            }

            // Later lists with no qualifying season get a null set and are dropped here, so their
            // slots stay null.
            var open = Enumerable.Range(history.OriginalLists, history.Lists.Count - history.OriginalLists)
                .Select(list => (List: list, Candidates: Allowed(history, list, candidatesByOrdinal)))
                .Where(x => x.Candidates != null)
                .ToList();

            // Rounds repeat while some list was named. A list with two or more free names waits,
            // because naming another list may take one of them, while a list with none is dropped
            // for good.
            bool progress = true;
            while (progress && open.Count > 0)
            {
                progress = false;
                foreach (var (list, candidates) in open.ToList())
                {
                    // Take(2) is enough to tell zero, one or several free names apart. Looping
                    // over a copy lets open shrink mid-pass, and taken updates at once, so a name
                    // given earlier in a pass is already unavailable to lists after it.
                    List<uint> free = candidates.Where(c => !taken.Contains(c) && !uncertain.Contains(c)).Take(2).ToList();
                    if (free.Count == 1)
                    {
                        names[list] = free[0];
                        taken.Add(free[0]);
                        open.RemoveAll(x => x.List == list);
                        progress = true;
                    }
                    else if (free.Count == 0)
                    {
                        open.RemoveAll(x => x.List == list);
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Builds a patience-sort longest strictly increasing subsequence over the lists, with each
        /// list contributing at most one of its names. Descending mode walks the lists from last to
        /// first with negated names, so the chain it returns still increases with list index. Null
        /// or empty sets are skipped and stay null in the result.
        /// </summary>
        private static uint?[] Chain(HashSet<uint>[] allowed, bool ascending)
        {
            int count = allowed.Length;
            var tails = new List<long>();
            var tailNodes = new List<int>();
            var nodeLists = new List<int>();
            var nodeNames = new List<uint>();
            var nodeParents = new List<int>();
            var placements = new List<(int Position, long Sort, uint Name)>();

            for (int i = 0; i < count; i++)
            {
                int list = ascending ? i : count - 1 - i;
                HashSet<uint> candidates = allowed[list];
                if (candidates != null && candidates.Count > 0)
                {
                    placements.Clear();
                    foreach (uint name in candidates)
                    {
                        long sort = ascending ? name : -name;
                        int low = 0;
                        // This is a lower-bound search: low ends at the first tail not below sort,
                        // so an equal value never extends a chain and the order stays strict.
                        int high = tails.Count;
                        while (low < high)
                        {
                            int mid = (low + high) / 2;
                            if (tails[mid] < sort)
                            {
                                low = mid + 1;
                            }
                            else
                            {
                                high = mid;
                            }
                        }
                        placements.Add((low, sort, name));
                    }

                    // Positions are worked from highest to lowest so a name's parent,
                    // tailNodes[position - 1], is still a node from an earlier list. Working
                    // upward could chain two names of the same list.
                    foreach (var group in placements.GroupBy(p => p.Position).OrderByDescending(g => g.Key))
                    {
                        // Of the names landing at one position, the one with the smallest sort
                        // value leaves the lowest tail.
                        var (position, sort, name) = group.MinBy(p => p.Sort);
                        // A node is recorded even when it does not replace a tail; such a node is
                        // simply never reached from the end.
                        int parent = position > 0 ? tailNodes[position - 1] : -1;
                        nodeLists.Add(list);
                        nodeNames.Add(name);
                        nodeParents.Add(parent);
                        int node = nodeLists.Count - 1;
                        if (position == tails.Count)
                        {
                            tails.Add(sort);
                            tailNodes.Add(node);
                        }
                        else if (sort < tails[position])
                        {
                            tails[position] = sort;
                            tailNodes[position] = node;
                        }
                    }
                }
            }

            var names = new uint?[count];
            // The last entry is the tail of the longest chain. Walking parents from it fills one
            // name for each list on the chain.
            int at = tailNodes.Count > 0 ? tailNodes[tailNodes.Count - 1] : -1;
            while (at >= 0)
            {
                names[nodeLists[at]] = nodeNames[at];
                at = nodeParents[at];
            }
            return names;
        }

        /// <summary>
        /// Returns the intersection of the candidate sets of every qualifying season in the list.
        /// The result is null when no season qualifies, unlike the empty set returned when the sets
        /// share nothing.
        /// </summary>
        private static HashSet<uint> Allowed(SaveLeagueHistory history, int list, IReadOnlyDictionary<int, IReadOnlyCollection<uint>> candidatesByOrdinal)
        {
            HashSet<uint> result = null;
            foreach (int row in history.Lists[list])
            {
                SaveLeagueSeason season = history.Seasons[row];
                if (season.EndYear >= history.FirstCareerYear && candidatesByOrdinal.TryGetValue(season.CompetitionOrdinal, out IReadOnlyCollection<uint> candidates))
                {
                    if (result == null)
                    {
                        result = new HashSet<uint>(candidates);
                    }
                    else
                    {
                        result.IntersectWith(candidates);
                    }
                }
            }
            return result;
        }
    }
}
