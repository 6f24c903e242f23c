namespace CyvaRex.Client.Sessions;

/// <summary>
/// One decoded frame, ready to show.
/// </summary>
/// <param name="Width">The frame's width in pixels.</param>
/// <param name="Height">The frame's height in pixels.</param>
/// <param name="Bgra">Four bytes per pixel.</param>
/// <param name="Sequence">The capture sequence number.</param>
/// <param name="LatencyMs">How long the frame took from capture to the picture being handed over, if known.</param>
public sealed record RemoteImage(int Width, int Height, byte[] Bgra, long Sequence, double? LatencyMs);
