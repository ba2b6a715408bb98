using System;
using System.IO;
using System.IO.Compression;

namespace FMPlugin.Contracts {
  /// <summary>Writes plain, valid PNGs with no third-party codec, by
  /// design.</summary>
  /// <remarks>The files are always PNG 1.2 per the W3C specification: 8-bit
  /// samples, non-interlaced, top-down.</remarks>
  public static class FmPng {
    /// <summary>Encodes a top-down RGBA buffer as a PNG.</summary>
    /// <param name="rgba">Exactly width * height * 4 bytes, left to right,
    /// top to bottom.</param>
    /// <returns>The file's bytes.</returns>
    public static byte[] EncodeRgba(byte[] rgba, int width, int height) {
      if (rgba == null) throw new ArgumentNullException("rgba");
      if (width <= 0 || height <= 0) {
        throw new ArgumentOutOfRangeException("width",
          string.Format("Dimensions must be positive, got {0}x{1}.",
            width, height));
      }
      // Held in long so that width * height * 4 cannot wrap before the comparison. For example,
      // 2000x1000 needs exactly 8,000,000 bytes.
      long expected = (long)width * height * 4;
      if (rgba.Length != expected) {
        throw new ArgumentException(string.Format(
          "Expected {0} bytes for {1}x{2} RGBA, got {3}.",
          expected, width, height, rgba.Length), "rgba");
      }
      using (MemoryStream file = new MemoryStream()) {
        // The eight-byte signature the specification requires first.
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

        // IHDR is 13 bytes: width and height as big-endian 32-bit values, then bit depth, colour
        // type, compression, filter and interlace. A new array starts zeroed, so the last three
        // bytes need no assignment.
        byte[] ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width);
        WriteBigEndian(ihdr, 4, (uint)height);
        ihdr[8] = 8;  // Bit depth: 8 bits per sample.
        ihdr[9] = 6;  // Colour type: 6 = truecolour + alpha.
        // Compression method 0 and filter method 0 are the only values the
        // specification defines, so both bytes stay 0.
        // ihdr[12] is also 0 – no interlacing.
        WriteChunk(file, "IHDR", ihdr);

        // Filter bytes go in before compression, because the zlib stream wraps the filtered
        // scanlines and not the bare pixels. The chunks must follow the order IHDR, IDAT, IEND.
        WriteChunk(file, "IDAT", Deflate(AddFilterBytes(rgba, width, height)));
        WriteChunk(file, "IEND", new byte[0]);
        return file.ToArray();
      }
    }

    /// <summary>Encodes and writes an RGBA buffer as a PNG.</summary>
    public static void WriteRgba(string path, byte[] rgba, int width, int height) {
      System.IO.File.WriteAllBytes(path, EncodeRgba(rgba, width, height));
    }

    /// <summary>Writes an 8-bit greyscale buffer as an 8-bit-greyscale
    /// PNG.</summary>
    public static void WriteGrey(string path, byte[] grey, int width, int height) {
      using (MemoryStream file = new MemoryStream()) {
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

        byte[] ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width);
        WriteBigEndian(ihdr, 4, (uint)height);
        ihdr[8] = 8;  // 8 bits per sample.
        ihdr[9] = 0;  // Colour type 0: greyscale, one sample per pixel.
        WriteChunk(file, "IHDR", ihdr);

        // Each row gains one leading byte, and the zeroed array makes it filter 0 (None) without
        // writing it. A 3-pixel row takes 4 bytes, with its pixels starting at offset 1.
        byte[] filtered = new byte[(width + 1) * height];
        for (int y = 0; y < height; y++) {
          System.Buffer.BlockCopy(grey, y * width, filtered,
            y * (width + 1) + 1, width);
        }
        WriteChunk(file, "IDAT", Deflate(filtered));
        WriteChunk(file, "IEND", new byte[0]);
        System.IO.File.WriteAllBytes(path, file.ToArray());
      }
    }

    /// <summary>Writes an 8-bit, three-sample RGB buffer as a PNG.</summary>
    public static void WriteRgb(string path, byte[] rgb, int width, int height) {
      using (MemoryStream file = new MemoryStream()) {
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

        byte[] ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width);
        WriteBigEndian(ihdr, 4, (uint)height);
        ihdr[8] = 8;  // 8 bits per sample.
        ihdr[9] = 2;  // Colour type 2: RGB.
        WriteChunk(file, "IHDR", ihdr);

        int rowLength = width * 3;
        byte[] filtered = new byte[(rowLength + 1) * height];
        for (int y = 0; y < height; y++) {
          System.Buffer.BlockCopy(rgb, y * rowLength, filtered,
            y * (rowLength + 1) + 1, rowLength);
        }
        WriteChunk(file, "IDAT", Deflate(filtered));
        WriteChunk(file, "IEND", new byte[0]);
        System.IO.File.WriteAllBytes(path, file.ToArray());
      }
    }

    /// <summary>Prefixes every scanline with the filter-type byte the
    /// specification requires, using filter 0 (None) throughout.</summary>
    private static byte[] AddFilterBytes(byte[] rgba, int width, int height) {
      // With width 2, rowLength is 8 and each filtered row takes 9 bytes, so row 1's filter byte
      // sits at 9 and its pixels at 10 to 17.
      int rowLength = width * 4;
      byte[] filtered = new byte[(rowLength + 1) * height];
      for (int y = 0; y < height; y++) {
        filtered[y * (rowLength + 1)] = 0;
        System.Buffer.BlockCopy(rgba, y * rowLength, filtered,
          y * (rowLength + 1) + 1, rowLength);
      }
      return filtered;
    }

    /// <summary>Wraps raw bytes in the zlib container the IDAT chunk holds.
    /// </summary>
    /// <remarks>IDAT is a zlib stream, not a bare deflate one: two header
    /// bytes, then the compressed data, then an Adler-32 of the uncompressed
    /// data. DeflateStream supplies the middle; the outer three are written
    /// by hand. The 0x78/0x9C header means deflate, 32 K window, and is the
    /// standard software compressor setting.</remarks>
    private static byte[] Deflate(byte[] data) {
      using (MemoryStream memory = new MemoryStream()) {
        memory.WriteByte(0x78);
        memory.WriteByte(0x9C);
        // The final argument leaves memory open after the deflater is disposed. Disposal must come
        // before the checksum, or the trailer would land before the flushed compressed data.
        using (DeflateStream squeezer = new DeflateStream(
            memory, CompressionLevel.Optimal, true)) {
          squeezer.Write(data, 0, data.Length);
        }

        // The checksum covers the bytes passed in, which here are the filtered scanlines, and is
        // stored big-endian.
        uint sum = Adler32(data);
        memory.WriteByte((byte)(sum >> 24));
        memory.WriteByte((byte)(sum >> 16));
        memory.WriteByte((byte)(sum >> 8));
        memory.WriteByte((byte)sum);
        return memory.ToArray();
      }
    }

    /// <summary>Writes one chunk: length, type, data, then the CRC-32 that
    /// covers type and data.</summary>
    /// <remarks>The length counts data only, never the type or the CRC – a
    /// decoder reads length bytes after the type to find the CRC, so
    /// including either would make it skip into the next chunk.</remarks>
    private static void WriteChunk(Stream stream, string type, byte[] data) {
      byte[] length = new byte[4];
      WriteBigEndian(length, 0, (uint)data.Length);
      stream.Write(length, 0, 4);

      // The CRC covers the four type bytes and the data but not the length, so both are gathered
      // into one buffer. type must have at least four characters; only the first four are used.
      byte[] covered = new byte[4 + data.Length];
      for (int i = 0; i < 4; i++) covered[i] = (byte)type[i];
      Buffer.BlockCopy(data, 0, covered, 4, data.Length);
      stream.Write(covered, 0, covered.Length);

      byte[] crc = new byte[4];
      WriteBigEndian(crc, 0, Crc32(covered));
      stream.Write(crc, 0, 4);
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value) {
      buffer[offset] = (byte)(value >> 24);
      buffer[offset + 1] = (byte)(value >> 16);
      buffer[offset + 2] = (byte)(value >> 8);
      buffer[offset + 3] = (byte)value;
    }

    /// <summary>The zlib container's checksum, over the uncompressed data.
    /// </summary>
    /// <remarks>Adler-32: two running sums mod 65521 (the largest prime below
    /// 2^16, chosen over a power of two to mix better), the second of which
    /// is weighted by position since it accumulates the first.</remarks>
    private static uint Adler32(byte[] data) {
      uint s1 = 1, s2 = 0;
      foreach (byte b in data) {
        // Reducing at every step keeps both sums below 65521, so s2 + s1 never overflows uint.
        s1 = (s1 + b) % 65521;
        s2 = (s2 + s1) % 65521;
      }
      // Empty data gives 1. The single byte 1 gives s1 = 2 and s2 = 2, so the result is
      // 0x00020002.
      return (s2 << 16) | s1;
    }

    #region The CRC-32 the chunk format names, table built once
    /// <summary>
    /// A static initialiser runs once, before the type is first used, so every chunk shares this
    /// table.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable() {
      uint[] table = new uint[256];
      for (uint n = 0; n < 256; n++) {
        uint c = n;
        for (int k = 0; k < 8; k++) {
          // CRC-32's reflected polynomial, 0xEDB88320, applied per bit.
          c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        table[n] = c;
      }
      return table;
    }

    /// <summary>CRC-32 (IEEE 802.3), reflected, as the specification
    /// requires.</summary>
    private static uint Crc32(byte[] data) {
      // Starting from all ones makes leading zero bytes change the result; the final inversion
      // means empty input gives 0.
      uint crc = 0xFFFFFFFF;
      foreach (byte b in data) {
        // The low byte indexes the table because the reflected form consumes the least significant
        // bit first.
        crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
      }
      return crc ^ 0xFFFFFFFF;
    }
    #endregion
  }
}
