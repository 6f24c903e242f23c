using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// A snapshot of the session's figures.
/// </summary>
public sealed record ViewerStatistics(
    double Fps,
    double KilobitsPerSecond,
    SampleSummary LatencyMs,
    double RttMs,
    double DecodeMs,
    long Frames);
