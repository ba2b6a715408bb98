/*
 * Scans a save file for its chain of zstd frames and records, for each frame, its offset,
 * compressed and decompressed sizes, a four-character tag from its payload and a shortened SHA-256
 * of that payload. Read finds frame boundaries on a memory-mapped view of the file. Digest
 * decompresses each frame through a separate buffered FileStream, so the mapping is only used to
 * locate frames.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace FMDatabase;

/// <summary>
/// Enumerates the zstd frames of a save file and fingerprints each of
/// them.
/// </summary>
public static class SaveFrames
{
    private static ReadOnlySpan<byte> Magic => [0x28, 0xB5, 0x2F, 0xFD];

    /// <summary>
    /// Walks the chain of frames, digesting each. After a frame ends, the
    /// next one is found by searching for the zstd magic.
    /// </summary>
    /// <param name="progress">Called with the count found so far,
    /// once per frame, on the scanning thread.</param>
    public static IReadOnlyList<SaveFrame> Read(string savePath,
                                                Action<int>? progress = null)
    {
        using var file = new MappedFile(savePath);
        ReadOnlySpan<byte> span = file.Span;

        // Only the first 256 bytes are searched for the first frame, so a file whose first magic
        // sits later is rejected.
        var start = span[..Math.Min(256, span.Length)].IndexOf(Magic);
        if (start < 0)
            throw new InvalidDataException(
                $"No zstd frame magic near the start of {savePath}.");

        var frames = new List<SaveFrame>();
        using var stream = new FileStream(savePath, FileMode.Open,
            FileAccess.Read, FileShare.Read, bufferSize: 1 << 20);

        while (start >= 0 && start < span.Length)
        {
            var compressed = (int)FrameCompressedSize(span[start..]);
            // Stops at the first frame that zstd cannot size or that would run past the file's
            // end, and keeps the frames already read.
            if (compressed <= 0 || start + compressed > span.Length)
                break;

            var (decompressed, family, digest) = Digest(stream, start, compressed);
            frames.Add(new SaveFrame(frames.Count, start, compressed,
                                     decompressed, family, digest));
            progress?.Invoke(frames.Count);

            // Bytes between frames are skipped: a 500-byte frame at offset 12, followed by a magic
            // 4 bytes after its end, gives the next start as 516. When no further magic is found,
            // the loop ends.
            var next = span[(start + compressed)..].IndexOf(Magic);
            start = next < 0 ? -1 : start + compressed + next;
        }

        return frames;
    }

    private static (long Decompressed, string Family, string Digest) Digest(
        FileStream input, long offset, int compressedLength)
    {
        using var window = new SubStream(input, offset, compressedLength);
        using var inflater = new DecompressionStream(window, leaveOpen: true);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[1 << 20];
        long decompressed = 0;
        string family = "?";

        int read;
        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The tag comes only from the first chunk read, and only when that chunk holds at
            // least six bytes. Otherwise, or when any of its four characters is outside printable
            // ASCII, it stays "?".
            if (decompressed == 0 && read >= 6)
            {
                family = Encoding.ASCII.GetString(buffer, 2, 4);
                if (family.Any(c => c is < ' ' or > '~'))
                    family = "?";
            }
            hasher.AppendData(buffer, 0, read);
            decompressed += read;
        }

        var digest = Convert.ToHexString(hasher.GetHashAndReset());
        // ToHexString yields 64 uppercase hex characters, and only the first 16 are kept.
        return (decompressed, family, digest[..16]);
    }

    private static unsafe long FrameCompressedSize(ReadOnlySpan<byte> frame)
    {
        fixed (byte* ptr = frame)
        {
            var size = Methods.ZSTD_findFrameCompressedSize(ptr, (nuint)frame.Length);
            // zstd reports errors as very large sizes, so any value beyond the span becomes -1,
            // which the caller treats as the end of the chain.
            return size <= (nuint)frame.Length ? (long)size : -1;
        }
    }
}
