/*
 * Extracts a save's in-game date, title, division names and human managers from the third zstd
 * frame of its chain. Read decompresses that frame from a file, and ReadFromStart does the same
 * from a buffer holding the leading bytes of a save. Both hand the decompressed bytes to
 * ParseFrame. ParseFrame walks a little-endian layout with one cursor that each ReadString,
 * ReadUInt32 and ReadUInt16 call advances, so fields must be read in their stored order.
 * Implausible counts, string lengths and dates raise InvalidDataException, and TryRead turns
 * those, along with I/O failures, into null.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using IxreVia.Contracts.Import;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace FMDatabase;

/// <summary>
/// Date and title of a save, straight out of its metadata frame.
///
/// Two zstd frames precede it in the chain.
/// </summary>
public static class SaveHeaderReader
{
    /// <summary>
    /// Zero-based: frames 0 and 1 are stepped over before this one.
    /// </summary>
    private const int MetadataFrameIndex = 2;

    private static ReadOnlySpan<byte> ZstdMagic => [0x28, 0xB5, 0x2F, 0xFD];

    /// <summary>
    /// Reads the header, or throws an InvalidDataException saying why the
    /// frame did not parse.
    /// </summary>
    public static SaveHeader Read(string savePath)
    {
        // Locating and decompressing the frame happens outside the try, so failures there are not
        // rewrapped below.
        var frame = ReadMetadataFrame(savePath);
        try
        {
            // Reads past the frame's end surface from slicing or BinaryPrimitives as range
            // exceptions, and the filter rewraps only those. InvalidDataException from ParseFrame
            // passes through unchanged.
            return Parse(frame);
        }
        catch (Exception error) when (error is ArgumentOutOfRangeException
                                           or IndexOutOfRangeException)
        {
            throw new InvalidDataException(
                $"The metadata frame of {savePath} did not parse.", error);
        }
    }

    public static SaveHeader? TryRead(string savePath)
    {
        try
        {
            // FileNotFoundException derives from IOException, so a missing file also yields null,
            // while UnauthorizedAccessException and other types still propagate.
            return Read(savePath);
        }
        catch (Exception error) when (error is InvalidDataException
                                           or IOException)
        {
            // A save whose metadata frame does not parse simply has no
            // header to offer.
            return null;
        }
    }

    /// <summary>Parses a decompressed metadata frame.</summary>
    public static SaveHeader Parse(ReadOnlySpan<byte> frame)
    {
        // Nothing is rewrapped here: a short frame escapes as ArgumentOutOfRangeException rather
        // than InvalidDataException.
        return ParseFrame(frame);
    }

    /// <summary>
    /// Reads the header from the leading bytes of a save, or null where
    /// the frames up to the metadata frame are not all there.
    /// </summary>
    public static SaveHeader? ReadFromStart(ReadOnlySpan<byte> start)
    {
        // When no magic is found, this throws instead of returning null.
        var offset = start[..Math.Min(256, start.Length)].IndexOf(ZstdMagic);
        if (offset < 0)
            throw new InvalidDataException(
                "No zstd frame magic near the start of the file.");

        for (var index = 0; index <= MetadataFrameIndex; index++)
        {
            // Sizes are checked against the remaining buffer, so a frame cut off by the buffer's
            // end gives -1 and thus null rather than an exception.
            var compressed = FrameCompressedSize(start[offset..]);
            if (compressed <= 0)
                return null;

            if (index == MetadataFrameIndex)
            {
                using var decompressor = new Decompressor();
                // Unwrap receives int.MaxValue as the limit on decompressed size.
                return ParseFrame(decompressor.Unwrap(
                    start.Slice(offset, (int)compressed), int.MaxValue));
            }

            offset += (int)compressed;
        }

        return null;
    }

    private static SaveHeader ParseFrame(ReadOnlySpan<byte> frame)
    {
        // The first eight bytes and the string after them are skipped unread.
        var position = 8;
        ReadString(frame, ref position);
        var title = ReadString(frame, ref position);

        var divisionCount = ReadUInt32(frame, ref position);
        // The cap stops a corrupt count from preallocating a huge list.
        if (divisionCount > 1024)
            throw new InvalidDataException($"Implausible division count {divisionCount}.");
        var divisions = new List<string>((int)divisionCount);
        for (var i = 0; i < divisionCount; i++)
            divisions.Add(ReadString(frame, ref position));

        // One byte between the division names and the career id is skipped.
        position += 1;
        var careerId = ReadUInt32(frame, ref position);
        var currentUserId = ReadUInt16(frame, ref position);
        // The manager count is a single byte, so there are at most 255 entries.
        var managerCount = frame[position++];
        var humans = new List<SaveHumanManager>(managerCount);
        var petName = string.Empty;
        var petSlug = string.Empty;
        var petId = 0U;
        // After the loop, the pet fields hold the last manager's values, or empty strings and zero
        // when the count is zero.
        for (var i = 0; i < managerCount; i++)
        {
            petName = ReadString(frame, ref position);
            petSlug = ReadString(frame, ref position);
            petId = ReadUInt32(frame, ref position);
            humans.Add(new SaveHumanManager(petName, petSlug, petId));
        }

        // The low nine bits of the packed value are the day of the year;
        // the year itself follows as its own u16.
        var packed = ReadUInt16(frame, ref position);
        var year = ReadUInt16(frame, ref position);
        // Example: packed 0x0A2D gives day 0x0A2D & 0x1FF = 45 and upper bits 0x0A2D >> 9 = 5. Day
        // 45 becomes 1 January plus 44 days, and 5 is passed as the header's last argument.
        var dayOfYear = packed & 0x1FF;

        // Day 366 is accepted only in leap years, and day 0 is always rejected.
        if (year is < 1900 or > 2200
            || dayOfYear < 1
            || dayOfYear > (DateTime.IsLeapYear(year) ? 366 : 365))
            throw new InvalidDataException(
                $"Implausible game date: day {dayOfYear} of year {year}.");

        return new SaveHeader(new DateOnly(year, 1, 1).AddDays(dayOfYear - 1),
                              title, petName, petSlug, petId,
                              divisions, currentUserId,
                              packed >> 9)
        {
            CareerId = careerId,
            Humans = humans,
        };
    }

    /// <summary>
    /// Unlike ReadFromStart, a truncated frame here throws instead of returning null.
    /// </summary>
    private static byte[] ReadMetadataFrame(string savePath)
    {
        using var file = new MappedFile(savePath);
        ReadOnlySpan<byte> span = file.Span;

        var start = span[..Math.Min(256, span.Length)].IndexOf(ZstdMagic);
        if (start < 0)
            throw new InvalidDataException(
                $"No zstd frame magic near the start of {savePath}.");

        // Walk the chain of back-to-back frames and step over the two that
        // precede the metadata frame.
        for (var index = 0; index < MetadataFrameIndex; index++)
        {
            var lowLevel = FrameCompressedSize(span[start..]);
            if (lowLevel <= 0 || start + lowLevel > span.Length)
                throw new InvalidDataException($"Truncated frame {index} in {savePath}.");
            start += (int)lowLevel;
        }

        var compressed = FrameCompressedSize(span[start..]);
        if (compressed <= 0 || start + compressed > span.Length)
            throw new InvalidDataException(
                $"Truncated metadata frame in {savePath}.");

        using var input = new FileStream(savePath, FileMode.Open,
            FileAccess.Read, FileShare.Read, bufferSize: 1 << 16);
        // The metadata frame's compressed bytes are read back through a fresh FileStream at the
        // offset found on the mapping.
        using var window = new SubStream(input, start, compressed);
        using var inflater = new DecompressionStream(window, leaveOpen: true);
        using var decompressed = new MemoryStream();
        inflater.CopyTo(decompressed);
        return decompressed.ToArray();
    }

    /// <summary>u32-prefixed UTF-8.</summary>
    private static string ReadString(ReadOnlySpan<byte> frame, ref int position)
    {
        var length = ReadUInt32(frame, ref position);
        // Example: in a 100-byte frame with position 20 after the prefix, a length of 90 exceeds
        // the 80 bytes left and throws. Comparing as uint also rejects lengths above int.MaxValue
        // before the casts.
        if (length > (uint)(frame.Length - position))
            throw new InvalidDataException(
                $"Implausible string length {length} at offset {position}.");

        var text = Encoding.UTF8.GetString(frame.Slice(position, (int)length));
        position += (int)length;
        return text;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> frame, ref int position)
    {
        // When fewer than four bytes remain, BinaryPrimitives throws ArgumentOutOfRangeException,
        // which Read rewraps.
        var value = BinaryPrimitives.ReadUInt32LittleEndian(frame[position..]);
        position += 4;
        return value;
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> frame, ref int position)
    {
        var value = BinaryPrimitives.ReadUInt16LittleEndian(frame[position..]);
        position += 2;
        return value;
    }

    private static unsafe long FrameCompressedSize(ReadOnlySpan<byte> frame)
    {
        fixed (byte* ptr = frame)
        {
            var size = Methods.ZSTD_findFrameCompressedSize(ptr, (nuint)frame.Length);
            // zstd error codes come back as huge sizes, which this comparison maps to -1.
            return size <= (nuint)frame.Length ? (long)size : -1;
        }
    }
}
