using CyvaRex.Capture.Encode;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Sharing;

/// <summary>
/// Host da sessão: captura o monitor, codifica em H.264 e envia para o viewer; recebe os
/// eventos de mouse, teclado e teclas especiais do viewer e os aplica pela mídia do host
/// (no próprio processo ou no auxiliar do serviço).
/// A codificação só prossegue enquanto há menos de <see cref="MaxFramesInFlight"/> frames
/// enviados e ainda não reconhecidos (controle de contrapressão na linha pela mensagem Ack).
/// </summary>
public sealed class HostSession : PeerSession
{
    /// <summary>Máximo de frames enviados e ainda não reconhecidos antes de descartar frames locais.</summary>
    private const int MaxFramesInFlight = 3;

    /// <summary>Quanto o host espera a senha do acesso não supervisionado antes de recusar.</summary>
    private static readonly TimeSpan UnattendedPasswordTimeout = TimeSpan.FromSeconds(15);

    private readonly object _gate = new();
    private readonly IHostMedia _media;
    private readonly SessionAuthorizedMessage _authorization;
    private readonly Func<SessionAuthorizedMessage, string, Task<UnattendedAuthResult>>? _verifyUnattended;
    private readonly TaskCompletionSource<string> _unattendedPassword = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _unattendedAccepted;
    private long _sentSequence;
    private long _ackedSequence;
    private int _monitorIndex = -1;
    private int _bitrateKbps = 4000;

    public HostSession(
        ISessionSignaling signaling,
        SessionAuthorizedMessage authorization,
        SessionStateMachine state,
        DeviceIdentity identity,
        AuditRecorder audit,
        ILogger<HostSession> logger,
        long maxFileBytes,
        Func<SessionPermissionSet, IHostMedia> mediaFactory,
        Func<SessionAuthorizedMessage, string, Task<UnattendedAuthResult>>? verifyUnattended = null)
        : base(signaling, authorization, state, identity, audit, logger, maxFileBytes)
    {
        _authorization = authorization;
        _verifyUnattended = verifyUnattended;
        _media = mediaFactory(Permissions);
        _media.FrameEncoded += OnFrameEncoded;
        _media.CursorChanged += OnCursorChanged;
        _media.InputBlockChanged += block => _ = SendAsync(PeerMessageType.InputBlock, PeerMessages.EncodeInt32(block));
        _media.Failed += reason => _ = FailAsync("O codificador de vídeo falhou", new InvalidOperationException(reason));
    }

    /// <summary>O ponteiro do apresentador (viewer) sobre a tela deste computador.</summary>
    public event EventHandler<(int X, int Y, bool Visible)>? PresenterPointerChanged;

    /// <summary>Indica se o viewer tem permissão de controle remoto.</summary>
    public bool CanControl => Permissions.IsGranted(SessionPermissions.ControlInput);

    /// <summary>Nome do codificador H.264 em uso (hardware ou software).</summary>
    public string? EncoderName => _media.EncoderName;

    /// <summary>Mensagem do estado da captura (ex.: detecção de tela protegida).</summary>
    public string? CaptureStatus => _media.StatusMessage;

    protected override async Task OnConnectedAsync(bool resumed)
    {
        // O acesso não supervisionado só mostra a tela depois de a senha do viewer ser aceita.
        if (IsUnattended && !_unattendedAccepted && !await VerifyUnattendedAsync().ConfigureAwait(false))
        {
            return;
        }

        // Without visualization permission, neither the monitor list nor video is sent.
        if (!Permissions.IsGranted(SessionPermissions.ViewScreen))
        {
            Logger?.LogWarning("Sessão {SessionId} sem permissão de visualização: nada será capturado", SessionId);
            return;
        }

        var monitors = _media.GetMonitors();
        await SendAsync(PeerMessageType.MonitorList, PeerMessages.EncodeMonitors(monitors)).ConfigureAwait(false);

        // A selection that is still valid is kept across a resumed connection. Otherwise the
        // primary monitor is chosen.
        if (_monitorIndex < 0 || _monitorIndex >= monitors.Count)
        {
            // FindIndex returns -1 when no monitor is primary, and Math.Max turns that into the
            // first monitor.
            _monitorIndex = Math.Max(0, monitors.ToList().FindIndex(m => m.IsPrimary));
        }

        StartCapture();
    }

    /// <summary>No acesso não supervisionado, o viewer só age depois de a senha ser aceita.</summary>
    protected override bool IsPeerAdmitted => !IsUnattended || _unattendedAccepted;

    protected override void OnDisconnected() => StopCapture();

    protected override void OnStopping()
    {
        StopCapture();
        _media.Dispose();
    }

    protected override void OnPeerFrame(PeerFrame frame)
    {
        // Antes da senha aceita, só a própria senha e o que a ligação precisa (Ack e Ping).
        if (!IsPeerAdmitted && frame.Type is not (PeerMessageType.UnattendedAuth or PeerMessageType.FrameAck or PeerMessageType.Ping))
        {
            return;
        }

        switch (frame.Type)
        {
            case PeerMessageType.UnattendedAuth:
                _unattendedPassword.TrySetResult(PeerMessages.DecodeText(frame.Payload));
                break;

            case PeerMessageType.FrameAck:
                var ack = PeerMessages.DecodeInt64(frame.Payload);
                // Acknowledgements only move forward, so a repeated or out-of-order Ack never
                // lowers the count and never lets extra frames through.
                if (ack > Interlocked.Read(ref _ackedSequence))
                {
                    Interlocked.Exchange(ref _ackedSequence, ack);
                }

                break;

            case PeerMessageType.KeyFrameRequest:
                _media.RequestKeyFrame();
                break;

            case PeerMessageType.QualityRequest:
                // The viewer's requested bitrate is limited to 250–50000 kbit/s before it reaches
                // the encoder.
                _bitrateKbps = Math.Clamp(PeerMessages.DecodeInt32(frame.Payload), 250, 50000);
                _media.SetBitrate(_bitrateKbps);
                Logger?.LogInformation("Sessão {SessionId}: qualidade alterada para {Kbps} kbit/s", SessionId, _bitrateKbps);
                break;

            case PeerMessageType.SelectMonitor:
                var requested = PeerMessages.DecodeInt32(frame.Payload);
                // A monitor switch is accepted only for an existing index and only while
                // connected. It restarts capture on that monitor.
                if (requested >= 0 && requested < _media.GetMonitors().Count && State.State == SessionState.Connected)
                {
                    _monitorIndex = requested;
                    StopCapture();
                    StartCapture();
                }

                break;

            case PeerMessageType.MouseInput when CanControl:
                _media.Apply(PeerMessages.DecodeMouse(frame.Payload));
                break;

            case PeerMessageType.KeyInput when CanControl:
                _media.Apply(PeerMessages.DecodeKey(frame.Payload));
                break;

            case PeerMessageType.ReleaseAllInput:
                _media.ReleaseAll();
                break;

            case PeerMessageType.SpecialCommand when CanControl:
                _media.Perform((RemoteSpecialAction)PeerMessages.DecodeInt32(frame.Payload));
                break;

            case PeerMessageType.InputPointer:
                PresenterPointerChanged?.Invoke(this, PeerMessages.DecodePointer(frame.Payload));
                break;

            case PeerMessageType.Ping:
                // The Pong echoes the viewer's timestamp together with the host's clock, so the
                // viewer can measure round-trip time.
                _ = SendAsync(PeerMessageType.Pong,
                    PeerMessages.EncodePong(PeerMessages.DecodeInt64(frame.Payload), PeerClock.NowMicros));
                break;
        }
    }

    /// <summary>Espera a senha do viewer, pede a decisão e responde; uma recusa encerra a sessão.</summary>
    private async Task<bool> VerifyUnattendedAsync()
    {
        string? password = null;
        try
        {
            password = await _unattendedPassword.Task.WaitAsync(UnattendedPasswordTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }

        var result = password is null ? UnattendedAuthResult.Timeout
            : _verifyUnattended is null ? UnattendedAuthResult.Disabled
            : await _verifyUnattended(_authorization, password).ConfigureAwait(false);
        await SendAsync(PeerMessageType.UnattendedAuthResult, PeerMessages.EncodeInt32((int)result)).ConfigureAwait(false);
        if (result != UnattendedAuthResult.Accepted)
        {
            SetFailureDetail(UnattendedAuthResultText.Describe(result));
            await EndAsync(SessionEndReason.AuthenticationFailed).ConfigureAwait(false);
            return false;
        }

        _unattendedAccepted = true;
        return true;
    }

    private void StartCapture()
    {
        lock (_gate)
        {
            // A start that arrives after the session began ending, or outside Connected, is
            // ignored.
            if (IsEnding || State.State != SessionState.Connected)
            {
                return;
            }

            // The in-flight count restarts at zero for the new capture. Frames from a stopped
            // capture may never be acknowledged, and without this reset they would block
            // encoding forever.
            Interlocked.Exchange(ref _ackedSequence, Interlocked.Read(ref _sentSequence));
            // Encoding runs only while fewer than three frames are unacknowledged. For example, 10
            // sent and 7 acked is 3 in flight, so encoding pauses until the next Ack.
            _media.StartCapture(_monitorIndex, _bitrateKbps,
                () => Interlocked.Read(ref _sentSequence) - Interlocked.Read(ref _ackedSequence) < MaxFramesInFlight);
            Logger?.LogInformation("Sessão {SessionId}: capturando o monitor {Monitor} com {Encoder}",
                SessionId, _monitorIndex, _media.EncoderName);
        }
    }

    private void StopCapture()
    {
        lock (_gate)
        {
            // Keys and buttons still held by the viewer are released so none stay pressed on the
            // host.
            var droppedInput = _media.StopCapture();
            if (droppedInput > 0)
            {
                Logger?.LogInformation("Sessão {SessionId}: {Count} tecla(s)/botão(ões) soltos ao parar", SessionId, droppedInput);
            }
        }
    }

    private void OnFrameEncoded(EncodedFrame frame)
    {
        if (IsEnding || State.State != SessionState.Connected)
        {
            return;
        }

        // The sequence is taken before sending and is compared against the viewer's Ack. It
        // continues from the previous capture instead of restarting.
        var sequence = Interlocked.Increment(ref _sentSequence);
        var payload = PeerMessages.EncodeVideo(new VideoFrameMessage(
            sequence, frame.CaptureMicros, frame.Width, frame.Height, frame.IsKeyFrame, frame.Data));
        // This blocks the encoder callback until the frame is handed to the transport, so frames
        // go out in the same order as their sequence numbers.
        SendAsync(PeerMessageType.VideoFrame, payload).GetAwaiter().GetResult();
    }

    private void OnCursorChanged(CursorUpdateMessage cursor)
    {
        if (IsEnding || State.State != SessionState.Connected)
        {
            return;
        }

        _ = SendAsync(PeerMessageType.CursorUpdate, PeerMessages.EncodeCursor(cursor));
    }
}
