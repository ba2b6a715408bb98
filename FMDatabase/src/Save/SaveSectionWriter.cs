using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using FMPlugin.Contracts;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace FMDatabase.Save;

/// <summary>
/// Reads and rewrites the save container.
///
/// <para>A save is a 26-byte prefix, a run of zstd frames holding the compressed sections, a
/// 9-byte block that always reads <c>02 01 66 6D 66 2E 08 00 00</c>, and the section directory
/// as a last zstd frame. The u32le at offset 9, plus 9, points at that block.</para>
///
/// <para>Sections can be edited in place or grown at their end. Every other frame is copied
/// byte for byte, and the directory's offsets and lengths are rewritten to match.</para>
/// </summary>
public static class SaveSectionWriter
{
    /// <summary>Bytes before the first compressed section in every observed save.</summary>
    public const int PrefixLength = 26;

    /// <summary>The trailing block is addressed by the u32le at this offset (9 + offset).</summary>
    public const int TrailerPointerOffset = 9;

    public const string GameDb = "game_db.dat";

    static ReadOnlySpan<byte> Signature => [0x02, 0x01, 0x66, 0x6D, 0x66, 0x2E, 0x08, 0x00, 0x00];
    static ReadOnlySpan<byte> ZstdMagic => [0x28, 0xB5, 0x2F, 0xFD];

    /// <summary>
    /// Finds the prefix length, every zstd frame in the file and the gaps between them.
    /// </summary>
    public static (int Prefix, IReadOnlyList<SaveContainerFrame> Frames, IReadOnlyList<(long Start, int Length)> Gaps)
        Layout(string savePath)
    {
        using MappedFile file = new(savePath);
        ReadOnlySpan<byte> bytes = file.Span;
        // The prefix length is wherever the first zstd frame magic appears within the first 256
        // bytes.
        int first = bytes[..Math.Min(256, bytes.Length)].IndexOf(ZstdMagic);
        if (first < 0) throw new InvalidDataException($"No zstd frame magic near the start of {savePath}.");

        List<SaveContainerFrame> frames = [];
        List<(long Start, int Length)> gaps = [];
        int position = first;
        while (position >= 0 && position < bytes.Length)
        {
            int compressed = (int)FrameCompressedSize(bytes[position..]);
            if (compressed <= 0 || position + compressed > bytes.Length) break;
            frames.Add(new SaveContainerFrame(
                frames.Count, position, compressed, FrameDecompressedSize(bytes.Slice(position, compressed))));

            int next = position + compressed;
            // Non-frame bytes between frames are recorded as gaps. In a sound save the only gap is
            // the 9-byte block before the directory frame.
            // A skippable frame (SaveContainer.CompressToExact pads with one) is a frame, not a gap.
            int gap = next + 4 <= bytes.Length && BinaryPrimitives.ReadUInt32LittleEndian(bytes[next..]) == 0x184D2A50 ? 0 : bytes[next..].IndexOf(ZstdMagic);
            if (gap < 0)
            {
                // Bytes after the last frame also count as a gap, which makes the count 2 and is
                // rejected by Rewrite.
                if (next < bytes.Length) gaps.Add((next, bytes.Length - next));
                break;
            }
            if (gap > 0) gaps.Add((next, gap));
            position = next + gap;
        }
        return (first, frames, gaps);
    }

    /// <summary>Parses one whole directory into entries, in file order.</summary>
    public static SaveSectionDirectory ParseDirectory(byte[] blob)
    {
        int position = 0;
        string root = ReadString(blob, ref position);
        List<SaveSectionEntry> entries = [];

        ReadEntries(blob, ref position, "", entries);
        // Each further group needs at least 8 bytes: a u32 that is skipped, then the group name's
        // length.
        while (position + 8 <= blob.Length)
        {
            position += 4;
            string group = ReadString(blob, ref position);
            ReadEntries(blob, ref position, group, entries);
        }
        return new SaveSectionDirectory(root, entries, blob);
    }

    static void ReadEntries(
        byte[] blob, ref int position, string group, List<SaveSectionEntry> entries)
    {
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(position));
        position += 4;
        for (int i = 0; i < count; i++)
        {
            string name = ReadString(blob, ref position);
            string type = ReadString(blob, ref position);
            // This blob position is kept so Rewrite can patch the offset and lengths in place on a
            // copy of the blob.
            int numbersAt = position;
            long compressedOffset = BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(position));
            long compressedLength = BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(position + 8));
            long decompressedLength = BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(position + 16));
            // Each entry's numbers take 40 bytes, but only the first 24 are read. The rest stay
            // untouched in the blob that Rewrite clones.
            position += 40;
            entries.Add(new SaveSectionEntry(
                group, name + type, compressedOffset, compressedLength, decompressedLength, numbersAt));
        }
    }

    /// <summary>
    /// The section's range in the parsed decompressed image: starts at the sum of the
    /// decompressed lengths of every section that precedes it in the container, and is that
    /// section's own decompressed length long.
    /// </summary>
    public static (long Start, long Length) ImageRange(SaveSectionDirectory directory, string sectionName)
    {
        SaveSectionEntry entry = directory.Entries.FirstOrDefault(e => e.Name == sectionName)
            ?? throw new InvalidOperationException($"No section {sectionName} in this save.");
        // The start is the sum of the decompressed lengths of all entries at lower compressed
        // offsets. With entries of 100 and 200 bytes before it, the section starts at 300.
        long start = directory.Entries.Where(e => e.CompressedOffset < entry.CompressedOffset)
            .Sum(e => e.DecompressedLength);
        return (start, entry.DecompressedLength);
    }

    /// <summary>The directory's decompressed blob, without reading the sections.</summary>
    public static byte[] ReadDirectoryBlob(string savePath)
    {
        using MappedFile file = new(savePath);
        // The pointer plus 9 gives the start of the 9-byte block, and the directory frame follows
        // it. A pointer of 1,000 means the block is at 1,009 and the directory at 1,018.
        int start = (int)(file.U32(TrailerPointerOffset) + TrailerPointerOffset) + Signature.Length;
        using FileStream source = new(
            savePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using SubStream data = new(source, start, file.Length - start);
        using DecompressionStream decoder = new(data, leaveOpen: true);
        using MemoryStream blob = new();
        // The substream runs to the end of the file, so decoding stops at the end of the directory
        // frame, which is always last.
        decoder.CopyTo(blob, 1 << 20);
        return blob.ToArray();
    }

    /// <summary>Copies a section's decompressed bytes, unchanged, to the destination file.</summary>
    public static void ExtractSection(string savePath, string sectionName, string destinationPath)
    {
        SaveSectionEntry entry = ParseDirectory(ReadDirectoryBlob(savePath))
            .Entries.FirstOrDefault(e => e.Name == sectionName)
            ?? throw new InvalidOperationException($"No section {sectionName} in this save.");

        using FileStream source = new(
            savePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using SubStream data = new(
            source, entry.CompressedOffset + PrefixLength, entry.CompressedLength);
        using DecompressionStream decoder = new(data, leaveOpen: true);
        using FileStream output = new(
            destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        decoder.CopyTo(output, 1 << 20);
    }

    /// <summary>Applies byte spans to the decompressed sections. Spans must lie wholly in one frame.</summary>
    public static SaveSectionWriteReport ApplyEdits(
        string source, string destination, string sectionName, IReadOnlyList<SaveByteEdit> edits,
        SaveWrite write, Action<int, int>? progress = null)
    {
        return Rewrite(source, destination, write, (section, plain, within) =>
        {
            if (section != sectionName) return false;
            bool changed = false;
            foreach (SaveByteEdit edit in edits)
            {
                // Offsets are section-relative. With 65,536-byte frames, an edit at 70,000 lands
                // at 4,464 in the second frame. A span that crosses a frame boundary fits neither
                // frame and is skipped without notice.
                long at = edit.Offset - within;
                if (at < 0 || at + edit.Bytes.Length > plain.Length) continue;
                edit.Bytes.CopyTo(plain.AsSpan((int)at));
                changed = true;
            }
            return changed;
        }, new HashSet<string> { sectionName }, progress);
    }

    /// <summary>
    /// Appends raw bytes to the end of one decompressed section, behind its last frame's data,
    /// and writes the result to a new file.
    /// </summary>
    public static SaveSectionWriteReport AppendToSection(
        string savePath, string destinationPath, string sectionName, byte[] bytes, SaveWrite write,
        Action<int, int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Rewrite would drop an empty append silently, so it is rejected here instead.
        if (bytes.Length == 0) throw new ArgumentException("nothing to append.", nameof(bytes));
        return Rewrite(
            savePath, destinationPath, write, level: 3, progress: progress,
            appendToSection: new Dictionary<string, byte[]> { [sectionName] = bytes });
    }

    /// <summary>Structural check of a save's container, pointing at the first thing wrong.</summary>
    public static SaveContainerCheck VerifyContainer(string savePath)
    {
        // Every problem found is collected rather than throwing at the first one.
        List<string> problems = [];
        (int prefix, IReadOnlyList<SaveContainerFrame> frames, IReadOnlyList<(long Start, int Length)> gaps) =
            Layout(savePath);
        if (prefix != PrefixLength) problems.Add($"prefix is {prefix} bytes, expected {PrefixLength}.");

        SaveSectionDirectory directory = ParseDirectory(ReadDirectoryBlob(savePath));
        // The last frame is the directory itself, not section data.
        List<SaveContainerFrame> compressed = [.. frames.Take(frames.Count - 1)];

        // An entry owns the frames that start before its end.
        List<SaveSectionEntry> ordered = directory.Entries.OrderBy(e => e.CompressedOffset).ToList();
        int frame = 0;
        int padding = 0;
        foreach (SaveSectionEntry entry in ordered)
        {
            long end = entry.CompressedOffset + entry.CompressedLength;
            long decompressed = 0;
            bool unknown = false;
            // Frames are assigned in offset order. A frame belongs to the first entry whose end
            // lies past the frame's data-relative offset.
            while (frame < compressed.Count && compressed[frame].Offset - PrefixLength < end)
            {
                long length = compressed[frame++].DecompressedLength;
                if (length < 0) unknown = true;
                else decompressed += length;
            }
            // A frame without a recorded content size cannot be checked, so it is counted instead
            // of being reported as a mismatch.
            if (unknown) padding++;
            else if (decompressed != entry.DecompressedLength)
            {
                problems.Add(
                    $"{entry.Name}: frames decompress to {decompressed:N0} bytes but the directory says {entry.DecompressedLength:N0}.");
            }
        }

        // Sections must tile the data region with no holes.
        long expected = 0;
        foreach (SaveSectionEntry entry in ordered)
        {
            if (entry.CompressedOffset != expected)
                problems.Add($"{entry.Name}: starts at {entry.CompressedOffset:N0}, expected {expected:N0} " +
                             $"({entry.CompressedOffset - expected:+#;-#;0} bytes).");
            expected = entry.CompressedOffset + entry.CompressedLength;
        }
        // The only gap allowed is the 9-byte block.
        if (gaps.Count != 1) problems.Add($"expected exactly one trailer gap, found {gaps.Count}.");
        else if (expected != gaps[0].Start - PrefixLength)
            problems.Add($"sections end at {expected:N0}, data region ends at {gaps[0].Start - PrefixLength:N0}.");

        // The 9-byte pre-directory block and the pointer into it.
        using MappedFile file = new(savePath);
        if (gaps.Count == 1)
        {
            int at = (int)gaps[0].Start;
            // The length is capped so a gap near the end of the file cannot slice past the end.
            if (!file.Span.Slice(at, (int)Math.Min(Signature.Length, file.Length - at)).SequenceEqual(Signature))
                problems.Add("the 9-byte pre-directory block is missing or altered.");
        }
        uint pointer = file.U32(TrailerPointerOffset);
        long expectedPointer = gaps.Count == 1 ? gaps[0].Start - TrailerPointerOffset : -1;
        if (expectedPointer >= 0 && pointer != expectedPointer)
            problems.Add($"header pointer is {pointer:N0}, expected {expectedPointer:N0}.");

        return new SaveContainerCheck(problems, padding);
    }

    /// <summary>
    /// Extracts one section's decompressed bytes to a scratch file and returns the extracted
    /// length together with the length the directory promised.
    /// </summary>
    public static (long Extracted, long Expected) VerifySectionLength(string savePath, string sectionName)
    {
        SaveSectionEntry entry = ParseDirectory(ReadDirectoryBlob(savePath)).Entries
            .FirstOrDefault(e => string.Equals(e.Name, sectionName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"'{sectionName}' is not a section of {savePath}.");

        // A random name keeps concurrent checks apart, and the finally block deletes the scratch
        // file even if extraction throws.
        string scratch = Path.Combine(Path.GetTempPath(), $"fm26-verify-{Guid.NewGuid():N}.bin");
        try
        {
            ExtractSection(savePath, entry.Name, scratch);
            return (new FileInfo(scratch).Length, entry.DecompressedLength);
        }
        finally
        {
            if (File.Exists(scratch)) File.Delete(scratch);
        }
    }

    /// <summary>
    /// Rewrites the save into a new file frame by frame. Frames that are neither edited nor
    /// appended to are copied as they are; the others are decompressed, handed to
    /// <paramref name="edit"/>, which returns true if it changed anything, grown by any bytes
    /// from <paramref name="appendToSection"/>, and recompressed. The directory is then rewritten
    /// with the new offsets and lengths, and the header pointer to it is updated.
    /// </summary>
    /// <param name="appendToSection">
    /// Section name to the decompressed bytes to add behind the data of that section's last frame.
    /// </param>
    public static SaveSectionWriteReport Rewrite(
        string savePath, string destinationPath, SaveWrite write,
        Func<string, byte[], long, bool>? edit = null, IReadOnlySet<string>? sectionsToEdit = null,
        Action<int, int>? progress = null, int level = 3,
        IReadOnlyDictionary<string, byte[]>? appendToSection = null)
    {
        // The source is read while the destination is created with FileMode.Create, which
        // truncates. The paths are compared without regard to case.
        if (string.Equals(
                Path.GetFullPath(savePath), Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("refusing to overwrite the source save; write to a new file.");
        SaveWriteGuard.EnsureWritable(savePath, write);

        (int prefix, IReadOnlyList<SaveContainerFrame> frames, IReadOnlyList<(long Start, int Length)> gaps) =
            Layout(savePath);
        if (prefix != PrefixLength) throw new InvalidDataException($"Unexpected prefix length {prefix}.");
        if (gaps.Count != 1) throw new InvalidDataException($"Expected exactly one trailer gap, found {gaps.Count}.");

        SaveSectionDirectory directory = ParseDirectory(ReadDirectoryBlob(savePath));

        // Section N owns the frames from its offset up to the next section's offset.
        // The final frame is the directory itself; it is recompressed and it defines the EOF.
        long dataEnd = gaps[0].Start - PrefixLength;
        List<SaveSectionEntry> ordered = directory.Entries.OrderBy(e => e.CompressedOffset).ToList();
        long coveredTo = 0;
        foreach (SaveSectionEntry entry in ordered)
        {
            // The layout is checked before the destination file is created, so a bad save leaves
            // no partial output.
            if (entry.CompressedOffset != coveredTo)
                throw new InvalidDataException(
                    $"Directory does not tile the file: hole of {entry.CompressedOffset - coveredTo} " +
                    $"bytes before {entry.Name}.");
            coveredTo = entry.CompressedOffset + entry.CompressedLength;
        }
        if (coveredTo != dataEnd)
            throw new InvalidDataException($"Sections end at {coveredTo} but the data region ends at {dataEnd}.");

        List<SaveContainerFrame> compressed = [.. frames.Take(frames.Count - 1)];
        Dictionary<int, SaveSectionEntry> owner = [];
        int next = 0;
        foreach (SaveSectionEntry entry in ordered)
        {
            long end = entry.CompressedOffset + entry.CompressedLength;
            while (next < compressed.Count && compressed[next].Offset - PrefixLength < end)
                owner[next++] = entry;
        }
        // Every section frame must have an owner, or the directory could not be rewritten
        // consistently.
        if (next != compressed.Count)
            throw new InvalidDataException($"{compressed.Count - next} frames belong to no section.");

        Dictionary<string, int> lastFrameOf = [];
        // The last index seen for a name wins, which gives each section's final frame.
        for (int i = 0; i < compressed.Count; i++) lastFrameOf[owner[i].Name] = i;
        if (appendToSection != null)
        {
            foreach (string name in appendToSection.Keys)
                if (!lastFrameOf.ContainsKey(name))
                    throw new ArgumentException($"'{name}' is not a section of {savePath}.");
        }
        Dictionary<int, byte[]> appendAfter = appendToSection is null
            ? []
            : appendToSection.Where(pair => pair.Value.Length > 0)
                .ToDictionary(pair => lastFrameOf[pair.Key], pair => pair.Value);

        long[] newOffsets;
        long[] newFrameSizes;

        using (FileStream source = new(
                   savePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        using (FileStream destination = new(
                   destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (MappedFile sourceMap = new(savePath))
        {
            // The prefix is copied unchanged.
            destination.Write(sourceMap.Span.Slice(0, PrefixLength));

            using Compressor compressor = new(level);
            newOffsets = new long[compressed.Count];
            newFrameSizes = new long[compressed.Count];
            Dictionary<string, long> plainOffset = new();
            int changed = 0;
            byte[] copyBuffer = new byte[1 << 20];

            for (int i = 0; i < compressed.Count; i++)
            {
                SaveContainerFrame frame = compressed[i];
                SaveSectionEntry entry = owner[i];
                // The offset is taken before this frame is written and is relative to the end of
                // the prefix, matching the directory.
                newOffsets[i] = destination.Position - PrefixLength;
                // Progress is reported every 100 frames only, so the last call can be below the
                // total.
                if ((i % 100) == 0) progress?.Invoke(i, compressed.Count);

                bool willEdit = edit is not null
                    && (sectionsToEdit is null || sectionsToEdit.Contains(entry.Name));
                bool willAppend = appendAfter.ContainsKey(i);

                if (!willEdit && !willAppend)
                {
                    source.Seek(frame.Offset, SeekOrigin.Begin);
                    int remaining = frame.CompressedLength;
                    while (remaining > 0)
                    {
                        int read = source.Read(copyBuffer, 0, Math.Min(copyBuffer.Length, remaining));
                        // The frame's bytes came from Layout, so a short read means the file
                        // shrank while it was being copied.
                        if (read <= 0) throw new EndOfStreamException();
                        destination.Write(copyBuffer, 0, read);
                        remaining -= read;
                    }
                    newFrameSizes[i] = frame.CompressedLength;
                    continue;
                }

                byte[] plain;
                using (SubStream data = new(source, frame.Offset, frame.CompressedLength))
                using (DecompressionStream decoder = new(data, leaveOpen: true))
                using (MemoryStream buffer = new())
                {
                    decoder.CopyTo(buffer, 1 << 20);
                    plain = buffer.ToArray();
                }

                // within counts the decompressed bytes of this section's earlier frames, so edit
                // offsets are relative to the section's start. This holds because willEdit depends
                // only on the section, so every frame of an edited section is decompressed here,
                // in order.
                long within = plainOffset.GetValueOrDefault(entry.Name);
                plainOffset[entry.Name] = within + plain.Length;

                int beforeLength = plain.Length;
                if (willEdit && edit!(entry.Name, plain, within)) changed++;

                // An edit must keep each frame's decompressed length.
                if (plain.Length != beforeLength)
                    throw new InvalidOperationException("An edit changed a frame's decompressed length.");

                if (appendAfter.TryGetValue(i, out byte[]? appended))
                {
                    byte[] grown = new byte[plain.Length + appended.Length];
                    plain.CopyTo(grown, 0);
                    appended.CopyTo(grown, plain.Length);
                    plain = grown;
                    plainOffset[entry.Name] = within + plain.Length;
                    changed++;
                }

                ReadOnlySpan<byte> recompressed = compressor.Wrap(plain);
                destination.Write(recompressed);
                newFrameSizes[i] = recompressed.Length;
            }

            // Rewrite the directory (offsets, counts) and append the two trailing blocks.
            byte[] blob = (byte[])directory.Blob.Clone();
            Dictionary<string, int> firstFrameOf = [];
            Dictionary<string, long> decompressedTotal = [];
            // Despite its name, decompressedTotal sums the new compressed frame sizes. It is
            // written to the section's compressed-length field.
            for (int i = 0; i < compressed.Count; i++)
            {
                string name = owner[i].Name;
                if (!firstFrameOf.ContainsKey(name)) firstFrameOf[name] = i;
                decompressedTotal[name] =
                    decompressedTotal.GetValueOrDefault(name) + newFrameSizes[i];
            }
            foreach (SaveSectionEntry entry in directory.Entries)
            {
                BinaryPrimitives.WriteInt64LittleEndian(
                    blob.AsSpan(entry.NumbersAt), newOffsets[firstFrameOf[entry.Name]]);
                BinaryPrimitives.WriteInt64LittleEndian(
                    blob.AsSpan(entry.NumbersAt + 8), decompressedTotal[entry.Name]);
                // A section that was appended to also gets its new decompressed length.
                if (appendToSection is not null
                    && appendToSection.TryGetValue(entry.Name, out byte[]? added) && added.Length > 0)
                    BinaryPrimitives.WriteInt64LittleEndian(
                        blob.AsSpan(entry.NumbersAt + 16), entry.DecompressedLength + added.Length);
            }

            // This is an absolute file position, taken before the fixed block is written.
            long trailerAt = destination.Position;
            destination.Write(Signature);                  // fixed first block
            destination.Write(compressor.Wrap(blob));      // second block: the compressed directory
            destination.Flush();

            // The header pointer is patched last, because the trailer's position is only known
            // once all frames are written.
            destination.Seek(TrailerPointerOffset, SeekOrigin.Begin);
            byte[] pointer = new byte[4];
            // This is the reverse of the read side: a block at 5,018 is stored as 5,009.
            BinaryPrimitives.WriteUInt32LittleEndian(pointer, (uint)(trailerAt - TrailerPointerOffset));
            destination.Write(pointer);
            destination.Flush();

            return new SaveSectionWriteReport(
                compressed.Count, changed, trailerAt, destination.Length);
        }
    }

    static string ReadString(byte[] data, ref int position)
    {
        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position));
        position += 4;
        string value = Encoding.UTF8.GetString(data, position, length);
        position += length;
        return value;
    }

    static unsafe long FrameCompressedSize(ReadOnlySpan<byte> frame)
    {
        fixed (byte* source = &frame.GetPinnableReference())
        {
            nuint size = Methods.ZSTD_findFrameCompressedSize(source, (nuint)frame.Length);
            return size <= (nuint)frame.Length ? (long)size : -1;
        }
    }

    static unsafe long FrameDecompressedSize(ReadOnlySpan<byte> frame)
    {
        fixed (byte* source = &frame.GetPinnableReference())
        {
            // zstd reports an unknown content size as all ones and an error as all ones minus one;
            // both become negative as a long, which is why callers treat a negative length as
            // "unknown".
            return (long)Methods.ZSTD_getFrameContentSize(source, (nuint)frame.Length);
        }
    }
}
