using System;
using System.Collections.Generic;
using System.IO;

namespace FMDatabase.EllaDex;

/*
 * An .fmz archive. The first 26 bytes are a header; an unsigned 64-bit at offset 9 points to the
 * directory, which starts 26 + that - 8 bytes in and is zstd-compressed. Everything is
 * little-endian.
 *
 * A folder is:
 *   [name length: 4][name][file count: 4][file 1][file 2]...[subfolder count: 4][subfolder 1]...
 *
 * A file entry is filename length (4) + filename + extension length (4) + extension +
 * offset (8) + compressed length (8) + length (8) + 16 bytes that are skipped. Offsets are from
 * the first byte after the 26-byte header.
 */

/// <summary>One entry of a <c>.fmz</c>, addressed back into the archive's own bytes.</summary>
/// <param name="Path">The entry's path inside the archive, e.g. <c>languages/Spanish/sounds.txt</c>.</param>
/// <param name="Name">Its file name without the folder part, e.g. <c>sounds.txt</c>.</param>
/// <param name="Offset">Where its zstd stream starts, measured from the first byte after the 26-byte header.</param>
/// <param name="CompressedLength">The stream's length.</param>
/// <param name="Length">The decompressed length the reader checks the inflate against.</param>
public readonly record struct FmfEntry(string Path, string Name, long Offset, long CompressedLength, long Length);

/// <summary>
/// Indexes a .fmz and materialises one entry at a time, so nothing is inflated that is not asked
/// for. An entry that does not decompress to its recorded length is returned as stored.
/// </summary>
public sealed class FmfArchive
{
   /// <summary>The length of the header that entry offsets are measured from.</summary>
   private const int HeaderLength = 26;

   /// <summary>
   /// Kept whole: entries hold only offsets into it, and Read slices it on demand.
   /// </summary>
   private readonly byte[] _raw;

   private FmfArchive(byte[] raw, IReadOnlyList<FmfEntry> entries)
   {
      _raw = raw;
      Entries = entries;
   }

   /// <summary>Every entry, in archive order, with its full path.</summary>
   public IReadOnlyList<FmfEntry> Entries { get; }

   /// <summary>Indexes an archive held in memory.</summary>
   public static FmfArchive Open(byte[] raw)
   {
      ArgumentNullException.ThrowIfNull(raw);

      if (raw.Length < HeaderLength)
         throw new InvalidDataException("Too short to be an fmf archive.");

      // The header is at least 26 bytes, so the 8 bytes at offset 9 are always in range.
      ulong pointer = BitConverter.ToUInt64(raw, 9);
      // For example, a pointer of 100 puts the directory at 118. A pointer that turns negative in
      // the cast or the sum is caught by the check below.
      long directoryStart = HeaderLength + (long)pointer - 8;

      if (directoryStart < 0 || directoryStart >= raw.Length)
         throw new InvalidDataException($"The archive's directory pointer ({pointer}) is out of range.");

      // The directory's compressed stream is taken to run to the end of the bytes.
      byte[] directory = DbcFile.Decompress(raw[(int)directoryStart..]);
      List<FmfEntry> entries = new();

      int cursor = 0;
      // An empty prefix makes the root folder's name the first path segment, with no leading
      // slash.
      ReadFolder(directory, ref cursor, "", entries);

      return new FmfArchive(raw, entries);
   }

   /// <summary>Opens an archive held in a .dbc container file.</summary>
   public static FmfArchive OpenContainer(string path)
   {
      byte[] payload = DbcFile.ReadPayload(File.ReadAllBytes(path));
      return Open(payload);
   }

   /// <summary>The entry with the given file name, or null.</summary>
   public FmfEntry? Find(string name)
   {
      // Linear and case-insensitive. When the same name appears in several folders, the first in
      // archive order wins.
      foreach (FmfEntry entry in Entries)
         if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
            return entry;

      return null;
   }

   /// <summary>
   /// The entry's bytes, decompressed. Falls back to the raw bytes when the stored stream does
   /// not inflate to the recorded length.
   /// </summary>
   public byte[] Read(FmfEntry entry)
   {
      // The bounds are checked by subtraction so a huge offset or length cannot overflow. Passing
      // them also keeps both int casts below in range.
      if (entry.Offset < 0 || entry.CompressedLength < 0
          || entry.Offset > _raw.Length - HeaderLength
          || entry.CompressedLength > _raw.Length - HeaderLength - entry.Offset)
         throw new InvalidDataException($"The entry {entry.Path} lies outside the archive.");

      int offset = HeaderLength + (int)entry.Offset;
      ReadOnlySpan<byte> stream = _raw.AsSpan(offset, (int)entry.CompressedLength);

      // A stream that fails to decode, with any exception but out-of-memory, falls back to the
      // stored bytes, just like a length mismatch.
      try
      {
         byte[]? inflated = InflateToLength(stream.ToArray(), entry.Length);

         if (inflated is not null)
            return inflated;
      }
      catch (Exception exception) when (exception is not OutOfMemoryException)
      {
         // Stored raw.
      }

      // The stored bytes are returned untouched, so an entry that failed to inflate is still
      // compressed here.
      return stream.ToArray();
   }

   /// <summary>
   /// Inflates a zstd stream that is expected to produce exactly <paramref name="length"/> bytes;
   /// null when it produces fewer or more. Stops reading as soon as it goes past that length.
   /// </summary>
   private static byte[]? InflateToLength(byte[] compressed, long length)
   {
      using MemoryStream source = new(compressed);
      using ZstdSharp.DecompressionStream inflater = new(source);
      using MemoryStream output = new();

      byte[] buffer = new byte[81920];
      int read;

      while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
      {
         // Checked before writing, so the output never grows past the recorded length, and an
         // overlong stream is abandoned early.
         if (output.Length + read > length)
            return null;

         output.Write(buffer, 0, read);
      }

      // A stream that ends short of the recorded length also gives null.
      return output.Length == length ? output.ToArray() : null;
   }

   private static void ReadFolder(ReadOnlySpan<byte> data, ref int cursor, string prefix, List<FmfEntry> entries)
   {
      string name = ReadString(data, ref cursor);
      // For example, prefix "languages" and name "Spanish" give "languages/Spanish".
      string path = prefix.Length == 0 ? name : prefix + "/" + name;

      uint fileCount = ReadU32(data, ref cursor);

      for (int i = 0; i < fileCount; i++)
      {
         string filename = ReadString(data, ref cursor);
         string extension = ReadString(data, ref cursor);

         // Values above long.MaxValue turn negative here; Read rejects them.
         long offset = (long)ReadU64(data, ref cursor);
         long compressed = (long)ReadU64(data, ref cursor);
         long length = (long)ReadU64(data, ref cursor);
         cursor += 16; // skipped bytes

         // Filename and extension are joined with nothing between them.
         entries.Add(new FmfEntry(path + "/" + filename + extension, filename + extension, offset, compressed, length));
      }

      uint folderCount = ReadU32(data, ref cursor);

      for (int i = 0; i < folderCount; i++)
         ReadFolder(data, ref cursor, path, entries);
   }

   private static string ReadString(ReadOnlySpan<byte> data, ref int cursor)
   {
      // A length that runs past the directory makes Slice throw ArgumentOutOfRangeException, not
      // InvalidDataException.
      int length = (int)ReadU32(data, ref cursor);
      string value = System.Text.Encoding.UTF8.GetString(data.Slice(cursor, length));
      cursor += length;

      return value;
   }

   private static uint ReadU32(ReadOnlySpan<byte> data, ref int cursor)
   {
      uint value = BitConverter.ToUInt32(data.Slice(cursor, 4));
      cursor += 4;

      return value;
   }

   private static ulong ReadU64(ReadOnlySpan<byte> data, ref int cursor)
   {
      ulong value = BitConverter.ToUInt64(data.Slice(cursor, 8));
      cursor += 8;

      return value;
   }
}
