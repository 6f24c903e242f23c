/*
 * Round-trips a value through LatencyMarker. Encode gives one bool per block, and FrameWith paints
 * each as a 4×4 white or black square in a row starting at (4,4). TryDecode must recover the
 * value, and must fail on a frame with no marker or with one block flipped.
 */
using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Tests.Capture;

public class LatencyMarkerTests
{
    /// <summary>
    /// The width leaves 4 pixels of margin on each side of the block row, and the height leaves 4
    /// above and below it.
    /// </summary>
    private const int Block = 4, Width = LatencyMarker.BlockCount * Block + 8, Height = 12;

    /// <summary>Draws the marker blocks into a black BGRA frame at (4, 4).</summary>
    private static byte[] FrameWith(bool[] blocks)
    {
        var frame = new byte[Width * Height * 4];
        for (int b = 0; b < blocks.Length; b++)
        {
            for (int y = 4; y < 4 + Block; y++)
            {
                for (int x = 4 + b * Block; x < 4 + (b + 1) * Block; x++)
                {
                    frame.AsSpan((y * Width + x) * 4, 3).Fill(blocks[b] ? (byte)255 : (byte)0);
                }
            }
        }
        return frame;
    }

    [Fact]
    public void Marker_written_into_a_frame_is_read_back()
    {
        var frame = FrameWith(LatencyMarker.Encode(0xDEADBEEF));

        Assert.True(LatencyMarker.TryDecode(frame, Width * 4, Width, Height, 4, 4, Block, out uint value));
        Assert.Equal(0xDEADBEEFu, value);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Marker_is_not_found_in_a_frame_without_it_or_with_a_flipped_bit(bool flipped)
    {
        var blocks = LatencyMarker.Encode(0x12345678);
        if (flipped)
        {
            blocks[10] = !blocks[10];
        }
        var frame = flipped ? FrameWith(blocks) : new byte[Width * Height * 4];

        Assert.False(LatencyMarker.TryDecode(frame, Width * 4, Width, Height, 4, 4, Block, out _));
    }
}
