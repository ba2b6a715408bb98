using System.Buffers.Binary;

namespace FMDatabase.Save;

public static partial class SaveClubDivisions
{
    /// <summary>
    /// Where a table row that starts at <paramref name="at"/> closes, or null when no row starts
    /// there. A row is a <see cref="RowHeaderLength"/>-byte header (its code, then its 0-based
    /// position, below <paramref name="teams"/>; the table's first row holds the top place), five
    /// stat entries of <see cref="EntryStride"/> bytes that each open with FF FF FF FF, a 1 byte, a
    /// u16 slot count (1 to 60) and two entries per slot: the row shape
    /// <see cref="SaveCompetitionReader"/> reads league tables by.
    /// </summary>
    private static int? RowEnd(ReadOnlySpan<byte> section, int at, int teams, bool first)
    {
        var h = at + RowHeaderLength;
        if (at < 0 || h + 5 * EntryStride + 2 > section.Length)
        {
            return null;
        }

        var code = ReadU32(section, at);
        var position = section[at + 4];
        if (code is 0 or uint.MaxValue || position >= teams || first && position != 0)
        {
            return null;
        }

        for (var s = 0; s < 5; s++)
        {
            if (ReadU32(section, h + EntryStride * s) != uint.MaxValue)
            {
                return null;
            }
        }

        if (section[h + 5 * EntryStride - 1] != 1)
        {
            return null;
        }

        int slots = BinaryPrimitives.ReadUInt16LittleEndian(section[(h + 5 * EntryStride)..]);
        var end = h + 5 * EntryStride + 2 + 2 * EntryStride * slots;
        return slots is 0 or > 60 || end > section.Length ? null : end;
    }
}
