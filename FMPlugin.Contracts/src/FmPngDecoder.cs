using System;
using System.IO;
using System.IO.Compression;

namespace FMPlugin.Contracts {
  /// <summary>Reads a PNG back into the RGBA byte buffer the rest of the
  /// plugin works in.</summary>
  /// <remarks>This decoder writes nothing.
  /// Handled: every non-interlaced colour type and bit depth – greyscale,
  /// RGB, palette and the two alpha variants at 1, 2, 4, 8 and 16 bits –
  /// plus palette tRNS transparency, all five scanline filters, and every
  /// ancillary chunk (skipped, as the specification permits). Interlaced
  /// images are refused outright rather than mis-decoded.</remarks>
  public static class FmPngDecoder {
    private static readonly byte[] Signature = {
      137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>Reads a PNG file.</summary>
    /// <param name="width">The image's width in pixels, on success.</param>
    /// <param name="height">The image's height in pixels, on success.</param>
    /// <returns>Top-down, four bytes per pixel (red, green, blue, alpha).
    /// </returns>
    public static byte[] ReadRgba(string path, out int width, out int height) {
      return DecodeRgba(File.ReadAllBytes(path), out width, out height);
    }

    /// <summary>Decodes a whole PNG held in memory.</summary>
    /// <decisions>Interlaced (Adam7) images are refused outright rather than
    /// mis-decoded.</decisions>
    public static byte[] DecodeRgba(byte[] png, out int width, out int height) {
      if (png == null) throw new ArgumentNullException("png");
      if (png.Length < Signature.Length) {
        throw new InvalidDataException(string.Format(
          "Not a PNG: {0} byte(s), shorter than the signature.", png.Length));
      }
      for (int i = 0; i < Signature.Length; i++) {
        if (png[i] != Signature[i]) {
          throw new InvalidDataException(
            "Not a PNG: the file signature does not match.");
        }
      }

      // out parameters must be assigned before any throw or return path. These zeros stand until
      // IHDR supplies real values.
      width = 0;
      height = 0;
      int bitDepth = 0;
      int colourType = -1;
      bool sawHeader = false;
      byte[] palette = null;
      byte[] paletteAlpha = null;

      // IDAT holds zlib data that may be split across several chunks; the
      // fragments are concatenated in order before inflating, exactly as a
      // single IDAT would have been.
      using (MemoryStream compressed = new MemoryStream()) {
        int offset = Signature.Length;
        // Eight bytes are needed for the length and type. A shorter tail, or a file without IEND,
        // ends the loop here without error.
        while (offset + 8 <= png.Length) {
          uint length = ReadBigEndian(png, offset);
          // This bound keeps the int cast below non-negative.
          if (length > int.MaxValue - 12) {
            throw new InvalidDataException(string.Format(
              "PNG chunk at byte {0} declares an impossible length of {1}.",
              offset, length));
          }
          int dataLength = (int)length;
          string type = ReadChunkType(png, offset + 4);
          int data = offset + 8;
          // The chunk, its type, its data and its four-byte CRC must all fit
          // in what was actually read; anything else is a truncated or
          // corrupt file, and declaring that is kinder than reading past
          // the end of the buffer.
          if ((long)data + dataLength + 4 > png.Length) {
            throw new InvalidDataException(string.Format(
              "PNG chunk '{0}' claims {1} byte(s) and runs past the end of " +
              "the file.", type, dataLength));
          }

          switch (type) {
            case "IHDR":
              // Only the first 13 bytes are read; any extra bytes are ignored.
              if (dataLength < 13) {
                throw new InvalidDataException(string.Format(
                  "PNG IHDR is {0} byte(s); 13 are required.", dataLength));
              }
              // A width of 2^31 or more casts to a negative int and is rejected by the
              // positive-dimensions check after the loop.
              width = (int)ReadBigEndian(png, data);
              height = (int)ReadBigEndian(png, data + 4);
              bitDepth = png[data + 8];
              colourType = png[data + 9];
              int interlace = png[data + 12];
              // This fails as soon as IHDR is read, before any IDAT is gathered. The compression
              // and filter bytes are not examined.
              if (interlace != 0) {
                throw new NotSupportedException(
                  "Interlaced (Adam7) PNGs are not supported; re-save the " +
                  "override without interlacing.");
              }
              sawHeader = true;
              break;
            case "PLTE":
              // A later PLTE or tRNS replaces an earlier one.
              palette = Copy(png, data, dataLength);
              break;
            case "tRNS":
              // Stored for every colour type but read only for palette images.
              paletteAlpha = Copy(png, data, dataLength);
              break;
            case "IDAT":
              // Fragments are appended in file order, which must match the order of the compressed
              // stream.
              compressed.Write(png, data, dataLength);
              break;
              // Every other chunk – gAMA, pHYs, tEXt and the rest – is
              // ancillary and may be skipped without affecting the pixels.
          }

          // Nothing after IEND is read.
          if (type == "IEND") break;
          // The next chunk starts past the four-byte CRC. A 13-byte IHDR at offset 8 moves offset
          // to 8 + 8 + 13 + 4 = 33.
          offset = data + dataLength + 4;
        }

        if (!sawHeader) {
          throw new InvalidDataException("PNG has no IHDR chunk.");
        }
        if (width <= 0 || height <= 0) {
          throw new InvalidDataException(string.Format(
            "PNG reports non-positive dimensions ({0}x{1}).", width, height));
        }
        if (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 &&
            bitDepth != 8 && bitDepth != 16) {
          throw new InvalidDataException(string.Format(
            "Unknown PNG bit depth {0}.", bitDepth));
        }

        int samples;
        switch (colourType) {
          case 0: samples = 1; break;   // greyscale
          case 2: samples = 3; break;   // RGB
          case 3: samples = 1; break;   // palette
          case 4: samples = 2; break;   // greyscale + alpha
          case 6: samples = 4; break;   // RGB + alpha
          default:
            throw new InvalidDataException(string.Format(
              "Unknown PNG colour type {0}.", colourType));
        }
        // Depths of 1, 2 and 4 are allowed only for greyscale and palette images.
        if (bitDepth < 8 && colourType != 0 && colourType != 3) {
          throw new InvalidDataException(string.Format(
            "Bit depth {0} is not valid for PNG colour type {1}.",
            bitDepth, colourType));
        }
        if (bitDepth == 16 && colourType == 3) {
          throw new InvalidDataException(
            "A palette PNG cannot have 16-bit samples.");
        }
        if (colourType == 3 && palette == null) {
          throw new InvalidDataException("Palette PNG has no PLTE chunk.");
        }

        // Bytes per scanline, padded to a whole byte: a 1-bit-per-pixel
        // image is 8 pixels to the byte, but each row still starts on its
        // own byte boundary.
        long strideLong = ((long)width * samples * bitDepth + 7) / 8;
        // Kept in long arithmetic: a hand-edited or corrupt header could
        // claim dimensions whose product overflows int, and the whole point
        // of this decoder is that bad input fails clearly rather than
        // reading out of bounds.
        if ((strideLong + 1) * height > int.MaxValue ||
            (long)width * height * 4 > int.MaxValue) {
          throw new InvalidDataException(string.Format(
            "PNG is too large to decode ({0}x{1}).", width, height));
        }
        // The size checks above guarantee that this cast and (stride + 1) * height fit in int.
        int stride = (int)strideLong;
        // This is the byte distance to the same channel of the previous pixel, which the filters
        // look back by. 16-bit RGBA gives 8; sub-byte depths give 1, so they compare with the
        // previous byte.
        int bytesPerPixel = Math.Max(1, samples * bitDepth / 8);

        // The expected size includes one filter byte per row. For example, 10x2 RGB at 8 bits has
        // stride 30 and needs 62 bytes.
        byte[] raw = Inflate(compressed.ToArray(), (stride + 1) * height);
        byte[] pixels = Unfilter(raw, height, stride, bytesPerPixel);
        return ToRgba(pixels, width, height, stride, bitDepth, colourType,
          samples, palette, paletteAlpha);
      }
    }

    /// <summary>Removes the two-byte zlib header and inflates the deflate
    /// stream.</summary>
    /// <remarks>DeflateStream works on bare deflate, so the header and the
    /// trailing Adler-32 checksum are skipped by hand; the checksum is not
    /// re-verified. Inflation stops once limit bytes have been produced,
    /// since the header fixes how many the scanlines can use.</remarks>
    private static byte[] Inflate(byte[] zlib, int limit) {
      if (zlib.Length < 2) {
        throw new InvalidDataException("PNG has no IDAT data.");
      }
      using (MemoryStream deflate = new MemoryStream(zlib, 2,
          zlib.Length - 2, false)) {
        using (DeflateStream inflater = new DeflateStream(
            deflate, CompressionMode.Decompress)) {
          using (MemoryStream output = new MemoryStream()) {
            byte[] buffer = new byte[81920];
            int remaining = limit;
            // The limit caps output, so a stream that inflates to more than the image needs cannot
            // grow memory further; the excess is never read.
            while (remaining > 0) {
              int read = inflater.Read(buffer, 0,
                Math.Min(buffer.Length, remaining));
              // Short output ends the loop here; Unfilter then reports how many bytes arrived.
              if (read <= 0) break;
              output.Write(buffer, 0, read);
              remaining -= read;
            }
            return output.ToArray();
          }
        }
      }
    }

    /// <summary>Reverses the per-row filtering the specification applies
    /// before compression, returning tightly packed rows.</summary>
    /// <decisions>The five filters are all of the form "add something
    /// derived from nearby bytes, mod 256"; the subtraction in each encoder
    /// is exactly matched by the addition here.</decisions>
    private static byte[] Unfilter(byte[] raw, int height, int stride,
        int step) {
      // The same size Inflate was asked for: one filter byte plus stride per row.
      long expected = (long)(stride + 1) * height;
      if (raw.Length < expected) {
        throw new InvalidDataException(string.Format(
          "PNG image data is short: expected {0} byte(s) after inflate, " +
          "got {1}.", expected, raw.Length));
      }
      byte[] output = new byte[stride * height];
      for (int y = 0; y < height; y++) {
        int filter = raw[y * (stride + 1)];
        int src = y * (stride + 1) + 1;
        int dst = y * stride;
        // This is negative on row 0, but it is never read there because up and upperLeft are
        // guarded by y > 0.
        int above = dst - stride;
        for (int i = 0; i < stride; i++) {
          int x = raw[src + i];
          // left, up and upperLeft come from already decoded output, not from raw. Filters chain
          // on reconstructed bytes, so each row must be written left to right and top to bottom.
          int left = i >= step ? output[dst + i - step] : 0;
          int up = y > 0 ? output[above + i] : 0;
          int upperLeft = i >= step && y > 0 ? output[above + i - step] : 0;
          switch (filter) {
            case 0: output[dst + i] = (byte)x; break;
            case 1: output[dst + i] = (byte)(x + left); break;
            case 2: output[dst + i] = (byte)(x + up); break;
            // The average is floored before the byte wraps. With left 200 and up 101, the
            // predictor is 150.
            case 3: output[dst + i] = (byte)(x + ((left + up) / 2)); break;
            case 4:
              output[dst + i] = (byte)(x + Paeth(left, up, upperLeft));
              break;
            default:
              throw new InvalidDataException(string.Format(
                "Unknown PNG filter type {0} on row {1}.", filter, y));
          }
        }
      }
      return output;
    }

    private static int Paeth(int left, int above, int aboveLeft) {
      int predicted = left + above - aboveLeft;
      int pl = Math.Abs(predicted - left);
      int pu = Math.Abs(predicted - above);
      int pul = Math.Abs(predicted - aboveLeft);
      // On a tie, left wins, then above. This order must match the encoder or the pixels diverge.
      if (pl <= pu && pl <= pul) return left;
      return pu <= pul ? above : aboveLeft;
    }

    /// <summary>Converts the unfiltered scanlines into the four-bytes-per-
    /// pixel RGBA buffer callers work in, whatever the on-disk layout.
    /// </summary>
    private static byte[] ToRgba(byte[] lines, int width, int height,
        int stride, int bitDepth, int colourType, int samples,
        byte[] palette, byte[] paletteAlpha) {
      // Cannot overflow, since DecodeRgba rejected width * height * 4 above int.MaxValue.
      byte[] rgba = new byte[width * height * 4];
      // At 16 bits this is 65535, but Channel returns the high byte before maximum is used.
      int maximum = (1 << bitDepth) - 1;

      for (int y = 0; y < height; y++) {
        int row = y * stride;
        for (int x = 0; x < width; x++) {
          int target = (y * width + x) * 4;
          byte red, green, blue, alpha;

          if (colourType == 3) {
            // Palette: each pixel is an index into PLTE, and tRNS (where
            // present) gives an alpha per index rather than per pixel.
            int index = RawSample(lines, row, bitDepth, x);
            // A palette may have fewer than 256 entries, so each index is checked. A 4-entry
            // palette is 12 bytes, and index 4 would need 15.
            if ((index + 1) * 3 > palette.Length) {
              throw new InvalidDataException(string.Format(
                "PNG palette index {0} is outside the {1}-entry palette.",
                index, palette.Length / 3));
            }
            red = palette[index * 3];
            green = palette[index * 3 + 1];
            blue = palette[index * 3 + 2];
            // Indices beyond the end of tRNS are fully opaque.
            alpha = paletteAlpha != null && index < paletteAlpha.Length
              ? paletteAlpha[index] : (byte)255;
          } else {
            // This is a sample index, not a byte offset; Channel and RawSample convert it to a
            // byte or bit position.
            int sample = x * samples;
            switch (colourType) {
              case 0: {
                byte grey = Channel(lines, row, bitDepth, sample, maximum);
                red = grey; green = grey; blue = grey; alpha = 255;
                break;
              }
              case 4: {
                byte grey = Channel(lines, row, bitDepth, sample, maximum);
                red = grey; green = grey; blue = grey;
                alpha = Channel(lines, row, bitDepth, sample + 1, maximum);
                break;
              }
              case 2: {
                red = Channel(lines, row, bitDepth, sample, maximum);
                green = Channel(lines, row, bitDepth, sample + 1, maximum);
                blue = Channel(lines, row, bitDepth, sample + 2, maximum);
                alpha = 255;
                break;
              }
              // Only colour type 6 reaches here, since other types were rejected earlier.
              default: {
                red = Channel(lines, row, bitDepth, sample, maximum);
                green = Channel(lines, row, bitDepth, sample + 1, maximum);
                blue = Channel(lines, row, bitDepth, sample + 2, maximum);
                alpha = Channel(lines, row, bitDepth, sample + 3, maximum);
                break;
              }
            }
          }
          rgba[target] = red;
          rgba[target + 1] = green;
          rgba[target + 2] = blue;
          rgba[target + 3] = alpha;
        }
      }
      return rgba;
    }

    /// <summary>Reads one sample from a packed scanline, at 1, 2, 4, 8 or 16
    /// bits.</summary>
    private static int RawSample(byte[] lines, int row, int bitDepth,
        int index) {
      if (bitDepth == 8) return lines[row + index];

      // Sub-byte samples are packed most-significant-bits first, and each
      // row begins on a fresh byte boundary.
      int bitOffset = index * bitDepth;
      // At 2 bits, index 5 gives bitOffset 10: byte 1 of the row, with shift 8 - 2 - 2 = 4.
      int shift = 8 - bitDepth - (bitOffset % 8);
      int mask = (1 << bitDepth) - 1;
      return (lines[row + (bitOffset / 8)] >> shift) & mask;
    }

    /// <summary>Reads a sample as the 8-bit value every buffer is stored
    /// in.</summary>
    /// <decisions>16-bit samples are reduced to their high byte by taking
    /// the first of each pair; sub-byte samples are scaled up to the 0–255
    /// range rather than merely shifted, so a 1-bit white pixel becomes 255
    /// and not 1.</decisions>
    private static byte Channel(byte[] lines, int row, int bitDepth,
        int index, int maximum) {
      if (bitDepth == 8) return lines[row + index];
      // Samples are big-endian, so the first byte of each pair is the high byte.
      if (bitDepth == 16) return lines[row + index * 2];
      // At 2 bits, maximum is 3, so sample 2 becomes 2 * 255 / 3 = 170.
      return (byte)(RawSample(lines, row, bitDepth, index) * 255 / maximum);
    }

    private static uint ReadBigEndian(byte[] data, int offset) {
      return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) |
        ((uint)data[offset + 2] << 8) | data[offset + 3];
    }

    private static string ReadChunkType(byte[] data, int offset) {
      return new string(new[] {
        (char)data[offset], (char)data[offset + 1],
        (char)data[offset + 2], (char)data[offset + 3] });
    }

    private static byte[] Copy(byte[] data, int offset, int length) {
      byte[] result = new byte[length];
      Buffer.BlockCopy(data, offset, result, 0, length);
      return result;
    }
  }
}
