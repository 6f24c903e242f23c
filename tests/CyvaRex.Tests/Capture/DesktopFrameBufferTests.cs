/*
 * Tests what a DesktopFrameBuffer reader sees. The first read after a resize returns the whole
 * frame. Later reads return each written rectangle once, clipped to the frame, with the number of
 * frames merged and the latest timing. Size and cursor changes are each reported once. TryRead
 * copies what the callback receives into a Read record so it can be inspected after the read
 * returns.
 */
using CyvaRex.Capture;

namespace CyvaRex.Tests.Capture;

public class DesktopFrameBufferTests
{
    private sealed record Read(PixelRect[] Rects, bool SizeChanged, int Width, int Frames, FrameTiming Timing, CursorState Cursor, byte[] Pixels);

    private static Read? TryRead(IFrameReader reader)
    {
        Read? read = null;
        bool got = reader.TryRead((in FrameSnapshot f) =>
            read = new Read([.. f.ChangedRects], f.SizeChanged, f.Width, f.FramesSinceLastRead, f.Timing, f.Cursor, f.Pixels.ToArray()));
        // TryRead's return value must agree with whether the callback ran.
        Assert.Equal(got, read is not null);
        return read;
    }

    [Fact]
    public void Reader_gets_the_whole_frame_first_then_each_written_change_once()
    {
        var buffer = new DesktopFrameBuffer();
        buffer.Resize(8, 4);
        using var reader = buffer.CreateReader();
        Assert.Equal([PixelRect.FromSize(8, 4)], TryRead(reader)!.Rects);
        Assert.Null(TryRead(reader));

        var source = Enumerable.Repeat((byte)7, 8 * 4 * 4).ToArray();
        buffer.Write(source, 32, [new PixelRect(1, 1, 3, 2), new PixelRect(5, 0, 9, 1)], new FrameTiming(1, 2, 1));
        buffer.Write(source, 32, [new PixelRect(0, 3, 1, 4)], new FrameTiming(3, 4, 2));
        var read = TryRead(reader)!;

        // The rectangle from column 5 to 9 is clipped to the 8-pixel width, giving 5 to 8; the two
        // writes are merged into one read.
        Assert.Equal([new PixelRect(1, 1, 3, 2), new PixelRect(5, 0, 8, 1), new PixelRect(0, 3, 1, 4)], read.Rects);
        Assert.Equal(2, read.Frames);
        Assert.Equal(new FrameTiming(3, 4, 2), read.Timing);
        Assert.Equal(7, read.Pixels[(1 * 8 + 1) * 4]);
        // Pixel (0,1) lies outside every written rectangle, so it keeps its initial zero.
        Assert.Equal(0, read.Pixels[(1 * 8 + 0) * 4]);
        Assert.Null(TryRead(reader));
    }

    [Fact]
    public void Reader_is_told_of_a_size_change_and_of_a_cursor_change_once()
    {
        var buffer = new DesktopFrameBuffer();
        using var reader = buffer.CreateReader();
        buffer.Resize(6, 4);
        var sized = TryRead(reader)!;
        Assert.True(sized.SizeChanged);
        Assert.Equal(6, sized.Width);
        // A resize after the reader exists yields SizeChanged with no rectangles, unlike a reader
        // created after the resize, which gets the whole frame.
        Assert.Empty(sized.Rects);

        var cursor = new CursorState(true, 2, 3, null!, 1);
        buffer.UpdateCursor(cursor);
        var moved = TryRead(reader)!;
        Assert.False(moved.SizeChanged);
        Assert.Equal(cursor, moved.Cursor);
        // Posting the same cursor again leaves the reader nothing to read.
        buffer.UpdateCursor(cursor);
        Assert.Null(TryRead(reader));
    }
}
