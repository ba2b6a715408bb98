/*
 * Finds person names in a memory-mapped save file by scanning it window by window for a five-byte
 * type marker. For each hit, the 32-bit identifier nine bytes earlier is checked against the
 * person index and resolved to a uid. Two length-prefixed UTF-8 strings after the marker are then
 * read as first name and surname, and the first pair found for each uid is kept.
 */
using System.Text;

namespace FMDatabase.Save;

public sealed record SaveName(uint Uid, string First, string Surname)
{
    /// <summary>
    /// Without a surname the display is the first name alone, with no trailing space.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Surname) ? First : $"{First} {Surname}";
}

public static class NameRecordReader
{
    private const int MaxNameLength = 40;
    private const int LongestNameRecord = 1048576;

    public static Dictionary<uint, SaveName> Read(MappedFile save, PersonIndexTable index)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(index);

        Dictionary<uint, SaveName> names = [];
        long limit = save.Length - 64;
        ReadOnlySpan<byte> marker = [0x02, 0xFF, 0xFF, 0xFF, 0xFF];
        foreach (MappedFile.FileWindow window in save.Windows(LongestNameRecord))
        {
            ReadOnlySpan<byte> bytes = window.Bytes.Span;
            int searchStart = window.Start == 0 ? 4 : 0;
            int scan = searchStart;
            while (scan < window.ScanLength)
            {
                int relative = bytes[scan..].IndexOf(marker);
                if (relative < 0)
                {
                    break;
                }

                int markerStart = scan + relative;
                // The next search starts one byte past this hit, so a marker at 100 is not found
                // again and searching resumes at 101.
                scan = markerStart + 1;
                if (markerStart >= window.ScanLength)
                {
                    break;
                }

                long markerPosition = window.Start + markerStart;
                // Markers within the last 64 bytes of the file end this window's scan.
                if (markerPosition >= limit)
                {
                    break;
                }

                // The identifier nine bytes before the type marker names the person the record belongs to.
                if (markerPosition >= 9)
                {
                    uint identifier = save.U32(markerPosition - 9);
                    // The identifier is 1-based: 1 resolves row 0, while 0 or anything above
                    // RowLimit is ignored.
                    if (identifier >= 1 && identifier <= index.RowLimit &&
                        index.Resolve(identifier - 1) is { } target)
                    {
                        long cursor = markerPosition + 5;
                        if (TryReadString(save, ref cursor, out string first) &&
                            TryReadString(save, ref cursor, out string surname))
                        {
                            // Only the first record seen for a uid is kept; later ones are
                            // dropped.
                            names.TryAdd(target, new SaveName(target, first, surname));
                        }
                    }
                }
            }
        }

        return names;
    }

    private static bool TryReadString(MappedFile save, ref long cursor, out string value)
    {
        value = "";
        if (cursor + 4 > save.Length)
        {
            return false;
        }

        int length = (int)save.U32(cursor);
        // A length of 1 to 40 bytes, fully inside the file, is required; the cursor moves past the
        // string only when it is accepted.
        if (length < 1 ||
            length > MaxNameLength ||
            cursor + 4 + length > save.Length)
        {
            return false;
        }

        ReadOnlySpan<byte> bytes = save.Slice(cursor + 4, length);
        try
        {
            value = Encoding.UTF8.GetString(bytes);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // Any control character rejects the string.
        if (value.Any(ch => ch < ' '))
        {
            return false;
        }

        cursor += 4 + length;
        return true;
    }
}
