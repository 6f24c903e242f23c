/*
 * Blends a pointer shape into a BGRA frame on the CPU, clipping it to the frame and returning the
 * rectangle it changed. Compose visits only the clipped pixels and maps each one back into the
 * shape by subtracting the cursor position. It then applies a rule for each shape type: AND/XOR
 * masks, alpha blending, or replace-or-XOR. The alpha of every touched pixel is set to opaque.
 */
namespace CyvaRex.Capture;

/// <summary>A most recently known mouse pointer state. Coordinates are relative to the source
/// monitor's top-left corner and can therefore be negative or outside the frame.</summary>
public readonly record struct CursorState(bool Visible, int X, int Y, CursorShape Shape, int ShapeVersion);

/// <summary>CPU compositor for cursor shapes not embedded in desktop frames.</summary>
public static class CursorCompositor
{
    /// <summary>Composes the shape onto a BGRA frame and returns the clipped touched rectangle.</summary>
    public static PixelRect Compose(Span<byte> destination, int stride, int width, int height,
        CursorShape shape, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(shape);

        // Clipping lets negative or off-frame positions draw only the overlapping part, so a 32x32
        // shape at (-5, 10) draws from column 0 to 27.
        var touched = (new PixelRect(x, y, x + shape.Width, y + shape.Height)).Intersect(PixelRect.FromSize(width, height));
        if (touched.IsEmpty) return default;
        var data = shape.Data.Span;

        for (int dy = touched.Top; dy < touched.Bottom; dy++)
        {
            int sy = dy - y;
            // Slicing width*4 bytes keeps writes within the visible pixels and off any row padding
            // beyond them.
            var row = destination.Slice(dy * stride, width * 4);
            for (int dx = touched.Left; dx < touched.Right; dx++)
            {
                int sx = dx - x;
                var pixel = row.Slice(dx * 4, 4);
                switch (shape.Type)
                {
                    case CursorShapeType.Monochrome:
                        // The monochrome data stores the AND rows first and the XOR rows after
                        // them, with one bit per pixel and the leftmost pixel in the high bit. For
                        // example, sx 10 reads byte 1 with bit 0x20.
                        byte bit = (byte)(0x80 >> (sx & 7));
                        bool and = (data[sy * shape.Pitch + (sx >> 3)] & bit) != 0;
                        bool xor = (data[(sy + shape.Height) * shape.Pitch + (sx >> 3)] & bit) != 0;
                        byte andMask = and ? (byte)0xFF : (byte)0, xorMask = xor ? (byte)0xFF : (byte)0;
                        // AND clear with XOR clear gives black, AND clear with XOR set gives
                        // white, AND set with XOR clear keeps the screen, and both set invert it.
                        pixel[0] = (byte)((pixel[0] & andMask) ^ xorMask);
                        pixel[1] = (byte)((pixel[1] & andMask) ^ xorMask);
                        pixel[2] = (byte)((pixel[2] & andMask) ^ xorMask);
                        pixel[3] = 0xFF;
                        break;
                    case CursorShapeType.Color:
                    {
                        var src = data.Slice(sy * shape.Pitch + sx * 4, 4);
                        byte alpha = src[3];
                        if (alpha == 0xFF) { pixel[0] = src[0]; pixel[1] = src[1]; pixel[2] = src[2]; }
                        else if (alpha != 0)
                        {
                            int inverse = 255 - alpha;
                            // The +127 rounds to nearest, so alpha 128 over black gives
                            // (255*128+127)/255 = 128. An alpha of 0 leaves the pixel untouched.
                            pixel[0] = (byte)((src[0] * alpha + pixel[0] * inverse + 127) / 255);
                            pixel[1] = (byte)((src[1] * alpha + pixel[1] * inverse + 127) / 255);
                            pixel[2] = (byte)((src[2] * alpha + pixel[2] * inverse + 127) / 255);
                        }
                        pixel[3] = 0xFF;
                        break;
                    }
                    case CursorShapeType.MaskedColor:
                    {
                        var src = data.Slice(sy * shape.Pitch + sx * 4, 4);
                        // An alpha byte of 0 copies the shape colour, while any other value XORs
                        // it with the screen.
                        if (src[3] == 0) { pixel[0] = src[0]; pixel[1] = src[1]; pixel[2] = src[2]; }
                        else
                        {
                            pixel[0] ^= src[0]; pixel[1] ^= src[1]; pixel[2] ^= src[2];
                        }
                        pixel[3] = 0xFF;
                        break;
                    }
                }
            }
        }
        return touched;
    }
}
