/*
 * Finds the name record just before a biography: a length-prefixed UTF-8 birth name ending exactly
 * at bioStart, preceded by three id slots. Read accepts each slot either as a four-byte id plus a
 * zero byte or as an inline slot holding its own text, while ReadPlain accepts only the plain
 * form. Both try length-field positions from nearest to farthest and return the first that fits.
 */
using System.Text;

namespace FMDatabase;
public readonly record struct NameBlock(long NameBlockStart, long LengthFieldAt,
    uint FirstNameId, uint SurnameId, uint CommonNameId, string FullBirthName)
{
    private const int MaxFullNameLength = 160;
    
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    
    public int InlineSlots { get; init; }

    private const int InlineExtensionLength = 12;
    private const int MaxInlineNameLength = 64;

    public static NameBlock? Read(MappedFile data, int bioStart)
    {
        // Names of up to 160 bytes are tried, and candidates stop at offset 20.
        int floor = Math.Max(20, bioStart - 4 - MaxFullNameLength);
        for (int p = bioStart - 4; p >= floor; p--)
        {
            if (!BirthNameAt(data, bioStart, p, out string? full))
                continue;

            int reference = p;
            Span<uint> ids = [uint.MaxValue, uint.MaxValue, uint.MaxValue];
            int read = 0;
            bool flat = true;
            for (int slot = 2; slot >= 0; slot--)
            {
                // Slots are read backward, ids[2] first, each moving reference to the start of the
                // slot just read, so NameBlockStart ends at the first slot; a slot of neither form
                // drops this candidate.
                if (InlineSlotEndingAt(data, reference) is { } inline)
                {
                    ids[slot] = inline.Id;
                    reference = inline.Start;
                    read++;
                }
                else if (reference - 5 >= 0 && data[reference - 1] == 0)
                {
                    ids[slot] = data.U32(reference - 5);
                    reference -= 5;
                }
                else
                {
                    flat = false;
                    break;
                }
            }
            if (flat)
                return new NameBlock(reference, p, ids[0], ids[1], ids[2], full!) { InlineSlots = read };
        }
        return null;
    }

    /// <summary>
    /// Reads the block when the three ids are stored as plain little-endian values, each followed by a
    /// zero byte, right before the length field of the birth name that ends at <c>bioStart</c>.
    /// </summary>
    public static NameBlock? ReadPlain(MappedFile data, long bioStart)
    {
        for (long p = bioStart - 4; p >= bioStart - 4 - MaxFullNameLength && p >= 20; p--)
        {
            // With p = 100 the ids are at 85, 90 and 95, followed by zeros at 89, 94 and 99.
            if (data[p - 1] != 0 || data[p - 6] != 0 || data[p - 11] != 0 ||
                !BirthNameAt(data, bioStart, p, out string? full))
                continue;
            return new NameBlock(p - 15, p, data.U32(p - 15),
                data.U32(p - 10), data.U32(p - 5), full!);
        }
        return null;
    }

    private static bool BirthNameAt(MappedFile data, long bioStart, long p,
        out string? full)
    {
        full = null;
        uint length = data.U32(p);
        // A zero length passes with no text, leaving full null.
        if (length != bioStart - (p + 4))
            return false;
        if (length == 0)
            return true;
        try
        {
            full = StrictUtf8.GetString(data.Slice(p + 4, (int)length));
        }
        catch (ArgumentException)
        {
            return false;
        }
        return IsNameText(full);
    }

    /// <summary>
    /// A name needs at least one letter and no control characters other than tab.
    /// </summary>
    private static bool IsNameText(string text)
    {
        bool letter = false;
        foreach (char c in text)
        {
            if (char.IsControl(c) && c != '\t')
                return false;
            letter |= char.IsLetter(c);
        }
        return letter;
    }

    private static (uint Id, int Start)? InlineSlotEndingAt(MappedFile data, int end)
    {
        // The slot is the id, a byte equal to 1, a four-byte length, the text, the id again, then
        // 12 unchecked bytes; end 200 with 5 bytes of text gives idEnd 184, text 179, start 170.
        int idEnd = end - InlineExtensionLength - 4;
        if (idEnd < 0)
            return null;
        uint id = data.U32(idEnd);
        // The shortest length whose fields match and whose text decodes as strict UTF-8 wins;
        // IsNameText is not applied here.
        for (int length = 1; length <= MaxInlineNameLength; length++)
        {
            int text = idEnd - length;
            int start = text - 9;
            if (start < 0)
                break;
            if (data.U32(text - 4) != length || data[text - 5] != 1 || data.U32(start) != id)
                continue;
            try
            {
                StrictUtf8.GetString(data.Slice(text, length));
            }
            catch (ArgumentException)
            {
                continue;
            }
            return (id, start);
        }
        return null;
    }
}
