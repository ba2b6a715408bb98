/*
 * Exposes a read-only run of bytes through a raw pointer, backed by a whole mapped file, part of
 * one, an anonymous mapping or a native heap block filled once by a caller. Each construction path
 * ends with _pointer at the first byte and, when the length fits an int, a memory manager over it.
 * Span and Memory serve such buffers whole; larger ones are read through Windows, Slice,
 * MemorySlice or the indexed readers. Everything handed out points into this buffer and is valid
 * only until Dispose, which releases the view and mapping or frees the native block.
 */
using System.IO.MemoryMappedFiles;
using System.Buffers;
using System.IO;

namespace FMDatabase;

public sealed unsafe class MappedFile : IDisposable
{
    private readonly MemoryMappedFile? _file;
    private readonly MemoryMappedViewAccessor? _view;
    private readonly PointerMemoryManager? _memory;
    private byte* _pointer;

    /// <summary>
    /// An empty file is refused with InvalidDataException before any mapping is made.
    /// </summary>
    public MappedFile(string path) : this(path, 0, NonEmptyLength(path),
        MemoryMappedFileAccess.Read, _ => OpenShared(path)) { }

    public static MappedFile Section(string path, long offset, long length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        long size = new FileInfo(path).Length;
        if (offset + length > size)
            throw new InvalidDataException($"{path} is {size:N0} bytes, too short for {length:N0} " +
                $"bytes from {offset:N0}.");
        return new MappedFile($"{path} [{offset:N0}+{length:N0}]", offset, length,
            MemoryMappedFileAccess.Read, _ => OpenShared(path));
    }

    private static MemoryMappedFile OpenShared(string path)
    {
        // Other processes may still read, rename or delete the file; leaveOpen: false gives the
        // stream to the mapping, and the catch disposes it only if the mapping was never created.
        FileStream shared = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        try
        {
            return MemoryMappedFile.CreateFromFile(shared, null, 0, MemoryMappedFileAccess.Read,
                HandleInheritability.None, leaveOpen: false);
        }
        catch
        {
            shared.Dispose();
            throw;
        }
    }

    private MappedFile(string path, long offset, long length, MemoryMappedFileAccess access,
        Func<long, MemoryMappedFile> create)
    {
        Path = path;
        Length = length;
        // create receives the length, which only the anonymous mapping uses, as its capacity.
        _file = create(length);
        try
        {
            _view = _file.CreateViewAccessor(offset, length, access);
        }
        catch
        {
            _file.Dispose();
            throw;
        }
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref _pointer);
        // The acquired pointer is at the start of the view's underlying allocation, so
        // PointerOffset is added to reach the requested offset.
        _pointer += _view.PointerOffset;
        _memory = Length <= int.MaxValue ? new PointerMemoryManager(_pointer, (int)Length) : null;
    }

    private static long NonEmptyLength(string path)
    {
        long length = new FileInfo(path).Length;
        return length == 0 ? throw new InvalidDataException(path + " is empty.") : length;
    }

    public static MappedFile InMemory(string description, long length, Action<Stream> fill)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        ArgumentNullException.ThrowIfNull(fill);

        MappedFile buffer = new(description, 0, length, MemoryMappedFileAccess.ReadWrite,
            capacity => MemoryMappedFile.CreateNew(null, capacity));
        try
        {
            using UnmanagedMemoryStream writer = new(buffer._pointer, length, length,
                FileAccess.Write);
            fill(writer);
            // fill must write exactly length bytes: the stream throws on writing past it, a short
            // write throws here, and either way the buffer is disposed.
            return writer.Position != length
                ? throw new InvalidDataException(
                    $"{description}: {writer.Position:N0} of the {length:N0} bytes " +
                    "expected were written.")
                : buffer;
        }
        catch
        {
            buffer.Dispose();
            throw;
        }
    }

    public static MappedFile InNativeMemory(string description, long length, Action<Stream> fill)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        ArgumentNullException.ThrowIfNull(fill);

        // NativeMemory.Alloc does not zero the block, so the short-write check below is what keeps
        // unwritten bytes out; leaving _view null tells Dispose to free the block.
        MappedFile buffer = new(description, length, (byte*)global::System.Runtime.InteropServices.NativeMemory.Alloc((UIntPtr)length));
        try
        {
            using UnmanagedMemoryStream writer = new(buffer._pointer, length, length,
                FileAccess.Write);
            fill(writer);
            return writer.Position != length
                ? throw new InvalidDataException(
                    $"{description}: {writer.Position:N0} of the {length:N0} bytes " +
                    "expected were written.")
                : buffer;
        }
        catch
        {
            buffer.Dispose();
            throw;
        }
    }

    private MappedFile(string path, long length, byte* pointer)
    {
        Path = path;
        Length = length;
        _pointer = pointer;
        _memory = Length <= int.MaxValue ? new PointerMemoryManager(_pointer, (int)Length) : null;
    }

    public string Path { get; }
    public long Length { get; }
    public bool NeedsWindows => Length > int.MaxValue;

    public ReadOnlySpan<byte> Span
        => NeedsWindows ? throw TooLarge(nameof(Span)) : new(_pointer, (int)Length);

    public ReadOnlyMemory<byte> Memory
        => NeedsWindows ? throw TooLarge(nameof(Memory)) : _memory!.Memory;

    private NotSupportedException TooLarge(string member) => new(
        $"{Path} is {Length:N0} bytes, past the {int.MaxValue:N0} a span can index, so {member} cannot " +
        $"describe it. Scan it with {nameof(Windows)}() instead, which hands out overlapping pieces.");

    /// <summary>
    /// Every byte of a file too big for one span, in pieces that overlap.
    /// Each piece scans its own bytes and lends the next <c>overlap</c> bytes as well, so the scan
    /// can finish a run that sets out there but whose text reaches into the next piece.
    /// A file that fits in one span is its only piece.
    /// </summary>
    public IEnumerable<FileWindow> Windows(int overlap)
    {
        // Being an iterator, this check runs only when enumeration starts.
        ArgumentOutOfRangeException.ThrowIfNegative(overlap);

        if (!NeedsWindows)
        {
            // A buffer that fits one span is its single window, and overlap is ignored.
            yield return new(0, _memory!.Memory, (int)Length);
            yield break;
        }

        const long piece = 1 << 30;
        for (long start = 0; start < Length; start += piece)
        {
            int scan = (int)Math.Min(piece, Length - start);
            // With 1 GiB pieces, a 2.5 GiB file and overlap 100, the windows at 0 and 1 GiB scan 1
            // GiB and lend 100 bytes more, while the one at 2 GiB scans and lends the last 0.5
            // GiB.
            int lent = (int)Math.Min((long)scan + overlap, Length - start);
            yield return Window(start, lent, scan);
        }
    }

    /// <summary>
    /// A run of the file, refused rather than quietly clipped when it does not reach that far.
    /// </summary>
    public ReadOnlySpan<byte> Slice(long offset, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        return offset + length > Length
            ? throw new ArgumentOutOfRangeException(nameof(length),
                $"{offset:N0}+{length:N0} is past the end of {Path} ({Length:N0} bytes).")
            : new(_pointer + offset, length);
    }

    /// <summary>
    /// A run that can be held past the current scan, as memory rather than a span.
    /// Lives as long as the mapping.
    /// </summary>
    public ReadOnlyMemory<byte> MemorySlice(long offset, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        return offset + length > Length
            ? throw new ArgumentOutOfRangeException(nameof(length),
                $"{offset:N0}+{length:N0} is past the end of {Path} ({Length:N0} bytes).")
            : Window(offset, length, length).Bytes;
    }

    /// <summary>
    /// Each call wraps a new manager over the same bytes; nothing is copied.
    /// </summary>
    private FileWindow Window(long start, int bytes, int scan) => new(start,
        new PointerMemoryManager(_pointer + start, bytes).Memory, scan);

    public readonly record struct FileWindow(long Start, ReadOnlyMemory<byte> Bytes, int ScanLength);

    private sealed unsafe class PointerMemoryManager(byte* pointer, int length)
        : MemoryManager<byte>
    {
        public override Span<byte> GetSpan() => new(pointer, length);
        /// <summary>
        /// The memory never moves, so pinning only returns a pointer; an index equal to length
        /// yields the one-past-end address.
        /// </summary>
        public override MemoryHandle Pin(int elementIndex = 0)
            => (uint)elementIndex <= (uint)length
                ? new MemoryHandle(pointer + elementIndex)
                : throw new ArgumentOutOfRangeException(nameof(elementIndex));
        public override void Unpin() { }
        /// <summary>
        /// Nothing is released here because the bytes belong to the enclosing MappedFile.
        /// </summary>
        protected override void Dispose(bool disposing) { }
    }

    /// <summary>
    /// These readers go through the pointer without checking Length, and read little-endian.
    /// </summary>
    public byte this[long offset] => *(_pointer + offset);
    public ushort U16(long offset) => (ushort)(*(_pointer + offset) | *(_pointer + offset + 1) << 8);
    public short I16(long offset) => (short)U16(offset);
    public uint U32(long offset) => *(_pointer + offset) | (uint)*(_pointer + offset + 1) << 8 |
        (uint)*(_pointer + offset + 2) << 16 | (uint)*(_pointer + offset + 3) << 24;

    public void Dispose()
    {
        // Nulling _pointer after the free makes a second Dispose skip it.
        if (_view is null)
        {
            if (_pointer != null)
                global::System.Runtime.InteropServices.NativeMemory.Free(_pointer);
            _pointer = null;
            return;
        }
        if (_pointer != null)
        {
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _pointer = null;
        }
        _view.Dispose();
        _file!.Dispose();
    }
}
