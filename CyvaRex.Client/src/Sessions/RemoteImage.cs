namespace CyvaRex.Client.Sessions;

/// <summary>Um imagem remota, em BGRA 32 bits.</summary>
public sealed record RemoteImage(int Width, int Height, byte[] Bgra, long Sequence, double? LatencyMs);
