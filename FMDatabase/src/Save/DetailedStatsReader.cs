/*
 * Scans a memory-mapped save file for per-player statistic records and yields one
 * DetailedStatsPlayer per accepted run of them. DetectFormat first picks the record layout by
 * sampling marker bytes across the file. ReadRuns then groups plausible records into runs of
 * evenly spaced neighbours, ReadOwners looks for a person and team id in the header bytes just
 * before each run, and KeepRun discards doubtful single-record runs. For each kept run the lines
 * are decoded, FindAggregate picks the line whose minutes equal a sum of earlier lines, and
 * ReadTrailingBlock parses the position and recent-match block after the run. Runs, owners and
 * keep flags are parallel arrays indexed by run number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace FMDatabase.Save;

public static class DetailedStatsReader
{
    /// <summary>
    /// DetectFormat spaces its sample points by the file length divided by this, with a spacing of
    /// at least one byte.
    /// </summary>
    private const int DetectionProbes = 1024;
    /// <summary>
    /// FindAggregate compares a line with at most this many preceding lines, which caps the subset
    /// search at 64 masks.
    /// </summary>
    private const int LookBack = 6;
    /// <summary>
    /// Range of distances before a run's first record that HeaderCandidates tries for the owner
    /// header, nearest first.
    /// </summary>
    private const int MinHeaderBack = 17;
    private const int MaxHeaderBack = 48;
    /// <summary>
    /// Lower bound for the person id ceiling; Read raises any smaller limit to this value.
    /// </summary>
    private const int FloorPersonRow = 1_000_000;
    /// <summary>
    /// Team ids above this are rejected unless they equal uint.MaxValue.
    /// </summary>
    private const int MaxTeamCode = 200_000;
    /// <summary>
    /// Byte offsets of fields within a record, counted from its two-byte marker; minutes is a
    /// 16-bit value, the others here are single bytes.
    /// </summary>
    private const int OffMinutes = 4;
    private const int OffStarts = 6;
    private const int OffSubs = 7;
    private const int OffCountedAppearances = 8;
    private const int OffGoals = 9;
    private const int OffAssists = 10;
    private const int OffConceded = 11;
    private const int OffPenaltiesTaken = 12;
    private const int OffPenaltiesScored = 13;
    private const int OffPlayerOfTheMatch = 14;
    private const int OffRedCards = 15;
    private const int OffYellowCards = 16;
    private const int OffCleanSheets = 17;
    /// <summary>
    /// Number of three-byte recent-match entries; the block's count byte must equal this.
    /// </summary>
    private const int RingSlots = 16;
    /// <summary>
    /// How many bytes past a run's end ReadTrailingBlock tries as the start of the positions block.
    /// </summary>
    private const int MaxBlockSearch = 96;
    private const int MaxPositionEntries = 12;
    /// <summary>
    /// Largest difference SaveBlockCloses accepts between the summed save figures and the attempted
    /// count.
    /// </summary>
    private const int SaveBlockTolerance = 2;

    /// <summary>
    /// Because this is an iterator, the null check and all whole-file scans run only when
    /// enumeration starts, and again on every new enumeration.
    /// </summary>
    public static IEnumerable<DetailedStatsPlayer> Read(MappedFile save, int personRowLimit = FloorPersonRow)
    {
        ArgumentNullException.ThrowIfNull(save);
        var format = DetectFormat(save);
        // Runs are materialised because owners and keep flags are computed as arrays indexed by
        // run.
        var candidates = ReadRuns(save, format).ToArray();

        // A smaller limit is raised to the floor, so 5000 becomes 1,000,000.
        var maxPersonRow = (uint)Math.Max(personRowLimit, FloorPersonRow);
        var owners = ReadOwners(save, candidates, maxPersonRow);
        var keep = KeepRun(save, candidates, owners, format);

        for (var i = 0; i < candidates.Length; i++)
        {
            if (!keep[i])
            {
                continue;
            }
            var lines = candidates[i].Select(offset => ReadLine(save, offset)).ToArray();
            var (totals, window) = FindAggregate(lines);
            // The trailing block is searched from the first byte after the run's last record.
            var (positions, recentMatches) = ReadTrailingBlock(save, candidates[i][^1] + format.Extent, maxPersonRow);
            yield return new DetailedStatsPlayer(candidates[i][0], owners[i].PersonId, owners[i].TeamId,
                lines, totals, window, positions, recentMatches)
            { RecordVersion = format.Version };
        }
    }

    /// <summary>
    /// Slides a start position over up to 96 bytes after the run and accepts the first one where
    /// the whole layout checks out: a uint32 count of at most 12 eight-byte position entries, a
    /// byte 16, sixteen three-byte match entries, a byte 1, then a person and team id. A failed
    /// check moves on by one byte; (null, null) comes back if nothing matches.
    /// </summary>
    private static (IReadOnlyList<PositionPlayed>? Positions, IReadOnlyList<RecentMatch>? RecentMatches) ReadTrailingBlock(
        MappedFile save, long runEnd, uint maxPersonRow)
    {
        // The bound keeps the four-byte count read inside the file.
        var end = Math.Min(runEnd + MaxBlockSearch, save.Length - 8);
        for (var at = runEnd; at < end; at++)
        {
            var slots = save.U32(at);
            if (slots is > MaxPositionEntries)
            {
                continue;
            }
            var p = at + 4;
            // Space for the entries, the count byte, 48 bytes of matches and the nine-byte id
            // header; if that runs past the file, the whole search ends here rather than trying
            // the next byte.
            if (p + 8 * slots + 1 + 48 + 9 >= save.Length)
            {
                return (null, null);
            }

            var positions = new List<PositionPlayed>((int)slots);
            var assigned = true;
            for (var i = 0; i < slots; i++)
            {
                // Each entry needs a leading byte 2 and a slot index below 15 at byte 3; the
                // 16-bit value at byte 1 and bytes 4 to 7 are passed through.
                var slot = save[p + 3];
                if (save[p] is not 2 || slot >= PositionSlots.Length)
                {
                    assigned = false;
                    break;
                }
                positions.Add(new PositionPlayed(
                    slot, PositionSlots[slot], save[p + 4], save[p + 5], save[p + 6], save[p + 7], save.U16(p + 1)));
                p += 8;
            }
            if (!assigned || save[p] != 16)
            {
                continue;
            }
            var recentMatches = new List<RecentMatch>(RingSlots);
            p++;
            for (var i = 0; i < RingSlots && assigned; i++, p += 3)
            {
                var opponent = save[p];
                var score = save[p + 1];
                var result = save[p + 2];
                // An all-zero entry is an unused slot: it is skipped but still consumes its three
                // bytes.
                if (opponent == 0 && score == 0 && result == 0)
                {
                    continue;
                }
                if (opponent is < 10 or > 100 || score > 200 || result > 9)
                {
                    assigned = false;
                    break;
                }
                recentMatches.Add(new RecentMatch(opponent, score, result));
            }
            if (!assigned || save[p] != 1)
            {
                continue;
            }
            // Same id rules as HeaderCandidates, with no check against the run's owner.
            var personId = save.U32(p + 1);
            var teamId = save.U32(p + 5);
            if (personId > 0 && personId <= maxPersonRow && (teamId <= 200_000 || teamId == uint.MaxValue))
            {
                return (positions, recentMatches);
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Takes the nearest header candidate for each run, then repairs interior runs from their
    /// neighbours, expecting ids to rise with file position. If the runs before and after have ids
    /// 100 and 140 and this run's first candidate gave 900, the remaining candidates are tried for
    /// one in 100..140; if none fits, the first guess stays.
    /// </summary>
    private static (uint? PersonId, uint? TeamId)[] ReadOwners(
        MappedFile save, long[][] runs, uint maxPersonRow)
    {
        var owners = new (uint? PersonId, uint? TeamId)[runs.Length];
        for (var i = 0; i < runs.Length; i++)
        {
            // Casting to a nullable tuple lets FirstOrDefault report no candidate as null instead
            // of a (0, 0) tuple.
            owners[i] = HeaderCandidates(save, runs[i][0], maxPersonRow).Cast<(uint, uint)?>().FirstOrDefault() is { } c
                ? (c.Item1, c.Item2)
                : (null, null);
        }
        // The first and last runs have only one neighbour and are never repaired.
        for (var i = 1; i < owners.Length - 1; i++)
        {
            if (owners[i - 1] is not { PersonId: { } below } || owners[i + 1] is not { PersonId: { } above })
            {
                continue;
            }
            if (owners[i] is { PersonId: { } inside } && inside >= below && inside <= above)
            {
                continue;
            }
            foreach (var candidate in HeaderCandidates(save, runs[i][0], maxPersonRow))
            {
                if (candidate.PersonId >= below && candidate.PersonId <= above)
                {
                    owners[i] = (candidate.PersonId, candidate.TeamId);
                    break;
                }
            }
        }
        return owners;
    }

    /// <summary>
    /// Yields guesses in order from 17 to 48 bytes before the run: the byte before the guess must
    /// be 1, then a uint32 person id in 1..maxPersonRow and a uint32 team id of at most 200,000 or
    /// exactly uint.MaxValue.
    /// </summary>
    private static IEnumerable<(uint PersonId, uint TeamId)> HeaderCandidates(MappedFile save, long runOffset, uint maxPersonRow)
    {
        for (var back = MinHeaderBack; back <= MaxHeaderBack; back++)
        {
            var p = runOffset - back;
            if (p < 1 || save[p - 1] != 1)
            {
                continue;
            }
            var personId = save.U32(p);
            if (personId is 0 || personId > maxPersonRow)
            {
                continue;
            }
            var teamId = save.U32(p + 4);
            if (teamId <= MaxTeamCode || teamId >= uint.MaxValue)
            {
                yield return (personId, teamId);
            }
        }
    }

    /// <summary>
    /// A file where no format scores yields the fm26 fallback name.
    /// </summary>
    public static string FormatOf(MappedFile save)
    {
        ArgumentNullException.ThrowIfNull(save);
        return DetectFormat(save).Name;
    }

    /// <summary>
    /// Scores each format by sampling: from each probe point it finds the next marker, and if that
    /// marker lies before the next probe point and is plausible, it counts a hit when another
    /// plausible marker follows within the format's stride. The highest score wins; ties keep the
    /// earlier entry of Formats, and all-zero scores leave fm26.
    /// </summary>
    private static RecordFormat DetectFormat(MappedFile save)
    {
        var best = Fm26Format;
        var bestScore = 0;
        // For a 1,048,576-byte file this is 1024 bytes; files under 1024 bytes probe every byte.
        var probe = Math.Max(1, save.Length / DetectionProbes);
        foreach (var format in Formats)
        {
            var score = 0;
            for (long i = 0; i < save.Length;)
            {
                var offset = NextMarker(save, i, format);
                if (offset < 0)
                {
                    break;
                }
                if (offset < i + probe && IsPlausible(save, offset, format))
                {
                    // Looks forward for the next record's marker, Extent to Extent + 3 bytes on.
                    for (var back = format.MinStride; back <= format.MaxStride; back++)
                    {
                        var n = offset + back;
                        if (n + 1 < save.Length && save[n] is LineClassTag && save[n + 1] == format.Version
                            && IsPlausible(save, n, format))
                        {
                            score++;
                            break;
                        }
                    }
                }
                i += probe;
            }
            if (score > bestScore)
            {
                best = format;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns the absolute offset of the first marker pair at or after from, or -1, searching
    /// slices of at most 1 GiB so each fits an int length.
    /// </summary>
    private static long NextMarker(MappedFile save, long from, RecordFormat format)
    {
        ReadOnlySpan<byte> bytes = [LineClassTag, format.Version];
        var chunk = 1L << 30;
        // Consecutive slices overlap by one byte so a marker split across a boundary is still
        // found.
        var step = chunk - bytes.Length + 1;
        for (var start = from; start < save.Length; start += step)
        {
            var length = (int)Math.Min(chunk, save.Length - start);
            var at = save.Slice(start, length).IndexOf(bytes);
            if (at >= 0)
            {
                return start + at;
            }
            if (start + length >= save.Length)
            {
                break;
            }
        }
        return -1;
    }

    /// <summary>
    /// Walks every marker in order and groups plausible records: a gap within the stride extends
    /// the current run, a larger gap closes it and starts a new one, and a gap under Extent is
    /// dropped without moving previous. For fm26, gaps of 139 to 142 bytes join and a gap of 200
    /// starts a new run.
    /// </summary>
    private static IEnumerable<long[]> ReadRuns(MappedFile save, RecordFormat format)
    {
        var limit = save.Length - format.Extent;
        var hits = new List<long>();
        long? previous = null;
        var from = 0L;
        while (from < limit)
        {
            var offset = NextMarker(save, from, format);
            if (offset < 0 || offset >= limit)
            {
                break;
            }
            // Advancing by one byte rather than by Extent lets a marker inside a rejected record
            // still be tried.
            from = offset + 1;
            if (!IsPlausible(save, offset, format))
            {
                continue;
            }
            if (previous is not { } before)
            {
                hits.Add(offset);
                previous = offset;
            }
            else
            {
                var gap = offset - before;
                if (gap >= format.MinStride && gap <= format.MaxStride)
                {
                    hits.Add(offset);
                    previous = offset;
                }
                else if (gap >= format.MinStride)
                {
                    yield return hits.ToArray();
                    hits = [offset];
                    previous = offset;
                }
            }
        }
        if (hits.Count > 0)
        {
            yield return hits.ToArray();
        }
    }

    /// <summary>
    /// Every run with two or more records is kept. A single-record run is kept only when it has a
    /// person id, starts between the first kept start and the last kept end, and its id lies
    /// between those of the nearest kept runs before and after it. With no multi-record run,
    /// nothing is kept.
    /// </summary>
    private static bool[] KeepRun(
        MappedFile save, long[][] candidates, (uint? PersonId, uint? TeamId)[] owners, RecordFormat format)
    {
        var keep = new bool[candidates.Length];
        var floor = long.MaxValue;
        var ceiling = long.MinValue;
        for (var i = 0; i < candidates.Length; i++)
        {
            if (candidates[i].Length >= 2)
            {
                keep[i] = true;
                floor = Math.Min(floor, candidates[i][0]);
                ceiling = Math.Max(ceiling, candidates[i][^1] + format.Extent);
            }
        }
        if (floor == long.MaxValue)
        {
            return keep;
        }
        for (var i = 0; i < candidates.Length; i++)
        {
            if (keep[i] || owners[i] is not { PersonId: { } person } || candidates[i][0] < floor || candidates[i][0] > ceiling)
            {
                continue;
            }
            // Keep flags set earlier in this loop count here, so an accepted single record can
            // bound later ones; missing neighbours leave the bounds at 0 and uint.MaxValue.
            uint above = 0;
            for (var j = i - 1; j >= 0; j--)
            {
                if (keep[j] && owners[j] is { PersonId: { } prior })
                {
                    above = prior;
                    break;
                }
            }
            var below = uint.MaxValue;
            for (var j = i + 1; j < candidates.Length; j++)
            {
                if (keep[j] && owners[j] is { PersonId: { } following })
                {
                    below = following;
                    break;
                }
            }
            keep[i] = person >= above && person <= below;
        }
        return keep;
    }

    /// <summary>
    /// Range checks on a few record fields that reject most accidental marker matches; the first
    /// condition also keeps the whole record inside the file.
    /// </summary>
    private static bool IsPlausible(MappedFile save, long offset, RecordFormat format) =>
        offset + format.Extent < save.Length
        && save.U16(offset + OffMinutes) <= 6000
        && save[offset + OffStarts] + save[offset + OffSubs] <= 70
        && save[offset + OffGoals] <= 100
        && save.U16(offset + 27) <= 4000
        && save.U16(offset + 29) <= save.U16(offset + 27)
        && save.U16(offset + 45) <= 400
        && save.U16(offset + 55) <= 1000;

    /// <summary>
    /// Looks for a line whose minutes equal the sum of some of the up to six lines before it,
    /// keeping the match with the most minutes. For minutes 90, 45, 135 the third line matches the
    /// subset {90, 45}. Fewer than two lines gives (null, empty).
    /// </summary>
    private static (DetailedStatLine? Totals, IReadOnlyList<DetailedStatLine> Window) FindAggregate(
        IReadOnlyList<DetailedStatLine> lines)
    {
        DetailedStatLine? found = null;
        IReadOnlyList<DetailedStatLine> foundWindow = Array.Empty<DetailedStatLine>();
        for (var i = 1; i < lines.Count; i++)
        {
            var target = lines[i].Minutes;
            // Only a strictly larger target can replace the current match, so ties keep the
            // earlier line.
            if (target is 0 || found is not null && target <= found.Minutes)
            {
                continue;
            }
            var start = Math.Max(0, i - LookBack);
            var window = lines.Skip(start).Take(i - start).ToArray();
            var subset = LargestSubsetSummingTo(window, target);
            if (subset is not null)
            {
                found = lines[i];
                foundWindow = subset;
            }
        }
        return (found, foundWindow);
    }

    /// <summary>
    /// Tries subset sizes from the whole window down to one, testing the masks of each size in
    /// ascending order, so the largest subset wins and, within a size, the lowest mask. An empty
    /// window returns null.
    /// </summary>
    private static IReadOnlyList<DetailedStatLine>? LargestSubsetSummingTo(IReadOnlyList<DetailedStatLine> window, int target)
    {
        for (var k = window.Count; k >= 1; k--)
        {
            var n = 1 << window.Count;
            for (var mask = 0; mask < n; mask++)
            {
                if (BitOperations.PopCount((uint)mask) != k)
                {
                    continue;
                }
                var minutes = 0;
                for (var j = 0; j < window.Count; j++)
                {
                    if ((mask & (1 << j)) != 0)
                    {
                        minutes += window[j].Minutes;
                    }
                }
                if (minutes == target)
                {
                    var subset = new List<DetailedStatLine>();
                    for (var j = 0; j < window.Count; j++)
                    {
                        if ((mask & (1 << j)) != 0)
                        {
                            subset.Add(window[j]);
                        }
                    }
                    return subset;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Chooses the goalkeeper layout when conceded or clean sheets is nonzero and the 16-bit value
    /// at 69 is zero, differs from the one at 109, or SaveBlockCloses holds.
    /// </summary>
    private static bool IsGoalkeeperLayout(MappedFile save, long o) =>
        (save[o + OffConceded] is not 0 || save[o + OffCleanSheets] is not 0)
        && (save.U16(o + 69) is 0 || save.U16(o + 109) != save.U16(o + 69) ||
        SaveBlockCloses(save, o));

    /// <summary>
    /// Checks that saved, claimed, caught and direct add up to attempted within two. With saved 10,
    /// claimed 3, caught 5, faced 450 and penalty 50, direct is 4 and the sum 22, which passes for
    /// attempted 20 to 24; with faced zero, the conceded byte stands in for direct.
    /// </summary>
    private static bool SaveBlockCloses(MappedFile save, long o)
    {
        int attempted = save.U16(o + 83);
        if (attempted is 0)
        {
            return false;
        }
        var saved = save.U16(o + 35);
        var claimed = save.U16(o + 37);
        var caught = save.U16(o + 69);
        var faced = save.U16(o + 57);
        var penalty = save.I16(o + 113);
        var direct = faced > 0 ? (int)Math.Round((faced - penalty) / 100.0) : save[o + OffConceded];
        return Math.Abs(saved + claimed + caught + direct - attempted) <= SaveBlockTolerance;
    }

    /// <summary>
    /// Decodes with the layout IsGoalkeeperLayout picks for this record.
    /// </summary>
    private static DetailedStatLine ReadLine(MappedFile save, long o) => ReadLine(save, o, IsGoalkeeperLayout(save, o));

    /// <summary>
    /// In the goalkeeper layout the values at 31, 33, 35, 37, 69 and 83 are zeroed in their
    /// outfield places and passed instead to the goalkeeper parameters near the end; every other
    /// field is read the same way in both layouts.
    /// </summary>
    private static DetailedStatLine ReadLine(MappedFile save, long o, bool goalkeeper) => new(
        o, save.U16(o + OffMinutes), save[o + OffStarts], save[o + OffSubs], save[o + OffCountedAppearances], save[o + OffGoals], save[o + OffAssists], save[o + OffConceded], save[o + OffPenaltiesTaken], save[o + OffPenaltiesScored],
        save[o + OffPlayerOfTheMatch], save[o + OffRedCards], save[o + OffYellowCards], save[o + OffCleanSheets],
        save.U16(o + 19), save.U16(o + 21), save.U16(o + 23), save.U16(o + 25), save.U16(o + 27), save.U16(o + 29),
        goalkeeper ? 0 : save.U16(o + 31), goalkeeper ? 0 : save.U16(o + 33), goalkeeper ? 0 : save.U16(o + 35),
        goalkeeper ? 0 : save.U16(o + 37),
        save.U16(o + 39), save.U16(o + 41), save.U16(o + 43), save.U16(o + 45), save.U16(o + 47),
        save.U16(o + 59), save.U16(o + 61), save.U16(o + 63), save.U16(o + 65), save.U16(o + 67),
        goalkeeper ? 0 : save.U16(o + 69), save.U16(o + 71),
        save.U16(o + 73), save.U16(o + 75), save.U16(o + 77), save.U16(o + 79), save.U16(o + 81),
        goalkeeper ? 0 : save.U16(o + 83),
        save.U16(o + 87), save.U16(o + 89), save.U16(o + 91), save.U16(o + 93), save.U16(o + 95),
        save.U16(o + 99), save.U16(o + 101), save.U16(o + 85),
        save.U16(o + 111), save.I16(o + 113), save.U16(o + 57), save.I16(o + 129),
        save.U16(o + 115), save.U16(o + 119), save.U16(o + 121), save.U16(o + 123), save.U16(o + 125), save.U16(o + 127),
        save.U16(o + 131), save.U16(o + 133), save.U16(o + 135), save.U16(o + 137),
        goalkeeper ? save.U16(o + 35) : 0,
        goalkeeper ? save.U16(o + 37) : 0,
        goalkeeper ? save.U16(o + 69) : 0,
        goalkeeper ? save.U16(o + 83) : 0,
        goalkeeper ? save.U16(o + 31) : 0,
        goalkeeper ? save.U16(o + 33) : 0,
        save.U16(o + 55))
    { RatingSumX10 = save.U16(o + 2) };

    /// <summary>
    /// First marker byte; the second is the format's Version.
    /// </summary>
    private const byte LineClassTag = 0x01;

    /// <summary>
    /// Extent is the record length in bytes; each format's records are found by its own version
    /// byte.
    /// </summary>
    private static readonly RecordFormat Fm26Format = new("fm26", 6, 139);
    private static readonly RecordFormat Fm27Format = new("fm27", 7, 155);
    private static readonly RecordFormat[] Formats = [Fm26Format, Fm27Format];

    /// <summary>
    /// Indexed by the slot byte of a position entry; ReadTrailingBlock rejects slots of 15 or more.
    /// </summary>
    public static readonly string[] PositionSlots =
        ["GK", "SW", "DL", "DC", "DR", "DM", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST", "WBL", "WBR"];

    /// <summary>
    /// Records in a run follow one another every Extent to Extent + 3 bytes, such as 139 to 142 for
    /// fm26.
    /// </summary>
    private sealed record RecordFormat(string Name, byte Version, int Extent)
    {
        public int MinStride => Extent;
        public int MaxStride => Extent + 3;
    }
}
