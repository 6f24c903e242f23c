using System.Buffers.Binary;
using System.Text.Json;

namespace CyvaRex.Sharing.Agent;

/// <summary>O app anunciou uma sessão compartilhada para a UI do usuário.</summary>
public sealed record SharedSessionStarted(
    string SessionId,
    string PeerDeviceId,
    string TechnicianName,
    int Permissions,
    bool Unattended,
    bool Elevated) : AgentClientMessage;

/// <summary>O fim da sessão, com o motivo do encerramento.</summary>
public sealed record SharedSessionEnded(string SessionId, string Reason) : AgentClientMessage;

/// <summary>
/// Posição do ponteiro do técnico — só as coordenadas, para a UI redesenhar o ponteiro.
/// </summary>
public sealed record PresenterPointer(string SessionId, int X, int Y, bool Visible) : AgentClientMessage;

/// <summary>
/// Pedido Shared aguardando a resposta do usuário. A janela pode mostrar também a <c>Fingerprint</c>,
/// pra o usuário conferir com o técnico em vez de confiar no <c>FromFriendlyName</c>.
/// </summary>
public sealed record SharedIncomingRequest(
    string SessionId,
    string FromDeviceId,
    string FromFriendlyName,
    string FromFingerprint,
    int Permissions,
    DateTimeOffset ExpiresAt) : AgentClientMessage;

/// <summary>Resposta da UI ao <see cref="SharedIncomingRequest"/> da mesma sessão.</summary>
public sealed record AnswerSharedRequest(string SessionId, bool Accept, int GrantedPermissions) : AgentClientMessage;

/// <summary>O pedido pendente foi descartado antes de uma resposta — a janela desse SessionId já pode fechar.</summary>
public sealed record SharedRequestClosed(string SessionId) : AgentClientMessage;

/// <summary>
/// Canal local app ↔ UI por named pipe, com serializador próprio.
/// </summary>
public static class AgentClientProtocol
{
    public const string PipeName = "CyvaRex.Agent";
    public const int MaxMessageBytes = 64 * 1024;

    /// <summary>
    /// Opções próprias do protocolo local.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Serialize(AgentClientMessage message) =>
        JsonSerializer.SerializeToUtf8Bytes(message, Json);

    public static AgentClientMessage? TryDeserialize(byte[] payload)
    {
        try
        {
            // This returns null for malformed JSON or an unsupported message type, and also for a
            // JSON null payload. Other exceptions still propagate.
            return JsonSerializer.Deserialize<AgentClientMessage>(payload, Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>
/// Framing das mensagens do pipe local: tamanho (4 bytes, little-endian), tipo (1 byte) e payload.
/// </summary>
public sealed class FramedPipe : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly int _maxMessageBytes;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly byte[] _header = new byte[5];

    public const int DefaultMaxMessageBytes = 16 * 1024 * 1024;

    public FramedPipe(Stream stream, int maxMessageBytes = DefaultMaxMessageBytes)
    {
        _stream = stream;
        _maxMessageBytes = maxMessageBytes;
    }

    public async Task SendAsync(byte type, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        // The length field counts the payload plus the type byte. A 10-byte payload is sent with
        // length 11, so the largest payload allowed is _maxMessageBytes - 1.
        if (payload.Length + 1 > _maxMessageBytes)
            throw new InvalidDataException("Mensagem grande demais para o pipe.");

        // This uses its own buffer rather than _header, because ReceiveAsync reads into _header
        // without taking the lock.
        var header = new byte[5];
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)(payload.Length + 1));
        header[4] = type;

        // This holds header, payload and flush together, so two concurrent sends cannot interleave
        // their bytes.
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            if (!payload.IsEmpty)
                await _stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Próxima mensagem (<c>type</c>, <c>payload</c>), ou <c>null</c> no fechamento ordenado do pipe.</summary>
    public async Task<(byte Type, byte[] Payload)?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // Only one receive may run at a time, because it shares _header and takes no lock.
        if (!await ReadExactlyOrEndAsync(_header, cancellationToken).ConfigureAwait(false))
            return null;

        var length = BinaryPrimitives.ReadUInt32LittleEndian(_header);

        // The length counts the type byte, so zero can never be valid. The bound is checked before
        // allocating, so a bad header cannot force a large buffer.
        if (length < 1 || length > (uint)_maxMessageBytes)
            throw new InvalidDataException("Tamanho de mensagem inválido no pipe.");

        var payload = new byte[length - 1];
        // An end of stream here comes after a full header, so it is always a truncated message,
        // not a clean close.
        if (payload.Length > 0 && !await ReadExactlyOrEndAsync(payload, cancellationToken).ConfigureAwait(false))
            throw new EndOfStreamException("Pipe fechado no meio de uma mensagem.");

        return (_header[4], payload);
    }

    public async ValueTask DisposeAsync()
    {
        await _stream.DisposeAsync().ConfigureAwait(false);
        _sendLock.Dispose();
    }

    private async Task<bool> ReadExactlyOrEndAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await _stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (n == 0)
            {
                // A close is clean only before the first byte of a read. After that, the stream is
                // partway through a message.
                if (read == 0)
                    return false; // fim válido: pipe fechado entre mensagens

                throw new EndOfStreamException("Pipe fechado no meio de uma mensagem.");
            }

            read += n;
        }

        return true;
    }
}
