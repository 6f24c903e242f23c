using System.Diagnostics;
using CyvaRex.Capture;
using CyvaRex.Capture.Encoding;
using CyvaRex.Client.Sessions.Input;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Host da sessão: captura o monitor, codifica em H.264 e envia para o viewer; recebe os
/// eventos de mouse, teclado e teclas especiais do viewer e os injeta pelo SendInput.
/// A codificação só prossegue enquanto há menos de <see cref="MaxFramesInFlight"/> frames
/// enviados e ainda não reconhecidos (controle de contrapressão na linha pela mensagem Ack).
/// </summary>
public sealed class HostSession : PeerSession
{
    /// <summary>Máximo de frames enviados e ainda não reconhecidos antes de descartar frames locais.</summary>
    private const int MaxFramesInFlight = 3;

    private readonly object _gate = new();
    private readonly RemoteInputController _input;
    private CaptureSession? _capture;
    private H264EncodePipeline? _pipeline;
    private long _sentSequence;
    private long _ackedSequence;
    private int _monitorIndex = -1;
    private int _bitrateKbps = 4000;
    private Timer? _watchdog;
    private int _lastShapeSent = -1;
    private bool _usingHardware;

    public HostSession(
        SessionCoordinator coordinator,
        SessionAuthorizedMessage authorization,
        SessionStateMachine state,
        DeviceIdentity identity,
        AuditRecorder audit,
        ILogger<HostSession> logger,
        long maxFileBytes)
        : base(coordinator, authorization, state, identity, audit, logger, maxFileBytes)
    {
        _input = new RemoteInputController(new WindowsInputInjector(), Permissions);
    }

    /// <summary>Indica se o viewer tem permissão de controle remoto.</summary>
    public bool CanControl => Permissions.IsGranted(Core.Permissions.SessionPermissions.Control);

    /// <summary>Nome do codificador H.264 em uso (hardware ou software).</summary>
    public string? EncoderName { get; private set; }

    /// <summary>Mensagem do estado da captura (ex.: detecção de tela protegida).</summary>
    public string? CaptureStatus => _capture?.StatusMessage;

    protected override async Task OnConnectedAsync(bool resumed)
    {
        // Without visualization permission, neither the monitor list nor video is sent.
        if (!Permissions.IsGranted(Core.Permissions.SessionPermissions.Visualization))
        {
            Logger.LogWarning("Sessão {SessionId} sem permissão de visualização: nada será capturado", SessionId);
            return;
        }

        var monitors = MonitorEnumerator.GetMonitors();
        await SendAsync(PeerMessageType.Monitors, PeerMessages.EncodeMonitors(monitors
            .Select((m, i) => new RemoteMonitorInfo(i, m.DeviceName, m.Bounds.Width, m.Bounds.Height, m.IsPrimary))
            .ToList())).ConfigureAwait(false);

        // A selection that is still valid is kept across a resumed connection. Otherwise the
        // primary monitor is chosen.
        if (_monitorIndex < 0 || _monitorIndex >= monitors.Count)
        {
            // FindIndex returns -1 when no monitor is primary, and Math.Max turns that into the
            // first monitor.
            _monitorIndex = Math.Max(0, monitors.ToList().FindIndex(m => m.IsPrimary));
        }

        StartCapture(monitors[_monitorIndex]);
    }

    protected override void OnDisconnected() => StopCapture();

    protected override void OnStopping() => StopCapture();

    protected override void OnPeerFrame(PeerFrame frame)
    {
        switch (frame.Type)
        {
            case PeerMessageType.Ack:
                var ack = PeerMessages.DecodeInt64(frame.Payload);
                // Acknowledgements only move forward, so a repeated or out-of-order Ack never
                // lowers the count and never lets extra frames through.
                if (ack > Interlocked.Read(ref _ackedSequence))
                {
                    Interlocked.Exchange(ref _ackedSequence, ack);
                }

                break;

            case PeerMessageType.KeyframeRequest:
                _pipeline?.RequestKeyFrame();
                break;

            case PeerMessageType.SetQuality:
                // The viewer's requested bitrate is limited to 250–50000 kbit/s before it reaches
                // the encoder.
                _bitrateKbps = Math.Clamp(PeerMessages.DecodeInt32(frame.Payload), 250, 50000);
                _pipeline?.SetBitrate(_bitrateKbps);
                Logger.LogInformation("Sessão {SessionId}: qualidade alterada para {Kbps} kbit/s", SessionId, _bitrateKbps);
                break;

            case PeerMessageType.SelectMonitor:
                var requested = PeerMessages.DecodeInt32(frame.Payload);
                var monitors = MonitorEnumerator.GetMonitors();
                // A monitor switch is accepted only for an existing index and only while
                // streaming. It restarts capture on that monitor.
                if (requested >= 0 && requested < monitors.Count && State.State == SessionState.Streaming)
                {
                    _monitorIndex = requested;
                    StopCapture();
                    StartCapture(monitors[requested]);
                }

                break;

            case PeerMessageType.MouseInput:
                _input.Apply(PeerMessages.DecodeMouse(frame.Payload));
                break;

            case PeerMessageType.KeyInput:
                _input.Apply(PeerMessages.DecodeKey(frame.Payload));
                break;

            case PeerMessageType.ReleaseInput:
                _input.ReleaseAll();
                break;

            case PeerMessageType.Ping:
                // The Pong echoes the viewer's timestamp together with the host's clock, so the
                // viewer can measure round-trip time.
                _ = SendAsync(PeerMessageType.Pong,
                    PeerMessages.EncodePong(PeerMessages.DecodeInt64(frame.Payload), PeerClock.NowMicros));
                break;
        }
    }

    private void StartCapture(CaptureMonitor monitor, bool forceSoftware = false)
    {
        lock (_gate)
        {
            // A start that arrives after the session began ending, or outside Streaming, is
            // ignored.
            if (IsEnding || State.State != SessionState.Streaming)
            {
                return;
            }

            var encoders = H264EncoderCatalog.GetEncoders();

            // Hardware encoder first, skipping the DX12-based ones; software otherwise.
            var encoder = forceSoftware
                ? null
                : encoders.FirstOrDefault(e => e.IsHardware && !e.Name.Contains("DX12", StringComparison.OrdinalIgnoreCase));
            encoder ??= encoders.FirstOrDefault(e => !e.IsHardware)
                        ?? throw new NotSupportedException("Nenhum codificador H.264 disponível neste Windows.");
            _usingHardware = encoder.IsHardware;
            EncoderName = encoder.Name;

            _capture = new CaptureSession(monitor);
            // Encoding runs only while fewer than three frames are unacknowledged. For example, 10
            // sent and 7 acked is 3 in flight, so encoding pauses until the next Ack.
            _pipeline = new H264EncodePipeline(_capture.FrameBuffer, encoder, 30, _bitrateKbps)
            {
                CanEncode = () => Interlocked.Read(ref _sentSequence) - Interlocked.Read(ref _ackedSequence) < MaxFramesInFlight,
            };
            // The in-flight count restarts at zero for the new pipeline. Frames from a stopped
            // pipeline may never be acknowledged, and without this reset they would block
            // CanEncode forever.
            Interlocked.Exchange(ref _ackedSequence, Interlocked.Read(ref _sentSequence));
            // Resetting to -1 makes the first cursor update after a (re)start always include the
            // shape.
            _lastShapeSent = -1;
            _pipeline.FrameEncoded += OnFrameEncoded;
            _pipeline.CursorChanged += OnCursorChanged;
            _capture.Start();
            _pipeline.Start();

            // Watchdog: detects an encoder failure and falls back to software.
            _watchdog = new Timer(_ => CheckEncoder(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            _input.Activate(monitor.Bounds);
            Logger.LogInformation("Sessão {SessionId}: capturando {Monitor} com {Encoder}",
                SessionId, monitor.DeviceName, encoder.Name);
        }
    }

    private void StopCapture()
    {
        lock (_gate)
        {
            var stopping = Stopwatch.GetTimestamp();
            // The watchdog is stopped first so no further encoder check starts while the pipeline
            // is being torn down.
            _watchdog?.Dispose();
            _watchdog = null;
            // Keys and buttons still held by the viewer are released so none stay pressed on the
            // host.
            var droppedInput = _input.Deactivate();
            if (droppedInput > 0)
            {
                Logger.LogInformation("Sessão {SessionId}: {Count} tecla(s)/botão(ões) soltos ao parar", SessionId, droppedInput);
            }

            _capture?.Dispose();
            _capture = null;
            if (_pipeline is not null)
            {
                // Handlers are detached before disposal so late frames or cursor events from this
                // pipeline do not reach the session.
                _pipeline.FrameEncoded -= OnFrameEncoded;
                _pipeline.CursorChanged -= OnCursorChanged;
                _pipeline.Dispose();
                _pipeline = null;
                Logger.LogInformation("Sessão {SessionId}: captura e codificação paradas em {Ms:0} ms",
                    SessionId, Stopwatch.GetElapsedTime(stopping).TotalMilliseconds);
            }
        }
    }

    private void OnFrameEncoded(EncodedVideo video)
    {
        if (IsEnding || State.State != SessionState.Streaming)
        {
            return;
        }

        // The sequence is taken before sending and is compared against the viewer's Ack. It
        // continues from the previous pipeline instead of restarting.
        var sequence = Interlocked.Increment(ref _sentSequence);
        // This converts QPC ticks to microseconds. For example, a frequency of 10,000,000 and
        // 25,000,000 ticks gives 2,500,000 µs.
        var captureMicros = (long)(video.CaptureQpc * (1_000_000.0 / Stopwatch.Frequency));
        var payload = PeerMessages.EncodeVideo(new VideoFrameMessage(
            sequence, captureMicros, video.Width, video.Height, video.Frame.IsKeyFrame, video.Frame.Data));
        // This blocks the encoder callback until the frame is handed to the transport, so frames
        // go out in the same order as their sequence numbers.
        SendAsync(PeerMessageType.VideoFrame, payload).GetAwaiter().GetResult();
    }

    private void OnCursorChanged(CursorState cursor)
    {
        if (IsEnding || State.State != SessionState.Streaming)
        {
            return;
        }

        CursorShapeData? shapeData = null;
        var shape = cursor.Shape;
        // Pixel data is attached only when the shape version changes. Other updates carry just
        // position, visibility and version.
        if (shape is not null && cursor.ShapeVersion != _lastShapeSent)
        {
            // Copia o formato do cursor antes de enviar.
            shapeData = new CursorShapeData((int)shape.Type, shape.Width, shape.Height, shape.Pitch,
                shape.HotSpotX, shape.HotSpotY, shape.Data.ToArray());
            _lastShapeSent = cursor.ShapeVersion;
        }

        SendAsync(PeerMessageType.CursorUpdate,
            PeerMessages.EncodeCursor(new CursorUpdateMessage(cursor.Visible, cursor.X, cursor.Y, cursor.ShapeVersion, shapeData)));
    }

    private void CheckEncoder()
    {
        var error = _pipeline?.GetStatistics().Error;
        if (error is null || IsEnding)
        {
            return;
        }

        Logger.LogWarning("Sessão {SessionId}: codificador {Encoder} falhou ({Error})", SessionId, EncoderName, error);
        var monitors = MonitorEnumerator.GetMonitors();
        // This is read before stopping so the fallback decision uses the encoder that actually
        // failed. A software encoder failure ends the session instead of retrying.
        var wasHardware = _usingHardware;
        StopCapture();
        // The monitor list may have changed since capture started, so the stored index is checked
        // again before reuse.
        if (wasHardware && _monitorIndex < monitors.Count)
        {
            StartCapture(monitors[_monitorIndex], forceSoftware: true);
        }
        else
        {
            FailAsync($"O codificador de vídeo falhou ({EncoderName})", new InvalidOperationException(error));
        }
    }
}
