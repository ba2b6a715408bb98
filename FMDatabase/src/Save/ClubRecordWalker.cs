namespace FMDatabase.Save;

using System.Buffers.Binary;

/// <summary><para>Resolves (club id, ambiguous code) pairs from the collections at the head of a save. A club record is
/// identified by a known club id repeated in an adjacent pair, preceded by its ordinal; ids must ascend from one
/// identification to the next and ordinals may only step forward by a bounded amount. Codes that different
/// identifications disagree on are demoted to unresolved.</para>
/// <para>Fails silently when the layout is not recognised.</para></summary>
public sealed class ClubRecordWalker {
    private readonly Dictionary<uint, uint> _clubByCode = [];
    // codes claimed by more than one club, removed from the mapping when the walk finishes
    private readonly HashSet<uint> _contested = [];
    private readonly Dictionary<uint, uint> _ordinalByClub = [];
    // identified (parent, child) sub-team links, reconciled when the walk finishes
    private readonly List<(uint Club, uint Child)> _subTeamKeys = [];
    private int _identified;
    // certified ordinals accept only small forward steps (at most 4096 past the last certified one)
    private long _lastOrdinal;
    // club ids must ascend from one identification to the next
    private uint _lastClub;

    private IReadOnlySet<uint> _knownClubs;
    public ClubRecordWalker(IReadOnlySet<uint> knownClubs) {
        _knownClubs = knownClubs;
        // Starting at -1 lets the first identification take any ordinal from 0 to 4095.
        _lastOrdinal = -1;
    }

    /// <summary>End of the window scanned for one collection: 8 KB past its code list, clamped to the save's length
    /// and to the next collection's offset when there is one.</summary>
    public static long End(long offset, int codeCount, long saveLength, long? nextOffset) {
        // A four-byte count precedes the four-byte codes, and the long cast keeps large counts
        // from overflowing. For example, offset 1000 with 3 codes gives 1016, so the window ends
        // at 9208 unless clamped.
        long layoutEnd = offset + 4 + 4 * (long)codeCount;
        return Math.Min(saveLength, Math.Min(layoutEnd + 8192, nextOffset ?? long.MaxValue));
    }

    /// <summary>Scans one collection for a certifiable identification; <paramref name="codes"/> are its records' first
    /// values.</summary>
    public void Visit(ReadOnlySpan<byte> bytes, long offset, IReadOnlyList<uint> codes) {
        int start = 4 + 4 * codes.Count;
        int end = bytes.Length;
        // the first candidate whose id repeats, is known, ascends past the last identified club and whose ordinal
        // steps forward within the allowed band is taken
        uint? club = null;
        int idOffset = 0;
        // Each candidate needs twelve bytes: the ordinal, then the id twice.
        for (int at = start; at + 12 <= end; at++) {
            uint c = U32(bytes, at + 4);
            if (c == U32(bytes, at + 8) && c > _lastClub && _knownClubs.Contains(c)) {
                long o = U32(bytes, at);
                if (o > _lastOrdinal && o <= _lastOrdinal + 4096) {
                    club = c;
                    idOffset = at;
                    _lastOrdinal = o;
                    _lastClub = c;
                    break;
                }
            }
        }
        if (club is not { } id) { return; }
        _identified++;
        _ordinalByClub[id] = (uint)_lastOrdinal;
        foreach (uint code in codes) {
            // The first club to claim a code keeps it. A later disagreement only marks it
            // contested, and removal happens once in Finish.
            if (_clubByCode.TryGetValue(code, out uint prior)) {
                if (prior != id) { _contested.Add(code); }
            } else {
                _clubByCode[code] = id;
            }
        }
        // a nonzero count byte at the head of the header run, with its four-byte entries ending no later than where
        // the certified identity begins, is taken as a claimed sibling list; members are checked when the walk finishes
        if (start >= idOffset) { return; }
        byte count = bytes[start];
        // The long cast keeps the bound exact. The count is at most 255, so the entries span at
        // most 1020 bytes.
        if (count is 0 || start + 1 + (long)4 * count > idOffset) { return; }
        for (int n = 0; n < count; n++) {
            _subTeamKeys.Add((id, U32(bytes, start + 1 + 4 * n)));
        }
    }

    public SaveClubRecords Finish(int recordCount) {
        // Contested codes are removed first, so sub-team members that map to them count as
        // unresolved.
        foreach (uint code in _contested) { _clubByCode.Remove(code); }
        // a member that resolves to a club other than its claimed parent is linked to that parent; a member claimed by
        // two different parents is dropped
        var childParent = new Dictionary<uint, uint>();
        var rejected = new HashSet<uint>();
        foreach ((uint club, uint child) in _subTeamKeys) {
            if (!_clubByCode.TryGetValue(child, out uint childClub) || childClub == club) { continue; }
            if (childParent.TryGetValue(childClub, out uint prior) && prior != club) {
                rejected.Add(childClub);
            } else {
                childParent[childClub] = club;
            }
        }
        // Rejections are applied after the loop, so a child with two parents is dropped whatever
        // order its claims arrived in.
        foreach (uint childClub in rejected) { childParent.Remove(childClub); }
        return new SaveClubRecords(_clubByCode, recordCount, _identified, _contested.Count) { OrdinalByClub = _ordinalByClub, ParentByClub = childParent };
    }

    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
}
