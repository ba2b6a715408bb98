/*
 * Extracts a per-nation ladder of money bars from the nation table of a mapped server file. Read
 * walks each nation's record span and hands it to FindLadder. FindLadder scans byte by byte for
 * two adjacent fixed-size blocks that TryReadBlock accepts as plausible money lists. When such a
 * run holds money, its first block becomes the ladder, keeping only non-zero slots with their slot
 * indexes.
 */
using System;
using System.Collections.Generic;

namespace FMDatabase;

public static class NationTransferValueBands
{
    public const int NationTableIndex = 12;
    public const int Slots = 20;
    /// <summary>
    /// A count byte equal to Slots, then Slots little-endian 32-bit values: 1 + 4 × 20 = 81 bytes.
    /// </summary>
    private const int BlockLength = 1 + 4 * Slots;
    private const uint MoneyCeiling = 2_000_000_000u;
    private const int MaximumDips = 2;

    public static IReadOnlyDictionary<int, NationTransferValueLadder> Read(MappedFile serverDb, Func<int, bool> isKnownNation)
    {
        ArgumentNullException.ThrowIfNull(serverDb);
        ArgumentNullException.ThrowIfNull(isKnownNation);

        var ladders = new Dictionary<int, NationTransferValueLadder>();
        var data = serverDb.Span;
        if (DatTableIndex.Section(data, NationTableIndex) is not { } section)
            return ladders;

        foreach (var (nationId, offset, end) in DatTableIndex.Spans(DatTableIndex.Walk(data, section)))
        {
            var id = (int)nationId;
            // Ids that are non-positive, rejected by the caller or already read are skipped, so
            // the first record for a nation wins.
            if (id <= 0 || !isKnownNation(id) || ladders.ContainsKey(id))
                continue;

            var ladder = FindLadder(data, offset, end, id);
            if (ladder != null)
                ladders[id] = ladder;
        }

        return ladders;
    }

    private static NationTransferValueLadder FindLadder(ReadOnlySpan<byte> data, int start, int end, int nationId)
    {
        Span<uint> current = stackalloc uint[Slots];
        Span<uint> next = stackalloc uint[Slots];
        // Every byte offset is tried, as long as two whole blocks still fit before end.
        for (var at = start; at + 2 * BlockLength <= end; at++)
        {
            if (!TryReadBlock(data, at, end, current))
                continue;
            if (!TryReadBlock(data, at + BlockLength, end, next))
                continue;

            var grows = HasMoney(current) || HasMoney(next);
            // Constructed nations carry a flat zero ladder before rising; skip the run.
            for (var skipped = 2; !grows && TryReadBlock(data, at + skipped * BlockLength, end, next); skipped++)
                grows = HasMoney(next);
            if (!grows)
                continue;

            // A run that opens on zeroes is not a displayed ladder.
            if (!HasMoney(current))
                return null;

            var bars = new List<int>(Slots);
            var positions = new List<int>(Slots);
            // Zero slots are dropped but positions keep the slot index: slots 0, 500, 0, 900 give
            // bars 500, 900 at positions 1, 3.
            for (var i = 0; i < Slots; i++)
            {
                if (current[i] == 0)
                    continue;
                bars.Add((int)current[i]);
                positions.Add(i);
            }
            return new NationTransferValueLadder(nationId, bars, positions);
        }
        return null;
    }

    private static bool TryReadBlock(ReadOnlySpan<byte> data, int at, int end, Span<uint> slots)
    {
        if (at < 0 || at + BlockLength > end || data[at] != Slots)
            return false;

        static uint ReadU32(ReadOnlySpan<byte> data, int offset)
            => data[offset] | ((uint)data[offset + 1] << 8) | ((uint)data[offset + 2] << 16) | ((uint)data[offset + 3] << 24);

        var dips = 0;
        var previous = 0u;
        for (var i = 0; i < Slots; i++)
        {
            var field = ReadU32(data, at + 1 + 4 * i);
            if (field >= MoneyCeiling)
                return false;
            // Zeroes are ignored and leave previous unchanged. A value below the last non-zero
            // value counts as a dip, so 100, 90, 80, 70 makes three dips and the block fails.
            if (field != 0 && field < previous && ++dips > MaximumDips)
                return false;
            if (field != 0)
                previous = field;
            slots[i] = field;
        }
        return true;
    }

    private static bool HasMoney(ReadOnlySpan<uint> slots)
    {
        foreach (var slot in slots)
            if (slot != 0)
                return true;
        return false;
    }
}
