using CyvaRex.Capture;
using CyvaRex.Capture.Encoding;

namespace CyvaRex.Client.CaptureTest;

/// <summary>
/// 評価対象 1 表示の計測結果（キャプチャ・表示・エンコードの統計の組）。
/// </summary>
public sealed record CaptureWindowMeasurement(
    CaptureMonitor Monitor,
    string Backend,
    string Generator,
    CaptureStatistics Capture,
    DisplayStatistics Display,
    EncodeStatistics? Encode);
