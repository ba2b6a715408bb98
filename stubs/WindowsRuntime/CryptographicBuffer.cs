// Stands in for the Windows runtime's Windows.Security.Cryptography.CryptographicBuffer: buffers as text.
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography;

public static class CryptographicBuffer
{
    /// <summary>The buffer's bytes as lowercase hex, two digits a byte.</summary>
    public static string EncodeToHexString(IBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        return buffer is ByteBuffer bytes
            ? Convert.ToHexStringLower(bytes.Bytes)
            : throw new ArgumentException("Not a buffer made by these runtime calls.", nameof(buffer));
    }
}
