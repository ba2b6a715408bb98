using System.Buffers.Binary;
using System.Text;
using IxreVia.Contracts.Import;

namespace FMDatabase.Save;

/// <summary>
/// The player shortlist a manager keeps in his own save folder. A .fmf whose
/// .aom names the list, whose .img is a blank thumbnail, and whose .slf holds
/// the uids.
///
/// The .slf is easy to mistake for a save fragment — a record header, a counted
/// uid array, the house's trailing byte — and it is a different format with the
/// same shape. It carries no coordinates at all.
/// </summary>
public static class PlayerShortlist
{
    public const string PlayerShortlistHandler = "PLAYER_SHORTLIST_TYPE_HANDLER";

    /// What a shortlist reports in its group, and what we write ourselves.
    public const uint SessionTag = 0x3631ED;

    /// <summary>
    /// The fixed bytes of a .slf are 8 of magic, the 0x01 byte, 4 of session tag, 4 of name length,
    /// 4 of player count and the trailing byte.
    /// </summary>
    private const int SlfFixedOverhead = 22;

    /// <summary>
    /// The name is counted in UTF-8 bytes, as WriteString emits it. Example: a 7-byte name with 3
    /// players gives 22 + 7 + 12 = 41 bytes.
    /// </summary>
    public static int SlfLength(string name, int playerCount)
        => SlfFixedOverhead + Encoding.UTF8.GetByteCount(name) + 4 * playerCount;

    public static byte[] BuildSlf(string name, IReadOnlyList<uint> playerIds,
        uint sessionTag = SessionTag)
    {
        using var blob = new MemoryStream();
        WriteMagic(blob, "fls.", 0x02);
        blob.WriteByte(0x01);
        WriteU32(blob, sessionTag);
        WriteString(blob, name);
        WriteU32(blob, (uint)playerIds.Count);

        foreach (uint player in playerIds)
            WriteU32(blob, player);

        blob.WriteByte(0x00);
        var output = blob.ToArray();

        // This keeps BuildSlf and SlfLength in step, so a layout change made in only one of them
        // throws here instead of producing a file of the wrong length.
        int expected = SlfLength(name, playerIds.Count);
        if (output.Length != expected)
            throw new InvalidOperationException(
                $".slf came out {output.Length} bytes, the format requires {expected}");

        return output;
    }

    public static ShortlistContents? ReadSlf(byte[] payload)
    {
        // Only the marker bytes and "fls." are checked, not the version. A buffer cut short inside
        // the header throws ArgumentOutOfRangeException from ReadU32, not InvalidDataException.
        if (payload.Length < SlfFixedOverhead - 4 || payload[0] != 0x03 || payload[1] != 0x01
            || !payload.AsSpan(2, 4).SequenceEqual("fls."u8))
            throw new InvalidDataException("not a .slf record");

        // This skips the marker, magic, version, the 0x01 byte and the session tag, which is not
        // returned.
        int position = 2 + 4 + 2 + 1 + 4;
        string name = ReadString(payload, ref position);

        uint count = ReadU32(payload, ref position);
        // The count is compared by division so a huge count cannot overflow. The trailing byte is
        // not required.
        if (count > (uint)(payload.Length - position) / 4)
            throw new InvalidDataException($".slf claims {count} players but is too short for them");

        var ids = new uint[count];
        for (int i = 0; i < count; i++)
            ids[i] = ReadU32(payload, ref position);

        return new ShortlistContents(name, ids);
    }

    /// <param name="handler">
    /// The type handler the list declares; a player shortlist's unless given.
    /// </param>
    public static byte[] BuildAom(string displayName, string author,
        string handler = PlayerShortlistHandler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(handler);

        using var blob = new MemoryStream();
        WriteMagic(blob, "moa.", 0x04);
        WriteString(blob, handler);
        WriteString(blob, displayName);
        WriteString(blob, string.Empty); // logo override: none registered
        WriteString(blob, string.Empty); // editor data
        blob.WriteByte(0x00);
        blob.WriteByte(0x00);
        blob.Write(Enumerable.Repeat((byte)0xFF, 16).ToArray());
        WriteString(blob, author);
        WriteU32(blob, 0);
        return blob.ToArray();
    }

    public static byte[] BuildImg()
    {
        using var blob = new MemoryStream();
        WriteMagic(blob, "gmi.", 0x01);
        blob.WriteByte(0x00);
        blob.WriteByte(0x00);
        return blob.ToArray();
    }

    /// <summary>
    /// The .slf member and the .aom display name are both built from the same name.
    /// </summary>
    public static IReadOnlyList<FmfEntry> BuildEntries(string name,
        IReadOnlyList<uint> playerIds, string author, uint sessionTag = SessionTag)
        => [
            new FmfEntry("_data", "details", ".aom", BuildAom(name, author)),
            new FmfEntry(null, "image", ".img", BuildImg()),
            new FmfEntry(null, name, ".slf", BuildSlf(name, playerIds, sessionTag)),
        ];

    public static void Write(string path, string name, IReadOnlyList<uint> playerIds,
        string author, uint sessionTag = SessionTag)
        => FmfArchive.Write(path, name, BuildEntries(name, playerIds, author, sessionTag));

    /// Null when there is no shortlist beside the save, or it cannot be read.
    public static ShortlistContents? TryRead(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            var archive = FmfArchive.Read(path);
            var slf = archive.FirstOrDefault(e => e.Extension == ".slf");
            return slf is null ? null : ReadSlf(slf.Payload);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // ---- primitives ----

    private static void WriteMagic(Stream blob, string reversedExtension, ushort version)
    {
        // Every member starts with 0x03 0x01, the reversed extension and a little-endian 16-bit
        // version. That is eight bytes when the extension is four ASCII characters, as
        // SlfFixedOverhead assumes.
        blob.WriteByte(0x03);
        blob.WriteByte(0x01);
        blob.Write(Encoding.ASCII.GetBytes(reversedExtension));
        Span<byte> two = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(two, version);
        blob.Write(two);
    }

    private static void WriteU32(Stream blob, uint value)
    {
        Span<byte> four = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(four, value);
        blob.Write(four);
    }

    private static void WriteString(Stream blob, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteU32(blob, (uint)bytes.Length);
        blob.Write(bytes);
    }

    private static uint ReadU32(byte[] blob, ref int position)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(position));
        position += 4;
        return value;
    }

    private static string ReadString(byte[] blob, ref int position)
    {
        int length = (int)ReadU32(blob, ref position);
        // A prefix of 2^31 or more turns negative in the cast and is rejected here.
        if (length < 0 || position + length > blob.Length)
            throw new InvalidDataException("string runs past the end of the record");

        string value = Encoding.UTF8.GetString(blob, position, length);
        position += length;
        return value;
    }
}
