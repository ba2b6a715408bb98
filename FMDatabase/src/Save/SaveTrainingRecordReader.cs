using System.Runtime.CompilerServices;

namespace FMDatabase.Save;

/// <summary>A decoded training tape row, keyed by game id.</summary>
public readonly record struct TrainingRecordRow(uint UniqueId, int Seq, TrainingRecord Record, int DaysAgo);

/// <summary>
/// Reads training tapes from a save: chains of vectors of N × 13-byte records, each vector
/// preceded by its owner's slot id and each chain by its player count.
/// </summary>
public static class SaveTrainingRecordReader
{
    public const ushort NoShape = 0xC8C;

    private const byte VectorVersion = 5;
    private const int RecordLength = 13;
    private const int MaxRecords = 20_000;
    private const int MaxPlayers = 2000;
    private const int SeedLength = 8;

    /// <summary>
    /// Every training tape in the file, in the order found. A candidate frame is admitted when
    /// its leading bytes look like a version byte, a nonzero record count and a sane first record,
    /// and the vector there decodes.
    /// </summary>
    public static IReadOnlyList<TrainingMap> Read(MappedFile save)
    {
        ArgumentNullException.ThrowIfNull(save);

        var maps = new List<TrainingMap>();
        var frames = new HashSet<long>();
        foreach (var window in save.Windows(SeedLength))
        {
            var bytes = window.Bytes.Span;
            for (var index = 0; index < window.ScanLength;)
            {
                var match = bytes[index..window.ScanLength].IndexOf(VectorVersion);
                if (match < 0)
                {
                    break;
                }

                var at = index + match;
                index = at + 1;

                // Count must be nonzero and below 0x4000, and the first record's kind byte must be 0x05.
                if (at + SeedLength > bytes.Length
                    || bytes[at + 3] != 0 || bytes[at + 4] != 0
                    || (bytes[at + 2] > 0x3f || (bytes[at + 1] | bytes[at + 2]) == 0)
                    || bytes[at + 6] > 1 || bytes[at + 7] != 0x05)
                {
                    continue;
                }

                var frame = window.Start + at;
                if (frames.Contains(frame))
                {
                    continue;
                }

                var end = VectorEnd(save, frame);
                if (end is null)
                {
                    continue;
                }

                // The owner's slot id sits 4 bytes before the version byte, so the cell starts at
                // frame - 4.
                if (MapFrom(save, frame - 4L, frames) is { } map)
                {
                    maps.Add(map);
                }
            }
        }
        return maps;
    }

    /// <summary>
    /// Rows for every tape vector whose slot id maps to exactly one live person that is kept;
    /// the first vector found for a person wins, and rows come out in person id order.
    /// </summary>
    public static IEnumerable<TrainingRecordRow> Rows(MappedFile save, IEnumerable<LiveRecord> live, Func<uint, bool> keep, DateOnly gameDate)
    {
        var uidByRecIndex = new Dictionary<uint, uint>(); // RecIndex + 1 → Uid
        var notOwner = new HashSet<uint>();               // slot ids claimed by two uids
        foreach (var record in live)
        {
            if (record.Uid is { } uid)
            {
                var rec = record.RecIndex + 1;
                // A repeat of the same uid is allowed. Only a slot claimed by two different uids
                // is excluded.
                if (!uidByRecIndex.TryAdd(rec, uid) && uidByRecIndex[rec] != uid)
                {
                    notOwner.Add(rec);
                }
            }
        }

        // Days are zero-based: 1 January is day 0, which is compared against each record's Day.
        var today = gameDate.DayOfYear - 1;
        var tapeSorted = new SortedDictionary<uint, IReadOnlyList<TrainingRecord>>();
        foreach (var map in Read(save))
        {
            foreach (var (slot, values) in map.Players)
            {
                if (!notOwner.Contains(slot) && uidByRecIndex.TryGetValue(slot, out var owner) && keep(owner))
                {
                    // TryAdd keeps the first vector found for a person, in file order.
                    tapeSorted.TryAdd(owner, values);
                }
            }
        }
        foreach (var (uid, records) in tapeSorted)
        {
            for (var seq = 0; seq < records.Count; seq++)
            {
                yield return new TrainingRecordRow(uid, seq, records[seq], DaysAgo(today, records[seq].Day));
            }
        }
    }

    public static int DaysAgo(int today, int day)
    {
        // The subtraction is cast to short so it wraps to a signed 16-bit value, and a negative
        // gap is taken to fall in the previous year. For example, today 3 and day 360 give -357,
        // which becomes 8.
        var days = (short)(today - day);
        return days < 0 ? days + 365 : days;
    }

    /// <summary>
    /// Build a map from a cell: walk back to the first cell of its chain, read the player count
    /// in front of it, then decode that many cells forward. Visited vectors are added to
    /// <paramref name="covered"/> so the byte sweep skips the whole chain.
    /// </summary>
    private static TrainingMap? MapFrom(MappedFile save, long entry, HashSet<long> covered)
    {
        var first = entry;
        // This is capped at MaxPlayers steps so a long run of valid-looking cells cannot walk back
        // without bound.
        for (var step = 0; step < MaxPlayers; step++)
        {
            long? previous = null;
            for (var count = 0; count <= MaxRecords; count++)
            {
                // Each cell is a 4-byte slot id, a version byte, a 4-byte count and count × 13
                // bytes of records, so the cell before this one starts 9 + 13n bytes back. For n =
                // 2 that is 35 bytes.
                var candidate = first - (9L + RecordLength * (long)count);
                // At least 4 bytes must stay in front for the chain's player count, and offsets
                // cannot go negative.
                if (candidate < 4L)
                {
                    break;
                }
                // The count must equal the n that was guessed, so a stray version byte only
                // matches when the whole preceding cell fits exactly.
                if (save[candidate + 4] == VectorVersion && save.U32(candidate + 5) == count
                    && VectorEnd(save, candidate + 4) is not null)
                {
                    previous = candidate;
                    break;
                }
            }
            if (previous is null)
            {
                break;
            }
            first = previous.Value;
        }

        // A chain's first cell is preceded by its player count, which must be 1 to MaxPlayers.
        var start = save.U32(first - 4L);
        if (start > MaxPlayers || start == 0)
        {
            return null;
        }
        var players = new List<(uint Uid, IReadOnlyList<TrainingRecord> Records)>((int)start);
        var cell = first;
        for (var ordinal = 0L; ordinal < start; ordinal++)
        {
            var end = VectorEnd(save, cell + 4);
            if (end is null)
            {
                return null;
            }

            var uid = save.U32(cell);
            // Slots must ascend; a non-increasing slot ends the frame like an invalid vector.
            if (players.Count > 0 && uid <= players[^1].Uid)
            {
                return null;
            }
            players.Add((uid, Records(save, cell + 4)));
            // Keyed by the version-byte offset, the same value Read uses as its frame, so the
            // sweep skips every cell of a chain already built.
            covered.Add(cell + 4);
            cell = end.Value;
        }
        return new TrainingMap(first - 4, players);
    }

    /// <summary>
    /// End offset of a vector that decodes as N×13-byte records with in-range fields, or null.
    /// </summary>
    private static long? VectorEnd(MappedFile save, long at)
    {
        // Room is needed for the version byte and the 4-byte record count.
        if (at < 0 || at + 5 > save.Length || save[at] != VectorVersion)
        {
            return null;
        }
        var count = save.U32(at + 1);
        if (count > MaxRecords)
        {
            return null;
        }
        var records = at + 5;
        var end = records + RecordLength * count;
        if (end > save.Length)
        {
            return null;
        }
        for (var record = records; record < end; record += RecordLength)
        {
            if (save.U16(record) > 366 || save[record + 2] != 5 || save[record + 5] > 7
                || save[record + 6] > 4 || save[record + 8] > 1 || save[record + 9] > 1)
            {
                return null;
            }
        }
        return end;
    }

    private static IReadOnlyList<TrainingRecord> Records(MappedFile save, long at)
    {
        // The count here is trusted as-is, so this must only run on a vector VectorEnd has
        // accepted, which caps it at MaxRecords.
        var count = (int)save.U32(at + 1);
        var records = new TrainingRecord[count];
        for (var index = 0; index < count; index++)
        {
            var record = at + 5 + RecordLength * index;
            records[index] = new TrainingRecord(
                Day: save.U16(record),
                ShapeKey: save.U16(record + 3),
                Area: save[record + 5],
                SessionType: save[record + 6],
                Setting: (sbyte)save[record + 7],
                National: save[record + 8] == 1,
                IsShape: save[record + 9] == 1,
                CoachQuality: save[record + 10],
                LearningMedian: save[record + 11],
                WeeksAtTeam: save[record + 12]);
        }
        return records;
    }
}
