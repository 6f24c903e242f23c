using System.Diagnostics;
using System.Threading.Channels;
using CyvaRex.Capture;
using CyvaRex.Capture.Diagnostics;
using CyvaRex.Capture.Encoding;
using CyvaRex.Core.Audit;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Security.Identity;
using CyvaRex.Client.Sessions.Input;
using CyvaRex.Sharing;
using CyvaRex.Sharing.Input;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Client.Sessions;

/// <summary>Sessão do cliente: recebe e exibe a tela remota e solicita controle.</summary>
public sealed class ViewerSession : PeerSession
{
    private readonly Channel<VideoFrameMessage> _frames =
        Channel.CreateUnbounded<VideoFrameMessage>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// A single queue with one reader keeps mouse, keyboard and release messages in the order they
    /// were issued. Each is sent only after the previous send finishes.
    /// </summary>
    private readonly Channel<(PeerMessageType Type, byte[] Payload)> _input =
        Channel.CreateUnbounded<(PeerMessageType, byte[])>(new UnboundedChannelOptions { SingleReader = true });

    private volatile bool _controlEnabled = true;

    private Thread? _decoderThread;
    private Timer? _pingTimer;
    private readonly SampleSet _latency = new(2000);
    private readonly SampleSet _decodeMs = new(2000);
    private readonly RateMeter _fps = new(TimeSpan.FromSeconds(2));
    /// <summary>
    /// This lock also guards the statistics, clock and cursor fields, not only the image.
    /// </summary>
    private readonly object _imageGate = new();
    private long _bytesWindowStart = Stopwatch.GetTimestamp();
    private long _bytesWindow;
    private double _kbps;
    /// <summary>
    /// double.MaxValue means no pong has been received yet.
    /// </summary>
    private double _bestRttMicros = double.MaxValue;
    private long _clockOffsetMicros;
    private double _lastRttMs;
    private long _framesShown;
    private byte[]? _cleanImage;
    private int _imageWidth;
    private int _imageHeight;
    private long _imageSequence;
    private CursorShape? _cursorShape;
    private CursorUpdateMessage? _cursor;
    private Task? _inputPump;

    /// <summary>Desenha o cursor do computador remoto sobre a imagem recebida. Lê a cada
    /// quadro; pode mudar durante a visualização.</summary>
    public bool ShowRemoteCursor { get; set; } = true;

    public ViewerSession(ISessionSignaling coordinator,
        SessionAuthorizedMessage authorization, SessionStateMachine state,
        DeviceIdentity identity, AuditRecorder audit, ILogger<ViewerSession> logger,
        long maxFileBytes)
        : base(coordinator, authorization, state, identity, audit, logger, maxFileBytes)
    {
    }

    /// <summary>Recebeu uma nova imagem para exibir.</summary>
    public event EventHandler<RemoteImage>? ImageReady;

    /// <summary>Lista de monitores do computador remoto.</summary>
    public event EventHandler<IReadOnlyList<RemoteMonitorInfo>>? MonitorsReceived;

    /// <summary>O host revogou ou concedeu o controle.</summary>
    public event EventHandler? ControlChanged;

    /// <summary>Bloqueio do teclado e mouse do host mudou.</summary>
    public event EventHandler<RemoteInputBlock>? InputBlockChanged;

    /// <summary>Estado do bloqueio do host.</summary>
    public RemoteInputBlock InputBlock { get; private set; } = RemoteInputBlock.None;

    /// <summary>Verdadeiro quando o usuário remoto concedeu o direito de controlar.</summary>
    public bool ControlGranted => Permissions.IsGranted(SessionPermissions.ControlInput);

    /// <summary>Verdadeiro quando o usuário do cliente quer enviar o controle ao host. Liga
    /// por omissão; o toolbar do desenho pode desligar e ligar de volta.</summary>
    public bool ControlEnabled
    {
        get => _controlEnabled;
        set
        {
            if (_controlEnabled == value)
            {
                return;
            }

            _controlEnabled = value;
            if (!value)
            {
                // Soltar o que estiver pressionado no host evita que uma tecla fique colada
                // quando o controle é desligado no meio de uma combinação.
                ReleaseAllInput();
            }

            ControlChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Verdadeiro quando as teclas e botões digitados na janela viram controle
    /// real no host.</summary>
    public bool CanSendInput =>
        ControlGranted && ControlEnabled && State.State == SessionState.Connected;

    public void SendMouse(MouseInputMessage mouse)
    {
        if (CanSendInput)
        {
            _input.Writer.TryWrite((PeerMessageType.MouseInput, PeerMessages.EncodeMouse(mouse)));
        }
    }

    public void SendKey(KeyInputMessage key)
    {
        if (CanSendInput)
        {
            _input.Writer.TryWrite((PeerMessageType.KeyInput, PeerMessages.EncodeKey(key)));
        }
    }

    /// <summary>
    /// The pointer position is sent whenever the session is established, even without control.
    /// </summary>
    public void SendPointer(int x, int y, bool visible)
    {
        if (State.State == SessionState.Connected)
        {
            _input.Writer.TryWrite(
                (PeerMessageType.InputPointer, PeerMessages.EncodePointer(x, y, visible)));
        }
    }

    /// <summary>Solta, no host, tudo o que estiver pressionado do lado do cliente - evita
    /// que uma tecla fique presa se o controle for desligado no meio da combinação.</summary>
    public void ReleaseAllInput()
    {
        // This does not check CanSendInput, so it is still queued right after ControlEnabled turns
        // false.
        _input.Writer.TryWrite((PeerMessageType.ReleaseAllInput, Array.Empty<byte>()));
    }

    /// <summary>Envia uma combinação do catálogo: uma ação do sistema (Ctrl+Alt+Del e
    /// afins) vai como pedido de execução no host; atalhos de teclas comuns são expandidos
    /// em pressionamentos e soltamentos individuais, na ordem certa, para o host sempre ver
    /// a mesma sequência.</summary>
    public void SendShortcut(RemoteShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        // An unavailable shortcut is ignored silently.
        if (!shortcut.IsAvailable)
        {
            return;
        }

        if (shortcut.Special is { } special)
        {
            // System actions also require control, like ordinary keys.
            if (CanSendInput)
            {
                SendAsync(PeerMessageType.SpecialCommand,
                    PeerMessages.EncodeInt32((int)special));
            }

            return;
        }

        foreach (var (scanCode, extended) in shortcut.Keys)
        {
            SendKey(new KeyInputMessage(scanCode, extended, Down: true));
        }

        // Keys are released in reverse order. For Ctrl+Shift+Esc that is Esc, then Shift, then
        // Ctrl.
        for (var index = shortcut.Keys.Count - 1; index >= 0; index--)
        {
            SendKey(new KeyInputMessage(
                shortcut.Keys[index].ScanCode, shortcut.Keys[index].Extended, Down: false));
        }
    }

    /// <summary>Indicadores da visualização para o medidor.</summary>
    public ViewerStatistics GetStatistics()
    {
        lock (_imageGate)
        {
            var fps = _fps.RatePerSecond(Stopwatch.GetTimestamp());
            var kbps = _kbps;
            var latency = _latency.Summarize();
            var rtt = _lastRttMs;
            var decode = _decodeMs.Summarize();
            // Decode time is reported as the median of the kept samples.
            return new ViewerStatistics(fps, kbps, latency, rtt, decode.P50, _framesShown);
        }
    }

    /// <summary>Solicita ao host mudar a qualidade da decodificação.</summary>
    public Task SetQualityAsync(int kbps) =>
        SendAsync(PeerMessageType.QualityRequest, PeerMessages.EncodeInt32(kbps));

    /// <summary>Solicita ao host capturar outro monitor.</summary>
    public Task SelectMonitorAsync(int index) =>
        SendAsync(PeerMessageType.SelectMonitor, PeerMessages.EncodeInt32(index));

    /// <summary>Senha do acesso não supervisionado, entregue pelo chamador antes da sessão.
    /// Quando vazia, a sessão conecta sem autenticação e o host aproveita se o acesso
    /// permite sem senha.</summary>
    public string? UnattendedPassword { get; set; }

    /// <summary>Motivo do host recusar quando a senha não bate, para a janela mostrar em
    /// vez do aviso genérico de autenticação.</summary>
    public bool UnattendedRefused { get; private set; }

    protected override Task OnConnectedAsync(bool resumed)
    {
        // The password goes only on a fresh connection, never on a resume. It is cleared after the
        // first send.
        if (!resumed && IsUnattended && UnattendedPassword is { } password)
        {
            SendAsync(PeerMessageType.UnattendedAuth, PeerMessages.EncodeText(password));
            UnattendedPassword = null;
        }

        // OnConnectedAsync also runs on resume. The thread, pump and timer are created only once
        // per session.
        if (_decoderThread is null)
        {
            _decoderThread = new Thread(DecodeLoop)
            {
                IsBackground = true,
                Name = "Decodificação H.264",
            };
            _decoderThread.Start();
        }

        _inputPump ??= Task.Run(PumpInputAsync);

        _pingTimer ??= new Timer(_ =>
        {
            _ = SendAsync(PeerMessageType.Ping, PeerMessages.EncodeInt64(PeerClock.NowMicros));
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

        // After a resume, the host is asked for a key frame, since the decoder only restarts on
        // one.
        return resumed
            ? SendAsync(PeerMessageType.KeyFrameRequest, ReadOnlyMemory<byte>.Empty)
            : Task.CompletedTask;
    }

    protected override void OnDisconnected()
    {
    }

    protected override void OnStopping()
    {
        _pingTimer?.Dispose();
        _pingTimer = null;
        // Completing both channels ends DecodeLoop and PumpInputAsync.
        _frames.Writer.TryComplete();
        _input.Writer.TryComplete();
    }

    private async Task PumpInputAsync()
    {
        await foreach (var (type, payload) in _input.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            await SendAsync(type, payload).ConfigureAwait(false);
        }
    }

    protected override void OnPeerFrame(PeerFrame frame)
    {
        switch (frame.Type)
        {
            case PeerMessageType.VideoFrame:
                CountBytes(frame.Payload.Length);
                _frames.Writer.TryWrite(PeerMessages.DecodeVideo(frame.Payload));
                break;
            case PeerMessageType.CursorUpdate:
                OnCursor(PeerMessages.DecodeCursor(frame.Payload));
                break;
            case PeerMessageType.MonitorList:
                MonitorsReceived?.Invoke(this, PeerMessages.DecodeMonitors(frame.Payload));
                break;
            case PeerMessageType.PermissionsChanged:
                // O host só baixa permissões; nunca concede o que a sessão não tem.
                var removed = (SessionPermissions)PeerMessages.DecodeInt32(frame.Payload);
                var revoked = Permissions.Revoke(removed);
                // The event fires only when a permission was actually removed.
                if (revoked != SessionPermissions.None)
                {
                    Logger?.LogInformation(
                        "Sessão {SessionId}: usuário remoto revogou {Removed}", SessionId, removed);
                    ControlChanged?.Invoke(this, EventArgs.Empty);
                }

                break;
            case PeerMessageType.InputBlock:
                InputBlock = (RemoteInputBlock)PeerMessages.DecodeInt32(frame.Payload);
                InputBlockChanged?.Invoke(this, InputBlock);
                break;
            case PeerMessageType.UnattendedAuthResult:
                var result = (UnattendedAuthResult)PeerMessages.DecodeInt32(frame.Payload);
                // Any result other than Accepted counts as a refusal.
                UnattendedRefused = result != UnattendedAuthResult.Accepted;
                if (UnattendedRefused)
                {
                    // O detalhe segura a falha contra a mensagem genérica do socket, que
                    // chega logo depois de fechado pelo host.
                    SetFailureDetail(UnattendedAuthResultText.Describe(result));
                }

                break;
            case PeerMessageType.Pong:
                OnPong(PeerMessages.DecodePong(frame.Payload));
                break;
        }
    }

    private void DecodeLoop()
    {
        MediaFoundationH264Decoder? decoder = null;
        var image = Array.Empty<byte>();
        try
        {
            // This is a blocking wait on the dedicated thread. The loop ends when OnStopping
            // completes the writer.
            while (_frames.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
            {
                while (_frames.Reader.TryRead(out var frame))
                {
                    // Each key frame gets a fresh decoder, so decoding always restarts from a key
                    // frame.
                    if (frame.IsKeyFrame)
                    {
                        decoder?.Dispose();
                        decoder = new MediaFoundationH264Decoder();
                    }

                    // Until the first key frame arrives there is no decoder. Such frames are
                    // acknowledged without being decoded or shown.
                    if (decoder is null)
                    {
                        SendAsync(PeerMessageType.FrameAck,
                            PeerMessages.EncodeInt64(frame.Sequence));
                        continue;
                    }

                    var decodeStarted = Stopwatch.GetTimestamp();
                    foreach (var decoded in decoder.Decode(frame.Data, frame.Sequence))
                    {
                        // The stride is 4 bytes per BGRA pixel. For 1920×1080 that is 7,680 bytes
                        // per row and 8,294,400 in all. The buffer is reallocated only when that
                        // size changes.
                        var stride = decoded.Width * 4;
                        if (image.Length != stride * decoded.Height)
                        {
                            image = new byte[stride * decoded.Height];
                        }

                        Nv12Converter.ToBgra(decoded.Nv12, decoded.Width, decoded.Height, image, stride);
                        lock (_imageGate)
                        {
                            _decodeMs.Add(Qpc.ToMilliseconds(Stopwatch.GetTimestamp() - decodeStarted));
                            // The image buffer is reused by the next decoded frame, so the stored
                            // clean image must be its own copy.
                            _cleanImage = (byte[])image.Clone();
                            _imageWidth = decoded.Width;
                            _imageHeight = decoded.Height;
                            _imageSequence = frame.Sequence;
                        }

                        Publish(frame.CaptureMicros);
                    }

                    // The acknowledgement comes after every image produced from this frame has
                    // been published.
                    SendAsync(PeerMessageType.FrameAck,
                        PeerMessages.EncodeInt64(frame.Sequence));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception here ends decoding for the rest of the session and fails it.
            Logger?.LogError(ex, "Sessão {SessionId}: falha na decodificação", SessionId);
            FailAsync("Falha ao decodificar o vídeo", ex);
        }
        finally
        {
            decoder?.Dispose();
        }
    }

    /// <summary>Reaplica o cursor sobre a última imagem limpa, sem consumir decodificação de
    /// um quadro novo - usado pela janela quando ela alterna mostrar ou esconder o cursor
    /// entre quadros.</summary>
    public void RefreshCursorOverlay() => Publish(null);

    private void OnCursor(CursorUpdateMessage cursor)
    {
        lock (_imageGate)
        {
            if (cursor.Shape is { } shape)
            {
                _cursorShape = new CursorShape(
                    (CursorShapeType)shape.Type, shape.Width, shape.Height, shape.Pitch,
                    shape.HotSpotX, shape.HotSpotY, shape.Data);
            }

            _cursor = cursor;
        }

        // A imagem pode ser refeita sem decodificar um quadro novo.
        Publish(null);
    }

    private void Publish(long? captureMicros)
    {
        RemoteImage image;
        lock (_imageGate)
        {
            if (_cleanImage is null)
            {
                return;
            }

            // The cursor is drawn on a copy so the clean image stays cursor-free for later
            // redraws.
            var composed = (byte[])_cleanImage.Clone();
            if (ShowRemoteCursor &&
                _cursor is { Visible: true } cursor &&
                _cursorShape is { } shape)
            {
                CursorCompositor.Compose(composed, _imageWidth * 4, _imageWidth, _imageHeight,
                    shape, cursor.X, cursor.Y);
            }

            double? latency = null;
            // Before the first pong, _bestRttMicros is still double.MaxValue and there is no
            // offset, so the image carries no latency.
            if (captureMicros is { } captured && _bestRttMicros < double.MaxValue)
            {
                // The capture stamp is in host clock. Subtracting the offset moves it to the local
                // clock. For example, captured=5,900,000 with offset 5,000,000 and now=960,000
                // gives 60 ms.
                latency = (PeerClock.NowMicros - (captured - _clockOffsetMicros)) / 1000.0;
                // Only values between 0 and 10 s go into the statistics. An out-of-range value
                // still travels with the image.
                if (latency is > 0 and < 10_000)
                {
                    _latency.Add(latency.Value);
                }
            }

            if (captureMicros is not null)
            {
                // Só quadros de vídeo real contam; o recálculo do cursor não conta quadro.
                _framesShown++;
                _fps.Mark(Stopwatch.GetTimestamp());
            }

            image = new RemoteImage(_imageWidth, _imageHeight, composed, _imageSequence, latency);
        }

        // The event is raised outside the lock. It runs on the decoder thread for video, and on
        // the thread that delivered the frame for cursor updates.
        ImageReady?.Invoke(this, image);
    }

    private void OnPong((long Sent, long Answered) pong)
    {
        var rtt = PeerClock.NowMicros - pong.Sent;
        lock (_imageGate)
        {
            _lastRttMs = rtt / 1000.0;
            // O resultado com o menor tempo de viagem é o que tem menor erro de estimativa.
            if (rtt < _bestRttMicros)
            {
                _bestRttMicros = rtt;
                // The offset maps host time to local time, assuming the reply was stamped halfway
                // through the round trip. For example, Sent=1,000,000, rtt=40,000 and
                // Answered=5,020,000 give an offset of 5,000,000 µs.
                _clockOffsetMicros = pong.Answered - (pong.Sent + rtt / 2);
            }
        }
    }

    private void CountBytes(int bytes)
    {
        lock (_imageGate)
        {
            _bytesWindow += bytes;
            var elapsed = Stopwatch.GetElapsedTime(_bytesWindowStart).TotalSeconds;
            if (elapsed >= 1)
            {
                // For example, 250,000 bytes over 1.0 s gives 2,000 kbps. The rate is recomputed
                // only when a video frame arrives, so it keeps its last value when video stops.
                _kbps = _bytesWindow * 8 / 1000.0 / elapsed;
                _bytesWindow = 0;
                _bytesWindowStart = Stopwatch.GetTimestamp();
            }
        }
    }
}
