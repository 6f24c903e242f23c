/*
 * Runs as a hosted background service that represents this computer to the signaling server and
 * hands each accepted session to a helper process through a pipe-backed media object. ExecuteAsync
 * validates the server settings, loads or adopts the device identity, creates the audit recorder
 * and then starts the signaling client, whose messages drive OnMessage. Host-role authorizations
 * become HostSession instances kept in _sessions and announced to local apps through Broadcast.
 * Code-less requests wait in _pendingRequests until the console user answers through
 * AnswerRequestAsync or the server ends them. Code and unattended state reach the server only
 * while the client is Online, and they are sent again on each return to Online.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.WebSockets;
using CyvaRex.Agent.Helper;
using CyvaRex.Agent.Native;
using CyvaRex.Core.Audit;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Security.Identity;
using CyvaRex.Sharing;
using CyvaRex.Sharing.Agent;
using CyvaRex.Transport;
using CyvaRex.Transport.Files;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CyvaRex.Agent;

/// <summary>
/// Serviço do computador: mantém a identidade estável, fica online no sinalizador e, ao aceitar
/// um técnico (que traz o código correto), abre a sessão de host e entrega cada comando injetado
/// ao helper, que é o único que toca capturas e a área de trabalho.
/// </summary>
public sealed partial class AgentCoordinator : BackgroundService, ISessionSignaling
{
    /// <summary>Maior arquivo aceito da máquina: 4 GiB.</summary>
    private static long MaxFileBytes => 4L * 1024 * 1024 * 1024;

    /// <summary>Quanto tempo se espera um cliente entregar a identidade antes de o serviço gerar a sua.</summary>
    private static readonly TimeSpan AdoptionWait = TimeSpan.FromMinutes(5);

    private readonly AgentPaths _paths;
    private readonly AgentSettingsStore _settings;
    private readonly HelperSupervisor _helpers;
    private readonly UnattendedGate _unattended;
    private readonly ServerOptions _server;
    private readonly TimeProvider _time;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AgentCoordinator> _logger;
    private readonly DeviceIdentityStore _identityStore;
    /// <summary>
    /// Running host sessions by session id, added in StartHostSessionAsync and removed by each
    /// session's Ended handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, HostSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// One waiter per session id, present only while a RejoinAsync call for that id is in progress;
    /// OnMessage completes it when the server re-authorizes a known session.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SessionAuthorizedMessage>> _awaitingRejoin = new(StringComparer.Ordinal);
    /// <summary>
    /// Code-less requests shown to the console user and not yet answered; removed by an answer, an
    /// immediate refusal or a server SessionEnded message.
    /// </summary>
    private readonly ConcurrentDictionary<string, IncomingSessionMessage> _pendingRequests = new(StringComparer.Ordinal);
    /// <summary>The announcement of each running host session, re-delivered to an app that connects later.</summary>
    private readonly ConcurrentDictionary<string, SharedSessionStarted> _announced = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed either by OfferIdentity or by LoadIdentityAsync's own fallback; asynchronous
    /// continuations keep the waiting identity load from running inline on the thread that calls
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<DeviceIdentity> _identityReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SignalingClient? _signaling;
    private DeviceIdentity? _identity;
    /// <summary>
    /// Both parts null means no code, which PublishCodeToServer sends as a revoke.
    /// </summary>
    private PublishCode _code = new(null, null);
    private AuditRecorder? _audit;
    /// <summary>
    /// Lets only one AcceptFileAsync at a time resolve the folder, choose a unique path and accept,
    /// so concurrent offers queue here.
    /// </summary>
    private readonly SemaphoreSlim _acceptLock = new(1, 1);

    public AgentCoordinator(AgentPaths paths, AgentSettingsStore settings, HelperSupervisor helpers, UnattendedGate unattended,
        IOptions<ServerOptions> server, TimeProvider time, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(server);
        _paths = paths;
        _settings = settings;
        _helpers = helpers;
        _unattended = unattended;
        _server = server.Value;
        _time = time;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AgentCoordinator>();
        // LocalMachine DPAPI scope binds the protected identity file to this computer rather than
        // to a user profile, which suits a service that may run with nobody logged on.
        _identityStore = new DeviceIdentityStore(paths.IdentityFile, new DpapiSecretProtector(System.Security.Cryptography.DataProtectionScope.LocalMachine, "MachineKey.v1"), time);
        // The same callback is later handed to the SignalingClient, so the configured pin applies
        // to the signaling connection.
        CertificatePolicy = ServerCertificatePolicy.Create(_server.CertificatePinSha256);
        _settings.Changed += (_, current) =>
        {
            // The availability flag depends on settings, so every change republishes it; the call
            // returns without sending while the client is not Online.
            PublishUnattended();
            if (!current.UnattendedEnabled)
            {
                // A chave foi desativada com técnicos conectados: as sessões não supervisionadas caem.
                foreach (var s in _sessions.Values.Where(s => s.IsUnattended))
                {
                    _logger.LogInformation("Sessão {SessionId} encerrada: acesso não supervisionado desligado neste computador", s.SessionId);
                    // Fire-and-forget keeps the settings event from waiting on each session
                    // shutdown; each ended session removes itself from _sessions through its Ended
                    // handler.
                    _ = s.EndAsync(SessionEndReason.PermissionRevoked);
                }
            }
        };
    }

    /// <summary>Entrega um comando ao painel.</summary>
    public event Action<AgentClientMessage>? Broadcast;

    /// <summary>
    /// Roteia um pedido SEM código ao usuário da sessão do console, que é quem tem um ÁgilDesk
    /// aberto para mostrar a tela; devolve quantos ouviram — ninguém, com a UI fechada, e o serviço recusa.
    /// </summary>
    public Func<AgentClientMessage, int>? SendToConsoleUser { get; set; }

    public RemoteCertificateValidationCallback CertificatePolicy { get; }

    public DeviceIdentity? Identity => _identity;

    /// <summary>
    /// Before ExecuteAsync creates the client, or when it returns early, this reports Disconnected.
    /// </summary>
    public SignalingState ConnectionState => _signaling?.State ?? SignalingState.Disconnected;

    /// <summary>Se há qualquer sessão ou pedido no ar.</summary>
    public bool IsBusy => !_sessions.IsEmpty || !_pendingRequests.IsEmpty;

    public AgentStatus Status()
    {
        var settings = _settings.Current;
        // The fifth argument is true only while no identity is loaded and none is stored, which is
        // the window in which the service waits for a client to offer one.
        return new AgentStatus(_identity?.Id.Value, _identity?.Fingerprint, ConnectionState == SignalingState.Online, _signaling?.LastError, _identity is null && !_identityStore.Exists,
            settings.AllowElevatedControl, settings.UnattendedEnabled, !string.IsNullOrEmpty(settings.UnattendedPasswordHash), settings.UnattendedTechnicians,
            DiagnosticsService.AppVersion);
    }

    /// <summary>
    /// O que um ÁgilDesk que se liga agora não viu: as sessões no ar e, a quem está no console, os
    /// pedidos sem código ainda sem resposta.
    /// </summary>
    public IEnumerable<AgentClientMessage> Redelivery(bool console) =>
        _announced.Where(s => _sessions.ContainsKey(s.Key)).Select(s => (AgentClientMessage)s.Value)
            .Concat(console ? _pendingRequests.Values.Select(Shared) : []);

    /// <summary>O cliente trouxe uma identidade preexistente: o serviço a adota em vez de criar a sua.</summary>
    public AgentResult OfferIdentity(OfferIdentity offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        // Adoption is allowed only before any identity exists in memory or on disk; after that the
        // stored identity stays.
        if (_identity is not null || _identityStore.Exists)
        {
            return new AgentResult(false, "O serviço já tem a identidade deste computador.");
        }
        byte[] privateKey;
        try
        {
            // A malformed base64 string yields a FormatException and a refusal, with nothing
            // imported.
            privateKey = Convert.FromBase64String(offer.PrivateKeyPkcs8);
        }
        catch (FormatException)
        {
            return new AgentResult(false, "Chave inválida.");
        }
        try
        {
            // Importing before storing means a key that fails to parse never reaches the store;
            // TrySetResult then wakes LoadIdentityAsync if it is still waiting.
            var identity = DeviceIdentity.ImportPkcs8(privateKey, _time.GetUtcNow());
            _identityStore.Store(identity);
            _logger.LogInformation("Identidade do computador adotada do cliente: {DeviceId}", identity.Id.Value);
            _identityReady.TrySetResult(identity);
            return new AgentResult(true);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            return new AgentResult(false, ex.Message);
        }
        finally
        {
            // Runs on success and on CryptographicException alike, so the decoded key bytes never
            // outlive this call; the FormatException path returned before privateKey was assigned.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    public void PublishCode(PublishCode code)
    {
        // A null argument is treated as an empty code, which turns into a revoke on the server.
        _code = code ?? new PublishCode(null, null);
        PublishCodeToServer();
    }

    public async Task<AgentResult> EndSessionAsync(string sessionId)
    {
        // Unknown or already-ended ids are reported as not found rather than throwing.
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return new AgentResult(false, "Sessão não encontrada.");
        }
        await session.EndAsync(SessionEndReason.LocalUserEnded).ConfigureAwait(false);
        return new AgentResult(true);
    }

    public async Task<AgentResult> AnswerRequestAsync(AnswerSharedRequest answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        if (!_pendingRequests.TryGetValue(answer.SessionId, out var request))
        {
            return new AgentResult(false, "Este pedido já foi respondido ou expirou.");
        }
        // A refusal always grants None; an acceptance uses exactly the permissions the user chose.
        var granted = answer.Accept ? (SessionPermissions)answer.GrantedPermissions : SessionPermissions.None;
        if (answer.Accept)
        {
            // Nunca mais que o pedido.
            if (granted == SessionPermissions.None || ((int)granted & ~request.Permissions) != 0
                || SessionPermissionRules.Validate(granted).Count > 0)
            {
                return new AgentResult(false, "Permissões concedidas inválidas.");
            }
        }
        // Removal comes only after validation so an invalid answer leaves the request open for
        // another try; failing here means a concurrent answer or a server end took it after the
        // lookup above, so only one reply is ever sent.
        if (!_pendingRequests.TryRemove(answer.SessionId, out _))
        {
            return new AgentResult(false, "Este pedido já foi respondido ou expirou.");
        }
        _logger.LogInformation("Pedido {SessionId} de {From} {Decision} pelo usuário do console",
            request.SessionId, request.FromDeviceId, answer.Accept ? "aceito" : "recusado");
        // _audit is set in ExecuteAsync before the signaling client starts, and requests reach
        // this code only through that client's messages.
        await _audit!.RecordAsync(
            answer.Accept ? AuditEventType.SessionAuthorized : AuditEventType.SessionRefused,
            request.FromDeviceId,
            request.SessionId,
            new Dictionary<string, string> { ["by"] = "console-user", ["granted"] = granted.ToString(), ["requested"] = ((SessionPermissions)request.Permissions).ToString() })
            .ConfigureAwait(false);
        // The server hears the decision before local apps are told the request is closed.
        await SendQuietlyAsync(new RespondSessionMessage(request.SessionId, answer.Accept, (int)granted)).ConfigureAwait(false);
        Broadcast?.Invoke(new SharedRequestClosed(request.SessionId));
        return new AgentResult(true);
    }

    /// <summary>Reconecta ao sinalizador já, se ele espera entre tentativas; não interrompe uma conexão em curso.</summary>
    public void RefreshSignaling()
    {
        // Only a client waiting between attempts is nudged; Connecting or Online clients are left
        // alone.
        if (_signaling is { State: SignalingState.Disconnected } signaling) signaling.Reconnect();
    }

    /// <summary>Avisa o servidor que a sessão foi encerrada.</summary>
    public Task NotifyEndedAsync(string sessionId, SessionEndReason reason)
        => SendQuietlyAsync(new EndSessionMessage(sessionId, reason));

    /// <summary>
    /// Pede ao servidor a reabertura de uma sessão cuja conexão caiu; devolve a nova autorização,
    /// que <see cref="OnMessage"/> entrega, ou null sem conexão ou sem resposta a tempo.
    /// </summary>
    public async Task<SessionAuthorizedMessage?> RejoinAsync(string sessionId, TimeSpan timeout)
    {
        // Without an Online client no rejoin can be requested, so the caller gets null at once.
        if (_signaling is not { State: SignalingState.Online } signaling)
        {
            return null;
        }
        var awaiter = new TaskCompletionSource<SessionAuthorizedMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the request is sent so a fast reply handled by OnMessage
        // already finds it.
        _awaitingRejoin[sessionId] = awaiter;
        try
        {
            await signaling.RejoinSessionAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            // WaitAsync throws TimeoutException when the server does not re-authorize in time,
            // which the filter below turns into null.
            return await awaiter.Task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or WebSocketException)
        {
            return null;
        }
        finally
        {
            // Clears the entry whether the rejoin succeeded, timed out or failed to send.
            _awaitingRejoin.TryRemove(sessionId, out _);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Sessions end before the signaling client is disposed, so anything a session sends
        // through this coordinator while ending still has a client to go through.
        foreach (var session in _sessions.Values)
        {
            await session.EndAsync(SessionEndReason.ProcessTerminated).ConfigureAwait(false);
        }
        if (_signaling is not null)
        {
            await _signaling.DisposeAsync().ConfigureAwait(false);
        }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Host entry point; on a valid configuration it returns only when stoppingToken is cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // On this early return no signaling client exists, so ConnectionState stays Disconnected and
        // every publish or send does nothing.
        if (!_server.IsSignalingConfigured || !Uri.TryCreate(_server.SignalingUrl, UriKind.Absolute, out var baseUri)
            || (_server.RequireTls && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            _logger.LogError("SignalingUrl ausente, inválida ou sem TLS: o serviço não conectará ao servidor");
            return;
        }
        // This may block up to AdoptionWait while a logged-on console user's client is expected to
        // offer an identity.
        _identity = await LoadIdentityAsync(stoppingToken).ConfigureAwait(false);
        var log = new HashChainedAuditLog(_paths.AuditDirectory, _time);
        // The lambda reads _identity at each record; it is already non-null here and stays so.
        _audit = new AuditRecorder(log, () => _identity.Id.Value, _time, _loggerFactory.CreateLogger<AuditRecorder>());
        _logger.LogInformation("Serviço ÁgilDesk {Version}: computador {DeviceId} ({Fingerprint})", DiagnosticsService.AppVersion, _identity.Id.Value, _identity.Fingerprint);

        _signaling = new SignalingClient(new SignalingClientOptions(baseUri, DiagnosticsService.AppVersion, Environment.MachineName, CertificatePolicy), _identity, _loggerFactory.CreateLogger<SignalingClient>());
        // Both publish methods do nothing while not Online, so changes made while offline would
        // never reach the server without this resend on reconnect.
        _signaling.StateChanged += (_, state) =>
        {
            if (state == SignalingState.Online)
            {
                PublishCodeToServer();
                PublishUnattended();
            }
            Broadcast?.Invoke(Status());
        };
        _signaling.MessageReceived += (_, message) => OnMessage(message);
        // Start precedes the handlers' first use, which is why both subscriptions are attached
        // above it.
        _signaling.Start();

        // Keeps the service alive; cancellation makes Task.Delay throw OperationCanceledException,
        // which BackgroundService treats as a normal stop.
        await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Carrega a identidade estável ou, se ainda não houver e houver usuário no console, espera o
    /// cliente entregá-la. Depois do prazo, o serviço gera a sua.
    /// </summary>
    private async Task<DeviceIdentity> LoadIdentityAsync(CancellationToken stoppingToken)
    {
        // A stored identity always wins, so adoption and generation happen only on first run.
        if (_identityStore.Exists)
        {
            return _identityStore.LoadExisting();
        }
        // Waiting makes sense only when a user is logged on at the console, since only their
        // client can offer an identity; otherwise a new one is generated immediately.
        if (SessionProcess.ActiveConsoleSession() is { } session && SessionProcess.HasLoggedOnUser(session))
        {
            _logger.LogInformation("Aguardando o ÁgilDesk do usuário entregar a identidade deste computador");
            Broadcast?.Invoke(Status());
            try
            {
                // A timeout falls through to generation; cancellation of stoppingToken propagates
                // out of the service instead.
                return await _identityReady.Task.WaitAsync(AdoptionWait, stoppingToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Nenhum cliente entregou a identidade em {Minutes} min: criando uma nova", AdoptionWait.TotalMinutes);
            }
        }
        var own = DeviceIdentity.CreateNew(_time.GetUtcNow());
        _identityStore.Store(own);
        // Completes the shared task so later OfferIdentity calls, which see the stored identity
        // anyway, do not leave it pending.
        _identityReady.TrySetResult(own);
        return own;
    }

    private void PublishUnattended()
    {
        if (_signaling is not { State: SignalingState.Online })
        {
            return;
        }
        var settings = _settings.Current;
        // Unattended access is advertised as available only when it is enabled and a password hash
        // has been set.
        _ = SendQuietlyAsync(new PublishUnattendedMessage(settings.UnattendedEnabled && !string.IsNullOrEmpty(settings.UnattendedPasswordHash)));
    }

    /// <summary>Valida a senha do acesso não supervisionado e deixa rastro na auditoria.</summary>
    private async Task<UnattendedAuthResult> VerifyUnattendedAsync(SessionAuthorizedMessage authorization, string password)
    {
        // The gate decides; this method only logs, audits and maps the result.
        var decision = _unattended.Verify(authorization, password);
        _logger.LogInformation("Sessão {SessionId}: acesso não supervisionado de {Technician} — {Decision}", authorization.SessionId, authorization.TechnicianEmail ?? "?", decision);
        await _audit!.RecordAsync(decision == UnattendedDecision.Accepted ? AuditEventType.SessionAuthorized : AuditEventType.SessionRefused,
            authorization.PeerDeviceId, authorization.SessionId, new Dictionary<string, string>
            {
                ["mode"] = "unattended", ["technician"] = authorization.TechnicianEmail ?? "?", ["decision"] = decision.ToString(),
            }).ConfigureAwait(false);
        // Any decision not listed, including a wrong password, is reported as WrongPassword.
        return decision switch
        {
            UnattendedDecision.Accepted => UnattendedAuthResult.Accepted,
            UnattendedDecision.TechnicianNotAllowed => UnattendedAuthResult.TechnicianNotAllowed,
            UnattendedDecision.LockedOut => UnattendedAuthResult.LockedOut,
            UnattendedDecision.Disabled => UnattendedAuthResult.Disabled,
            _ => UnattendedAuthResult.WrongPassword,
        };
    }

    private void PublishCodeToServer()
    {
        if (_signaling is not { State: SignalingState.Online })
        {
            return;
        }
        // A code is published only when both the hash and the expiry are present; anything else
        // revokes.
        SignalingMessage message = _code.CodeHashBase64 is { } hash && _code.ExpiresAt is { } expires
            ? new PublishAccessCodeMessage(hash, expires)
            : new RevokeAccessCodeMessage();
        _ = SendQuietlyAsync(message);
    }

    internal void OnMessage(SignalingMessage message)
    {
        switch (message)
        {
            // This case must precede the Host-role case so that a re-authorization of a running
            // session never starts a second host session; without a waiting RejoinAsync the
            // message is dropped.
            case SessionAuthorizedMessage session when _sessions.ContainsKey(session.SessionId):
                // Sessão já conhecida: é o acesso devolvido após a reabertura, não um técnico novo.
                if (_awaitingRejoin.TryRemove(session.SessionId, out var awaiter))
                {
                    awaiter.TrySetResult(session);
                }
                break;
            // Only authorizations for the Host role open a host session; other roles are ignored.
            case SessionAuthorizedMessage { Role: SessionRole.Host } session:
                _ = StartHostSessionAsync(session);
                break;
            case IncomingSessionMessage request:
                OnIncomingRequest(request);
                break;
            // A SessionEnded message first ends a running session, then closes a pending request;
            // ids matching neither are ignored.
            case SessionEndedMessage ended when _sessions.TryGetValue(ended.SessionId, out var session):
                _ = session.RemoteEndedAsync(ended.Reason);
                break;
            case SessionEndedMessage ended when _pendingRequests.TryRemove(ended.SessionId, out _):
                Broadcast?.Invoke(new SharedRequestClosed(ended.SessionId));
                break;
        }
    }

    private void OnIncomingRequest(IncomingSessionMessage m)
    {
        // The request is stored before delivery so an answer arriving during SendToConsoleUser
        // already finds it.
        _pendingRequests[m.SessionId] = m;
        // A missing delegate counts as zero listeners, which refuses the request.
        var delivered = SendToConsoleUser?.Invoke(Shared(m)) ?? 0;
        if (delivered > 0)
        {
            _logger.LogInformation("Pedido sem código de {From} repassado ao usuário do console", m.FromDeviceId);
        }
        else
        {
            // Sem ninguém na sessão do console para responder, o pedido é recusado na hora.
            _pendingRequests.TryRemove(m.SessionId, out _);
            _logger.LogInformation("Pedido sem código de {From} recusado: nenhum ÁgilDesk aberto na sessão do console", m.FromDeviceId);
            // Permissions 0 with a false acceptance is the same reply AnswerRequestAsync sends for
            // a refusal.
            _ = SendQuietlyAsync(new RespondSessionMessage(m.SessionId, false, 0));
        }
    }

    private static SharedIncomingRequest Shared(IncomingSessionMessage m) =>
        new(m.SessionId, m.FromDeviceId, m.FromFriendlyName, m.FromFingerprint, m.Permissions, m.ExpiresAt);

    private async Task StartHostSessionAsync(SessionAuthorizedMessage authorization)
    {
        // The session goes through Authenticating before Establishing; these steps follow that order.
        var state = new SessionStateMachine();
        // The machine is moved through Authenticating into Establishing before the session object
        // is built.
        state.TransitionTo(SessionState.Authenticating);
        state.TransitionTo(SessionState.Establishing);
        PipeHostMedia? media = null;
        // The media factory stores the PipeHostMedia it creates in the local above so the
        // coordinator can attach it to the helper below.
        var session = new HostSession(this, authorization, state, _identity!, _audit!, _loggerFactory.CreateLogger<HostSession>(), MaxFileBytes,
            permissions =>
            {
                media = new PipeHostMedia(_helpers, permissions, _loggerFactory.CreateLogger<PipeHostMedia>());
                return media;
            }, VerifyUnattendedAsync);
        // Registered before attaching so EndSessionAsync, StopAsync and server SessionEnded
        // messages can reach it even if attaching fails.
        _sessions[authorization.SessionId] = session;
        session.Ended += (_, reason) =>
        {
            _sessions.TryRemove(authorization.SessionId, out var _);
            _announced.TryRemove(authorization.SessionId, out var _);
            Broadcast?.Invoke(new SharedSessionEnded(authorization.SessionId, reason.ToString()));
        };
        session.PresenterPointerChanged += (_, pointer) => Broadcast?.Invoke(new PresenterPointer(authorization.SessionId, pointer.X, pointer.Y, pointer.Visible));
        session.Files.OfferReceived += offer => _ = AcceptFileAsync(offer);
        try
        {
            // If the helper cannot be reached the session ends with Error and is never announced
            // to local apps.
            await media.AttachAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sessão {SessionId}: auxiliar indisponível", authorization.SessionId);
            await session.EndAsync(SessionEndReason.Error).ConfigureAwait(false);
            return;
        }
        // Elevado só quando o auxiliar roda com o token do System.
        var elevated = _helpers.Current?.Token == HelperToken.System;
        await _audit!.RecordAsync(AuditEventType.SessionAuthorized, authorization.PeerDeviceId, authorization.SessionId,
            new Dictionary<string, string> { ["by"] = "agent", ["technician"] = authorization.TechnicianName ?? "?", ["elevated"] = elevated ? "true" : "false" })
            .ConfigureAwait(false);
        var started = new SharedSessionStarted(authorization.SessionId, authorization.PeerDeviceId, authorization.TechnicianName, authorization.GrantedPermissions,
            authorization.Unattended, elevated);
        // Stored before broadcasting so an app that connects in between still receives it through
        // Redelivery.
        _announced[authorization.SessionId] = started;
        Broadcast?.Invoke(started);
        // The session starts only after it is audited and announced.
        await session.StartAsync().ConfigureAwait(false);
    }

    private async Task AcceptFileAsync(IncomingOffer offer)
    {
        await _acceptLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The received folder is resolved and created on each offer, so a folder removed
            // between transfers is recreated.
            var folder = ReceivedFolder.Resolve(_paths);
            Directory.CreateDirectory(folder);
            await offer.AcceptAsync(FileNameSanitizer.UniquePath(folder, offer.SuggestedName)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are turned into a rejection with the reason sent to the
            // peer; other exceptions end the discarded task.
            await offer.RejectAsync("Não foi possível gravar na pasta de recebidos: " + ex.Message).ConfigureAwait(false);
        }
        finally
        {
            _acceptLock.Release();
        }
    }

    private async Task SendQuietlyAsync(SignalingMessage message)
    {
        try
        {
            // A local copy keeps the null check and the send on the same client instance.
            var client = _signaling;
            if (client is not null)
            {
                await client.SendAsync(message).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or WebSocketException or OperationCanceledException)
        {
            // Send failures of these kinds are logged and swallowed, so callers can fire and
            // forget; other exception types still propagate.
            _logger.LogWarning("Não foi possível enviar {Type} ao servidor: {Reason}", message.GetType().Name, ex.Message);
        }
    }
}
