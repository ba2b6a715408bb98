// Stands in for the Windows runtime's Windows.Storage.Streams.IBuffer: bytes handed between runtime calls.
namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Length { get; }
}

internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;

    public uint Length => (uint)Bytes.Length;
}
