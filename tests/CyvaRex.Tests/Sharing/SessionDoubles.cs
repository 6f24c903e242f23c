/*
 * Doubles for the sharing session. NoSignaling accepts every server certificate, ignores end
 * notices and never grants a rejoin. FakeHostMedia stands in for the host screen with two fixed
 * monitors. Tests push frames with Emit and await the TaskCompletionSources it completes when the
 * session starts capture, restarts it, sets the bitrate or releases input.
 */
using System.Net.Security;
using CyvaRex.Capture;
using CyvaRex.Capture.Encode;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Sharing;
using CyvaRex.Transport;

namespace CyvaRex.Tests.Sharing;

/// <summary>Sinalização que só encerra: a retomada nunca é concedida.</summary>
internal sealed class NoSignaling : ISessionSignaling
{
    /// <summary>
    /// Returns true for every certificate, whatever the policy errors are.
    /// </summary>
    public RemoteCertificateValidationCallback CertificatePolicy { get; } = (_, _, _, _) => true;
    public Task NotifyEndedAsync(string sessionId, SessionEndReason reason) => Task.CompletedTask;
    /// <summary>
    /// A null authorization means the rejoin was refused, so a session that loses its link can only
    /// end.
    /// </summary>
    public Task<SessionAuthorizedMessage?> RejoinAsync(string sessionId, TimeSpan timeout) => Task.FromResult<SessionAuthorizedMessage?>(null);
    public void RefreshSignaling() { }
}

/// <summary>Dublê da tela do host (o DXGI não roda aqui): dois monitores, frames emitidos pelo teste, o que o viewer pediu registrado.</summary>
internal sealed class FakeHostMedia : IHostMedia
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's awaiting code from running inline on
    /// whatever thread calls StartCapture, SetBitrate or ReleaseAll.
    /// </summary>
    public readonly TaskCompletionSource<Func<bool>> Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<int> Restarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<int> Bitrate = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource Released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Incremented with Interlocked so counts from concurrent Apply calls are not lost.
    /// </summary>
    public int Applied;

    public event Action<EncodedFrame>? FrameEncoded;
    /// <summary>
    /// The empty accessors discard subscriptions, so these events never fire.
    /// </summary>
    public event Action<CursorUpdateMessage>? CursorChanged { add { } remove { } }
    public event Action<int>? InputBlockChanged { add { } remove { } }
    public event Action<string>? Failed { add { } remove { } }

    public string EncoderName => "falso";
    public string StatusMessage => string.Empty;
    public PixelRect CaptureBounds => PixelRect.FromSize(1920, 1080);

    /// <summary>
    /// Only frame number 1 is marked as a key frame. Every frame carries the same four bytes.
    /// </summary>
    public void Emit(int n) => FrameEncoded?.Invoke(new EncodedFrame(n, 1920, 1080, n == 1, [0, 0, 0, 1]));

    public IReadOnlyList<RemoteMonitorInfo> GetMonitors() =>
        [new RemoteMonitorInfo(0, @"\\.\DISPLAY1", 1920, 1080, true), new RemoteMonitorInfo(1, @"\\.\DISPLAY2", 1280, 1024, false)];

    public void StartCapture(int monitorIndex, int bitrateKbps, Func<bool> canEncode)
    {
        // The first call completes Started with the session's canEncode gate. Any later call
        // completes Restarted with the monitor index, and only the first such restart is recorded.
        if (!Started.TrySetResult(canEncode)) Restarted.TrySetResult(monitorIndex);
    }

    public int StopCapture() => 0;
    public void SetBitrate(int kbps) => Bitrate.TrySetResult(kbps);
    public void RequestKeyFrame() { }
    public void Apply(MouseInputMessage mouse) => Interlocked.Increment(ref Applied);
    public void Apply(KeyInputMessage key) => Interlocked.Increment(ref Applied);
    /// <summary>
    /// Signals that release happened and reports zero inputs released.
    /// </summary>
    public int ReleaseAll() { Released.TrySetResult(); return 0; }
    public bool Perform(RemoteSpecialAction action) => true;
    public void Dispose() { }
}
