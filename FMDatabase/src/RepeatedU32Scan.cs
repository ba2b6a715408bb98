using System.Buffers.Binary;

namespace FMDatabase;

/// <summary>
/// Finds the twice-written ids that person slots and index rows carry: a position whose u32 at +4
/// is repeated at +8.
/// </summary>
public static class RepeatedU32Scan
{
    /// <summary>
    /// The first position from <paramref name="from"/> up to <paramref name="last"/> (inclusive)
    /// whose u32 at +4 equals the u32 at +8 and is neither 0 nor 0xFFFFFFFF; -1 when there is none.
    /// Positions whose +8 word would run past the span are not tried.
    /// </summary>
    public static int Next(ReadOnlySpan<byte> span, int from, int last)
    {
        last = Math.Min(last, span.Length - 12);
        for (var i = Math.Max(from, 0); i <= last; i++)
        {
            var value = BinaryPrimitives.ReadUInt32LittleEndian(span[(i + 4)..]);
            if (value is not (0 or uint.MaxValue) && BinaryPrimitives.ReadUInt32LittleEndian(span[(i + 8)..]) == value)
                return i;
        }

        return -1;
    }
}
