/*
 * Infers a mapping between 16-bit subject indices in the raw "news" save entry and club ids from
 * the club table. Build scans the bytes for index/club pairs and keeps the most frequent club for
 * each index. It then finds the dominant club-minus-index offset and picks anchors whose offsets
 * never decrease as club id rises. Gaps between consecutive anchors that share one offset are
 * filled for every club in the gap. When the evidence is too thin, both dictionaries come back
 * empty.
 */
using System.Buffers.Binary;
using IxreVia.Contracts.Import;

namespace FMDatabase.Save;

public static class SaveSubjectMap
{
    public const string EntryName = "news";

    const int MinimumSupport = 2;
    const int DeltaBandLow = 1;
    const int DeltaBandHigh = 5000;
    const int DeltaWindow = 8;
    const int MinimumAnchors = 3;

    /// <summary>
    /// Rejects pairs where the club id's low byte is 0 or 1, or where the index's low byte is 0, 1
    /// or 2.
    /// </summary>
    static bool IsStructuralNoise(uint index, uint clubId)
    {
        uint clubRecordStride = 256;
        return clubId % clubRecordStride <= 1
            || index % clubRecordStride is 0 or 1 or 2;
    }

    public static Result Build(ReadOnlySpan<byte> news, ClubTable clubs)
    {
        var pairs = new Dictionary<uint, Dictionary<uint, int>>();
        // A candidate is a 1 byte, two little-endian uint32 values at i and i+4, then a 0 byte at
        // i+8; the loop bound keeps i+8 inside the span.
        for (int i = 1; i < news.Length - 10; i++)
        {
            if (news[i - 1] != 1 || news[i + 8] != 0)
                continue;
            uint index = BinaryPrimitives.ReadUInt32LittleEndian(news[i..]);
            uint club = BinaryPrimitives.ReadUInt32LittleEndian(news[(i + 4)..]);
            if (index is 0 or > ushort.MaxValue
                || clubs.Find(club) is null)
            {
                continue;
            }
            // A club must sit 1 to 5000 above its index; for example, index 40 with club 140 gives
            // delta 100.
            long delta = (long)club - index;
            if (delta is < DeltaBandLow or > DeltaBandHigh
                || IsStructuralNoise(index, club))
            {
                continue;
            }
            if (!pairs.TryGetValue(index, out var clubCounts))
            {
                pairs[index] = clubCounts = [];
            }
            clubCounts[club] =
                clubCounts.GetValueOrDefault(club) + 1;
        }

        // MaxBy keeps the first club among equal counts, so ties follow dictionary order.
        var strongestPerIndex = pairs.Select(
            v =>
            {
                (uint club, int support) = v.Value.MaxBy(
                    c => c.Value);
                return (SubjectIndex: v.Key, ClubId: club,
                    Support: support);
            }).ToList();
        var reliable = strongestPerIndex.Where(
            w => w.Support >= MinimumSupport).ToList();
        if (reliable.Count == 0)
            return new Result(new Dictionary<ushort, uint>(),
                new Dictionary<uint, ushort>());

        // This is the most frequent offset, with the smallest winning ties; for example, reliable
        // deltas 100, 100, 101 and 250 give mode 100, and the three within ±1 are enough to
        // proceed.
        long mode = reliable
            .Select(w => (long)w.ClubId - w.SubjectIndex)
            .GroupBy(d => d)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .First().Key;
        if (reliable.Count(w =>
            Math.Abs((long)w.ClubId - w.SubjectIndex - mode)
            <= 1) < MinimumAnchors)
        {
            return new Result(new Dictionary<ushort, uint>(),
                new Dictionary<uint, ushort>());
        }

        // Unlike the mode check, pairs seen only once are allowed here if their offset lies within
        // 8 of the mode.
        var candidates = strongestPerIndex.Where(
            w => Math.Abs(
                (long)w.ClubId - w.SubjectIndex - mode)
                <= DeltaWindow)
            .OrderBy(w => w.ClubId)
            .ToList();

        var anchors = new List<(uint SubjectIndex, uint ClubId,
            long Delta)>();
        foreach (var candidate in candidates)
        {
            long delta = (long)candidate.ClubId
                - candidate.SubjectIndex;
            if (anchors.Count > 0)
            {
                long previousDelta = delta;
                long nextDelta = anchors[^1].Delta;
                // Keeps anchor offsets non-decreasing along club id: a drop either loses to the
                // last anchor or, with strictly higher support, replaces it.
                if (previousDelta < nextDelta)
                {
                    var previousCandidate =
                        strongestPerIndex.First(
                            x => x.SubjectIndex
                                == anchors[^1].SubjectIndex);
                    if (candidate.Support <= previousCandidate.Support)
                        continue;
                    anchors.RemoveAt(anchors.Count - 1);
                }
            }
            anchors.Add((candidate.SubjectIndex,
                candidate.ClubId, delta));
        }

        var bySubject = new Dictionary<ushort, uint>();
        var byClub = new Dictionary<uint, ushort>();
        // TryAdd lets the first mapping for an index or club win, so anchors take precedence over
        // gap fills.
        void Add(uint index, uint club)
        {
            bySubject.TryAdd((ushort)index, club);
            byClub.TryAdd(club, (ushort)index);
        }
        foreach (var anchor in anchors)
            Add(anchor.SubjectIndex, anchor.ClubId);

        var segments = new List<(uint Low, uint High, long Delta)>();
        for (int i = 1; i < anchors.Count; i++)
        {
            // Only gaps between two anchors with the same offset are filled; for example, anchors
            // (10,110) and (20,120) at delta 100 cover clubs 111 to 119, so club 115 maps to index
            // 15.
            if (anchors[i - 1].Delta == anchors[i].Delta)
            {
                segments.Add((anchors[i - 1].ClubId + 1,
                    anchors[i].ClubId - 1,
                    anchors[i].Delta));
            }
        }
        // Clubs outside every segment stay unmapped.
        foreach (var club in clubs.All)
        {
            foreach (var segment in segments)
            {
                if (club.Id < segment.Low
                    || club.Id > segment.High)
                {
                    continue;
                }
                Add(unchecked((uint)(club.Id - segment.Delta)),
                    club.Id);
                break;
            }
        }

        return new Result(bySubject, byClub);
    }

    public sealed record Result(
        IReadOnlyDictionary<ushort, uint> ClubBySubject,
        IReadOnlyDictionary<uint, ushort> SubjectByClub);
}
