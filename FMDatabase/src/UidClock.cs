using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace FMDatabase;

/// <summary>Where the save is in its life, read straight out of the players.
/// <para>
/// Unique ids are handed out as people are created. The world's people - the ones
/// created when the game was built, and everyone generated since - sit in
/// 2000000000-2002000000. Someone newly made for a saved game starts at
/// 2002000000, and the pool of players a club buys from runs 2100000000-2150000000.
/// </para>
/// <para>
/// The game stores the value in one word and again in the next, inside one record.
/// That pairing can also appear by chance in other data, so the match taken here is
/// the number in one word with the same number in the next, not a number standing
/// twice anywhere.
/// </para></summary>
public static class UidClock
{
    public const uint SharedBandStart = 2_000_000_000;
    public const uint CreatedBandStart = 2_002_000_000;
    public const uint PoolBandStart = 2_100_000_000;
    public const uint PoolBandEnd = 2_150_000_000;

    public static Reading Read(MappedFile save)
    {
        // Sets, so a number found in several records is counted only once.
        var shared = new HashSet<uint>();
        var pool = new HashSet<uint>();
        foreach (var w in save.Windows(8))
        {
            var scan = w.Bytes.Span;
            // Stopping 8 bytes short of the span's end keeps scan[i + 4] inside the span.
            var n = Math.Min(w.ScanLength, scan.Length - 8);
            for (var i = 0; i < n; i++)
            {
                // A cheap first-byte test: if these bytes differ, the two words cannot be equal,
                // so most offsets are dropped before a full read.
                if (scan[i] != scan[i + 4]) continue;
                var offset = w.Start + i;
                var value = save.U32(offset);
                // Only numbers from 2002000000 up to, but not including, 2150000000 count, so the
                // world's own people below 2002000000 are never taken.
                if (value < CreatedBandStart || value >= PoolBandEnd) continue;
                if (save.U32(offset + 4) != value) continue;
                (value >= PoolBandStart ? pool : shared).Add(value);
            }
        }
        // An empty set reports 0 as its maximum, since Max throws on an empty sequence.
        return new Reading(shared.Count, shared.Count == 0 ? 0 : shared.Max(),
            pool.Count, pool.Count == 0 ? 0 : pool.Max());
    }

    /// <param name="CreatedCount">People handed a number as the save read them
    /// (band 2002000000-2100000000).</param>
    /// <param name="PoolCount">People handed a number from the buying pool
    /// (band 2100000000-2150000000).</param>
    public sealed record Reading(long CreatedCount, uint CreatedMaxUid, long PoolCount, uint PoolMaxUid);
}
