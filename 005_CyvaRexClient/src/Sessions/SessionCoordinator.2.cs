using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Security;
using System.Net.WebSockets;
using CyvaRex.Core.Audit;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Identity;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;
using CyvaRex.Transport.Files;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// The single owner of the signalling connection of this instance and the registry of
/// peer-to-peer sessions, on either side.
///
/// Every peer session still in flight — one that was asked about and has not been answered yet — is in
/// <see cref="_states"/>, so the session-ended message closes it for its caller through this one registry.
/// </summary>
public sealed class SessionCoordinator : IAsyncDisposable
{
    private readonly LocalDeviceService _device;
    private readonly AuditRecorder _audit;
    private readonly ISettingsStore _settings;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<SessionCoordinator> _logger;
    private readonly ServerOptions _server;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SessionPendingMessage?>> _pendingRequests = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SessionAuthorizedMessage?>> _awaitingAuthorization = new();
    private readonly ConcurrentDictionary<string, SessionStateMachine> _states = new();
    private readonly ConcurrentDictionary<string, PeerSession> _sessions = new();
    private SignalingClient? _signaling;
    private int _disposed;
    private string? _lastFailure;

    public SessionCoordinator(
        LocalDeviceService device,
        AuditRecorder audit,
        ISettingsStore settings,
        IOptions<ServerOptions> server,
        ILoggerFactory loggerFactory)
    {
        _device = device;
        _audit = audit;
        _settings = settings;
        _server = server.Value;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<SessionCoordinator>();
        CertificatePolicy = ServerCertificatePolicy.Create(_server.CertificatePinSha256);
    }

    /// <summary>Per-file transfer limit from the settings, in bytes.</summary>
    private long MaxFileBytes => _settings.Current.MaxFileTransferMegabytes * 1024L * 1024L;

    /// <summary>
    /// True once connection settings exist; otherwise no connection is attempted.
    /// </summary>
    public bool IsConfigured => _server.IsSignalingConfigured;

    /// <summary>Connection state of the signalling connection.</summary>
    public SignalingState ConnectionState => _signaling?.State ?? SignalingState.Disconnected;

    /// <summary>Last connection error, if any; the UI shows it as-is.</summary>
    public string? ConnectionError => _signaling?.LastError;

    /// <summary>This instance's identity (ID, fingerprint).</summary>
    public DeviceIdentityRef Identity => new(_device.Identity);

    public event EventHandler<SignalingState>? ConnectionChanged;
    public event EventHandler<IncomingRequest>? IncomingRequestReceived;
    public event EventHandler<HostSession>? HostSessionStarted;

    /// <summary>
    /// Raised when a request that was still being asked about ends before it became a session.
    /// </summary>
    public event EventHandler<string>? IncomingRequestClosed;

    /// <summary>Server certificate policy (SHA-256 fingerprint pinning when configured).</summary>
    public RemoteCertificateValidationCallback? CertificatePolicy { get; }

    /// <summary>
    /// Starts the signalling client. No-op when settings are missing or invalid.
    /// </summary>
    public void Start()
    {
        // Start runs at most once per instance: a second call, or a call without connection
        // settings, returns before any client is built.
        if (!IsConfigured || _signaling is not null)
        {
            return;
        }

        // The URL must be absolute, and when RequireTls is set it must use https; otherwise Start
        // logs and returns, and ConnectionState stays Disconnected.
        if (!Uri.TryCreate(_server.SignalingUrl, UriKind.Absolute, out var url) ||
            (_server.RequireTls && url.Scheme != Uri.UriSchemeHttps))
        {
            _logger.LogError("SignalingUrl inválida ou sem TLS: a conexão com o servidor não será iniciada");
            return;
        }

        _signaling = new SignalingClient(
            new SignalingClientOptions(
                url,
                DiagnosticsService.AppVersion,
                _settings.Current.FriendlyName ?? Environment.MachineName,
                CertificatePolicy),
            _device.Identity,
            _loggerFactory.CreateLogger<SignalingClient>());

        // Handlers are attached before Start so the first state change or message from the client
        // reaches this coordinator.
        _signaling.StateChanged += (_, state) => ConnectionChanged?.Invoke(this, state);
        _signaling.MessageReceived += (_, message) => OnMessage(message);
        _signaling.Start();
    }

    /// <summary>
    /// Asks the remote instance for a session with the requested permissions and, once authorized,
    /// returns the viewer session.
    /// </summary>
    public async Task<OutgoingResult> RequestSessionAsync(
        string targetDeviceId,
        SessionPermissions permissions,
        CancellationToken cancellationToken)
    {
        var signaling = _signaling;
        // Without a live connection the request fails at once with a message; nothing is recorded
        // or registered.
        if (signaling is not { State: SignalingState.Connected })
        {
            return new OutgoingResult(false, "Sem conexão com o servidor ÁgilDesk.", null);
        }

        var state = new SessionStateMachine();
        state.TransitionTo(SessionState.Created);
        var requestId = Guid.NewGuid().ToString("N");
        var pendingTcs = new TaskCompletionSource<SessionPendingMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending-request entry exists before the send, so a reply that arrives fast still
        // finds its completion source by requestId.
        _pendingRequests[requestId] = pendingTcs;
        await _audit.RecordAsync(AuditEventType.SessionRequested, targetDeviceId, null,
            new Dictionary<string, string> { ["permissions"] = permissions.ToString() }, CancellationToken.None).ConfigureAwait(false);
        try
        {
            await signaling.SendAsync(new RequestSessionMessage(requestId, targetDeviceId, (int)permissions), cancellationToken).ConfigureAwait(false);
            // The server gets 15 seconds to acknowledge; a null result means OnMessage saw a
            // failure for this requestId, and _lastFailure carries its text.
            var pending = await pendingTcs.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
            if (pending is null)
            {
                state.TransitionTo(SessionState.Failed, SessionEndReason.TargetUnavailable);
                return new OutgoingResult(false, _lastFailure ?? "Computador indisponível: confira o ID e se o ÁgilDesk está aberto e conectado nele.", null);
            }

            state.TransitionTo(SessionState.AwaitingApproval);
            // From here the session is known by its SessionId, so a session-ended message from the
            // server reaches this state through _states.
            _states[pending.SessionId] = state;
            // GetOrAdd shares one completion source with OnAuthorized, whichever of the two runs
            // first, so an authorization that arrives before this line is not lost.
            var tcs = _awaitingAuthorization.GetOrAdd(pending.SessionId,
                static _ => new TaskCompletionSource<SessionAuthorizedMessage?>(TaskCreationOptions.RunContinuationsAsynchronously));

            // Cancelling the caller's token also tells the server to cancel the session; the send
            // is fire-and-forget.
            using var registration = cancellationToken.Register(() => _ = signaling.SendAsync(new CancelSessionMessage(pending.SessionId)));
            // The wait lasts until the request's expiry plus 10 seconds of slack, e.g. expiry 30 s
            // away gives a 40 s wait; an expiry already past gives a negative span.
            var authorized = await tcs.Task.WaitAsync(pending.ExpiresAt - DateTimeOffset.UtcNow + TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            // Null comes from OnEnded; by then the end reason of the shared state machine picks
            // the message shown.
            if (authorized is null)
            {
                var reason = state.EndReason;
                var text = reason switch
                {
                    SessionEndReason.Declined => "O usuário do computador remoto recusou o acesso.",
                    SessionEndReason.Timeout => "O pedido expirou sem resposta do usuário remoto.",
                    SessionEndReason.Cancelled => "Pedido cancelado.",
                    _ => "Pedido encerrado: " + SessionStateText.ToDisplay(reason) + ".",
                };
                return new OutgoingResult(false, text, null);
            }

            var session = new ViewerSession(
                this,
                authorized,
                state,
                _device.Identity,
                _audit,
                _loggerFactory.CreateLogger<ViewerSession>(),
                MaxFileBytes);
            _sessions[authorized.SessionId] = session;
            // Ending the session removes it from both registries, so later messages for this
            // SessionId are no longer routed to it.
            session.Ended += (_, _) => Forget(authorized.SessionId);
            return new OutgoingResult(true, "Autorizado.", session);
        }
        catch (OperationCanceledException)
        {
            return new OutgoingResult(false, "Pedido cancelado.", null);
        }
        catch (TimeoutException)
        {
            return new OutgoingResult(false, "O servidor não respondeu a tempo.", null);
        }
        catch (InvalidOperationException ex)
        {
            return new OutgoingResult(false, ex.Message, null);
        }
        finally
        {
            // Cleanup runs on every path: the request entry and any authorization waiter keyed by
            // this state's SessionId are dropped.
            _pendingRequests.TryRemove(requestId, out _);
            // The state is matched by reference because SessionId is not known when the failure
            // happened before the pending reply.
            foreach (var key in _states.Where(kv => kv.Value == state).Select(kv => kv.Key))
            {
                _awaitingAuthorization.TryRemove(key, out _);
            }
        }
    }

    /// <summary>Responds to an incoming peer-to-peer request (accept with permission, or decline).</summary>
    public async Task RespondAsync(IncomingRequest request, bool accept, SessionPermissions granted)
    {
        ArgumentNullException.ThrowIfNull(request);
        var sessionId = request.Message.SessionId;
        // A decline closes the local state at once; an accept leaves it in _states so OnAuthorized
        // can build the host session from it.
        if (!accept)
        {
            request.State.TryTransitionTo(SessionState.Declined, SessionEndReason.Declined);
            request.State.TryTransitionTo(SessionState.Closed);
            _states.TryRemove(sessionId, out _);
        }

        await _audit.RecordAsync(accept ? AuditEventType.SessionAccepted : AuditEventType.SessionRejected,
            request.Message.FromDeviceId, sessionId,
            new Dictionary<string, string> { ["granted"] = granted.ToString(), ["requested"] = ((SessionPermissions)request.Message.Permissions).ToString() }).ConfigureAwait(false);
        // The answer is sent even if the audit write before it took a while; send errors are only
        // logged.
        await SendQuietlyAsync(new RespondSessionMessage(sessionId, accept, (int)granted)).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the server to rejoin an existing session and waits up to <paramref name="timeout"/>
    /// for the new authorization.
    /// </summary>
    internal async Task<SessionAuthorizedMessage?> RejoinAsync(string sessionId, TimeSpan timeout)
    {
        var signaling = _signaling;
        if (signaling is not { State: SignalingState.Connected })
        {
            return null;
        }

        // The waiter is registered before the rejoin is sent so an authorization arriving quickly
        // is delivered to it.
        var tcs = _awaitingAuthorization.GetOrAdd(sessionId,
            static _ => new TaskCompletionSource<SessionAuthorizedMessage?>(TaskCreationOptions.RunContinuationsAsynchronously));
        try
        {
            await signaling.RejoinSessionAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            // Timeouts, an invalid state or a socket error all produce null rather than an
            // exception.
            return await tcs.Task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or WebSocketException)
        {
            return null;
        }
        finally
        {
            // The waiter is always removed, so a late authorization for this session falls back to
            // the routing in OnAuthorized.
            _awaitingAuthorization.TryRemove(sessionId, out _);
        }
    }

    /// <summary>Sends the local end to the server with the real reason (best-effort).</summary>
    internal Task NotifyEndedAsync(string sessionId, SessionEndReason reason) =>
        SendQuietlyAsync(new EndSessionMessage(sessionId, reason));

    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange makes disposal run once even if called concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Sessions are ended before the signalling client is disposed so their end messages can
        // still be sent.
        foreach (var session in _sessions.Values)
        {
            await session.EndAsync(SessionEndReason.Disposed).ConfigureAwait(false);
        }

        if (_signaling is not null)
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void OnMessage(SignalingMessage message)
    {
        switch (message)
        {
            case SessionPendingMessage pending:
                // A reply for a requestId no longer registered, e.g. after the 15-second wait gave
                // up, is ignored.
                if (_pendingRequests.TryGetValue(pending.RequestId, out var requestTcs))
                {
                    requestTcs.TrySetResult(pending);
                }

                break;

            case SessionFailedMessage failed:
                if (_pendingRequests.TryGetValue(failed.RequestId, out var failedTcs))
                {
                    var text = failed.Reason switch
                    {
                        "rate-limited" => "Muitos pedidos seguidos; aguarde um minuto.",
                        "invalid-request" => "Pedido inválido.",
                        _ => "Computador indisponível: confira o ID e se o ÁgilDesk está aberto e conectado nele.",
                    };
                    // The failure text is stored before the waiter is woken, so
                    // RequestSessionAsync reads this text rather than the default.
                    _lastFailure = text;
                    failedTcs.TrySetResult(null);
                }

                break;

            case IncomingSessionMessage incoming:
                var state = new SessionStateMachine();
                state.TransitionTo(SessionState.Created);
                state.TransitionTo(SessionState.AwaitingApproval);
                // The incoming request's state is registered before the event is raised, so an
                // answer or an end message can find it.
                _states[incoming.SessionId] = state;
                _logger.LogInformation("Pedido de acesso de {From} ({Fingerprint}) para {Permissions}",
                    incoming.FromDeviceId, incoming.FromFingerprint, (SessionPermissions)incoming.Permissions);
                IncomingRequestReceived?.Invoke(this, new IncomingRequest(incoming, state));
                break;

            case SessionAuthorizedMessage authorized:
                OnAuthorized(authorized);
                break;

            case SessionEndedMessage ended:
                OnEnded(ended);
                break;
        }
    }

    private void OnAuthorized(SessionAuthorizedMessage message)
    {
        // A SessionId already in _sessions means this authorization follows a rejoin rather than
        // starting a new session.
        if (_sessions.ContainsKey(message.SessionId))
        {
            // A re-authorization after a rejoin: wake whoever is waiting for it.
            if (_awaitingAuthorization.TryRemove(message.SessionId, out var tcs))
            {
                tcs.TrySetResult(message);
            }

            return;
        }

        if (message.Role == SessionRole.Viewer)
        {
            // The viewer side: wake the request waiting inside RequestSessionAsync.
            _awaitingAuthorization.GetOrAdd(message.SessionId,
                static _ => new TaskCompletionSource<SessionAuthorizedMessage?>(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(message);
            return;
        }

        // A host authorization with no matching request state, e.g. after a decline or an end, is
        // dropped.
        if (!_states.TryGetValue(message.SessionId, out var stateMachine))
        {
            return;
        }

        var session = new HostSession(
            this,
            message,
            stateMachine,
            _device.Identity,
            _audit,
            _loggerFactory.CreateLogger<HostSession>(),
            MaxFileBytes);
        _sessions[message.SessionId] = session;
        session.Ended += (_, _) => Forget(message.SessionId);
        HostSessionStarted?.Invoke(this, session);
        // The session is registered and announced before StartAsync, which is not awaited here.
        session.StartAsync();
    }

    private void OnEnded(SessionEndedMessage message)
    {
        // A live session handles the remote end itself and removes itself through its Ended
        // handler.
        if (_sessions.TryGetValue(message.SessionId, out var session))
        {
            session.RemoteEndedAsync(message.Reason);
            return;
        }

        // A request still waiting for an answer is closed here and the UI told, so a prompt for it
        // can be taken down.
        if (_states.TryRemove(message.SessionId, out var state))
        {
            state.TryTransitionTo(SessionState.Declined, message.Reason);
            state.TryTransitionTo(SessionState.Closed);
            IncomingRequestClosed?.Invoke(this, message.SessionId);
        }

        // An outgoing request waiting for authorization is woken with null; the reason set just
        // above chooses its message.
        if (_awaitingAuthorization.TryRemove(message.SessionId, out var tcs))
        {
            tcs.TrySetResult(null);
        }
    }

    private void Forget(string sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
        _states.TryRemove(sessionId, out _);
    }

    private async Task SendQuietlyAsync(SignalingMessage message)
    {
        try
        {
            // With no signalling client the message is silently dropped.
            if (_signaling is not null)
            {
                await _signaling.SendAsync(message).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or WebSocketException or OperationCanceledException)
        {
            // Best-effort delivery.
            _logger.LogWarning("Não foi possível enviar {Type} ao servidor: {Reason}", message.GetType().Name, ex.Message);
        }
    }
}

/// <summary>Reference to a known device, including display of the ID and the fingerprint.</summary>
public sealed record DeviceIdentityRef(DeviceIdentity Identity)
{
    public string Display => Identity.Id.ToDisplayString();

    public string Fingerprint => Identity.Fingerprint;

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Display} ({Fingerprint})");
}
