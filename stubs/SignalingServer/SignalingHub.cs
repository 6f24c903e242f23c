// Stand-in: a lógica do substituto do servidor de sinalização do ÁgilDesk, só o que os clientes
// enviam e esperam: apresentação assinada, códigos de acesso publicados (hash), acesso não
// supervisionado, pedidos de sessão, retransmissão por token de uso único, contas de técnico e
// histórico. Tudo em memória; nada sobrevive ao processo.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using CyvaRex.Core.Access;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Security.Access;
using CyvaRex.Security.Credentials;
using CyvaRex.Security.Identity;

namespace CyvaRex.SignalingServer;

internal sealed class SignalingHub
{
    private static readonly TimeSpan RequestLifetime = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RelayPartnerWait = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan LoginLifetime = TimeSpan.FromDays(30);

    private readonly Lock _gate = new();
    private readonly Dictionary<string, string> _keys = [];              // deviceId → SPKI (base64) já provada
    private readonly Dictionary<string, Connection> _online = [];        // deviceId → conexão atual
    private readonly Dictionary<string, Session> _sessions = [];
    private readonly Dictionary<string, RelaySlot> _relay = [];          // token → ponto de encontro
    private readonly Dictionary<string, Account> _accounts = [];         // e-mail → conta
    private readonly Dictionary<string, (Account Account, string Code)> _signups = [];
    private readonly Dictionary<string, (Account Account, DateTimeOffset ExpiresAt)> _logins = [];

    // ------------------------------------------------------------------ sinalização

    public async Task ConnectAsync(HttpContext context)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var connection = new Connection(socket, $"http://{context.Request.Host}/relay");
        try
        {
            if (await ReceiveAsync(socket).ConfigureAwait(false) is not HelloMessage hello)
            {
                await FailAsync(connection, SignalingErrors.InvalidRequest, "Esperava hello.").ConfigureAwait(false);
                return;
            }
            if (hello.ProtocolVersion < ProtocolInfo.MinSupportedVersion)
            {
                await FailAsync(connection, SignalingErrors.UnsupportedVersion, "Atualize o ÁgilDesk.").ConfigureAwait(false);
                return;
            }
            if (IsBoundToAnotherKey(hello))
            {
                await FailAsync(connection, SignalingErrors.IdConflict, "Este ID já pertence a outro computador.").ConfigureAwait(false);
                return;
            }
            var spki = TryFromBase64(hello.PublicKeySpki);
            if (spki is null || DeviceIdentity.DeriveId(spki).Value != hello.DeviceId)
            {
                await FailAsync(connection, SignalingErrors.AuthFailed, "O ID não corresponde à chave.").ConfigureAwait(false);
                return;
            }

            var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            await SendAsync(connection, new ChallengeMessage(nonce)).ConfigureAwait(false);
            if (await ReceiveAsync(socket).ConfigureAwait(false) is not AuthMessage auth
                || TryFromBase64(auth.Signature) is not { } signature
                || !DeviceIdentity.Verify(spki, ProtocolInfo.AuthPayload(nonce, hello.DeviceId), signature))
            {
                await FailAsync(connection, SignalingErrors.AuthFailed, "Assinatura inválida.").ConfigureAwait(false);
                return;
            }

            Connection? replaced;
            lock (_gate)
            {
                _keys[hello.DeviceId] = hello.PublicKeySpki;
                _online.TryGetValue(hello.DeviceId, out replaced);
                _online[hello.DeviceId] = connection;
                connection.DeviceId = hello.DeviceId;
                connection.PublicKeySpki = hello.PublicKeySpki;
                connection.FriendlyName = hello.FriendlyName;
            }
            if (replaced is not null)
                _ = FailAsync(replaced, SignalingErrors.Replaced, "Outra conexão deste computador assumiu.");
            await SendAsync(connection, new WelcomeMessage(hello.DeviceId, DateTimeOffset.UtcNow)).ConfigureAwait(false);

            while (await ReceiveAsync(socket).ConfigureAwait(false) is { } message)
                await HandleAsync(connection, message).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or InvalidDataException)
        {
            // Conexão caiu: o cliente reconecta sozinho.
        }
        finally
        {
            lock (_gate)
            {
                if (connection.DeviceId is { } id && _online.TryGetValue(id, out var current) && current == connection)
                    _online.Remove(id);
            }
        }
    }

    private Task HandleAsync(Connection c, SignalingMessage message)
    {
        switch (message)
        {
            case PublishAccessCodeMessage publish:
                lock (_gate) (c.CodeHash, c.CodeExpiresAt) = (publish.CodeHashBase64, publish.ExpiresAt);
                return Task.CompletedTask;
            case RevokeAccessCodeMessage:
                lock (_gate) c.CodeHash = null;
                return Task.CompletedTask;
            case PublishUnattendedMessage unattended:
                lock (_gate) c.Unattended = unattended.Enabled;
                return Task.CompletedTask;
            case RequestSessionMessage request:
                return RequestSessionAsync(c, request);
            case RespondSessionMessage respond:
                return RespondAsync(c, respond);
            case CancelSessionMessage cancel:
                return EndAsync(c, cancel.SessionId, SessionEndReason.Cancelled, pendingOnly: true);
            case EndSessionMessage end:
                return EndAsync(c, end.SessionId, end.Reason, pendingOnly: false);
            case RejoinSessionMessage rejoin:
                return RejoinAsync(c, rejoin);
            case LoginMessage login:
                return LoginAsync(c, login);
            case ResumeLoginMessage resume:
                return ResumeAsync(c, resume);
            case LogoutMessage:
                lock (_gate)
                {
                    if (c.LoginToken is not null) _logins.Remove(c.LoginToken);
                    (c.Login, c.LoginToken) = (null, null);
                }
                return SendAsync(c, new SignedOutMessage("logout"));
            case SignupMessage signup:
                return SignupAsync(c, signup);
            case ConfirmSignupMessage confirm:
                return ConfirmSignupAsync(c, confirm);
            case RequestSessionHistoryMessage:
                return SendAsync(c, new SessionHistoryMessage(History(c)));
            default:
                return Task.CompletedTask;
        }
    }

    // ------------------------------------------------------------------ sessões

    private async Task RequestSessionAsync(Connection c, RequestSessionMessage request)
    {
        var now = DateTimeOffset.UtcNow;
        var requested = (SessionPermissions)request.Permissions;
        Session? session = null;
        string? failure = null;
        lock (_gate)
        {
            _online.TryGetValue(request.TargetDeviceId, out var target);
            if (SessionPermissionRules.Validate(requested).Count > 0) failure = "invalid-request";
            else if (target is null || target == c) failure = "target-offline";
            else if (request.AccessCode is not null && target.CodeHash is null) failure = "code-required";
            else if (request.AccessCode is not null && !CodeMatches(request.AccessCode, target, now)) failure = "invalid-code";
            else if (request.AccessCode is null && request.Unattended && !target.Unattended) failure = "unattended-unavailable";
            if (failure is null && target is not null)
            {
                session = new Session(Guid.NewGuid().ToString("N"), now, now + RequestLifetime, c.RelayUrl)
                {
                    ViewerId = c.DeviceId!, ViewerSpki = c.PublicKeySpki!, ViewerName = c.FriendlyName,
                    HostId = target.DeviceId!, HostSpki = target.PublicKeySpki!, HostName = target.FriendlyName,
                    TechnicianName = c.Login?.DisplayName, TechnicianEmail = c.Login?.Email,
                    Requested = requested, Granted = requested,
                    Unattended = request.AccessCode is null && request.Unattended,
                };
                _sessions[session.Id] = session;
            }
        }
        if (session is null)
        {
            await SendAsync(c, new SessionFailedMessage(request.RequestId, failure!)).ConfigureAwait(false);
            return;
        }

        await SendAsync(c, new SessionPendingMessage(request.RequestId, session.Id, session.ExpiresAt)).ConfigureAwait(false);
        // Com código certo ou acesso não supervisionado, autoriza os dois lados de uma vez.
        if (request.AccessCode is not null || session.Unattended)
        {
            await AuthorizeAsync(session).ConfigureAwait(false);
            return;
        }

        // Sem código: quem está no computador decide (respond-session) até a validade do pedido.
        await SendAsync(Online(session.HostId), new IncomingSessionMessage(session.Id, session.ViewerId, session.ViewerName,
            DeviceIdentity.ComputeFingerprint(Convert.FromBase64String(session.ViewerSpki)), request.Permissions, session.ExpiresAt)).ConfigureAwait(false);
        _ = Task.Delay(RequestLifetime).ContinueWith(async _ =>
        {
            if (!TryEnd(session, SessionEndReason.RequestExpired, pendingOnly: true)) return;
            await SendAsync(Online(session.ViewerId), new SessionEndedMessage(session.Id, SessionEndReason.RequestExpired)).ConfigureAwait(false);
            await SendAsync(Online(session.HostId), new SessionEndedMessage(session.Id, SessionEndReason.RequestExpired)).ConfigureAwait(false);
        }, TaskScheduler.Default);
    }

    private async Task RespondAsync(Connection c, RespondSessionMessage respond)
    {
        Session? session;
        var accepted = false;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(respond.SessionId, out session) || session.State != SessionPhase.Pending || session.HostId != c.DeviceId)
                return;
            // Só o que foi pedido, e só combinações válidas (controle exige ver a tela).
            var granted = (SessionPermissions)respond.GrantedPermissions & session.Requested;
            if (respond.Accept && SessionPermissionRules.Validate(granted).Count == 0)
            {
                session.Granted = granted;
                accepted = true;
            }
        }
        if (accepted)
            await AuthorizeAsync(session).ConfigureAwait(false);
        else if (TryEnd(session, SessionEndReason.Refused, pendingOnly: true))
            await SendAsync(Online(session.ViewerId), new SessionEndedMessage(session.Id, SessionEndReason.Refused)).ConfigureAwait(false);
    }

    private async Task AuthorizeAsync(Session s)
    {
        string token;
        lock (_gate)
        {
            if (s.State != SessionPhase.Pending) return;
            s.State = SessionPhase.Authorized;
            s.StartedAt = DateTimeOffset.UtcNow;
            token = RelayToken(s);
        }
        await SendAsync(Online(s.HostId), Authorization(s, SessionRole.Host, token)).ConfigureAwait(false);
        await SendAsync(Online(s.ViewerId), Authorization(s, SessionRole.Viewer, token)).ConfigureAwait(false);
    }

    /// <summary>cancel-session (só pedido pendente, de quem pediu) e end-session (qualquer lado): o outro lado recebe session-ended.</summary>
    private async Task EndAsync(Connection c, string sessionId, SessionEndReason reason, bool pendingOnly)
    {
        Session? session;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out session) || (c.DeviceId != session.ViewerId && c.DeviceId != session.HostId))
                return;
            if (pendingOnly && c.DeviceId != session.ViewerId) return;
        }
        if (TryEnd(session, reason, pendingOnly))
            await SendAsync(Online(c.DeviceId == session.ViewerId ? session.HostId : session.ViewerId), new SessionEndedMessage(sessionId, reason)).ConfigureAwait(false);
    }

    /// <summary>Sessão viva: nova autorização (mesma sessão, nova credencial da retransmissão) a quem pediu; senão, session-ended.</summary>
    private async Task RejoinAsync(Connection c, RejoinSessionMessage rejoin)
    {
        SessionAuthorizedMessage? authorization = null;
        lock (_gate)
        {
            if (_sessions.TryGetValue(rejoin.SessionId, out var s) && s.State == SessionPhase.Authorized
                && (c.DeviceId == s.ViewerId || c.DeviceId == s.HostId))
                authorization = Authorization(s, c.DeviceId == s.HostId ? SessionRole.Host : SessionRole.Viewer, RelayToken(s));
        }
        await SendAsync(c, authorization ?? (SignalingMessage)new SessionEndedMessage(rejoin.SessionId, SessionEndReason.NetworkLost)).ConfigureAwait(false);
    }

    private bool TryEnd(Session s, SessionEndReason reason, bool pendingOnly)
    {
        lock (_gate)
        {
            if (s.State == SessionPhase.Ended || (pendingOnly && s.State != SessionPhase.Pending)) return false;
            s.State = SessionPhase.Ended;
            s.EndedAt = DateTimeOffset.UtcNow;
            s.EndReason = reason;
            if (s.RelayToken is not null) _relay.Remove(s.RelayToken);
            return true;
        }
    }

    private static SessionAuthorizedMessage Authorization(Session s, SessionRole role, string token) => role == SessionRole.Host
        ? new(s.Id, role, s.ViewerId, s.ViewerSpki, (int)s.Granted, s.RelayUrl, token, s.ViewerName, s.TechnicianName, s.TechnicianEmail, s.Unattended)
        : new(s.Id, role, s.HostId, s.HostSpki, (int)s.Granted, s.RelayUrl, token, s.HostName, s.TechnicianName, s.TechnicianEmail, s.Unattended);

    /// <summary>
    /// Token da retransmissão (chamar com o lock): os dois lados recebem o mesmo; depois de usado para
    /// parear, o próximo pedido (uma retomada) ganha um novo, que o outro lado reaproveita ao retomar.
    /// </summary>
    private string RelayToken(Session s)
    {
        if (s.RelayToken is null || !_relay.ContainsKey(s.RelayToken) || _relay[s.RelayToken].Paired)
        {
            s.RelayToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _relay[s.RelayToken] = new RelaySlot(s);
        }
        return s.RelayToken;
    }

    private static bool CodeMatches(string typed, Connection target, DateTimeOffset now)
    {
        var normalized = AccessCodePolicy.Normalize(typed);
        return normalized is not null && target.CodeExpiresAt > now
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(AccessCodeHashing.ComputeBase64(normalized)),
                Encoding.ASCII.GetBytes(target.CodeHash!));
    }

    private List<SessionHistoryItem> History(Connection c)
    {
        lock (_gate)
        {
            return _sessions.Values.Where(s => s.ViewerId == c.DeviceId).OrderByDescending(s => s.CreatedAt).Take(100)
                .Select(s => new SessionHistoryItem(s.HostId, s.HostName, s.CreatedAt, s.StartedAt, s.EndedAt,
                    s.EndReason?.ToString(), Interlocked.Read(ref s.Bytes), s.Unattended))
                .ToList();
        }
    }

    // ------------------------------------------------------------------ retransmissão

    public async Task RelayAsync(HttpContext context)
    {
        var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.Ordinal);
        RelaySlot? slot;
        lock (_gate)
        {
            if (!_relay.TryGetValue(token, out slot) || slot.Paired)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        bool first;
        lock (_gate)
        {
            first = slot.First is null;
            if (first) slot.First = socket;
            else slot.Paired = true;
        }
        if (!first)
        {
            // Segunda ponta: entrega-se à primeira, que copia nos dois sentidos até um lado fechar.
            slot.Partner.TrySetResult(socket);
            await slot.Done.Task.WaitAsync(context.RequestAborted).ConfigureAwait(false);
            return;
        }
        try
        {
            var partner = await slot.Partner.Task.WaitAsync(RelayPartnerWait, context.RequestAborted).ConfigureAwait(false);
            await Task.WhenAll(PumpAsync(socket, partner, slot.Session), PumpAsync(partner, socket, slot.Session)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            lock (_gate) _relay.Remove(token);
        }
        finally
        {
            slot.Done.TrySetResult();
        }
    }

    private static async Task PumpAsync(WebSocket from, WebSocket to, Session session)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await from.ReceiveAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                await to.SendAsync(buffer.AsMemory(0, result.Count), WebSocketMessageType.Binary, result.EndOfMessage, CancellationToken.None).ConfigureAwait(false);
                Interlocked.Add(ref session.Bytes, result.Count);
            }
            await to.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            from.Abort();
            to.Abort();
        }
    }

    // ------------------------------------------------------------------ contas de técnico

    private async Task LoginAsync(Connection c, LoginMessage login)
    {
        Account? account;
        lock (_gate) _accounts.TryGetValue(login.Email.Trim().ToLowerInvariant(), out account);
        await SendAsync(c, account is not null && PasswordHasher.Verify(login.Password, account.PasswordHash)
            ? SignIn(c, account)
            : new LoginResultMessage(false, Error: "invalid-credentials")).ConfigureAwait(false);
    }

    private Task ResumeAsync(Connection c, ResumeLoginMessage resume)
    {
        LoginResultMessage result;
        lock (_gate)
        {
            result = _logins.TryGetValue(resume.Token, out var login) && login.ExpiresAt > DateTimeOffset.UtcNow
                ? Result(c, login.Account, resume.Token, login.ExpiresAt)
                : new LoginResultMessage(false, Error: "login-expired");
        }
        return SendAsync(c, result);
    }

    private Task SignupAsync(Connection c, SignupMessage signup)
    {
        var email = signup.Email.Trim().ToLowerInvariant();
        string? error = null;
        if (!email.Contains('@', StringComparison.Ordinal) || string.IsNullOrWhiteSpace(signup.DisplayName)) error = "invalid-signup";
        else if (signup.Password.Length < 8) error = "weak-password";
        if (error is null)
        {
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
            lock (_gate)
            {
                if (_accounts.ContainsKey(email)) error = "invalid-signup";
                else _signups[email] = (new Account(email, signup.DisplayName.Trim(), PasswordHasher.Hash(signup.Password)), code);
            }
            // O "e-mail" de confirmação deste substituto é o console.
            if (error is null) Console.WriteLine($"Código de confirmação do cadastro de {email}: {code}");
        }
        return SendAsync(c, new SignupResultMessage(error is null, error));
    }

    private Task ConfirmSignupAsync(Connection c, ConfirmSignupMessage confirm)
    {
        var email = confirm.Email.Trim().ToLowerInvariant();
        Account? account = null;
        lock (_gate)
        {
            if (_signups.TryGetValue(email, out var pending) && pending.Code == confirm.Code.Trim())
            {
                _signups.Remove(email);
                _accounts[email] = account = pending.Account;
            }
        }
        return SendAsync(c, account is null ? new LoginResultMessage(false, Error: "invalid-signup-code") : SignIn(c, account));
    }

    private LoginResultMessage SignIn(Connection c, Account account)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTimeOffset.UtcNow + LoginLifetime;
        lock (_gate)
        {
            _logins[token] = (account, expiresAt);
            return Result(c, account, token, expiresAt);
        }
    }

    private static LoginResultMessage Result(Connection c, Account account, string token, DateTimeOffset expiresAt)
    {
        (c.Login, c.LoginToken) = (account, token);
        return new LoginResultMessage(true, token, expiresAt, account.Email, account.DisplayName, Role: "internal");
    }

    // ------------------------------------------------------------------ WebSocket

    private bool IsBoundToAnotherKey(HelloMessage hello)
    {
        lock (_gate) return _keys.TryGetValue(hello.DeviceId, out var bound) && bound != hello.PublicKeySpki;
    }

    private Connection? Online(string deviceId)
    {
        lock (_gate) return _online.GetValueOrDefault(deviceId);
    }

    private static async Task<SignalingMessage?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[ProtocolInfo.MaxSignalingMessageBytes];
        while (true)
        {
            var count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                if (count == buffer.Length) throw new InvalidDataException("Mensagem acima do limite.");
                result = await socket.ReceiveAsync(buffer.AsMemory(count), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                count += result.Count;
            }
            while (!result.EndOfMessage);
            if (ProtocolJson.TryDeserialize(buffer.AsSpan(0, count)) is { } message) return message;
        }
    }

    private static async Task SendAsync(Connection? c, SignalingMessage message)
    {
        if (c is null) return;
        var bytes = Encoding.UTF8.GetBytes(ProtocolJson.Serialize(message));
        await c.SendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            // Quem caiu reconecta e pede de novo.
        }
        finally
        {
            c.SendLock.Release();
        }
    }

    /// <summary>Manda <c>error</c> e fecha: o cliente fica recusado com o código.</summary>
    private static async Task FailAsync(Connection c, string code, string text)
    {
        await SendAsync(c, new ErrorMessage(code, text)).ConfigureAwait(false);
        await c.SendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await c.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, code, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException)
        {
        }
        finally
        {
            c.SendLock.Release();
        }
    }

    private static byte[]? TryFromBase64(string? text)
    {
        try
        {
            return text is null ? null : Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private sealed class Connection(WebSocket socket, string relayUrl)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string RelayUrl { get; } = relayUrl;
        public string? DeviceId { get; set; }
        public string? PublicKeySpki { get; set; }
        public string FriendlyName { get; set; } = "";
        public string? CodeHash { get; set; }
        public DateTimeOffset CodeExpiresAt { get; set; }
        public bool Unattended { get; set; }
        public Account? Login { get; set; }
        public string? LoginToken { get; set; }
    }

    private enum SessionPhase { Pending, Authorized, Ended }

    private sealed class Session(string id, DateTimeOffset createdAt, DateTimeOffset expiresAt, string relayUrl)
    {
        public string Id { get; } = id;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public string RelayUrl { get; } = relayUrl;
        public required string ViewerId { get; init; }
        public required string ViewerSpki { get; init; }
        public required string ViewerName { get; init; }
        public required string HostId { get; init; }
        public required string HostSpki { get; init; }
        public required string HostName { get; init; }
        public string? TechnicianName { get; init; }
        public string? TechnicianEmail { get; init; }
        public SessionPermissions Requested { get; init; }
        public SessionPermissions Granted { get; set; }
        public bool Unattended { get; init; }
        public SessionPhase State { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? EndedAt { get; set; }
        public SessionEndReason? EndReason { get; set; }
        public string? RelayToken { get; set; }
        public long Bytes;
    }

    private sealed class RelaySlot(Session session)
    {
        public Session Session { get; } = session;
        public WebSocket? First { get; set; }
        public bool Paired { get; set; }
        public TaskCompletionSource<WebSocket> Partner { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed record Account(string Email, string DisplayName, string PasswordHash);
}
