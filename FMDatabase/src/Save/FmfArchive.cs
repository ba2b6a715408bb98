using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ZstdSharp;

namespace FMDatabase.Save;

/// <summary>
/// Reads and writes <c>.fmf</c>: the game's folder bundle, a single file wearing a
/// directory tree on its back.
/// </summary>
/// <remarks>
/// <para>
/// The version-8 layout this file carries, little-endian throughout and measured in
/// bytes from the first byte of the file:
/// </para>
/// <code>
/// [0]        0x02                sub-format tag
/// [1]        0x01                sub-version
/// [2..6]     "fmf." or "afe."    the second marks members wrapped in AES/CTR
/// [6..8]     0x08 0x00           format version
/// [8]        0x00
/// [9..17]    B                   the directory pointer, rebased (see below)
/// [17..25]   0x11 as a u64
/// [25]       0x03                flags
/// [26..]     members             each zstd alone, AES-CTR-wrapped when encrypted
/// [..]       the nine intro bytes again
/// [26+B-8..] the directory       zstd
/// </code>
/// <para>
/// A reader finds the directory at 26 + B - 8. On the inside, every integer is
/// little-endian and every string UTF-8 prefixed by a <c>u32</c> length, no
/// terminators. The directory is <c>string folderName; u32 fileCount; file[];
/// u32 subFolderCount; folder[]</c>, a folder repeating that shape, and a file record
/// is <c>string name; string extension; u64 offset; u64 storedLength;
/// u64 plainLength</c> followed by two 64-bit dates. Member offsets count from the end
/// of the 26-byte header.
/// </para>
/// </remarks>
public static class FmfArchive
{
    /// <summary>One line of the directory, the member's name and where its bytes are.</summary>
    public sealed record DirectoryEntry(
        string? SubFolder, string Name, string Extension,
        ulong Offset, ulong StoredLength, ulong PlainLength)
    {
        /// <summary>The member's path inside the tree, <c>data/players.dat</c> shaped.</summary>
        public string Path => SubFolder is null ? Name + Extension : SubFolder + "/" + Name + Extension;
    }

    private const int HeaderLength = 26;
    private const int DirectoryPointerBias = 8;
    private const ushort Version = 8;
    private const byte FlagCompressed = 3;
    private const long NullTime = -62135596800L; // 0001-01-01 as seconds from the Unix epoch

    private static ReadOnlySpan<byte> PlainTag => "fmf."u8;
    private static ReadOnlySpan<byte> EncryptedTag => "afe."u8;

    /// <summary>Whether the file's members are wrapped in the AES/CTR envelope.</summary>
    public static bool IsEncrypted(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> head = stackalloc byte[HeaderLength];
        // A file shorter than the header answers false instead of throwing.
        return stream.ReadAtLeast(head, HeaderLength, false) == HeaderLength && head.Slice(2, 4).SequenceEqual(EncryptedTag);
    }

    /// <summary>The directory alone: the folder it was packed out of and every member.</summary>
    /// <remarks>
    /// The member offsets count from the end of the 26-byte header, so they address the
    /// bytes in the file as it stands.
    /// </remarks>
    public static (string RootFolder, IReadOnlyList<DirectoryEntry> Entries) ReadDirectory(string path)
    {
        var file = File.ReadAllBytes(path);
        if (file.Length < HeaderLength) throw new InvalidDataException($"{path} is too short to be a .fmf");

        // The pointer reads eight bytes short of where the blob really starts, so a
        // reader puts it back.
        var pointer = BinaryPrimitives.ReadUInt64LittleEndian(file.AsSpan(9));
        // The writer stores the members' length plus 17 as the pointer. With 100 bytes of members
        // the pointer is 117, and 26 + 117 - 8 = 135 lands just past the repeated intro.
        var directoryAt = HeaderLength + (int)pointer - DirectoryPointerBias;
        if (directoryAt < HeaderLength || directoryAt >= file.Length)
        {
            throw new InvalidDataException($"{path} has a directory pointer outside the file");
        }

        using var decompressor = new Decompressor();
        // The directory is the last thing in the file, so everything from here to the end is
        // handed to zstd.
        var blob = decompressor.Unwrap(file.AsSpan(directoryAt)).ToArray();
        var entries = new List<DirectoryEntry>();
        var boundary = 0;
        var root = ReadFolder(blob, ref boundary, null, entries);
        return (root, entries);
    }

    /// <summary>
    /// Reads an <c>.fmf</c> in memory: an encrypted file's members are decrypted, so the
    /// callers above see one shape and never learn which they were handed.
    /// </summary>
    public static IReadOnlyList<FmfEntry> Read(string path)
    {
        var encrypted = IsEncrypted(path);
        var file = File.ReadAllBytes(path);
        var (_, entries) = ReadDirectory(path);

        using var decompressor = new Decompressor();
        var members = new List<FmfEntry>(entries.Count);
        foreach (var entry in entries)
        {
            var available = (ulong)(file.Length - HeaderLength);
            // This is written as a subtraction so that Offset + StoredLength can never wrap a
            // ulong. A huge offset fails the first test before the second one runs.
            if (entry.Offset > available || entry.StoredLength > available - entry.Offset)
            {
                throw new InvalidDataException($"{entry.Path} lies outside the file");
            }

            // The check above keeps Offset within the file's length, which is an int, so this cast
            // and the sum cannot wrap.
            var start = HeaderLength + (int)entry.Offset;

            var member = file.AsSpan(start, (int)entry.StoredLength);
            // Plain members are copied out of the file buffer.
            var stored = encrypted ? DecryptMember(member, entry.Path) : member.ToArray();
            var payload = decompressor.Unwrap(stored).ToArray();
            // A member whose decompressed size disagrees with the directory stops the whole read.
            if ((ulong)payload.Length != entry.PlainLength)
            {
                throw new InvalidDataException(
                    $"{entry.Path} decompressed to {payload.Length} bytes, directory says {entry.PlainLength}");
            }

            members.Add(new FmfEntry(entry.SubFolder, entry.Name, entry.Extension, payload));
        }

        return members;
    }

    // One encrypted member is [keyLen][ivLen][key][IV][ciphertext], the two lengths
    // u32 little-endian.
    private static byte[] DecryptMember(ReadOnlySpan<byte> stored, string member)
    {
        if (stored.Length < 8) throw new InvalidDataException(member + " is too short to carry a cipher preamble");

        var keyLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(stored);
        var ivLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(stored[4..]);
        // AES takes 16-, 24- or 32-byte keys, and a CTR counter is exactly one 16-byte block.
        if (keyLength is not (16 or 24 or 32) || ivLength != 16)
        {
            throw new InvalidDataException($"{member} declares keyLen={keyLength} ivLen={ivLength}, which is not an AES-CTR shape");
        }

        // The key, the IV and the eight length bytes must all fit before slicing.
        if (stored.Length < 8 + keyLength + ivLength)
        {
            throw new InvalidDataException($"{member} is truncated inside its key/IV block");
        }

        var key = stored.Slice(8, keyLength);
        var iv = stored.Slice(8 + keyLength, ivLength);
        return AesCtr(key, iv, stored[(8 + keyLength + ivLength)..]);
    }

    private static byte[] AesCtr(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data)
    {
        using var aesEcb = Aes.Create();
        aesEcb.Key = key.ToArray();
        // ECB without padding is only used to encrypt single counter blocks. CTR decryption and
        // encryption are the same XOR.
        aesEcb.Mode = CipherMode.ECB;
        aesEcb.Padding = PaddingMode.None;
        using var encryptor = aesEcb.CreateEncryptor();

        // CTR built on ECB: the counter starts at the IV and each encrypted counter block
        // is the keystream for the next sixteen bytes.
        var counter = iv.ToArray();
        var cipher = new byte[16];
        var plain = new byte[data.Length];

        // There is no padding, so the output is exactly as long as the input. A final partial
        // block uses only as many keystream bytes as it needs, and empty data encrypts no block at
        // all.
        for (int blockStart = 0; blockStart < data.Length; blockStart += 16)
        {
            encryptor.TransformBlock(counter, 0, 16, cipher, 0);
            for (int i = 0; i < Math.Min(16, data.Length - blockStart); i++)
            {
                plain[blockStart + i] = (byte)(data[blockStart + i] ^ cipher[i]);
            }

            // Increment the counter block as one big-endian integer.
            for (int i = 15; i >= 0; i--)
            {
                // The carry ripples leftward from the last byte. An all-0xFF counter wraps to all
                // zeros.
                if (++counter[i] != 0) break;
            }
        }

        return plain;
    }

    /// <summary>Packs a folder's members into an unencrypted <c>.fmf</c>.</summary>
    /// <remarks>
    /// Always zstd, level 19, one member per entry in the listed order.
    /// </remarks>
    public static void Write(string path, string rootFolder, IReadOnlyList<FmfEntry> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);
        // An empty archive is refused before any bytes are written.
        if (entries.Count == 0) throw new ArgumentException("a .fmf needs at least one member", nameof(entries));

        // The same level-19 compressor also packs the directory.
        using var compressor = new Compressor(19);

        var wrapped = new byte[entries.Count][];
        var offsets = new ulong[entries.Count];
        var archive = new MemoryStream();

        for (int i = 0; i < entries.Count; i++)
        {
            // Offsets count from the end of the header, so the wrapped members simply
            // follow it in order.
            wrapped[i] = compressor.Wrap(entries[i].Payload).ToArray();
            // The offset is taken before the write, so the first member sits at 0, directly after
            // the header.
            offsets[i] = (ulong)archive.Length;
            archive.Write(wrapped[i]);
        }

        var directory = BuildDirectory(rootFolder, entries, wrapped, offsets);
        var directoryCompressed = compressor.Wrap(directory).ToArray();

        // The pointer is the members' length plus the repeated intro plus eight, which a
        // reader turns back into the directory's position.
        var intro = Intro();
        long headerLength = archive.Length + intro.Length;
        var output = new MemoryStream();
        output.Write(intro);
        // With 100 bytes of members, headerLength is 109 and the pointer is 117.
        output.Write(U64((ulong)(headerLength + 8)));
        output.Write(U64(17));
        output.WriteByte(FlagCompressed);
        output.Write(archive.ToArray());
        // The reader's pointer arithmetic steps over this repeated intro to reach the directory.
        output.Write(intro);
        output.Write(directoryCompressed);

        var folder = Path.GetDirectoryName(path);
        // A bare file name has no folder part, so nothing is created.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, output.ToArray());
    }

    /// <summary>
    /// The first bytes of an <c>.fmf</c>: the sub-tag, the sub-version, the plain
    /// container tag <c>fmf.</c>, the version short, a zero.
    /// </summary>
    private static byte[] Intro()
    {
        var intro = new byte[9];
        intro[0] = 0x02;
        intro[1] = 0x01;
        // Write never encrypts, so it always stamps the plain tag.
        PlainTag.CopyTo(intro.AsSpan(2));
        BinaryPrimitives.WriteUInt16LittleEndian(intro.AsSpan(6), Version);
        intro[8] = 0;
        return intro;
    }

    private static byte[] BuildDirectory(
        string rootFolder, IReadOnlyList<FmfEntry> entries, byte[][] stored, ulong[] offsets)
    {
        // Root files come first, then one folder per subfolder name.
        var rootFiles = new List<int>();
        // Names are grouped case-sensitively. Members of one subfolder are gathered even if they
        // are not adjacent, so directory order can differ from member order. Each record still
        // carries its own offset.
        var subFolders = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (int i = 0; i < entries.Count; i++)
        {
            var sub = entries[i].SubFolder;
            if (sub is null)
            {
                rootFiles.Add(i);
            }
            else
            {
                if (!subFolders.TryGetValue(sub, out var list)) subFolders[sub] = list = [];
                list.Add(i);
            }
        }

        using var blob = new MemoryStream();
        WriteString(blob, rootFolder);
        blob.Write(U32((uint)rootFiles.Count));
        foreach (var i in rootFiles) WriteFile(blob, entries[i], stored[i], offsets[i]);

        blob.Write(U32((uint)subFolders.Count));
        foreach ((var name, var files) in subFolders)
        {
            WriteString(blob, name);
            blob.Write(U32((uint)files.Count));
            foreach (var i in files) WriteFile(blob, entries[i], stored[i], offsets[i]);
            // Every subfolder is written with zero subfolders of its own, so a written archive
            // nests only one level deep.
            blob.Write(U32(0));
        }

        return blob.ToArray();
    }

    private static void WriteFile(Stream blob, FmfEntry entry, byte[] stored, ulong offset)
    {
        WriteString(blob, entry.Name);
        WriteString(blob, entry.Extension);
        blob.Write(U64(offset));
        blob.Write(U64((ulong)stored.Length));
        blob.Write(U64((ulong)entry.Payload.Length));
        // Both date fields are always written as the null time.
        blob.Write(I64(NullTime));
        blob.Write(I64(NullTime));
    }

    // A folder is its name, its files and its subfolders, each subfolder the same shape,
    // so the reader recurses.
    private static string ReadFolder(
        byte[] blob, ref int position, string? parent, List<DirectoryEntry> into)
    {
        var name = ReadString(blob, ref position);
        var path = parent is null ? "" : parent.Length == 0 ? name : parent + "/" + name;

        var files = ReadU32(blob, ref position);
        // A long counter compares against the full uint range without wrapping.
        for (long i = 0; i < files; i++)
        {
            var fileName = ReadString(blob, ref position);
            var extension = ReadString(blob, ref position);
            var offset = ReadU64(blob, ref position);
            var size = ReadU64(blob, ref position);
            var originalSize = ReadU64(blob, ref position);
            // The two dates are skipped unread, but they must still be present.
            Require(blob, position, 16);
            position += 16; // the two dates, not read

            into.Add(new DirectoryEntry(
                parent is null ? null : path, fileName, extension, offset, size, originalSize));
        }

        var subFolders = ReadU32(blob, ref position);
        for (long i = 0; i < subFolders; i++) ReadFolder(blob, ref position, path, into);

        // Only the top-level call's return value is used, as the root folder name.
        return name;
    }

    private static byte[] U32(uint v)
    {
        Span<byte> span = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(span, v);
        return span.ToArray();
    }

    private static byte[] U64(ulong v)
    {
        Span<byte> span = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(span, v);
        return span.ToArray();
    }

    private static byte[] I64(long v)
    {
        Span<byte> span = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(span, v);
        return span.ToArray();
    }

    private static void WriteString(Stream blob, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        blob.Write(U32((uint)bytes.Length));
        blob.Write(bytes);
    }

    private static void Require(byte[] blob, int position, int count)
    {
        // The test is written as count > Length - position so that position + count cannot
        // overflow.
        if (position < 0 || count > blob.Length - position)
        {
            throw new InvalidDataException("directory record runs past the end of the blob");
        }
    }

    private static uint ReadU32(byte[] blob, ref int position)
    {
        Require(blob, position, 4);
        var v = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(position));
        position += 4;
        return v;
    }

    private static ulong ReadU64(byte[] blob, ref int position)
    {
        Require(blob, position, 8);
        var v = BinaryPrimitives.ReadUInt64LittleEndian(blob.AsSpan(position));
        position += 8;
        return v;
    }

    private static string ReadString(byte[] blob, ref int position)
    {
        var length = (int)ReadU32(blob, ref position);
        // A u32 above int.MaxValue turns negative in the cast and is rejected here.
        if (length < 0 || length > blob.Length - position)
        {
            throw new InvalidDataException("directory string runs past the end of the blob");
        }

        var value = Encoding.UTF8.GetString(blob, position, length);
        position += length;
        return value;
    }
}
