using System;
using System.Threading.Tasks;

namespace CyvaRex.Capture.Encoding;

/// <summary>
/// BGRA (como DXGI entrega, B G R bytes) → NV12 no espaço BT.709, janela a janela: só converte a
/// região suja (quadros parados viram ~zero trabalho da CPU).
/// </summary>
public static class Nv12Converter
{
    /// <summary>
    /// Y plane plus interleaved UV at half height, e.g. 1920x1080 gives 2,073,600 + 1,036,800 =
    /// 3,110,400 bytes.
    /// </summary>
    public static int BufferSize(int width, int height) => checked(width * height + width * (height / 2));

    /// <param name="bgraStride">bytes por linha do origem.</param>
    /// <param name="region">janela suja; é alinhada a pares e recortada ao quadro (a conversão amostra 2x2).</param>
    public static void Convert(ReadOnlySpan<byte> bgra, int bgraStride, Span<byte> nv12, int width, int height, PixelRect region)
    {
        if ((width & 1) != 0 || (height & 1) != 0) throw new ArgumentException("NV12 exige largura e altura pares.");
        if (nv12.Length < BufferSize(width, height)) throw new ArgumentException("Buffer NV12 pequeno demais.", nameof(nv12));

        // Widens the region outward to even edges, e.g. 3..7 becomes 2..8, because each step
        // writes a whole 2x2 block.
        var clipped = new PixelRect(region.Left & ~1, region.Top & ~1, (region.Right + 1) & ~1, (region.Bottom + 1) & ~1)
            .Intersect(PixelRect.FromSize(width, height));
        if (clipped.IsEmpty) return;

        var uvPlane = nv12.Slice(width * height, nv12.Length - width * height);

        for (int y = clipped.Top; y < clipped.Bottom; y += 2)
        {
            var row0 = bgra.Slice(y * bgraStride, width * 4);
            var row1 = bgra.Slice((y + 1) * bgraStride, width * 4);
            var lumaRow0 = nv12.Slice(y * width, width);
            var lumaRow1 = nv12.Slice((y + 1) * width, width);
            // UV rows are interleaved pairs, so one chroma row is width bytes and covers two luma
            // rows.
            var chroma = uvPlane.Slice((y / 2) * width, width);

            for (int x = clipped.Left; x < clipped.Right; x += 2)
            {
                // Byte offsets 0, 1 and 2 within each pixel are B, G and R; alpha is ignored.
                int o = x * 4;
                int b0 = row0[o], g0 = row0[o + 1], r0 = row0[o + 2];
                int b1 = row0[o + 4], g1 = row0[o + 5], r1 = row0[o + 6];
                int b2 = row1[o], g2 = row1[o + 1], r2 = row1[o + 2];
                int b3 = row1[o + 4], g3 = row1[o + 5], r3 = row1[o + 6];

                lumaRow0[x] = Luma(r0, g0, b0);
                lumaRow0[x + 1] = Luma(r1, g1, b1);
                lumaRow1[x] = Luma(r2, g2, b2);
                lumaRow1[x + 1] = Luma(r3, g3, b3);

                int rSum = r0 + r1 + r2 + r3;
                int gSum = g0 + g1 + g2 + g3;
                int bSum = b0 + b1 + b2 + b3;
                // BT.709 faixa limitada, ponto fixo: soma dos 4 pixels >> 10 (média 2x2 com escala 1/256).
                byte u = (byte)(((-26 * rSum - 86 * gSum + 112 * bSum + 512) >> 10) + 128);
                byte v = (byte)(((112 * rSum - 102 * gSum - 10 * bSum + 512) >> 10) + 128);
                chroma[x] = u;
                chroma[x + 1] = v;
            }
        }
    }

    public static void ConvertFull(ReadOnlySpan<byte> bgra, int bgraStride, Span<byte> nv12, int width, int height) =>
        Convert(bgra, bgraStride, nv12, width, height, PixelRect.FromSize(width, height));

    /// <summary>NV12 → BGRA (o inverso de <see cref="Convert"/>) para desenhar o stream na janela do cliente.</summary>
    public static void ToBgra(byte[] nv12, int width, int height, byte[] bgra, int bgraStride)
    {
        ArgumentNullException.ThrowIfNull(nv12);
        ArgumentNullException.ThrowIfNull(bgra);
        if (nv12.Length < BufferSize(width, height) || bgra.Length < bgraStride * height)
            throw new ArgumentException("Buffers pequenos demais.");

        int uvOffset = width * height;
        // Each pair of luma rows shares one chroma row and writes only its own output rows, so the
        // pairs run in parallel without overlap.
        Parallel.For(0, height / 2, pair =>
        {
            int chromaRow = uvOffset + pair * width;
            for (int rowInPair = 0; rowInPair < 2; rowInPair++)
            {
                int y = pair * 2 + rowInPair;
                int lumaRow = y * width;
                int outRow = y * bgraStride;
                for (int x = 0; x < width; x++)
                {
                    int c = 298 * (nv12[lumaRow + x] - 16);
                    // x & ~1 points to the U byte of the pair; V follows at +1.
                    int chromaIndex = chromaRow + (x & ~1);
                    int d = nv12[chromaIndex] - 128;
                    int e = nv12[chromaIndex + 1] - 128;
                    int o = outRow + x * 4;
                    // The 298/256 scale expands the 16..235 range back to 0..255; Clamp catches
                    // overshoot from rounding.
                    bgra[o] = Clamp((c + 541 * d + 128) >> 8);
                    bgra[o + 1] = Clamp((c - 55 * d - 136 * e + 128) >> 8);
                    bgra[o + 2] = Clamp((c + 459 * e + 128) >> 8);
                    bgra[o + 3] = 255;
                }
            }
        });
    }

    /// <summary>Satura o valor na faixa 0..255.</summary>
    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : (v > 255 ? 255 : v));

    /// <summary>Y = 0.2126R + 0.7152G + 0.0722B, em ponto fixo, com a faixa limitada de vídeo (16-235).</summary>
    private static byte Luma(int r, int g, int b) => (byte)(((47 * r + 157 * g + 16 * b + 128) >> 8) + 16);
}
