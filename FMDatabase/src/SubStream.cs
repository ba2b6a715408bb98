using System;
using System.IO;

namespace FMDatabase;

/// <summary>A read-only window onto <c>[start, start+length)</c> of another
/// stream, for handing one compressed member of a concatenated .csv.gz - or one
/// frame of a .sav.zstd - to a streaming decoder without copying it out.</summary>
public sealed class SubStream(Stream inner, long start, long length) : Stream
{
    private readonly Stream _inner = inner;
    private readonly long _start = start;
    private long _position;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length { get; } = length;
    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // The position never passes Length, so once the window is used up every read returns 0.
        var remaining = Length - _position;
        if (remaining <= 0) return 0;
        // Reads are clipped to the window, so nothing after start+length is ever returned.
        if (buffer.Length > remaining) buffer = buffer[..(int)remaining];
        // Seeking before every read keeps the window right even when something else has moved the
        // inner stream; the inner stream must therefore be seekable.
        _inner.Seek(_start + _position, SeekOrigin.Begin);
        var count = _inner.Read(buffer);
        // The position advances by what was actually read, so short reads from the inner stream
        // are handled.
        _position += count;
        return count;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
