using System.Buffers.Binary;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Transport;

/// <summary>Uma mensagem do link entre pares: o tipo e o payload.</summary>
public sealed record class PeerFrame(PeerMessageType Type, byte[] Payload);

/// <summary>Relógio monotônico em microssegundos, o mesmo dos carimbos de captura.</summary>
public static class PeerClock
{
    public static long NowMicros => (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));
}

/// <summary>
/// Link de mensagens sobre o canal seguro: quadros <c>[uint32 LE tamanho = 1 + payload][tipo][payload]</c>,
/// escritas serializadas e um único laço de leitura. Fechar o link fecha o stream.
/// </summary>
public sealed class PeerLink : IAsyncDisposable
{
    /// <summary>O mesmo teto do pipe do auxiliar, por onde passam os mesmos quadros de vídeo.</summary>
    private const int MaxFrameBytes = 16 * 1024 * 1024;

    private readonly Stream _stream;
    private readonly ILogger? _logger;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private int _closed;
    private long _lastReceived = Stopwatch.GetTimestamp();

    public PeerLink(Stream stream, ILogger? logger)
    {
        _stream = stream;
        _logger = logger;
    }

    public event Action<PeerFrame>? FrameReceived;

    /// <summary>Disparado uma vez quando o link fecha; a exceção é nula num fim limpo.</summary>
    public event Action<Exception?>? Closed;

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    /// <summary>Carimbo do <see cref="Stopwatch"/> da última mensagem recebida.</summary>
    public long LastReceivedTimestamp => Interlocked.Read(ref _lastReceived);

    public void Start() => _ = Task.Run(ReadLoopAsync);

    public async Task SendAsync(PeerMessageType type, ReadOnlyMemory<byte> payload)
    {
        var frame = new byte[5 + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)(1 + payload.Length));
        frame[4] = (byte)type;
        payload.CopyTo(frame.AsMemory(5));

        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsClosed) throw new IOException("O link com o outro computador está fechado.");
            await _stream.WriteAsync(frame).ConfigureAwait(false);
            await _stream.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Uma escrita que falha deixa o stream num estado desconhecido: o link fecha.
            Close(ex);
            if (ex is IOException) throw;
            throw new IOException("Falha ao enviar ao outro computador.", ex);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Como <see cref="SendAsync"/>, mas uma falha de envio só fica no log.</summary>
    public async Task TrySendAsync(PeerMessageType type, ReadOnlyMemory<byte> payload)
    {
        try
        {
            await SendAsync(type, payload).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            _logger?.LogDebug("Mensagem {Type} não enviada: {Reason}", type, ex.Message);
        }
    }

    /// <summary>Derruba o link (por exemplo, sem sinal de vida): quem escuta <see cref="Closed"/> recebe o motivo.</summary>
    public void Abort(string reason) => Close(new IOException(reason));

    public ValueTask DisposeAsync()
    {
        Close(null);
        return ValueTask.CompletedTask;
    }

    private async Task ReadLoopAsync()
    {
        var header = new byte[5];
        try
        {
            while (!IsClosed)
            {
                if (await _stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false).ConfigureAwait(false) < header.Length)
                {
                    Close(null);
                    return;
                }
                var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
                if (length is < 1 or > MaxFrameBytes) throw new InvalidDataException($"Quadro de tamanho inválido ({length}).");
                var payload = new byte[length - 1];
                await _stream.ReadExactlyAsync(payload).ConfigureAwait(false);
                Interlocked.Exchange(ref _lastReceived, Stopwatch.GetTimestamp());
                FrameReceived?.Invoke(new PeerFrame((PeerMessageType)header[4], payload));
            }
        }
        catch (Exception ex)
        {
            Close(ex);
        }
    }

    private void Close(Exception? error)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        if (error is not null) _logger?.LogDebug("Link encerrado: {Reason}", error.Message);
        // Fechar o stream destrava a leitura pendente e avisa o outro lado.
        _ = DisposeStreamAsync();
        Closed?.Invoke(error);
    }

    private async Task DisposeStreamAsync()
    {
        try
        {
            await _stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug("Falha ao fechar o stream do link: {Reason}", ex.Message);
        }
    }
}
