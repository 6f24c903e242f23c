using CyvaRex.Agent.Native;
using CyvaRex.Capture;
using CyvaRex.Capture.Encode;
using CyvaRex.Core.Permissions;
using CyvaRex.Sharing;
using CyvaRex.Sharing.Agent;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Agent.Helper;

/// <summary>
/// A mídia do host do lado do serviço: cada chamada da <see cref="HostSession"/> vira uma mensagem
/// ao auxiliar, que captura e injeta na sessão do usuário; os quadros, o cursor e as falhas voltam
/// pelo mesmo pipe. Fechar o pipe encerra o auxiliar.
/// </summary>
public sealed class PipeHostMedia(HelperSupervisor helpers, SessionPermissionSet permissions, ILogger<PipeHostMedia> logger) : IHostMedia
{
    /// <summary>Quanto uma chamada síncrona espera a resposta do auxiliar.</summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

    private readonly object _requestGate = new();
    private readonly object _flowGate = new();
    private HelperConnection? _connection;
    private volatile Pending? _pending;
    private Func<bool> _canEncode = () => true;
    /// <summary>O último Flow enviado; o auxiliar começa codificando.</summary>
    private bool _flow = true;
    private Timer? _flowTimer;
    private HelperStatus? _status;
    private volatile bool _disposed;
    /// <summary>O laço de leitura acabou: nenhuma resposta virá mais.</summary>
    private volatile bool _closed;

    public event Action<EncodedFrame>? FrameEncoded;
    public event Action<CursorUpdateMessage>? CursorChanged;
    public event Action<int>? InputBlockChanged;
    public event Action<string>? Failed;

    public string EncoderName => _status?.EncoderName ?? string.Empty;
    public string StatusMessage => _status?.StatusMessage ?? string.Empty;
    public PixelRect CaptureBounds => _status?.Bounds ?? default;

    /// <summary>Abre o auxiliar, passa as permissões concedidas e começa a ouvi-lo.</summary>
    public async Task AttachAsync(CancellationToken cancellationToken)
    {
        var connection = await helpers.AcquireAsync(cancellationToken).ConfigureAwait(false);
        _connection = connection;
        // Com o token do SYSTEM o auxiliar alcança o UAC e a tela de bloqueio: segue o desktop de entrada.
        await connection.SendAsync(HelperMessageType.Configure,
            HelperMessages.EncodeConfigure((int)permissions.Granted, connection.Token == HelperToken.System)).ConfigureAwait(false);
        _ = ReceiveAsync(connection.Pipe);
    }

    public IReadOnlyList<RemoteMonitorInfo> GetMonitors() =>
        PeerMessages.DecodeMonitors(Request(HelperMessageType.GetMonitors, [], HelperMessageType.Monitors)
            ?? throw new TimeoutException("O auxiliar não respondeu com a lista de monitores."));

    public void StartCapture(int monitorIndex, int bitrateKbps, Func<bool> canEncode)
    {
        _canEncode = canEncode;
        // O auxiliar responde com o estado, ou com Failed, que chega à sessão pelo evento.
        Request(HelperMessageType.StartCapture, HelperMessages.EncodeStart(monitorIndex, bitrateKbps), HelperMessageType.Status);
        _flowTimer ??= new Timer(_ => UpdateFlow(), null, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10));
    }

    public int StopCapture()
    {
        _flowTimer?.Dispose();
        _flowTimer = null;
        return Released(Request(HelperMessageType.StopCapture, [], HelperMessageType.Released));
    }

    public void SetBitrate(int kbps) => Send(HelperMessageType.SetBitrate, PeerMessages.EncodeInt32(kbps));

    public void RequestKeyFrame() => Send(HelperMessageType.KeyFrame, []);

    public void Apply(MouseInputMessage mouse) => Send(HelperMessageType.Mouse, PeerMessages.EncodeMouse(mouse));

    public void Apply(KeyInputMessage key) => Send(HelperMessageType.Key, PeerMessages.EncodeKey(key));

    public int ReleaseAll() => Released(Request(HelperMessageType.ReleaseAll, [], HelperMessageType.Released));

    public bool Perform(RemoteSpecialAction action)
    {
        if (action != RemoteSpecialAction.LockWorkstation)
        {
            return false;
        }

        Send(HelperMessageType.LockWorkstation, []);
        return true;
    }

    public void Dispose()
    {
        _disposed = true;
        _flowTimer?.Dispose();
        // Sem o pipe, o auxiliar solta a captura e sai.
        _connection?.Pipe.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private static int Released(byte[]? reply) => reply is null ? 0 : PeerMessages.DecodeInt32(reply);

    private async Task ReceiveAsync(FramedPipe pipe)
    {
        try
        {
            while (await pipe.ReceiveAsync().ConfigureAwait(false) is { } message)
            {
                var type = (HelperMessageType)message.Type;
                switch (type)
                {
                    case HelperMessageType.Frame:
                        FrameEncoded?.Invoke(HelperMessages.DecodeFrame(message.Payload));
                        UpdateFlow();
                        break;
                    case HelperMessageType.Cursor:
                        CursorChanged?.Invoke(PeerMessages.DecodeCursor(message.Payload));
                        break;
                    case HelperMessageType.InputBlock:
                        InputBlockChanged?.Invoke(PeerMessages.DecodeInt32(message.Payload));
                        break;
                    case HelperMessageType.Status:
                        _status = HelperMessages.DecodeStatus(message.Payload);
                        break;
                    case HelperMessageType.Failed:
                        // Uma chamada à espera não terá a sua resposta.
                        _pending?.Reply.TrySetResult(null);
                        Failed?.Invoke(PeerMessages.DecodeText(message.Payload));
                        break;
                }

                if (_pending is { } pending && pending.Type == type)
                {
                    pending.Reply.TrySetResult(message.Payload);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException)
        {
            logger.LogInformation("Pipe do auxiliar encerrado: {Reason}", ex.Message);
        }

        _closed = true;
        _pending?.Reply.TrySetResult(null);
        if (!_disposed)
        {
            Failed?.Invoke("O auxiliar da sessão foi encerrado.");
        }
    }

    /// <summary>Envia e espera a resposta do tipo dado; null se não veio a tempo ou o pipe caiu.</summary>
    private byte[]? Request(HelperMessageType type, byte[] payload, HelperMessageType replyType)
    {
        lock (_requestGate)
        {
            var pending = new Pending(replyType, new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously));
            _pending = pending;
            try
            {
                // Sem auxiliar, ou com o pipe já fechado, não há quem responda.
                if (_connection is null || _closed)
                {
                    return null;
                }

                Send(type, payload);
                return pending.Reply.Task.Wait(ReplyTimeout) ? pending.Reply.Task.Result : null;
            }
            finally
            {
                _pending = null;
            }
        }
    }

    /// <summary>Avisa o auxiliar quando a contrapressão da sessão muda, para ele pausar ou voltar a codificar.</summary>
    private void UpdateFlow()
    {
        lock (_flowGate)
        {
            var canEncode = _canEncode();
            if (canEncode != _flow)
            {
                _flow = canEncode;
                Send(HelperMessageType.Flow, HelperMessages.EncodeBool(canEncode));
            }
        }
    }

    /// <summary>Envia na ordem das chamadas; um pipe caído só fica no log (o laço de leitura avisa a sessão).</summary>
    private void Send(HelperMessageType type, byte[] payload)
    {
        try
        {
            _connection?.SendAsync(type, payload).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            logger.LogDebug("Mensagem {Type} não entregue ao auxiliar: {Reason}", type, ex.Message);
        }
    }

    private sealed record Pending(HelperMessageType Type, TaskCompletionSource<byte[]?> Reply);
}
