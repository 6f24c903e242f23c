using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Client.CaptureTest;

/// <summary>1 回の計測期間ぶんの計測結果。</summary>
public sealed record CaptureMeasurement(
    DateTimeOffset At,
    TimeSpan Duration,
    string Configuration,
    IReadOnlyList<CaptureWindowMeasurement> Windows,
    ProcessResourceUsage Process,
    string Machine);
