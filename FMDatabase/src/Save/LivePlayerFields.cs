using System.Buffers.Binary;
using System.Numerics;

namespace FMDatabase.Save;

/// <summary>
/// Value-preserved player fields: body height, the packed character-trait
/// bitfield and the position array.
/// </summary>
public static class LivePlayerFields
{
    /// <summary>The player record stride: 968 bytes.</summary>
    public const int Stride = 968;

    /// <summary>
    /// Offsets from the start of one Stride-sized player record.
    /// </summary>
    public const int HeightAt = 558;
    public const int TraitMaskAt = 840;
    public const int FirstNamePointerAt = 728;
    public const int SurnamePointerAt = 736;

    public const int PositionsAt = 336;
    public const int PositionCount = 15; // GK + the shared 14-position (FM 'general') slot names
    public const int ConstantSlot = 1; // must hold 1
    public const int FirstOutfieldPosition = 2; // index of the first outfield slot
    public const int NaturalPosition = 20; // the highest position value

    public const int MinHeightCm = 120;
    public const int MaxHeightCm = 230;

    public static int ReadHeightCm(ReadOnlySpan<byte> record)
    {
        if (record.Length < HeightAt + 2)
            return 0;
        ushort cm = BinaryPrimitives.ReadUInt16LittleEndian(record[HeightAt..]);
        // Out-of-range heights read as 0, the same as a record too short to hold one.
        return cm is >= MinHeightCm and <= MaxHeightCm ? cm : 0;
    }

    /// <summary>
    /// A record too short for the 8-byte mask yields 0, which TraitCount reports as no traits.
    /// </summary>
    public static ulong ReadTraitMask(ReadOnlySpan<byte> record)
        => record.Length >= TraitMaskAt + 8
           ? BinaryPrimitives.ReadUInt64LittleEndian(record[TraitMaskAt..])
           : 0;

    public static int TraitCount(ulong mask) => BitOperations.PopCount(mask);

    /// <summary>The raw position values, <see cref="PositionCount"/> of them from
    /// <see cref="PositionsAt"/>; empty when the bytes don't look like a
    /// position array.</summary>
    public static int[] ReadPositions(ReadOnlySpan<byte> record)
    {
        // Returns an empty array, never null, when the check fails.
        if (!LooksLikePositions(record))
            return [];
        var positions = new int[PositionCount];
        for (int i = 0; i < PositionCount; i++)
            positions[i] = record[PositionsAt + i];
        return positions;
    }

    /// <summary>Keyed by <see cref="PersonRecord.PositionSlots"/> (the FM
    /// 'general' position array order); GK sits at slot 0.</summary>
    public static Dictionary<string, int> PositionsBySlotName(IReadOnlyList<int> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        // A short list gives an empty table rather than a partial one.
        if (positions.Count < PositionCount)
            return new Dictionary<string, int>();
        var table = new Dictionary<string, int>(PositionCount, StringComparer.Ordinal) { ["GK"] = positions[0] };
        // PositionSlots may hold at most PositionCount - FirstOutfieldPosition names (13), or the
        // index runs past the array; the constant slot 1 is never copied.
        for (int i = 0; i < PersonRecord.PositionSlots.Length; i++)
            table[PersonRecord.PositionSlots[i]] = positions[FirstOutfieldPosition + i];
        return table;
    }

    /// <summary>True when the bytes decode as a real player's position array:
    /// every position value in 1..20 with the constant slot holding 1.</summary>
    public static bool LooksLikePositions(ReadOnlySpan<byte> record)
    {
        if (record.Length < PositionsAt + PositionCount)
            return false;
        for (int i = 0; i < PositionCount; i++)
            if (record[PositionsAt + i] is < 1 or > NaturalPosition)
                return false;
        // Checked after the range loop, so slot 1 must be exactly 1 and every other slot in 1..20.
        return record[PositionsAt + ConstantSlot] == 1;
    }
}
