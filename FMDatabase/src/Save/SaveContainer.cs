using System.Buffers.Binary;
using System.Text;

using ZstdSharp;

using FMPlugin.Contracts;

namespace FMDatabase.Save;

/*
 A Football Manager save is a 26-byte header followed by a body of zstd
 frames. One of those frames is the directory: a run of entries, each a
 length-prefixed name, a length-prefixed extension and three u64 fields
 (offset in the body, compressed length, decompressed length). The header
 holds, at offset 9, the directory's body offset plus 8.
 */
public static class SaveContainer
{
    public const int HeaderLength = 26;

    // the header pointer holds the directory's body offset plus this
    public const int DirectoryPointerBias = 8;

    // offset in the file of the header's eight-byte directory pointer
    private const int DirectoryPointerOffset = 9;

    /// <summary>
    /// Magic of a zstd skippable frame; decoders pass over such a frame and its payload.
    /// </summary>
    private const uint SkippableMagic = 0x184D2A50;

    // zstd frame magic
    private static ReadOnlySpan<byte> ZstdMagic => [0x28, 0xB5, 0x2F, 0xFD];

    /// <summary>
    /// A save read fully into memory. Writers copy Raw and never change it, so an Image stays valid
    /// after a write.
    /// </summary>
    public sealed class Image
    {
        internal Image(byte[] raw, byte[] directory,
                     int directoryOffset, string sourcePath)
        {
            SourcePath = sourcePath;
            Raw = raw;
            Directory = directory;
            DirectoryOffset = directoryOffset;
        }

        public byte[] Raw { get; }

        /// <summary>The path the save was read from.</summary>
        public string SourcePath { get; }

        /// <summary>The directory, decompressed.</summary>
        public byte[] Directory { get; }

        /// <summary>Where the directory frame sits in Body.</summary>
        public int DirectoryOffset { get; }

        /// <summary>The file after the header; entry offsets are relative to it.</summary>
        public ReadOnlySpan<byte> Body => Raw.AsSpan(HeaderLength);
    }

    /// <summary>
    /// Throws InvalidDataException when no body frame decodes to a directory.
    /// </summary>
    public static Image Open(string path)
    {
        var raw = File.ReadAllBytes(path);
        var (directory, pos) = FindDirectory(raw.AsSpan(HeaderLength));

        return new Image(raw, directory, pos, path);
    }

    /// <summary>
    /// Total decompressed size: the directory's length plus every entry's
    /// decompressed length, or null where no directory is found or the sum
    /// does not fit a long.
    /// </summary>
    public static long? DecompressedLength(ReadOnlySpan<byte> file)
    {
        if (file.Length <= HeaderLength) return null;

        byte[] directory;

        try
        {
            (directory, _) = FindDirectory(file[HeaderLength..]);
        }
        catch (InvalidDataException)
        {
            return null;
        }

        // The directory's own length counts towards the total alongside the entries.
        ulong total = (ulong)directory.Length;

        foreach (var r in Walk(directory))
            total += r.DecompressedLength;

        return total <= long.MaxValue ? (long)total : null;
    }

    // every zstd frame start in the body, tried from the last one backwards;
    // the first that decompresses to something the walk reads as a directory
    // is taken
    private static (byte[] Directory, int Offset) FindDirectory(ReadOnlySpan<byte> body)
    {
        var hits = new List<int>();
        int pos = 0;

        // Each match moves pos past its magic, so no frame start is counted twice.
        while (pos < body.Length - ZstdMagic.Length)
        {
            int index = body[pos..].IndexOf(ZstdMagic);
            if (index < 0) break;

            hits.Add(pos + index);
            pos += index + ZstdMagic.Length;
        }

        // Frames are tried from the last backwards, so the last one that decodes to a directory
        // wins over earlier ones.
        for (int i = hits.Count - 1; i >= 0; i--)
        {
            byte[] candidate;

            try
            {
                candidate = Decompress(body[hits[i]..]);
            }
            catch
            {
                // Any failure just rules this frame out as the directory.
                continue;
            }

            // A candidate needs more than 64 bytes and at least one entry the walk accepts.
            if (candidate.Length > 64 && Walk(candidate).Count > 0) return (candidate, hits[i]);
        }

        throw new InvalidDataException(
            "directory frame not found; is this a Football Manager save?");
    }

    private static byte[] Decompress(ReadOnlySpan<byte> frame)
    {
        using var decompressor = new Decompressor();
        return decompressor.Unwrap(frame).ToArray();
    }

    public static IReadOnlyList<SaveEntry> Walk(ReadOnlySpan<byte> directory)
    {
        var found = new List<SaveEntry>();
        int length = directory.Length;

        // a heuristic scan: where a position does not read as an entry, the
        // walk moves on by one byte
        int pos = 0;

        while (pos + 8 < length)
        {
            // Lengths and the triple are little-endian. The arithmetic below mixes int and uint,
            // so it runs in long and cannot wrap.
            uint nameLen = BinaryPrimitives.ReadUInt32LittleEndian(directory[pos..]);

            // 1..120 printable name, 0..16 printable extension
            if (nameLen < 1 || nameLen > 120 || pos + 4 + nameLen + 4 > length)
            {
                pos++;
                continue;
            }

            var name = directory.Slice(pos + 4, (int)nameLen);
            if (!IsPrintable(name)) { pos++; continue; }

            int extAt = pos + 4 + (int)nameLen;
            uint extLen = BinaryPrimitives.ReadUInt32LittleEndian(directory[extAt..]);

            // An entry needs 40 bytes after its extension, although only the first 24 are read as
            // the triple.
            if (extLen > 16 || extAt + 4 + extLen + 40 > length ||
                !IsPrintable(directory.Slice(extAt + 4, (int)extLen)))
            { pos++; continue; }

            int triple = extAt + 4 + (int)extLen;

            ulong offset = BinaryPrimitives.ReadUInt64LittleEndian(directory[triple..]);
            ulong comp   = BinaryPrimitives.ReadUInt64LittleEndian(directory[(triple + 8)..]);
            ulong decomp = BinaryPrimitives.ReadUInt64LittleEndian(directory[(triple + 16)..]);

            // values past these bounds mean the walk is misaligned
            if (comp > (4UL << 30) || decomp > (16UL << 30) || offset > (16UL << 30))
            { pos++; continue; }

            found.Add(new SaveEntry(
                Encoding.ASCII.GetString(name),
                Encoding.ASCII.GetString(directory.Slice(extAt + 4, (int)extLen)),
                offset, comp, decomp,
                triple, triple + 8, triple + 16));

            // The walk resumes 40 bytes past the triple's start, skipping the 16 bytes that follow
            // the three fields.
            pos = triple + 40;
        }

        return found;
    }

    // printable ASCII only
    private static bool IsPrintable(ReadOnlySpan<byte> s)
    {
        foreach (byte b in s)
            if (b < 0x20 || b >= 0x7f) return false;

        return true;
    }

    public static SaveEntry Find(Image image, string name) =>
        Walk(image.Directory).FirstOrDefault(e => e.Name == name)
        ?? throw new InvalidDataException(
            $"entry '{name}' not found in the save directory");

    public static byte[] ReadEntry(Image image, string name)
    {
        var entry = Find(image, name);

        return Decompress(
            image.Body.Slice((int)entry.Offset, (int)entry.CompressedLength));
    }

    /// <summary>
    /// Writes the save with one entry replaced to
    /// <paramref name="destinationPath"/>. A payload of the entry's original
    /// decompressed length is recompressed to exactly the original compressed
    /// length and written over it, leaving the container untouched; any other
    /// payload goes through a rewrite that moves later entries and the
    /// header's directory pointer.
    /// </summary>
    public static string WriteEntry(
        Image image, string name, byte[] payload,
        string destinationPath, SaveWrite write)
    {
        SaveWriteGuard.EnsureWritable(image.SourcePath, write);
        var entry = Find(image, name);

        // Only a payload of the original decompressed length takes the in-place path. Any other
        // length is rewritten.
        if (payload.Length == (long)entry.DecompressedLength)
        {
            // the recompressed member fills the old one's bytes exactly, so
            // nothing else in the file moves
            var compressed = CompressToExact(payload, (int)entry.CompressedLength);

            // The write goes to a copy, so the Image's bytes stay those of the source file.
            var output = (byte[])image.Raw.Clone();
            
            // Entry offsets are relative to the body, hence the header length is added.
            compressed.CopyTo(output.AsSpan(HeaderLength + (int)entry.Offset));
            File.WriteAllBytes(destinationPath, output);

            return $"same-length write: {payload.Length}B payload recompressed " +
                   $"to exactly {entry.CompressedLength}B, container untouched";
        }

        return Grow(image, entry, payload, destinationPath);
    }

    // A different-length member: the payload is compressed at level 19 and
    // replaces the old member, every entry behind it moves by the size change,
    // the directory is rewritten and recompressed, and the header's directory
    // pointer is adjusted.
    private static string Grow(
        Image image, SaveEntry entry, byte[] payload, string destinationPath)
    {
        var walked = Walk(image.Directory);

        if (walked.All(e => e.Name != entry.Name))
            throw new InvalidDataException(
                "the generic directory walk did not find the entry; refusing to rewrite");

        using var compressor = new Compressor(19);
        byte[] memberNew = compressor.Wrap(payload).ToArray();
        
        // This is negative when the new member is smaller than the old one.
        long shift = memberNew.Length - (long)entry.CompressedLength;

        var newDir = (byte[])image.Directory.Clone();
        int later = 0;

        foreach (var e in walked)
        {
            // Matching on offset as well as name means only the member itself gets the new
            // lengths.
            if (e.Name == entry.Name && e.Offset == entry.Offset)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(
                    newDir.AsSpan(e.CompressedLengthField), (ulong)memberNew.Length);

                BinaryPrimitives.WriteUInt64LittleEndian(
                    newDir.AsSpan(e.DecompressedLengthField), (ulong)payload.Length);
            }
            else if (e.Offset > entry.Offset)
            {
                // A negative shift cast to ulong wraps, so the addition subtracts. For example, an
                // offset of 9000 with a shift of -100 gives 8900.
                BinaryPrimitives.WriteUInt64LittleEndian(
                    newDir.AsSpan(e.OffsetField), e.Offset + (ulong)shift);
                later++;
            }
        }

        // The directory may change length when recompressed. It is written last, so nothing after
        // it has to move.
        byte[] directoryFrame = compressor.Wrap(newDir).ToArray();

        // header, body up to the member, the new member, the rest of the body
        // up to the directory, then the new directory frame
        var body = image.Body;
        int beg = (int)entry.Offset;
        int end = beg + (int)entry.CompressedLength;

        using var assembled = new MemoryStream();
        assembled.Write(image.Raw, 0, HeaderLength);
        assembled.Write(body[..beg]);
        assembled.Write(memberNew);
        // Copying stops at the old directory frame, which the new frame replaces.
        assembled.Write(body[end..image.DirectoryOffset]);
        assembled.Write(directoryFrame);

        byte[] output = assembled.ToArray();

        // the header's pointer has to match the directory that was found
        ulong pointer = BinaryPrimitives.ReadUInt64LittleEndian(
            output.AsSpan(DirectoryPointerOffset));

        if ((long)pointer != image.DirectoryOffset + DirectoryPointerBias)
            throw new InvalidDataException(
                $"header directory pointer is {pointer}, expected " +
                $"{image.DirectoryOffset + DirectoryPointerBias}; refusing to rewrite a container " +
                "whose layout is not understood");

        // For example, a directory at 5000 with a member that grew by 300 moves to 5300, and the
        // header then holds 5308.
        long directoryNew = image.DirectoryOffset + shift;

        BinaryPrimitives.WriteUInt64LittleEndian(
            output.AsSpan(DirectoryPointerOffset),
            (ulong)(directoryNew + DirectoryPointerBias));

        File.WriteAllBytes(destinationPath, output);

        return $"container rewritten: member {entry.CompressedLength} -> {memberNew.Length} bytes " +
               $"(delta {shift:+#;-#;0}), {later} later entries shifted, " +
               $"directory {image.DirectoryOffset:N0} -> {directoryNew:N0}, header pointer updated";
    }

    /// <summary>
    /// Returns <paramref name="payload"/> compressed to exactly
    /// <paramref name="target"/> bytes. Levels 1 to 22 are tried with the
    /// content-size and checksum flags on and off; an output of exactly the
    /// target length is returned as is. Otherwise the largest output that
    /// leaves at least eight bytes is followed by a zstd skippable frame whose
    /// zero padding fills the rest.
    /// </summary>
    public static byte[] CompressToExact(byte[] payload, int target)
    {
        byte[]? best = null;

        for (int level = 1; level <= 22; level++)
        {
            foreach (bool contentSize in new[] { true, false })
            {
                foreach (bool checksum in new[] { true, false })
                {
                    // Every combination is tried unless an exact hit returns early, so this runs
                    // up to 88 compressions.
                    using var comp = new Compressor(level);
                    
                    comp.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter.ZSTD_c_contentSizeFlag, contentSize ? 1 : 0);
                    comp.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter.ZSTD_c_checksumFlag, checksum ? 1 : 0);
                    
                    var raw = comp.Wrap(payload).ToArray();
                    
                    if (raw.Length == target)
                        return raw;

                    // Eight bytes must stay free for the skippable frame's magic and size fields.
                    if (raw.Length + 8 <= target && (best == null || raw.Length > best.Length))
                        best = raw;
                }
            }
        }

        if (best == null)
            throw new InvalidDataException(
                $"cannot compress a {payload.Length}B payload to exactly {target}B, and the smallest " +
                "reachable form leaves under 8 bytes for skippable-frame padding");

        // For example, a target of 1000 and a best output of 980 leaves 12 padding bytes after the
        // 8-byte frame header.
        int padding = target - best.Length - 8;

        // A new array is zeroed, so the padding needs no explicit fill.
        var result = new byte[target];
        best.CopyTo(result, 0);
        
        BinaryPrimitives.WriteUInt32LittleEndian(
            result.AsSpan(best.Length), SkippableMagic);
        BinaryPrimitives.WriteUInt32LittleEndian(
            result.AsSpan(best.Length + 4), (uint)padding);

        return result;
    }
}
