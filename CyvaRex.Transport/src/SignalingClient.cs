using System.Net.Security;
using System.Net.WebSockets;
using CyvaRex.Core.Protocol;
using CyvaRex.Security.Identity;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Transport;

/// <summary>Onde e como se apresentar ao servidor de sinalização.</summary>
public sealed record class SignalingClientOptions(
    Uri BaseUri,
    string ClientVersion,
    string FriendlyName,
    RemoteCertificateValidationCallback? CertificatePolicy);

/// <summary>
/// Conexão com o servidor de sinalização: um WebSocket (ws/wss do endereço http/https configurado),
/// apresentação hello → challenge → auth (nonce assinado com a chave do computador) → welcome, e
/// reconexão em segundo plano enquanto não for descartado. Depois do welcome, toda mensagem do
/// servidor sai em <see cref="MessageReceived"/>; um <c>error</c> do servidor deixa o estado
/// <see cref="SignalingState.Rejected"/> com o código em <see cref="LastErrorCode"/>.
/// </summary>
public sealed class SignalingClient : IAsyncDisposable
{
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

    private readonly SignalingClientOptions _options;
    private readonly DeviceIdentity _identity;
    private readonly ILogger<SignalingClient> _logger;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _disposed = new();
    private CancellationTokenSource? _attempt;
    private ClientWebSocket? _socket;
    private Task? _loop;
    private int _state;

    public SignalingClient(SignalingClientOptions options, DeviceIdentity identity, ILogger<SignalingClient> logger)
    {
        _options = options;
        _identity = identity;
        _logger = logger;
    }

    public event EventHandler<SignalingState>? StateChanged;

    /// <summary>Cada mensagem do servidor depois do welcome, no laço de leitura.</summary>
    public event EventHandler<SignalingMessage>? MessageReceived;

    public SignalingState State => (SignalingState)Volatile.Read(ref _state);

    public string? LastError { get; private set; }

    /// <summary>Código do último <c>error</c> do servidor (ex.: "id-conflict").</summary>
    public string? LastErrorCode { get; private set; }

    public void Start() => _loop ??= Task.Run(RunAsync);

    /// <summary>Derruba a conexão atual (ou a espera entre tentativas) e conecta de novo já.</summary>
    public void Reconnect()
    {
        try { _attempt?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Envia uma mensagem; sem conexão aceita pelo servidor, lança <see cref="InvalidOperationException"/>.</summary>
    public Task SendAsync(SignalingMessage message, CancellationToken cancellationToken = default)
    {
        // Falha pela Task, não na chamada: quem dispara sem aguardar não recebe a exceção na mão.
        if (State != SignalingState.Online || _socket is not { } socket)
            return Task.FromException(new InvalidOperationException("Sem conexão com o servidor ÁgilDesk."));
        return SendAsync(socket, message, cancellationToken);
    }

    public Task RejoinSessionAsync(string sessionId, CancellationToken cancellationToken) =>
        SendAsync(new RejoinSessionMessage(sessionId), cancellationToken);

    public async ValueTask DisposeAsync()
    {
        if (_disposed.IsCancellationRequested) return;
        _disposed.Cancel();
        Reconnect();
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        SetState(SignalingState.Disconnected);
    }

    private async Task RunAsync()
    {
        var failures = 0;
        while (!_disposed.IsCancellationRequested)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_disposed.Token);
            _attempt = attempt;
            TimeSpan delay;
            try
            {
                await RunConnectionAsync(attempt.Token).ConfigureAwait(false);
                failures = 0;
                // Recusado pelo servidor: insistir logo só repetiria a recusa.
                delay = State == SignalingState.Rejected ? MaxRetryDelay : TimeSpan.FromSeconds(1);
            }
            catch (Exception ex)
            {
                failures++;
                delay = TimeSpan.FromSeconds(Math.Min(MaxRetryDelay.TotalSeconds, Math.Pow(2, Math.Min(failures - 1, 5))));
                if (!attempt.IsCancellationRequested)
                {
                    LastError = ex.Message;
                    _logger.LogInformation("Sinalização indisponível: {Reason}", ex.Message);
                }
            }
            finally
            {
                var socket = Interlocked.Exchange(ref _socket, null);
                socket?.Abort();
                socket?.Dispose();
                if (State != SignalingState.Rejected) SetState(SignalingState.Disconnected);
            }

            // Reconnect (ou o descarte) cancela a tentativa: aí não há espera.
            try
            {
                await Task.Delay(delay, attempt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task RunConnectionAsync(CancellationToken ct)
    {
        SetState(SignalingState.Connecting);
        var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = _options.CertificatePolicy;
        _socket = socket;
        await socket.ConnectAsync(RelayStream.ToWebSocketUri(_options.BaseUri), ct).ConfigureAwait(false);

        var deviceId = _identity.Id.Value;
        await SendAsync(socket, new HelloMessage(ProtocolInfo.Version, deviceId, _identity.PublicKeySpkiBase64,
            _options.ClientVersion, _options.FriendlyName), ct).ConfigureAwait(false);
        var buffer = new byte[ProtocolInfo.MaxSignalingMessageBytes];
        var online = false;
        while (true)
        {
            var message = await ReceiveAsync(socket, buffer, ct).ConfigureAwait(false);
            if (message is null) return;
            switch (message)
            {
                case ErrorMessage error:
                    LastErrorCode = error.Code;
                    LastError = error.Message;
                    _logger.LogWarning("Servidor recusou a conexão: {Code} ({Message})", error.Code, error.Message);
                    SetState(SignalingState.Rejected);
                    return;
                case ChallengeMessage challenge when !online:
                    var signature = _identity.Sign(ProtocolInfo.AuthPayload(challenge.Nonce, deviceId));
                    await SendAsync(socket, new AuthMessage(Convert.ToBase64String(signature)), ct).ConfigureAwait(false);
                    break;
                case WelcomeMessage when !online:
                    online = true;
                    LastError = null;
                    LastErrorCode = null;
                    SetState(SignalingState.Online);
                    break;
                default:
                    if (online) MessageReceived?.Invoke(this, message);
                    break;
            }
        }
    }

    /// <summary>Uma mensagem de texto inteira; null quando o servidor fecha. Mensagens desconhecidas são puladas.</summary>
    private static async Task<SignalingMessage?> ReceiveAsync(ClientWebSocket socket, byte[] buffer, CancellationToken ct)
    {
        while (true)
        {
            var count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                if (count == buffer.Length) throw new InvalidDataException("Mensagem do servidor acima do limite.");
                result = await socket.ReceiveAsync(buffer.AsMemory(count), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                count += result.Count;
            }
            while (!result.EndOfMessage);
            if (ProtocolJson.TryDeserialize(buffer.AsSpan(0, count)) is { } message) return message;
        }
    }

    private async Task SendAsync(ClientWebSocket socket, SignalingMessage message, CancellationToken ct)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(ProtocolJson.Serialize(message));
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private void SetState(SignalingState state)
    {
        if (Interlocked.Exchange(ref _state, (int)state) != (int)state)
            StateChanged?.Invoke(this, state);
    }
}
