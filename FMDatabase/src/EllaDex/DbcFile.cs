using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace FMDatabase.EllaDex;

/*
 * The outer format of a .dbc/.fmf container.
 *
 *   offset 0   1 byte, 2 or 3
 *   offset 1   1 byte, always 1
 *   offset 2   4-byte tag, one character per byte
 *   offset 6   16-bit little-endian version
 *   offset 8   the payload
 *
 * Version 4: the payload is stored as is.
 *
 * Version 5: one byte, then a zlib stream; what it inflates to is handled as a version-6 payload.
 *
 * Version 6: a byte, the key length and the counter block length (32-bit little-endian each),
 * the key, the counter block, then AES in counter mode. The plaintext is zstd-compressed when it
 * starts with the zstd frame magic, either at once or after four bytes.
 */

/// <summary>
/// Loads the payload out of its .dbc wrapper.
/// </summary>
public static class DbcFile
{
   /// <summary>
   /// The version numbers below are the 16-bit value at offset 6, not the first header byte.
   /// </summary>
   public const int PlaintextVersion = 4;
   public const int ZlibWrappedVersion = 5;
   public const int EncryptedVersion = 6;

   /// <summary>zstd's frame magic — 0x28 0xB5 0x2F 0xFD.</summary>
   private static ReadOnlySpan<byte> ZstdMagic => [0x28, 0xB5, 0x2F, 0xFD];

   /// <param name="Tag">The four tag characters at offset 2.</param>
   /// <param name="Version">The 16-bit version at offset 6.</param>
   /// <param name="PayloadOffset">Where the payload starts, right after the 8-byte header.</param>
   public readonly record struct Header(string Tag, int Version, int PayloadOffset);

   /// <summary>
   /// Parses the 8-byte container header, or null if the bytes are not a .dbc/.fmf: too short,
   /// a first byte other than 2 or 3, or a second byte other than 1.
   /// </summary>
   public static Header? ReadHeader(ReadOnlySpan<byte> data)
   {
      if (data.Length < 8 || data[0] is not (2 or 3) || data[1] != 1)
         return null;

      // Each tag byte is widened to one char. Shift binds tighter than OR, so bytes 06 00 give
      // version 6.
      return new Header(new string([(char)data[2], (char)data[3], (char)data[4], (char)data[5]]),
                        data[6] | data[7] << 8, 8);
   }

   /// <summary>
   /// Returns the payload the container holds: as is for version 4; for versions 5 and 6
   /// decrypted (version 5 inflated first) and zstd-decompressed when the plaintext starts with
   /// the zstd magic, at once or after four bytes.
   ///
   /// Throws InvalidDataException when <paramref name="data"/> is not a .dbc or its version is
   /// unknown.
   /// </summary>
   public static byte[] ReadPayload(ReadOnlySpan<byte> data)
   {
      Header header = ReadHeader(data) ?? throw new InvalidDataException(
         "Not a .dbc/.fmf container: the 8-byte header does not match.");

      ReadOnlySpan<byte> payload = data[header.PayloadOffset..];

      if (header.Version is PlaintextVersion)
         return payload.ToArray();

      if (header.Version is not (ZlibWrappedVersion or EncryptedVersion))
         throw new InvalidDataException($"Unknown .dbc payload version {header.Version}.");

      // Version 5 skips one byte and inflates the rest. The inflated bytes are then parsed as a
      // version-6 payload, so they must carry their own key and counter block lengths.
      byte[] decrypted = Decrypt(header.Version == ZlibWrappedVersion
                                    ? Inflate(payload[1..])
                                    : payload.ToArray());

      if (decrypted.AsSpan().StartsWith(ZstdMagic))
         return Decompress(decrypted);

      // The length must exceed 8 so that the four skipped bytes, the magic and at least one frame
      // byte all fit.
      return decrypted.Length > 8 && decrypted.AsSpan(4).StartsWith(ZstdMagic)
                ? Decompress(decrypted[4..])
                : decrypted;
   }

   /// <summary>
   /// The payload holds, after one byte, the key length and the counter block length, then the
   /// key and the counter block, and the ciphertext follows.
   /// </summary>
   private static byte[] Decrypt(byte[] payload)
   {
      // 9 is the leading byte plus the two 4-byte lengths.
      if (payload.Length < 9)
         throw new InvalidDataException("The encrypted payload is too short to hold its key and counter block lengths.");

      // A length of 0x80000000 or more turns negative in the cast and is rejected by the range
      // check below.
      int keyLength = (int)BitConverter.ToUInt32(payload, 1);
      int ivLength = (int)BitConverter.ToUInt32(payload, 5);
      int offset = 9;

      // The checks subtract from the remaining length instead of adding to the offset, so they
      // cannot overflow.
      if (keyLength < 0 || ivLength < 0 || keyLength > payload.Length - offset
          || ivLength > payload.Length - offset - keyLength)
         throw new InvalidDataException("The encrypted payload's key or counter block length is out of range.");

      byte[] key = payload.AsSpan(offset, keyLength).ToArray();
      offset += keyLength;

      byte[] iv = payload.AsSpan(offset, ivLength).ToArray();
      offset += ivLength;

      return CounterMode(key, iv, payload.AsSpan(offset));
   }

   private static byte[] CounterMode(byte[] key, byte[] iv, ReadOnlySpan<byte> cipherText)
   {
      using Aes aes = Aes.Create();
      // The setter throws for any key that is not 16, 24 or 32 bytes, including an empty one.
      aes.Key = key;
      // Counter mode is built from the raw block cipher: each counter block is encrypted and XORed
      // into the text. So decryption uses the encryptor, and ECB with no padding keeps one block
      // in, one block out.
      aes.Mode = CipherMode.ECB;
      aes.Padding = PaddingMode.None;

      using ICryptoTransform encryptor = aes.CreateEncryptor();

      // The counter is incremented in place, so it works on a copy.
      byte[] counter = (byte[])iv.Clone();
      byte[] block = new byte[16];
      byte[] plain = new byte[cipherText.Length];

      for (int position = 0; position < cipherText.Length; position += 16)
      {
         encryptor.TransformBlock(counter, 0, 16, block, 0);

         // The last block may be short; the unused keystream bytes are dropped, so the output
         // length equals the ciphertext length.
         int count = Math.Min(16, cipherText.Length - position);

         for (int i = 0; i < count; i++)
            plain[position + i] = (byte)(cipherText[position + i] ^ block[i]);

         Increment(counter);
      }

      return plain;
   }

   /// <summary>Big-endian increment over the whole counter block.</summary>
   private static void Increment(byte[] counter)
   {
      // Carries from the last byte leftward, e.g. ..00 FF becomes ..01 00; all FF wraps to all
      // zeros.
      for (int i = counter.Length - 1; i >= 0; i--)
         if (++counter[i] != 0)
            return;
   }

   /// <summary>Inflates a zlib stream.</summary>
   private static byte[] Inflate(ReadOnlySpan<byte> data)
   {
      using MemoryStream source = new(data.ToArray());
      using ZLibStream inflater = new(source, CompressionMode.Decompress);
      using MemoryStream output = new();

      inflater.CopyTo(output);
      return output.ToArray();
   }

   /// <summary>Decompresses a zstd stream.</summary>
   internal static byte[] Decompress(byte[] compressed)
   {
      using MemoryStream source = new(compressed);
      using ZstdSharp.DecompressionStream inflater = new(source);
      using MemoryStream output = new();

      inflater.CopyTo(output);
      return output.ToArray();
   }
}
