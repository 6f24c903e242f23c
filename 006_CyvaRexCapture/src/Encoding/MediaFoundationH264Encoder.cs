using Vortice.MediaFoundation;

namespace CyvaRex.Capture.Encoding;

/// <summary>
/// The key frame interval is counted in frames; at 30 fps the default of 300 is one every ten
/// seconds.
/// </summary>
public sealed record H264EncoderSettings(int Width, int Height, int FrameRate = 30, int BitrateKbps = 4000, int KeyFrameIntervalFrames = 300);

public sealed record EncodedFrame(byte[] Data, long SampleTime, bool IsKeyFrame, double EncodeMs);
