using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography;
using CyvaRex.Client.Services;
using CyvaRex.Core.Access;
using CyvaRex.Core.Audit;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Identity;
using CyvaRex.Security.Access;
using CyvaRex.Sharing;
using CyvaRex.Sharing.Agent;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Fachada da aplicacao ao servidor de sinalizacao e dona do relogio das sessoes.
/// Nao conhece o protocolo de quadros do WebSocket: fala em mensagens completas e
/// delega o transporte ao <see cref="SignalingClient"/>.
/// </summary>
public sealed class SessionCoordinator : IAsyncDisposable, ISessionSignaling
{
    private readonly LocalDeviceService _device;
    private readonly AuditRecorder _audit;
    private readonly ISettingsStore _settings;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<SessionCoordinator> _logger;
    private readonly ServerOptions _server;
    /// <summary>
    /// Keyed by the client-made requestId. Completed with the pending message, or with null on
    /// SessionFailedMessage.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SessionPendingMessage?>> _pendingRequests = new();
    /// <summary>
    /// Keyed by session id. Completed with the authorization, or with null when the session ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SessionAuthorizedMessage?>> _awaitingAuthorization = new();
    private readonly ConcurrentDictionary<string, SessionStateMachine> _states = new();
    /// <summary>
    /// Live sessions only. HasActiveSession is derived from this dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerSession> _sessions = new();
    private SignalingClient? _signaling;
    private int _handingOver;
    private Uri? _baseUri;
    /// <summary>
    /// Counts ID-conflict recoveries for the whole process.
    /// </summary>
    private int _identityRegenerations;
    private AccessCode? _currentCode;
    private int _disposed;
    /// <summary>Ultima resposta negativa do servidor, em texto para o tecnico.</summary>
    private string? _lastFailure;

    public SessionCoordinator(LocalDeviceService device, AuditRecorder audit, ISettingsStore settings,
        IOptions<ServerOptions> server, AccessCodeService accessCodes, AgentConnection agent, ILoggerFactory loggerFactory)
    {
        Agent = agent;
        _device = device;
        _audit = audit;
        _settings = settings;
        _server = server.Value;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<SessionCoordinator>();
        CertificatePolicy = ServerCertificatePolicy.Create(_server.CertificatePinSha256);
        // Toda troca do codigo de acesso e republicada no servidor.
        _currentCode = accessCodes.Current;
        accessCodes.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccessCodeService.Current))
                PublishAccessCode(accessCodes.Current);
        };

        // O agente avisa quando precisa de identidade: esta maquina entrega a
        // propria chave a ele. A cada status o codigo corrente e republicado.
        agent.StatusChanged += status =>
        {
            if (status?.NeedsIdentity == true)
                _ = Task.Run(HandOverIdentityAsync);
            // Republishes on every status change, because IsServing decides whether the agent or
            // this connection carries the code.
            PublishAccessCode(_currentCode);
        };
    }

    /// <summary>Agente do computador: acesso nao supervisionado permanente via servico do sistema.</summary>
    public AgentConnection Agent { get; }

    /// <summary>
    /// ID do computador que outros instaladores do ÁgilDesk usam para entrar.
    /// Vem do <b>agente</b> quando ele o informa; senao, o ID local.
    /// </summary>
    public string ShareableDeviceId => Agent.Status?.DeviceId ?? _device.Id.Value;

    /// <summary>
    /// Oferece a chave deste computador ao servico da maquina. Aceita a oferta,
    /// a identidade local e entregue ao servico e a conexao de sinalizacao e
    /// reerguida com a nova identidade.
    /// </summary>
    private async Task HandOverIdentityAsync()
    {
        // Reentrada: um status repetido nao inicia uma segunda troca em curso.
        if (HasActiveSession || Interlocked.Exchange(ref _handingOver, 1) != 0) return;
        // The exported key bytes are zeroed in finally, whatever the outcome of the offer.
        var key = _device.Identity.ExportForMachineService();
        try
        {
            var result = await Agent.OfferIdentityAsync(Convert.ToBase64String(key)).ConfigureAwait(false);
            if (!result.Success)
            {
                _logger.LogWarning("O serviço não aceitou a identidade deste computador: {Error}", result.Error);
                return;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            // The flag is cleared in finally, so a rejected or failed offer allows a later status
            // to retry.
            Volatile.Write(ref _handingOver, 0);
        }

        var previous = _device.Id.Value;
        // This disposes the current client, moves the identity to the machine service, audits and
        // reconnects under the new ID.
        await RestartWithNewIdentityAsync(_signaling, () => _device.HandOverToMachineService(), "machine-service")
            .ConfigureAwait(false);
        _logger.LogInformation(
            "ID {Previous} entregue ao serviço ÁgilDesk; este programa passa a acessar outros computadores como {Current}",
            previous, _device.Id.Value);
    }

    /// <summary>Mudanca de estado da conexao com o servidor de sinalizacao.</summary>
    public event EventHandler<SignalingState>? ConnectionChanged;

    /// <summary>Toda mensagem relevante recebida do servidor; a janela principal filtra o que lhe cabe.</summary>
    public event EventHandler<SignalingMessage>? MessageReceived;

    /// <summary>Pedido de acesso para ser consultado pelo usuario. Pode nao chegar nunca; a sessao tambem expira em silencio.</summary>
    public event EventHandler<IncomingRequest>? IncomingRequestReceived;

    /// <summary>
    /// Sessao autorizada em que este computador e o acessado. Entregue antes de
    /// iniciada, para a UI anexar o espelho local.
    /// </summary>
    public event EventHandler<HostSession>? HostSessionStarted;

    /// <summary>A solicitacao expirou, foi cancelada ou ja entrou em outra sessao; a UI fecha o dialogo pendente.</summary>
    public event EventHandler<string>? IncomingRequestClosed;

    /// <summary>Politica de validacao do certificado do servidor, criada a partir do pin configurado.</summary>
    public RemoteCertificateValidationCallback CertificatePolicy { get; }

    /// <summary>Teto configuravel para envio/recepcao de arquivo (operador, via settings.json).</summary>
    private long MaxFileBytes => _settings.Current.MaxFileTransferMegabytes * 1024L * 1024L;

    public bool IsConfigured => _server.IsSignalingConfigured;

    public bool HasActiveSession => !_sessions.IsEmpty;

    public SignalingState ConnectionState => _signaling?.State ?? SignalingState.Disconnected;

    public string? ConnectionError => _signaling?.LastError;

    /// <summary>Identidade publica deste dispositivo, para exibir na interface sem vazar o caminho do keystore.</summary>
    public DeviceIdentityRef Identity => new(_device.Identity);

    /// <summary>Inicia a conexao em segundo plano. Nao bloqueia a UI e nao levanta excecao. Idempotente: um segundo Start nao sabota a conexao ativa.</summary>
    public void Start()
    {
        // Idempotent. An unconfigured server or an existing client makes this a no-op.
        if (!IsConfigured || _signaling is not null) return;

        // Requires an absolute URL. With RequireTls, the scheme must be https.
        if (!Uri.TryCreate(_server.SignalingUrl, UriKind.Absolute, out var uri)
            || (_server.RequireTls && uri.Scheme != Uri.UriSchemeHttps))
        {
            _logger.LogError("SignalingUrl inválida ou sem TLS: a conexão com o servidor não será iniciada");
            return;
        }

        // Kept so identity restarts reconnect to the same server.
        _baseUri = uri;
        StartSignaling();
    }

    private void StartSignaling()
    {
        var options = new SignalingClientOptions(_baseUri!, DiagnosticsService.AppVersion,
            _settings.Current.FriendlyName ?? Environment.MachineName, CertificatePolicy);
        var signaling = new SignalingClient(options, _device.Identity, _loggerFactory.CreateLogger<SignalingClient>());

        // The handler uses the local `signaling`, not the field. Conflict recovery therefore
        // receives the instance that faulted, and RecoverFromIdConflictAsync compares it with
        // _signaling to ignore a client that was already replaced.
        signaling.StateChanged += (_, state) =>
        {
            ConnectionChanged?.Invoke(this, state);
            // Every transition to Online, including reconnects, republishes the current code.
            if (state == SignalingState.Online) PublishAccessCode(_currentCode);
            else if (state == SignalingState.Rejected && signaling.LastErrorCode == "id-conflict")
                _ = Task.Run(() => RecoverFromIdConflictAsync(signaling));
        };
        signaling.MessageReceived += (_, message) => OnMessage(message);

        // The field is set before Start, so PublishAccessCode, called from the Connected handler,
        // sees this client.
        _signaling = signaling;
        signaling.Start();
    }

    /// <summary>
    /// O servidor ja atribui este ID a outro computador. Uma identidade nova vale
    /// uma reconexao; o reinicio e limitado por execucao — alem do limite, o
    /// motivo fica no log em vez de um restart em malha.
    /// </summary>
    private async Task RecoverFromIdConflictAsync(SignalingClient rejected)
    {
        // The counter rises before the other checks, so conflicts 1 to 3 each regenerate the
        // identity and the fourth only logs. A disposed coordinator or a superseded client also
        // stops here.
        if (Interlocked.Increment(ref _identityRegenerations) > 3 || _disposed != 0
            || !ReferenceEquals(_signaling, rejected))
        {
            _logger.LogError("Conflito de ID repetido no servidor; não será gerada outra identidade nesta execução");
            return;
        }

        var previous = _device.Id.Value;
        await RestartWithNewIdentityAsync(rejected, () => _device.RegenerateAfterConflict(), "server-id-conflict")
            .ConfigureAwait(false);
        _logger.LogWarning(
            "ID {Previous} já pertencia a outro computador no servidor; nova identidade {Current}",
            previous, _device.Id.Value);
    }

    /// <summary>Sequencia comum de troca de identidade: encerra a conexao, aplica a identidade, audita e reergue a conexao.</summary>
    private async Task RestartWithNewIdentityAsync(SignalingClient? current, Action regenerate, string reason)
    {
        // Order matters. The old connection is closed before the identity changes, the audit runs
        // after regenerate so it records the new fingerprint, and only then is a fresh client
        // built.
        if (current is not null)
            await current.DisposeAsync().ConfigureAwait(false);

        regenerate();
        await _audit.RecordAsync(AuditEventType.DeviceIdentityRegenerated, details: new Dictionary<string, string>
        {
            ["reason"] = reason,
            ["fingerprint"] = _device.Identity.Fingerprint
        }).ConfigureAwait(false);

        // There is no reconnect after disposal, or when Start never accepted a URL.
        if (_baseUri is not null && _disposed == 0)
            StartSignaling();
    }

    public Task SendAsync(SignalingMessage message, CancellationToken cancellationToken = default)
    {
        // RequestSessionAsync turns this exception into a failed result carrying its message.
        var signaling = _signaling ?? throw new InvalidOperationException("Sem conexão com o servidor ÁgilDesk.");
        return signaling.SendAsync(message, cancellationToken);
    }

    /// <summary>Entrega o codigo corrente ao agente, se ele esta servindo, e publica ou revoga o codigo no servidor quando conectado.</summary>
    public void PublishAccessCode(AccessCode? code)
    {
        // The code is stored even when offline, so the Connected handler can publish it later.
        _currentCode = code;
        // Only the hashed form produced by AccessCodeHashing is sent. The raw code never leaves
        // this method.
        var base64 = code is null ? null : AccessCodeHashing.ComputeBase64(code.Value);

        // Com o agente servindo, e ele quem recebe o codigo.
        var agentServing = Agent.IsServing;
        if (agentServing)
            Agent.PublishCodeAsync(base64, code?.ExpiresAt);

        if (_signaling?.State != SignalingState.Online)
            return;

        // So publica por esta conexao se o agente nao esta servindo; do contrario
        // (ou sem codigo) revoga o que esta conexao possa ter publicado.
        SignalingMessage message = agentServing || code is null
            ? new RevokeAccessCodeMessage()
            : new PublishAccessCodeMessage(base64!, code.ExpiresAt);

        _ = SendQuietlyAsync(message);
    }

    /// <summary>
    /// Historico de consultas realizadas a partir desta instalacao, como o
    /// servidor o devolve. Vazio sem conexao ou sem resposta a tempo.
    /// </summary>
    public async Task<IReadOnlyList<SessionHistoryItem>> RequestHistoryAsync(TimeSpan? timeout = null)
    {
        if (_signaling is not { State: SignalingState.Online } signaling)
            return [];

        // Continuations run asynchronously, so completing from OnMessage does not run the caller
        // on the receive path.
        var tcs = new TaskCompletionSource<SessionHistoryMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Observe(object? _, SignalingMessage m)
        {
            if (m is SessionHistoryMessage message) tcs.TrySetResult(message);
        }

        // Subscribed before sending, so a fast reply is not missed. Any SessionHistoryMessage
        // completes the wait.
        MessageReceived += Observe;
        try
        {
            await signaling.SendAsync(new RequestSessionHistoryMessage()).ConfigureAwait(false);
            // TimeoutException e capturada logo abaixo; vazio e a forma de indisponivel.
            var response = await tcs.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            return response.Sessions;
        }
        catch (TimeoutException)
        {
            return [];
        }
        finally
        {
            MessageReceived -= Observe;
        }
    }

    public async Task<OutgoingResult> RequestSessionAsync(
        string targetDeviceId,
        SessionPermissions permissions,
        string? accessCode,
        CancellationToken cancellationToken,
        string? unattendedPassword = null)
    {
        if (_signaling is not { State: SignalingState.Online } signaling)
            return new OutgoingResult(false, "Sem conexão com o servidor ÁgilDesk.");

        var state = new SessionStateMachine();
        state.TransitionTo(SessionState.Requesting);
        var requestId = Guid.NewGuid().ToString("N");
        var pendingTcs = new TaskCompletionSource<SessionPendingMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a SessionPendingMessage that arrives immediately is not
        // lost.
        _pendingRequests[requestId] = pendingTcs;

        // Audited before sending. Only permissions are recorded, never the code or password.
        await _audit.RecordAsync(AuditEventType.SessionRequested,
            remoteDeviceId: targetDeviceId,
            details: new Dictionary<string, string> { ["permissions"] = permissions.ToString() }).ConfigureAwait(false);

        try
        {
            // Modo senha: sem codigo de acesso. A senha nao viaja neste pedido
            // e nao entra em audit.
            var unattended = !string.IsNullOrEmpty(unattendedPassword);
            // In unattended mode the access code is sent as null and the password is not sent at
            // all.
            await signaling.SendAsync(new RequestSessionMessage(
                requestId, targetDeviceId, (int)permissions,
                unattended ? null : accessCode, unattended), cancellationToken).ConfigureAwait(false);

            // Null here means OnMessage received a SessionFailedMessage for this requestId.
            var pending = await pendingTcs.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
            if (pending is null)
            {
                state.TransitionTo(SessionState.Failed, SessionEndReason.Refused);
                // _lastFailure is the text OnMessage set from the failure reason. The literal is
                // used when none was set.
                return new OutgoingResult(false, _lastFailure ?? "Computador indisponível: confira o ID e se o ÁgilDesk está aberto e conectado nele.");
            }

            state.TransitionTo(SessionState.AwaitingAuthorization);
            _states[pending.SessionId] = state;
            // GetOrAdd, not a new source, because OnAuthorized may already have created and
            // completed the entry if the authorization arrived before this line ran.
            var awaitTcs = _awaitingAuthorization.GetOrAdd(pending.SessionId, _ => new TaskCompletionSource<SessionAuthorizedMessage?>(TaskCreationOptions.RunContinuationsAsynchronously));

            // Cancelling after the server assigned a session id also cancels it on the server. The
            // registration ends with this method.
            using var reg = cancellationToken.Register(() =>
                _ = signaling.SendAsync(new CancelSessionMessage(pending.SessionId)));

            // Waits until the server's ExpiresAt plus 10 s of grace, so a consent that arrives
            // right at expiry is still received. For example, ExpiresAt 60 s from now gives a 70 s
            // wait. A local clock already past ExpiresAt leaves just the grace.
            var authorized = await awaitTcs.Task
                .WaitAsync(TimeSpan.FromTicks(Math.Max(0, (pending.ExpiresAt - DateTimeOffset.UtcNow).Ticks)) + TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

            if (authorized is null)
            {
                // EndReason was set by OnEnded through the state stored in _states.
                var reason = state.EndReason;
                var text = reason switch
                {
                    SessionEndReason.Refused => "O usuário do computador remoto recusou o acesso.",
                    SessionEndReason.RequestExpired => "O pedido expirou sem resposta do usuário remoto.",
                    SessionEndReason.Cancelled => "Pedido cancelado.",
                    _ => "Pedido encerrado: " + SessionStateText.ToDisplay(reason) + "."
                };
                return new OutgoingResult(false, text);
            }

            var session = new ViewerSession(this, authorized, state, _device.Identity, _audit,
                _loggerFactory.CreateLogger<ViewerSession>(), MaxFileBytes)
            {
                // A senha so e mantida se o servidor autorizou o modo nao supervisionado.
                UnattendedPassword = authorized.Unattended ? unattendedPassword : null
            };
            _sessions[authorized.SessionId] = session;
            // Ending the session removes it from _sessions and _states.
            session.Ended += (_, _) => Forget(authorized.SessionId);
            return new OutgoingResult(true, "Autorizado.", session);
        }
        catch (OperationCanceledException)
        {
            return new OutgoingResult(false, "Pedido cancelado.");
        }
        catch (TimeoutException)
        {
            return new OutgoingResult(false, "O servidor não respondeu a tempo.");
        }
        catch (InvalidOperationException ex)
        {
            return new OutgoingResult(false, ex.Message);
        }
        finally
        {
            _pendingRequests.TryRemove(requestId, out _);
            // The requestId-to-sessionId mapping is not stored, so the waiter is found through the
            // session id whose _states entry holds this same state machine. The _states entry
            // itself stays, and Forget or OnEnded remove it later.
            foreach (var key in _states.Where(kv => ReferenceEquals(kv.Value, state)).Select(kv => kv.Key).ToList())
            {
                _awaitingAuthorization.TryRemove(key, out _);
            }
        }
    }

    public async Task RespondAsync(IncomingRequest request, bool accept, SessionPermissions granted)
    {
        ArgumentNullException.ThrowIfNull(request);

        var sessionId = request.Message.SessionId;
        // A rejection closes the state locally before replying. An acceptance leaves it in _states
        // for OnAuthorized to reuse.
        if (!accept)
        {
            request.State.TryTransitionTo(SessionState.Closing, SessionEndReason.Refused);
            request.State.TryTransitionTo(SessionState.Closed);
            _states.TryRemove(sessionId, out _);
        }

        await _audit.RecordAsync(accept ? AuditEventType.SessionAuthorized : AuditEventType.SessionRefused,
            remoteDeviceId: request.Message.FromDeviceId,
            sessionId: sessionId,
            details: new Dictionary<string, string>
            {
                ["granted"] = granted.ToString(),
                ["requested"] = ((SessionPermissions)request.Message.Permissions).ToString()
            }).ConfigureAwait(false);

        // Sent after the audit. Send failures are only logged.
        await SendQuietlyAsync(new RespondSessionMessage(sessionId, accept, (int)granted)).ConfigureAwait(false);
    }

    /// <summary>
    /// Retoma uma sessao autorizada cuja conexao de midia caiu, com a mesma
    /// sessionId. Devolve a nova autorizacao; null se o servidor nao respondeu
    /// a tempo ou a sessao foi encerrada.
    /// </summary>
    public async Task<SessionAuthorizedMessage?> RejoinAsync(string sessionId, TimeSpan timeout)
    {
        if (_signaling is not { State: SignalingState.Online } signaling) return null;

        var tcs = new TaskCompletionSource<SessionAuthorizedMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The indexer replaces any earlier waiter for the same session id.
        _awaitingAuthorization[sessionId] = tcs;

        try
        {
            await signaling.SendAsync(new RejoinSessionMessage(sessionId)).ConfigureAwait(false);
            var authorized = await tcs.Task.WaitAsync(timeout).ConfigureAwait(false);
            // Null means OnEnded completed the waiter because the session ended during the rejoin.
            return authorized is not null
                && string.Equals(authorized.SessionId, sessionId, StringComparison.Ordinal)
                ? authorized
                : null; // nulo = a sessao foi encerrada durante o rejoin
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.Net.WebSockets.WebSocketException)
        {
            return null;
        }
        finally
        {
            _awaitingAuthorization.TryRemove(sessionId, out _);
        }
    }

    public Task NotifyEndedAsync(string sessionId, SessionEndReason reason) =>
        SendQuietlyAsync(new EndSessionMessage(sessionId, reason));

    /// <summary>Encurta a espera do cliente de sinalizacao entre tentativas. No-op sem cliente ou fora dessa espera.</summary>
    public void RefreshSignaling()
    {
        if (_signaling is { State: SignalingState.Disconnected } signaling) signaling.Reconnect();
    }

    public async ValueTask DisposeAsync()
    {
        // A second DisposeAsync returns immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Sessions end first, while the connection still exists.
        foreach (var session in _sessions.Values)
            await session.EndAsync(SessionEndReason.LocalUserEnded).ConfigureAwait(false);

        // O agente nao e filho desta conexao: ela encerra, o servico continua.
        if (_signaling is not null)
            await _signaling.DisposeAsync().ConfigureAwait(false);
    }

    private void OnMessage(SignalingMessage message)
    {
        // Raised for every message before internal routing.
        MessageReceived?.Invoke(this, message);

        switch (message)
        {
            case SessionPendingMessage pending:
                // Unknown request ids, such as requests that already timed out, are ignored.
                if (_pendingRequests.TryGetValue(pending.RequestId, out var tcs))
                    tcs.TrySetResult(pending);
                break;
            case SessionFailedMessage failed:
                if (_pendingRequests.TryGetValue(failed.RequestId, out var failedTcs))
                {
                    // Texto explicativo, nao o codigo cru do protocolo: esta mensagem
                    // cai direto na linha de estado da janela.
                    var text = failed.Reason switch
                    {
                        "rate-limited" => "Muitos pedidos seguidos; aguarde um minuto.",
                        "invalid-request" => "Pedido inválido.",
                        "invalid-code" => "Código de acesso incorreto ou expirado. Peça o código atual exibido no computador remoto.",
                        "code-required" => "O computador remoto está com o código de acesso desligado. Peça para ativá-lo nas configurações do ÁgilDesk dele.",
                        "login-required" => "Entre com sua conta de técnico para acessar outro computador.",
                        "technician-limit" => "Sua conta já está no limite de acessos simultâneos (conta externa: um por vez). Encerre um acesso antes de abrir outro.",
                        "unattended-unavailable" => "O computador remoto não está com o acesso não supervisionado ligado (ou o serviço do ÁgilDesk não está rodando nele).",
                        _ => "Computador indisponível: confira o ID e se o ÁgilDesk está aberto e conectado nele.",
                    };
                    // Stored before completing the waiter, so RequestSessionAsync reads it after
                    // the null result.
                    _lastFailure = text;
                    failedTcs.TrySetResult(null);
                }
                break;
            case IncomingSessionMessage incoming:
            {
                var state = new SessionStateMachine();
                state.TransitionTo(SessionState.Requesting);
                state.TransitionTo(SessionState.AwaitingAuthorization);
                // Stored so that RespondAsync, OnAuthorized and OnEnded find this same state by
                // session id.
                _states[incoming.SessionId] = state;
                _logger.LogInformation("Pedido de acesso de {From} ({Fingerprint}) para {Permissions}",
                    incoming.FromDeviceId, incoming.FromFingerprint, (SessionPermissions)incoming.Permissions);
                IncomingRequestReceived?.Invoke(this, new IncomingRequest(incoming, state));
                break;
            }
            case SessionAuthorizedMessage authorized:
                OnAuthorized(authorized);
                break;
            case SessionEndedMessage ended:
                OnEnded(ended);
                break;
        }
    }

    private void OnAuthorized(SessionAuthorizedMessage m)
    {
        // Sessao ja viva localmente: a autorizacao completa um rejoin pendente.
        if (_sessions.ContainsKey(m.SessionId))
        {
            if (_awaitingAuthorization.TryRemove(m.SessionId, out var follow))
                follow.TrySetResult(m);
            return;
        }

        // Autorizacao de um pedido feito daqui: entrega a quem a aguarda.
        if (m.Role == SessionRole.Viewer)
        {
            // Viewer authorizations never build a session here. RequestSessionAsync does that from
            // the completed waiter.
            _awaitingAuthorization.GetOrAdd(m.SessionId,
                _ => new TaskCompletionSource<SessionAuthorizedMessage?>(TaskCreationOptions.RunContinuationsAsynchronously))
                .TrySetResult(m);
            return;
        }

        // A host authorization with no prior incoming request still gets a state advanced to
        // AwaitingAuthorization.
        if (!_states.TryGetValue(m.SessionId, out var state))
        {
            state = new SessionStateMachine();
            state.TransitionTo(SessionState.Requesting);
            state.TransitionTo(SessionState.AwaitingAuthorization);
            _states[m.SessionId] = state;
        }

        var session = new HostSession(this, m, state, _device.Identity, _audit, _loggerFactory.CreateLogger<HostSession>(), MaxFileBytes,
            permissions => new InProcessHostMedia(permissions, _loggerFactory.CreateLogger<InProcessHostMedia>(), allowTouch: true, followInputDesktop: false));
        // Registered before the event and start, so HasActiveSession and Forget already see it.
        _sessions[m.SessionId] = session;
        session.Ended += (_, _) => Forget(m.SessionId);

        // Ainda nao iniciada: a UI anexa o espelho local a sessao antes de
        // StartAsync.
        HostSessionStarted?.Invoke(this, session);

        // Fire-and-forget: a sessao segue sem bloquear o tratamento das mensagens.
        _ = session.StartAsync();
    }

    private void OnEnded(SessionEndedMessage m)
    {
        // A live session handles the remote end itself.
        if (_sessions.TryGetValue(m.SessionId, out var session))
        {
            _ = session.RemoteEndedAsync(m.Reason);
            return;
        }

        // This applies to any request still pending in _states. The UI is told to close its
        // dialog.
        if (_states.TryRemove(m.SessionId, out var state))
        {
            state.TryTransitionTo(SessionState.Closing, m.Reason);
            state.TryTransitionTo(SessionState.Closed);
            IncomingRequestClosed?.Invoke(this, m.SessionId);
        }

        // Quem aguarda a autorizacao desta sessao recebe null: ela foi encerrada.
        if (_awaitingAuthorization.TryRemove(m.SessionId, out var awaiting))
            awaiting.TrySetResult(null);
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
            // Without a client, nothing is sent and nothing is logged.
            if (_signaling is not null)
                await _signaling.SendAsync(message).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.WebSockets.WebSocketException or OperationCanceledException)
        {
            _logger.LogWarning("Não foi possível enviar {Type} ao servidor: {Reason}", message.GetType().Name, ex.Message);
        }
    }
}
