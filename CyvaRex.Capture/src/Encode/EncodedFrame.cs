namespace CyvaRex.Capture.Encode;

/// <summary>
/// Quadro H.264 como viaja até o visualizador: instante da captura em microssegundos do
/// Stopwatch, dimensões, se é quadro-chave e os bytes Annex B.
/// </summary>
public sealed record EncodedFrame(long CaptureMicros, int Width, int Height, bool IsKeyFrame, byte[] Data);
