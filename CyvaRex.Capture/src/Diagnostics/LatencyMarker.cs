using System;

namespace CyvaRex.Capture.Diagnostics;

/// <summary>
/// Codigo de barras horizontal desenhado no canto do stream: carimba o instante da captura
/// direto no pixel, para o cliente calcular a latencia ponta a ponta mesmo apos H.264 e WAN.
/// Formato: 1 barra de inicio + 1 de separacao + 32 de dados + 1 de paridade = 35 blocos.
/// </summary>
public static class LatencyMarker
{
    public const int DataBits = 32;
    public const int BlockCount = 35;

    /// <summary>Codifica o valor (bits mais significativos primeiro). Preto = 0, branco = 1.</summary>
    public static bool[] Encode(uint value)
    {
        var blocks = new bool[BlockCount];
        blocks[0] = true; // inicio (branco)
        blocks[1] = false; // separador (preto)
        int ones = 0;
        for (int i = 0; i < DataBits; i++)
        {
            bool bit = ((value >> (DataBits - 1 - i)) & 1u) != 0u;
            blocks[2 + i] = bit;
            ones += bit ? 1 : 0;
        }
        // Makes the total number of 1s across data and parity even, which TryDecode checks.
        blocks[BlockCount - 1] = (ones & 1) != 0; // paridade: faz o total de 1s ser par
        return blocks;
    }

    /// <summary>
    /// Le o centro de cada bloco da faixa que comeca em (originX, originY) no BGRA. false = barra nao reconhecida
    /// (fora do quadro ou corrompida pela captura).
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> bgra, int stride, int width, int height, int originX, int originY, int blockSize, out uint value)
    {
        value = 0;
        // The blockSize/2 centre sample needs at least 2 pixels per block; the whole strip must
        // fit in the frame.
        if (blockSize < 2 || originX < 0 || originY < 0 || originX + BlockCount * blockSize > width || originY + blockSize > height)
        {
            return false;
        }
        int y = originY + blockSize / 2;
        int ones = 0;
        for (int b = 0; b < BlockCount; b++)
        {
            int x = originX + b * blockSize + blockSize / 2;
            int offset = y * stride + x * 4;
            // Approximate luma (B + 2G + R)/4, thresholded at mid grey so that compression noise
            // does not flip bits.
            int luma = (bgra[offset] + bgra[offset + 1] * 2 + bgra[offset + 2]) / 4;
            bool bit = luma >= 128;
            if (b == 0 && !bit)
            {
                return false; // sem barra de inicio: nada a decodificar
            }
            if (b == 1 && bit)
            {
                return false; // barra de separacao invalida
            }
            if (b >= 2 && b < 2 + DataBits)
            {
                value = (value << 1) | (bit ? 1u : 0u);
                ones += bit ? 1 : 0;
            }
            else if (b == BlockCount - 1 && bit != ((ones & 1) != 0))
            {
                return false; // paridade errada: bloco ruidoso, descarta a amostra
            }
        }
        return true;
    }

    /// <summary>Diferenca circular de 32 bits entre ticks e marca (robusta ao wraparound dos 32 bits).</summary>
    public static long ElapsedTicks(long nowTimestamp, uint marker) => unchecked((uint)nowTimestamp - marker);
}
