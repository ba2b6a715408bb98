using System.Runtime.CompilerServices;

namespace FMDatabase.Save;

/// <summary>
/// Point reads of walked save records: each candidate that passes the per-record
/// checks, attributed to its owning person.
/// </summary>
public static partial class LiveRecordReader
{
    /// <summary>The fixed 15-slot read length; zero marks an unfamiliar slot.</summary>
    public const int PositionCount = 15;

    /// <summary>The 54-attribute read block length.</summary>
    public const int AttributeCount = 54;

    /// <summary>The distance the walk skips past an accepted record.</summary>
    public const int RecordExtent = 143;

    private const uint PoolFloor = 2_100_000_000u;
    private const uint PoolCeiling = 2_110_000_000u;
    private const uint CreatedBandStart = 2_000_000_000u;
    private const int MaxAbility = 200;
    private const byte Marker = 2;
    private const byte MarkerAlternate = 3;
    private const int InternationalHardCap = 8192;

    /// <summary>Converts the stored natural-form reading: raw 5 is engine 1.0, 100 is 20.</summary>
    public static int ToDisplay(int raw) => raw > 0 ? Math.Max(1, (int)Math.Round(raw / 5.0, MidpointRounding.AwayFromZero)) : 0;

    /// <summary>
    /// Raw values above int.MaxValue, such as 0xFFFFFFFF, give null rather than a negative value.
    /// </summary>
    private static int? TransferValue(uint raw) => raw > int.MaxValue ? null : (int)raw;

    private static bool IsPersonUid(uint value) =>
        (value >= 1_000 && value < 1_000_000_000) ||
        (value >= CreatedBandStart && value < 2_150_000_000u);

    // A stamp is the uid, or the uid one behind (tail-uid packing); created uids show
    // both shapes even together, so the created band admits them jointly.
    private static bool IsIdentityPair(uint stamp, uint source) =>
        stamp < CreatedBandStart ? source == stamp : source == stamp || IsPersonUid(source + 1);

    // Created uids form three sub-bands: 2.000-2.002G, 2.002-2.100G, 2.100-2.150G.
    private static int Band(uint value) =>
        value >= PoolFloor ? (value < 2_150_000_000u ? 3 : 2) : value >= 2_002_000_000u ? 2 : value >= CreatedBandStart ? 1 : 0;

    /// <summary>
    /// Prefers the index's resolution unless the bands differ; e.g. an index uid of 2_050_000_000
    /// (band 2) against a next of 2_001_000_000 (band 1) yields the next.
    /// </summary>
    private static uint? OwnerOf(uint stamp, uint recIndex, PersonIndexTable index)
    {
        // A stamp of uint.MaxValue wraps to 0, which is no person uid, so next is null.
        uint? next = IsPersonUid(stamp + 1) ? stamp + 1 : null;
        uint? uid = index?.Resolve(recIndex);
        if (next is null || uid is null)
        {
            // With no index, or no resolution, the stamp's next is used; with neither, the record
            // has no uid.
            return uid ?? next;
        }

        // A uid in a different sub-band than the serial's next is what that serial
        // resolves to once the next catalogue build reaches it (the table is a frozen
        // build snapshot), so it reads as the serial's own next uid.
        return Band(uid.Value) != Band(next.Value) ? next : uid;
    }

    /// <summary>
    /// All walked records that pass the per-record checks, attributed by the index's
    /// resolution, else the stamp's next uid.
    /// </summary>
    public static IEnumerable<LiveRecord> Read(MappedFile save, PersonIndexTable index = null, PersonRecordLayout layout = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        // Starting at 16 keeps the lowest read, offset-15, at byte 1 or later.
        const int first = 16;

        // Every field read lies between offset-15 and offset+127, so stopping 200 bytes short of
        // the file's end keeps each candidate's reads inside the mapping.
        long end = save.Length - 200; // keep each window in mapped bounds

        // Yield lag and grouping: each record's international block follows its own
        // offset, before the next accepted record. The pending yield is only confirmed
        // by the next qualifying record, once the window between them (bounded by the
        // hard cap) can be read.
        LiveRecord pending = null;
        long pendingOffset = 0; // the pending record's marker offset
        for (long offset = first; offset < end;)
        {
            offset = NextMarker(save, offset, end);
            if (offset >= end)
            {
                break;
            }

            // A valid record carries the uid twice - a direct one behind its key and
            // another as the identity-stamp source - and the dumps name persons by uid;
            // 0x03 rows carry the source directly too (a few carry only the direct).
            uint direct = save.U32(offset - 11);
            uint uid = save.U32(offset - 7);
            // Rejects when the stamp's next value is no person uid and either the stamp is zero or
            // the source neither matches it nor lies in the 2.100-2.110G pool.
            if (!IsPersonUid(direct + 1) &&
                (direct == 0 || (uid != direct && !(uid >= PoolFloor && uid < PoolCeiling))))
            {
                // A rejected candidate advances by one byte only, so a genuine record overlapping
                // a false one is still tested.
                offset++;
                continue;
            }

            if (!IsIdentityPair(direct, uid))
            {
                offset++;
                continue;
            }

            ushort current = save.U16(offset + 4);
            ushort potential = save.U16(offset + 6);
            // Current ability must be 1-200 and potential at least current, up to 200; e.g.
            // current 150 with potential 140 is rejected.
            if (current == 0 || current > MaxAbility || potential < current || potential > MaxAbility)
            {
                offset++;
                continue;
            }

            ushort world = save.U16(offset + 2);
            // Current reputation must be 1-12000 and world at most 12000; home reputation is kept
            // as read.
            if (save.U16(offset) is 0 or > 12_000 || world > 12_000)
            {
                offset++;
                continue;
            }

            var attributes = new int[AttributeCount];
            int known = 0;
            bool inRange = true;
            for (int i = 0; i < AttributeCount; i++)
            {
                byte value = save[offset + 43 + i];
                if (value > 100)
                {
                    inRange = false;
                    break;
                }

                attributes[i] = value;
                if (value > 0)
                {
                    known++;
                }
            }

            // Attributes are raw 0-100 bytes at offset+43 to +96, and at least 30 of the 54 must
            // be nonzero.
            if (!inRange || known < 30)
            {
                offset++;
                continue;
            }

            int[] positions = new int[PositionCount];
            for (int i = 0; i < PositionCount; i++)
            {
                positions[i] = save[offset + 28 + i];
            }

            byte heightCm = save[offset + 125];
            byte bodyType = save[offset + 127];
            // Only 0x03 rows require a plausible height; a 0x02 row with an out-of-range height is
            // kept with height zero.
            if (save[offset - 3] == MarkerAlternate && heightCm is < 140 or > 220)
            {
                offset++;
                continue;
            }

            uint recIndex = save.U32(offset - 15);
            var record = new LiveRecord(
                recIndex, offset,
                HomeReputation: save.U16(offset - 2),
                CurrentReputation: save.U16(offset),
                WorldReputation: world,
                CurrentAbility: current,
                PotentialAbility: potential,
                Positions: positions,
                Attributes: attributes)
            {
                Uid = OwnerOf(direct, recIndex, index),
                StampUid = IsPersonUid(direct + 1) ? direct + 1 : null,
                HeightCm = heightCm is >= 140 and <= 220 ? heightCm : 0,
                BodyType = bodyType is >= 1 and <= 5 ? bodyType : 0,
                BestRoleRatingInPossession = save[offset + 12],
                BestRoleRatingOutOfPossession = save[offset + 13],
                TransferValueGbp = TransferValue(save.U32(offset + 97)),
                CallUpRegister = save.U16(offset + 116)
            };
            // Bounded at the stamp (the struct start), hard-capped: an overlong read
            // lets the ASCII tail-id of a false candidate reach an aimed target byte.
            if (pending is not null)
            {
                // Records are yielded one accepted record late, because each international window
                // ends at the following record's struct start, offset-15.
                yield return WithInternational(save, pending, pendingOffset, offset - 15, layout);
            }

            pending = record;
            pendingOffset = offset;
            offset += RecordExtent; // nested struct intervals share a stamp source;
                                  // only attributed records delimit intervals, just
                                  // far enough that a valid record inside a caught
                                  // block overlap is still considered
            continue;
        }

        if (pending is not null)
        {
            // The last record has no successor, so its window is limited only by the 8192-byte cap
            // and NextRecordStart becomes null.
            yield return WithInternational(save, pending, pendingOffset, long.MaxValue, layout);
        }
    }

    private static long NextMarker(MappedFile save, long from, long end)
    {
        // Scans in 1 MiB blocks for either marker.
        for (long window = from - 3; window < end - 3; window += 1024 * 1024)
        {
            // The length stops at end-3 so no returned offset reaches end; the int cast holds
            // because the length never exceeds 1 MiB.
            int relative = save.Slice(window, (int)Math.Min(1024 * 1024, end - 3 - window)).IndexOfAny(Marker, MarkerAlternate);
            if (relative >= 0)
            {
                // The returned offset sits three bytes past the marker, so the marker byte is
                // always at offset-3, which the 0x03 height check relies on.
                return window + relative + 3;
            }
        }

        return end;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static LiveRecord WithInternational(MappedFile save, LiveRecord record, long cluster, long nextRecordStart, PersonRecordLayout layout)
    {
        (int caps, int goals)? international =
            LiveInternationalReader.Read(save, cluster, Math.Min(nextRecordStart, cluster + InternationalHardCap), layout);
        record = record with
        {
            InternationalCaps = international?.caps,
            InternationalGoals = international?.goals,
            NextRecordStart = nextRecordStart == long.MaxValue ? null : nextRecordStart
        };
        // A container's head record inherits the next own-block; prefer its own
        // header's uid over the walker-sourced one (nested records unchanged).
        uint? ownUid = OwnRowUid(save, record.RecIndex, cluster, record.NextRecordStart);
        // A uid from the record's own row header replaces whichever uid OwnerOf chose.
        return ownUid is uint u ? record with { Uid = u } : record;
    }

    private static bool IsOwnRowHeader(uint header) => header is 0 or 1 or 4 or 5;
}
