using CyvaRex.Capture;
using CyvaRex.Capture.Encode;
using CyvaRex.Sharing.Input;
using CyvaRex.Transport;

namespace CyvaRex.Sharing;

/// <summary>
/// A parte do processo do cliente que captura, codifica e aplica entradas remotas.
/// Em modo de service fica em um processo próprio, abaixo de Session 0.
/// </summary>
public interface IHostMedia : IDisposable
{
    event Action<EncodedFrame> FrameEncoded;
    event Action<CursorUpdateMessage> CursorChanged;
    event Action<int> InputBlockChanged;
    event Action<string> Failed;

    /// <summary>
    /// These three members carry the same data as HelperStatus, with its edges as a PixelRect.
    /// </summary>
    string EncoderName { get; }
    string StatusMessage { get; }
    PixelRect CaptureBounds { get; }

    IReadOnlyList<RemoteMonitorInfo> GetMonitors();
    void StartCapture(int monitorIndex, int bitrateKbps, Func<bool> canEncode);
    int StopCapture();
    void SetBitrate(int kbps);
    void RequestKeyFrame();
    void Apply(MouseInputMessage mouse);
    void Apply(KeyInputMessage key);
    int ReleaseAll();
    bool Perform(RemoteSpecialAction action);
}
