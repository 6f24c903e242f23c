using System.Diagnostics;
using System.Globalization;
using CyvaRex.Core.Audit;
using CyvaRex.Core.Identity;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;
using CyvaRex.Transport.Files;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Sharing;

/// <summary>
/// Backbone common to the three session types (remote control, chat and file transfer): it carries
/// the session's signed authorization through its transport (the relay, TLS end-to-end), keeps
/// its state machine and permission set, handles hello, heartbeat and the "ending" notice, and —
/// when the transport drops before the session is over — tries to resume the session, ending it
/// with reason "reconnect exhausted" if it cannot.
/// </summary>
public abstract class PeerSession : IAsyncDisposable
{
    /// <summary>How long a lost connection keeps being retried before the session ends.</summary>
    public static readonly TimeSpan ReconnectWindow = TimeSpan.FromSeconds(20);

    /// <summary>Silence from the other side this long is treated as a lost connection (aborts the stream).</summary>
    public static readonly TimeSpan LivenessTimeout = TimeSpan.FromSeconds(6);

    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private readonly ISessionSignaling _signaling;
    private readonly DeviceIdentity _identity;
    private readonly AuditRecorder _audit;

    private SessionAuthorizedMessage _authorization;
    private SecureChannel? _channel;
    private PeerLink? _link;
    private int _ending;
    private Timer? _liveness;
    private long _startedAt;      // Stopwatch timestamp when the session connected; 0 if it never did
    private string _stage = "início";
    private readonly long _createdAt = Stopwatch.GetTimestamp();

    protected PeerSession(
        ISessionSignaling signaling,
        SessionAuthorizedMessage authorization,
        SessionStateMachine state,
        DeviceIdentity identity,
        AuditRecorder audit,
        ILogger? logger,
        long maxFileBytes)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        _signaling = signaling;
        _authorization = authorization;
        _identity = identity;
        _audit = audit;
        Logger = logger;

        State = state;
        Permissions = new SessionPermissionSet(
            (SessionPermissions)authorization.GrantedPermissions,
            (SessionPermissions)authorization.GrantedPermissions);
        State.StateChanged += (_, change) => StateChanged?.Invoke(this, change);
        MaxFileBytes = maxFileBytes;
        Files = new FileTransferManager(
            (type, payload) => SendFrameAsync(type, payload),
            () => State.State == SessionState.Connected && !IsEnding && IsPeerAdmitted && Permissions.IsGranted(SessionPermissions.FileTransfer),
            () => maxFileBytes,
            logger);
        Files.ProgressChanged += OnTransferProgress;
    }

    /// <summary>
    /// Raised whenever the session changes state. Subscribers should marshal to their own
    /// thread if needed (for example the WPF dispatcher).
    /// </summary>
    public event EventHandler<SessionStateChange>? StateChanged;

    /// <summary>Raised exactly once when the session ends (locally, by the peer, or on failure).</summary>
    public event EventHandler<SessionEndReason>? Ended;

    public string SessionId => _authorization.SessionId;
    public string PeerDeviceId => _authorization.PeerDeviceId;

    /// <summary>The peer's device ID as shown on screen ("123 456 789").</summary>
    public string PeerDisplay =>
        DeviceId.TryParse(PeerDeviceId, out var id) && id is not null ? id.ToDisplayString() : PeerDeviceId;

    public SessionRole Role => _authorization.Role;

    /// <summary>Nome do outro computador informado pelo servidor, ou o ID quando não há nome.</summary>
    public string PeerName => string.IsNullOrWhiteSpace(_authorization.PeerFriendlyName) ? PeerDisplay : _authorization.PeerFriendlyName;

    /// <summary>Acesso não supervisionado: o viewer envia a senha e o host a confere antes de mostrar a tela.</summary>
    public bool IsUnattended => _authorization.Unattended;
    public SessionStateMachine State { get; }
    public SessionPermissionSet Permissions { get; }
    public string? TransportDescription { get; private set; }
    public FileTransferManager Files { get; }
    public long MaxFileBytes { get; }

    /// <summary>Why the session failed (empty when it ended normally).</summary>
    public string? FailureDetail { get; private set; }

    /// <summary>Time elapsed since the session connected; zero while it is connecting.</summary>
    public TimeSpan Elapsed => _startedAt == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_startedAt);

    protected ILogger? Logger { get; }
    protected AuditRecorder Audit => _audit;
    protected PeerLink? Link => _link;
    protected bool IsEnding => Volatile.Read(ref _ending) != 0;

    /// <summary>Whether the peer may act on this side yet; files are refused until it may.</summary>
    protected virtual bool IsPeerAdmitted => true;

    public async Task StartAsync()
    {
        State.TryTransitionTo(SessionState.Authenticating);
        State.TryTransitionTo(SessionState.Establishing);

        // Establish the connection — the session's own relay and the end-to-end TLS
        // channel that runs over it.
        try
        {
            await ConnectAsync(_authorization).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger?.LogError(
                ex, "Sessão {SessionId} ({Role}): falha ao estabelecer a conexão na etapa '{Stage}' (relay {RelayUrl})",
                SessionId, Role, _stage, _authorization.RelayUrl);
            await FailAsync("Falha na conexão (" + _stage + ")", ex).ConfigureAwait(false);
            return;
        }

        // A failed transition means EndAsync already ran while connecting. In that case no
        // "connected" audit entry is written.
        if (!State.TryTransitionTo(SessionState.Connected))
        {
            return; // Already ended.
        }

        // _startedAt is set only after the transition, so Elapsed and the recorded duration stay
        // zero for a session that never connected.
        _startedAt = Stopwatch.GetTimestamp();

        await _audit.RecordAsync(AuditEventType.SessionStarted, PeerDeviceId, SessionId,
            new Dictionary<string, string>
            {
                ["role"] = Role.ToString(),
                ["permissions"] = Permissions.Granted.ToString(),
                ["transport"] = TransportDescription ?? "?",
            }).ConfigureAwait(false);

        // A component that fails to start ends the session with an error; the connection
        // has already been recorded in the audit trail above.
        try
        {
            await OnConnectedAsync(resumed: false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Sessão {SessionId} ({Role}): falha ao iniciar", SessionId, Role);
            await FailAsync(Role == SessionRole.Host
                ? "Não foi possível capturar a tela deste computador"
                : "Não foi possível exibir a imagem", ex).ConfigureAwait(false);
        }
    }

    /// <summary>Guarda o motivo da falha antes do encerramento, para que não seja trocado pelo erro genérico da ligação.</summary>
    protected void SetFailureDetail(string detail) => FailureDetail = detail;

    /// <summary>Ends the session because a local component failed (reason "error").</summary>
    protected Task FailAsync(string what, Exception? ex)
    {
        // The inner exception's message is added in brackets when one exists, giving more detail
        // in the audit "failure" field.
        FailureDetail = ex is null ? what : what + ": " + ex.Message + (ex.InnerException is { } inner ? " (" + inner.Message + ")" : string.Empty);
        return EndAsync(SessionEndReason.Error);
    }

    public async Task EndAsync(SessionEndReason reason)
    {
        // Both EndAsync and RemoteEndedAsync claim _ending with the same exchange. Whichever runs
        // first does the whole teardown, so Ended and the "session ended" audit entry happen at
        // most once, even when a local close races a peer's end notice or a failed resume.
        if (Interlocked.Exchange(ref _ending, 1) != 0)
        {
            return;
        }

        // The link is captured before StopAsync so the end notice still goes out on it.
        // DisposeConnectionAsync, which clears _link, runs only later in FinishAsync.
        var link = _link;
        await StopAsync(reason).ConfigureAwait(false);

        if (link is not null && !link.IsClosed)
        {
            await link.TrySendAsync(PeerMessageType.End, PeerMessages.EncodeInt32((int)reason)).ConfigureAwait(false);
        }

        await _signaling.NotifyEndedAsync(SessionId, reason).ConfigureAwait(false);
        await FinishAsync(reason).ConfigureAwait(false);
    }

    /// <summary>Called when the peer sends "session end" — no reply is needed (and none is sent).</summary>
    public async Task RemoteEndedAsync(SessionEndReason reason)
    {
        if (Interlocked.Exchange(ref _ending, 1) != 0)
        {
            return;
        }

        // The peer's own end (its user, or its timeout) is, on this side, the remote user's end.
        if (reason is SessionEndReason.LocalUserEnded or SessionEndReason.Timeout)
        {
            reason = SessionEndReason.RemoteUserEnded;
        }

        await StopAsync(reason).ConfigureAwait(false);
        await FinishAsync(reason).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await EndAsync(SessionEndReason.LocalUserEnded).ConfigureAwait(false);
        _connectionLock.Dispose();
        GC.SuppressFinalize(this);
    }

    protected abstract Task OnConnectedAsync(bool resumed);
    protected abstract void OnDisconnected();
    protected abstract void OnStopping();
    protected abstract void OnPeerFrame(PeerFrame frame);

    protected Task SendAsync(PeerMessageType type, ReadOnlyMemory<byte> payload)
    {
        var link = _link;
        return link is null || link.IsClosed ? Task.CompletedTask : link.TrySendAsync(type, payload);
    }

    private async Task ConnectAsync(SessionAuthorizedMessage authorization)
    {
        // The lock serializes connection setup, so _stage, _channel and _link are written by one
        // attempt at a time.
        await _connectionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _stage = "retransmissão";
            var relay = await RelayStream.ConnectAsync(
                new Uri(authorization.RelayUrl), authorization.RelayToken, _signaling.CertificatePolicy,
                TimeSpan.FromSeconds(30), CancellationToken.None).ConfigureAwait(false);

            SecureChannel channel;
            try
            {
                _stage = "TLS ponta a ponta";
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                channel = await SecureChannel.EstablishAsync(
                    relay, authorization.Role, _identity,
                    Convert.FromBase64String(authorization.PeerPublicKeySpki), timeout.Token).ConfigureAwait(false);
            }
            catch
            {
                // The channel never took ownership of the relay, so the relay is disposed here
                // before the failure is rethrown.
                await relay.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            // _authorization is replaced only after TLS succeeds, so a failed resume attempt
            // leaves the previous relay details and peer key in place.
            _authorization = authorization;
            _channel = channel;
            TransportDescription = string.Create(CultureInfo.InvariantCulture, $"retransmitido pelo servidor · TLS ponta a ponta {channel.Protocol}");
            _stage = "protocolo";

            var link = new PeerLink(channel.Stream, Logger);
            link.FrameReceived += HandleFrame;
            link.Closed += error => OnLinkClosedAsync(link, error);
            _link = link;
            link.Start();

            // The ??= creates only one liveness timer per session, and resumes reuse it. It fires
            // every second, so a silent link is aborted within about LivenessTimeout plus one
            // second.
            _liveness ??= new Timer(_ => CheckLiveness(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            // A session that ended while this connection was being made may already have run
            // FinishAsync, which found nothing to dispose; the new connection is released here.
            if (IsEnding)
            {
                _liveness?.Dispose();
                await DisposeConnectionAsync().ConfigureAwait(false);
                return;
            }

            await link.SendAsync(PeerMessageType.Hello, PeerMessages.EncodeHello(
                new PeerHello(1, DiagnosticsService.AppVersion))).ConfigureAwait(false);

            Logger?.LogInformation("Sessão {SessionId} ({Role}) conectada a {Peer}: {Transport}", SessionId, Role, PeerDeviceId, TransportDescription);
        }
        finally { _connectionLock.Release(); }
    }

    private void CheckLiveness()
    {
        // Liveness is checked only while Connected. During a resume the link is gone, and aborting
        // would be pointless.
        if (IsEnding || State.State != SessionState.Connected || _link is not { IsClosed: false } link)
        {
            return;
        }

        var silence = Stopwatch.GetElapsedTime(link.LastReceivedTimestamp);
        if (silence > LivenessTimeout)
        {
            Logger?.LogWarning("Sessão {SessionId}: nenhuma mensagem do outro lado há {Seconds:0} s; ligação considerada perdida", SessionId, silence.TotalSeconds);
            // Aborting closes the link, which raises Closed and leads into OnLinkClosedAsync, the
            // same path as a dropped transport.
            link.Abort("sem sinal de vida");
        }
    }

    private Task SendFrameAsync(PeerMessageType type, byte[] payload)
    {
        // Unlike SendAsync, this fails with an IOException when there is no link, so a transfer in
        // progress sees the loss instead of silently dropping frames.
        var link = _link;
        return link is null || link.IsClosed
            ? Task.FromException(new IOException("Sem ligação com o outro computador."))
            : link.SendAsync(type, payload);
    }

    private void OnTransferProgress(TransferProgress progress)
    {
        if (!progress.IsFinal)
        {
            return;
        }

        Logger?.LogInformation("Sessão {SessionId}: arquivo {Direction} {Size} bytes — {State}",
            SessionId, progress.Outgoing ? "enviado" : "recebido", progress.Size, progress.State);
        // The audit write is fire-and-forget because this handler is synchronous. Only final
        // progress reports reach this point.
        _ = _audit.RecordAsync(AuditEventType.FileTransferred, PeerDeviceId, SessionId,
            new Dictionary<string, string>
            {
                ["direction"] = progress.Outgoing ? "sent" : "received",
                ["name"] = progress.Name,
                ["size"] = progress.Size.ToString(CultureInfo.InvariantCulture),
                ["sha256"] = progress.Sha256 ?? string.Empty,
                ["result"] = progress.State.ToString(),
            });
    }

    private void HandleFrame(PeerFrame frame)
    {
        try
        {
            if (frame.Type == PeerMessageType.End)
            {
                // A payload shorter than four bytes carries no reason and counts as the peer
                // simply closing. RemoteEndedAsync maps the peer's own end to RemoteUserEnded.
                var reason = frame.Payload.Length >= 4 ? (SessionEndReason)PeerMessages.DecodeInt32(frame.Payload) : SessionEndReason.RemoteUserEnded;
                _ = RemoteEndedAsync(reason);
                return;
            }

            if (frame.Type == PeerMessageType.Hello)
            {
                var hello = PeerMessages.DecodeHello(frame.Payload);
                if (hello.Version != 1)
                {
                    Logger?.LogWarning("Sessão {SessionId}: versão de protocolo diferente no outro lado ({Version})", SessionId, hello.Version);
                }
                return;
            }

            if (Files.Handle(frame))
            {
                return;
            }

            OnPeerFrame(frame);
        }
        catch (InvalidDataException ex)
        {
            Logger?.LogWarning("Sessão {SessionId}: mensagem inválida do outro lado ({Type}): {Error}", SessionId, frame.Type, ex.Message);
        }
    }

    private async Task OnLinkClosedAsync(PeerLink link, Exception? error)
    {
        // The Closed handler of every link ever created stays subscribed. Comparing against the
        // current _link drops late notices from a link that a resume has already replaced, so a
        // stale link cannot start a second reconnect loop.
        if (IsEnding || !ReferenceEquals(link, _link))
        {
            return; // Closed on purpose (session end) or a link we already replaced.
        }

        Logger?.LogWarning("Sessão {SessionId}: conexão perdida ({Reason}); tentando retomar por {Seconds} s", SessionId, error?.GetType().Name ?? "fechada", ReconnectWindow.TotalSeconds);

        // This returns without reconnecting when the state machine refuses Reconnecting, for
        // example while the session is still negotiating or is already ending.
        if (!State.TryTransitionTo(SessionState.Reconnecting))
        {
            return;
        }

        OnDisconnected();
        // Transfers are cancelled rather than carried over, because their frames belonged to the
        // link that was lost.
        await Files.CancelAllAsync("Conexão perdida.").ConfigureAwait(false);
        await DisposeConnectionAsync().ConfigureAwait(false);

        // The deadline is fixed once in Stopwatch ticks, so the whole resume effort is bounded by
        // ReconnectWindow. For example, 20 s times a frequency of 10,000,000 gives a deadline
        // 200,000,000 ticks ahead, however many attempts fit in between.
        var deadline = Stopwatch.GetTimestamp() + (long)(ReconnectWindow.TotalSeconds * Stopwatch.Frequency);
        while (!IsEnding && Stopwatch.GetTimestamp() < deadline)
        {
            // Each rejoin gets only the time left in the window, so a slow coordinator cannot push
            // the loop past the deadline.
            var remaining = TimeSpan.FromSeconds((double)(deadline - Stopwatch.GetTimestamp()) / Stopwatch.Frequency);
            var rejoined = await _signaling.RejoinAsync(SessionId, remaining).ConfigureAwait(false);
            // EndAsync may have run while RejoinAsync was waiting. Stop here so a session that is
            // ending does not reconnect.
            if (IsEnding)
            {
                return;
            }

            if (rejoined is not null)
            {
                try
                {
                    await ConnectAsync(rejoined).ConfigureAwait(false);
                    // If the transition fails, the state machine has moved on, for example to
                    // ending, and the new connection is left for FinishAsync to dispose (or was
                    // already released by ConnectAsync when the end came first).
                    if (State.TryTransitionTo(SessionState.Connected))
                    {
                        Logger?.LogInformation("Sessão {SessionId} retomada", SessionId);
                        try { await OnConnectedAsync(resumed: true).ConfigureAwait(false); }
                        catch (Exception ex) { await FailAsync("Falha ao retomar", ex).ConfigureAwait(false); }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogInformation("Sessão {SessionId}: tentativa de retomada falhou ({Reason})", SessionId, ex.GetType().Name);
                    // An attempt that failed after TLS (the hello) leaves its link and channel set.
                    await DisposeConnectionAsync().ConfigureAwait(false);
                }
            }

            // A rejoin with time left ends empty when signaling is offline: connect it again now
            // rather than after its back-off, which can outlast the window.
            if (rejoined is null && Stopwatch.GetTimestamp() < deadline)
            {
                _signaling.RefreshSignaling();
            }

            // The one-second pause between attempts keeps a rejoin that fails at once from
            // spinning through the whole window.
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }

        await EndAsync(SessionEndReason.NetworkLost).ConfigureAwait(false);
    }

    private Task StopAsync(SessionEndReason reason)
    {
        var stopping = Stopwatch.GetTimestamp();
        // Stop the component first so nothing acts on a closed link.
        try { OnStopping(); }
        catch (Exception ex) { Logger?.LogError(ex, "Sessão {SessionId}: falha ao parar componentes", SessionId); }
        Logger?.LogInformation("Sessão {SessionId}: componentes parados em {Ms:0} ms ({Reason})", SessionId, Stopwatch.GetElapsedTime(stopping).TotalMilliseconds, reason);

        // The cancellation is not awaited, so a slow cancel cannot hold up the end notice or the
        // audit record.
        _ = Files.CancelAllAsync("Sessão encerrada.");
        State.TryTransitionTo(SessionState.Closing, reason);
        return Task.CompletedTask;
    }

    private async Task FinishAsync(SessionEndReason reason)
    {
        _liveness?.Dispose();
        _liveness = null;
        await DisposeConnectionAsync().ConfigureAwait(false);

        // The state machine decides which terminal state applies. If it refuses Closed, the session
        // is marked Failed instead.
        if (!State.TryTransitionTo(SessionState.Closed, reason))
        {
            State.TryTransitionTo(SessionState.Failed, reason);
        }

        // The duration counts from connection, while sinceAuthorization counts from construction.
        // The gap between them is the setup and connect time.
        var duration = _startedAt == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_startedAt);
        await _audit.RecordAsync(AuditEventType.SessionEnded, PeerDeviceId, SessionId,
            new Dictionary<string, string>
            {
                ["role"] = Role.ToString(), ["reason"] = reason.ToString(),
                ["durationSeconds"] = duration.TotalSeconds.ToString("0", CultureInfo.InvariantCulture),
                ["sinceAuthorizationSeconds"] = Stopwatch.GetElapsedTime(_createdAt).TotalSeconds.ToString("0", CultureInfo.InvariantCulture),
                ["permissions"] = Permissions.Granted.ToString(),
                ["failure"] = FailureDetail ?? string.Empty,
            }).ConfigureAwait(false);

        Logger?.LogInformation("Sessão {SessionId} encerrada: {Reason} após {Duration}", SessionId, reason, duration);
        Ended?.Invoke(this, reason);
    }

    private async Task DisposeConnectionAsync()
    {
        // The exchange ensures each link and channel is disposed once, even if a reconnect and the
        // end of the session both reach this method.
        var link = Interlocked.Exchange(ref _link, null);
        var channel = Interlocked.Exchange(ref _channel, null);
        if (link is not null)
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }

        if (channel is not null)
        {
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }
}
