namespace CyvaRex.Capture.Encoding;

/// <summary>Quadro decodificado em NV12 compacto (plano Y seguido do plano UV).</summary>
public sealed record DecodedFrame(int Width, int Height, long SampleTime, byte[] Nv12);
