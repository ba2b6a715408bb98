/*
 * Checks that FmPng.EncodeRgba and FmPngDecoder.DecodeRgba round-trip a 5 by 3 RGBA picture,
 * keeping its width, height and every byte.
 */
using FMPlugin.Contracts;

namespace Program.Tests.Contracts;

public class FmPngTests
{
    [Fact]
    public void An_encoded_picture_decodes_to_the_same_pixels()
    {
        const int width = 5, height = 3;
        var rgba = new byte[width * height * 4];
        // Fills the 60 bytes with i * 37 mod 251, so neighbouring bytes differ.
        for (var i = 0; i < rgba.Length; i++)
            rgba[i] = (byte)(i * 37 % 251);

        var decoded = FmPngDecoder.DecodeRgba(FmPng.EncodeRgba(rgba, width, height), out var decodedWidth, out var decodedHeight);

        Assert.Equal((width, height), (decodedWidth, decodedHeight));
        Assert.Equal(rgba, decoded);
    }
}
