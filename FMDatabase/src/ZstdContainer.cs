using System;
using System.IO;
using System.Threading;
using ZstdSharp;
using ZstdSharp.Unsafe;

namespace FMDatabase;

/// <summary>Explains and opens the container around every save and around
/// everything in <c>patches/</c>.
///
/// Those files are a run of standard zstd frames behind a few words of a header
/// of their own, whose length depends on who wrote the file. A reader therefore
/// seeks to zstd's magic rather than naming the offset.
/// </summary>
public static class ZstdContainer
{
    /// <summary>
    /// The HRESULT carried by the IOException that Windows raises when another handle holds the
    /// file without sharing it.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020);

    /// <summary>How long a second process waits for a decompression another one started.</summary>
    private static readonly TimeSpan GateTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The zstd frame magic 0xFD2FB528, written as it lies in little-endian bytes.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => [0x28, 0xB5, 0x2F, 0xFD];

    /// <summary>Offset of the first frame's magic in <paramref name="head"/>, or -1.</summary>
    public static int FindFirstFrame(ReadOnlySpan<byte> head) => head.IndexOf(Magic);

    public static (int Frames, long Bytes) Decompress(string sourcePath, string destinationPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        // GetDirectoryName gives null for a root path, where there is nothing to create.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // FileMode.Create truncates anything an earlier failed run left at this path.
        using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        return Decompress(sourcePath, output);
    }

    /// <summary>Concatenates every standard zstd frame in the file, in order, and returns
    /// how many there were and how many bytes came out of them.</summary>
    public static (int Frames, long Bytes) Decompress(string sourcePath, Stream destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        using var mapped = new MappedFile(sourcePath);
        var all = mapped.Span;

        // The first frame is found by its own magic; each later one is looked for
        // only after the end of the one before, as zstd measures it, because bytes
        // inside a frame may happen to read as the magic.
        var start = FindFirstFrame(all[..Math.Min(256, all.Length)]);
        // A header longer than 256 bytes is treated as no container at all.
        if (start < 0)
            throw new InvalidDataException($"No zstd frame magic in the first 256 bytes of {sourcePath}.");

        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var counter = new CountingStream(destination);
        var frames = 0;
        while (start >= 0 && start < all.Length)
        {
            var compressed = (int)FrameCompressedSize(all[start..]);
            // If zstd cannot size the frame, or the frame runs past the end of the file, the loop
            // ends; frames already written stay written.
            if (compressed <= 0 || (long)start + compressed > all.Length) break;
            // The window stops the decoder at this frame's end, so it cannot read into the next
            // frame.
            using (var frame = new SubStream(source, start, compressed))
            using (var decoder = new DecompressionStream(frame))
                decoder.CopyTo(counter, 1 << 20);
            frames++;
            // Bytes between one frame's end and the next magic are skipped.
            var inner = all[(start + compressed)..].IndexOf(Magic);
            start = inner < 0 ? -1 : start + compressed + inner;
        }
        counter.Flush();
        return (frames, counter.Written);
    }

    /// <summary>
    /// The decompressed file for <paramref name="sourcePath"/>, decompressing into
    /// <paramref name="cachePath"/> only when that copy is missing or predates the source.
    /// </summary>
    /// <remarks>
    /// Several processes may ask for the same cache at once, so the rebuild is serialised
    /// with a lock file. The rebuild runs against a partial file moved into place at the
    /// end, so that a reader never sees half a file.
    /// </remarks>
    public static string EnsureDecompressed(string sourcePath, string cachePath)
    {
        // A first check without the lock, so the common already-current case creates no lock file.
        if (IsCurrent(sourcePath, cachePath)) return cachePath;

        using var gate = AcquireGate(cachePath + ".lock");
        // A second check, because another process may have finished the rebuild while this one
        // waited for the gate.
        if (IsCurrent(sourcePath, cachePath)) return cachePath;

        // One fixed name is enough, because only the holder of the gate writes to it.
        var partial = cachePath + ".partial";
        try
        {
            Decompress(sourcePath, partial);
            MoveIntoPlace(partial, cachePath);
        }
        catch
        {
            // A failed delete must not hide the original exception, which is rethrown below.
            try { File.Delete(partial); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        return cachePath;
    }

    private static bool IsCurrent(string sourcePath, string cachePath)
    {
        var cache = new FileInfo(cachePath);
        // An empty cache counts as missing, and a cache with the same timestamp as the source
        // counts as current.
        return cache.Exists && cache.Length > 0 && cache.LastWriteTimeUtc >= new FileInfo(sourcePath).LastWriteTimeUtc;
    }

    /// <summary>
    /// <c>DeleteOnClose</c> makes a lock file that outlives neither this process nor a crash -
    /// Windows deletes it when the last handle closes - which is what keeps the directory clean.
    /// </summary>
    private static FileStream AcquireGate(string path)
    {
        var deadline = DateTime.UtcNow + GateTimeout;
        while (true)
        {
            // FileShare.None makes every other opener fail with a sharing violation until this
            // handle closes.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (Exception ex) when (ex.HResult == SharingViolation || ex is UnauthorizedAccessException)
            {
                // Once GateTimeout has passed, the last sharing error is rethrown to the caller.
                if (DateTime.UtcNow >= deadline) throw;
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Replaces the cache with the partial file. <c>File.Move(overwrite: true)</c> is a rename
    /// when it succeeds, so a reader sees either the old cache or the new one; where another
    /// reader has the file open the rename may be refused, and the fallback renames the old
    /// one out of the way first.
    /// </summary>
    private static void MoveIntoPlace(string partial, string cachePath)
    {
        try { File.Move(partial, cachePath, overwrite: true); return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If there is no cache in the way, the failure has some other cause, so it is not
            // retried.
            if (!File.Exists(cachePath)) throw;
        }

        // A GUID keeps the stale names of concurrent replacements from colliding.
        var stale = $"{cachePath}.{Guid.NewGuid():N}.stale";
        File.Move(cachePath, stale);
        File.Move(partial, cachePath);
        // A reader may still hold the old file open; it is then left behind rather than failing
        // the replacement.
        try { File.Delete(stale); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static unsafe long FrameCompressedSize(ReadOnlySpan<byte> frame)
    {
        fixed (byte* p = &frame.GetPinnableReference())
        {
            var size = Methods.ZSTD_findFrameCompressedSize(p, (nuint)frame.Length);
            // zstd reports errors as very large size values, so anything beyond the span counts as
            // failure and becomes -1.
            return size <= (nuint)frame.Length ? (long)size : -1;
        }
    }

    /// <summary>A write-only stream that counts what passes through it.</summary>
    private sealed class CountingStream(Stream inner) : Stream
    {
        public long Written { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// The count is added only after the inner write returns, so a write that throws is never
        /// counted.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); Written += count; }
        public override void Write(ReadOnlySpan<byte> buffer) { inner.Write(buffer); Written += buffer.Length; }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
