/*
 * Checks CursorCompositor.Compose on a 4×4 BGRA frame with 16-byte rows whose pixels start as
 * B=10, G=20, R=30, A=0. Monochrome cursors apply their AND and XOR masks, and colour cursors
 * replace, keep or blend by alpha. Masked-colour cursors replace or XOR, and every draw is clipped
 * to the frame. Compose returns the touched area as a rectangle with exclusive right and bottom,
 * and each drawn pixel ends with alpha 255.
 */
using CyvaRex.Capture;

namespace CyvaRex.Tests.Capture;

public class CursorCompositorTests
{
    private static byte[] Frame()
    {
        // Alpha is left at zero so assertions can tell pixels the compositor wrote, which get
        // alpha 255, from untouched ones.
        var frame = new byte[4 * 4 * 4];
        for (int i = 0; i < frame.Length; i += 4)
        {
            frame[i] = 10;
            frame[i + 1] = 20;
            frame[i + 2] = 30;
        }
        return frame;
    }

    /// <summary>
    /// Byte offset of pixel (x, y) in the 4-pixel-wide frame is (y * 4 + x) * 4.
    /// </summary>
    private static byte[] Pixel(byte[] frame, int x, int y) => frame.AsSpan((y * 4 + x) * 4, 4).ToArray();

    [Fact]
    public void Monochrome_cursor_keeps_blackens_whitens_and_inverts_by_its_masks()
    {
        var frame = Frame();
        // AND rows then XOR rows, one byte each, leftmost pixel in the high bit:
        // (1,0) keep, (0,0) black / (0,1) white, (1,1) invert.
        var shape = new CursorShape(CursorShapeType.Monochrome, 2, 2, 1, 0, 0, [0x80, 0x40, 0x00, 0xC0]);

        // A 2×2 cursor drawn at (1,1) covers pixels (1,1) to (2,2), so the touched rectangle runs
        // from 1,1 to 3,3 exclusive.
        var touched = CursorCompositor.Compose(frame, 16, 4, 4, shape, 1, 1);

        Assert.Equal(new PixelRect(1, 1, 3, 3), touched);
        Assert.Equal(new byte[] { 10, 20, 30, 255 }, Pixel(frame, 1, 1));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(frame, 2, 1));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(frame, 1, 2));
        // Inversion XORs each colour byte with 255, so 10, 20, 30 become 245, 235, 225.
        Assert.Equal(new byte[] { 245, 235, 225, 255 }, Pixel(frame, 2, 2));
        Assert.Equal(new byte[] { 10, 20, 30, 0 }, Pixel(frame, 0, 0));
    }

    [Fact]
    public void Colour_cursor_replaces_keeps_or_blends_by_alpha()
    {
        var frame = Frame();
        var shape = new CursorShape(CursorShapeType.Color, 3, 1, 12, 0, 0,
            [1, 2, 3, 255, 9, 9, 9, 0, 255, 255, 255, 128]);

        CursorCompositor.Compose(frame, 16, 4, 4, shape, 0, 0);

        Assert.Equal(new byte[] { 1, 2, 3, 255 }, Pixel(frame, 0, 0));
        Assert.Equal(new byte[] { 10, 20, 30, 255 }, Pixel(frame, 1, 0));
        // Half-alpha white over 10, 20, 30 matches source·128/255 + destination·127/255 rounded:
        // for blue, 128 + 4.98 gives 133.
        Assert.Equal(new byte[] { 133, 138, 143, 255 }, Pixel(frame, 2, 0));
    }

    [Fact]
    public void Masked_cursor_replaces_where_mask_is_zero_and_xors_elsewhere()
    {
        var frame = Frame();
        var shape = new CursorShape(CursorShapeType.MaskedColor, 2, 1, 8, 0, 0, [1, 2, 3, 0, 0xFF, 0x0F, 0, 0xFF]);

        CursorCompositor.Compose(frame, 16, 4, 4, shape, 2, 3);

        Assert.Equal(new byte[] { 1, 2, 3, 255 }, Pixel(frame, 2, 3));
        // Where the mask bytes are nonzero the cursor colour is XORed in: blue and green flip by
        // 0xFF and 0x0F, and red is unchanged by XOR with 0.
        Assert.Equal(new byte[] { 10 ^ 0xFF, 20 ^ 0x0F, 30, 255 }, Pixel(frame, 3, 3));
    }

    /// <summary>
    /// At (-1,-1) only the cursor's bottom-right pixel lands, on (0,0). At (3,2) only its left
    /// column fits, in column 3, rows 2 to 3. At (4,0) it lies wholly right of the frame, so the
    /// result is empty.
    /// </summary>
    [Theory]
    [InlineData(-1, -1, 0, 0, 1, 1)]
    [InlineData(3, 2, 3, 2, 4, 4)]
    [InlineData(4, 0, 0, 0, 0, 0)]
    public void Cursor_is_clipped_at_the_frame_edges(int x, int y, int left, int top, int right, int bottom)
    {
        var frame = Frame();
        var white = Enumerable.Repeat((byte)255, 2 * 2 * 4).ToArray();
        var shape = new CursorShape(CursorShapeType.Color, 2, 2, 8, 0, 0, white);

        var touched = CursorCompositor.Compose(frame, 16, 4, 4, shape, x, y);

        Assert.Equal(new PixelRect(left, top, right, bottom), touched);
        // Counting pixels whose blue is 255 confirms that exactly the touched area was painted
        // white and nothing outside it.
        Assert.Equal(touched.IsEmpty ? 0 : touched.Width * touched.Height, Enumerable.Range(0, 16).Count(i => frame[i * 4] == 255));
    }
}
