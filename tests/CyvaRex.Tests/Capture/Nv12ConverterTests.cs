/*
 * Checks Nv12Converter on an 8×4 BGRA image. A full conversion to NV12 and back stays within ±3
 * per byte. A partial conversion writes only the region around the changed rectangle widened to
 * 2×2 blocks, leaving every other output byte untouched. The NV12 buffer here holds 32 luma bytes
 * followed by two chroma rows of 8 interleaved bytes.
 */
using CyvaRex.Capture;
using CyvaRex.Capture.Encoding;

namespace CyvaRex.Tests.Capture;

public class Nv12ConverterTests
{
    /// <summary>8×4 BGRA image of 2×2 blocks, each of one colour, so chroma subsampling loses nothing.</summary>
    private static byte[] Blocks(params (byte B, byte G, byte R)[] colours)
    {
        var image = new byte[8 * 4 * 4];
        for (int y = 0; y < 4; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                // Picks the colour of the block: two block rows of four, each block covering 2×2
                // pixels.
                var c = colours[(y / 2) * 4 + x / 2];
                image[(y * 8 + x) * 4] = c.B;
                image[(y * 8 + x) * 4 + 1] = c.G;
                image[(y * 8 + x) * 4 + 2] = c.R;
                image[(y * 8 + x) * 4 + 3] = 255;
            }
        }
        return image;
    }

    [Fact]
    public void Converted_to_nv12_and_back_keeps_colours_within_rounding()
    {
        var image = Blocks((0, 0, 255), (0, 255, 0), (255, 0, 0), (255, 255, 255),
            (0, 0, 0), (128, 128, 128), (40, 90, 200), (220, 30, 120));
        var nv12 = new byte[Nv12Converter.BufferSize(8, 4)];
        var back = new byte[image.Length];

        Nv12Converter.ConvertFull(image, 32, nv12, 8, 4);
        Nv12Converter.ToBgra(nv12, 8, 4, back, 32);

        for (int i = 0; i < image.Length; i++)
        {
            Assert.InRange(back[i] - image[i], -3, 3);
        }
    }

    [Fact]
    public void Only_the_changed_rectangle_widened_to_whole_2x2_blocks_is_converted()
    {
        var image = Blocks((0, 0, 255), (0, 255, 0), (255, 0, 0), (255, 255, 255),
            (0, 0, 0), (128, 128, 128), (40, 90, 200), (220, 30, 120));
        var full = new byte[Nv12Converter.BufferSize(8, 4)];
        Nv12Converter.ConvertFull(image, 32, full, 8, 4);
        var partial = new byte[full.Length];
        // Pre-filling with 0xAA marks every byte the partial conversion must leave alone.
        Array.Fill(partial, (byte)0xAA);

        // Columns 3..4 of row 1 widen to columns 2..5 of rows 0..1.
        Nv12Converter.Convert(image, 32, partial, 8, 4, new PixelRect(3, 1, 5, 2));

        for (int i = 0; i < full.Length; i++)
        {
            // Luma of rows 0..1 and the first chroma row, each over columns 2..5.
            bool inside = i < 32 ? i / 8 < 2 && i % 8 is >= 2 and < 6 : (i - 32) / 8 == 0 && (i - 32) % 8 is >= 2 and < 6;
            Assert.Equal(inside ? full[i] : (byte)0xAA, partial[i]);
        }
    }
}
