using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;

using CyvaRex.Sharing;
using CyvaRex.Sharing.Agent;
using CyvaRex.Sharing.Desktop;
using CyvaRex.Transport;
using CyvaRex.Core.Permissions;

namespace CyvaRex.Agent.Helper;

/// <summary>
/// Processo auxiliar executado na sessão do usuário ativo: conecta-se ao pipe do
/// serviço, recebe a configuração das permissões da sessão e opera as mídias
/// (captura e injeção no desktop de entrada atual).
/// </summary>
public sealed class HelperHost
{
    private readonly string _pipeName;
    private readonly ILogger _logger;
    private FramedPipe? _pipe;
    private IHostMedia? _media;
    /// <summary>
    /// Volatile because the receive loop writes it while capture code may read it, possibly on
    /// another thread, through the delegate handed to StartCapture.
    /// </summary>
    private volatile bool _canEncode;
    private SessionPermissionSet? _permissions;
    private bool _followInputDesktop;

    public HelperHost(string pipeName, ILogger logger)
    {
        _pipeName = pipeName;
        _logger = logger;
        // Encoding starts enabled and stays so until a Flow message turns it off.
        _canEncode = true;
    }

    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        await using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 10,000 ms for the service. A timeout throws TimeoutException, which is
        // outside the try below and leaves RunAsync.
        await client.ConnectAsync(10_000, cancellationToken).ConfigureAwait(false);

        await using var pipe = new FramedPipe(client, FramedPipe.DefaultMaxMessageBytes);
        _pipe = pipe;
        // Ready goes out before any message is read, so the service hears from the helper first.
        await SendAsync(HelperMessageType.Ready, HelperMessages.EncodeBool(true)).ConfigureAwait(false);
        _logger.LogInformation("Auxiliar conectado ao serviço (sessão {Session}, área de trabalho {Desktop})",
            Process.GetCurrentProcess().SessionId, InputDesktop.CurrentInputName() ?? "?");

        try
        {
            while (true)
            {
                var message = await pipe.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                if (message is null)
                {
                    break;                                   // serviço fechou o pipe
                }
                Handle((HelperMessageType)message.Value.Type, message.Value.Payload);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException)
        {
            _logger.LogInformation("Pipe do serviço encerrado: {Reason}", ex.GetType().Name);
        }
        finally
        {
            // Runs however the loop ended, so capture and injection stop with the helper.
            _media?.Dispose();
        }
        return 0;
    }

    private void Handle(HelperMessageType type, byte[] payload)
    {
        switch (type)
        {
            case HelperMessageType.Configure:
                var (grant, followInputDesktop) = HelperMessages.DecodeConfigure(payload);
                // The previous media is disposed before its replacement, so a repeated Configure
                // never leaves two instances running.
                _media?.Dispose();
                // Permissions must be stored before CreateMedia, which reads them.
                _permissions = new SessionPermissionSet((SessionPermissions)grant, (SessionPermissions)grant);
                _followInputDesktop = followInputDesktop;
                _media = CreateMedia();
                break;

            case HelperMessageType.GetMonitors:
                // Not awaited. SendAsync logs pipe failures itself, so the receive loop keeps
                // running.
                SendAsync(HelperMessageType.Monitors, PeerMessages.EncodeMonitors(RequireMedia().GetMonitors()));
                break;

            case HelperMessageType.StartCapture:
                var (monitor, bitrateKbps) = HelperMessages.DecodeStart(payload);
                try
                {
                    // A delegate rather than the current value lets Flow pause or resume
                    // encoding of a capture already running.
                    RequireMedia().StartCapture(monitor, bitrateKbps, () => _canEncode);
                    SendStatus();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Falha ao iniciar a captura");
                    SendAsync(HelperMessageType.Failed, PeerMessages.EncodeText(ex.Message));
                }
                break;

            case HelperMessageType.StopCapture:
                // Replies with 0 when no Configure has created media yet.
                SendAsync(HelperMessageType.Released, PeerMessages.EncodeInt32(_media?.StopCapture() ?? 0));
                break;

            case HelperMessageType.SetBitrate:
                _media?.SetBitrate(PeerMessages.DecodeInt32(payload));
                break;

            case HelperMessageType.KeyFrame:
                _media?.RequestKeyFrame();
                break;

            case HelperMessageType.Mouse:
                _media?.Apply(PeerMessages.DecodeMouse(payload));
                break;

            case HelperMessageType.Key:
                _media?.Apply(PeerMessages.DecodeKey(payload));
                break;

            case HelperMessageType.ReleaseAll:
                SendAsync(HelperMessageType.Released,
                    PeerMessages.EncodeInt32(_media?.ReleaseAll() ?? 0));
                break;

            case HelperMessageType.LockWorkstation:
                _media?.Perform(RemoteSpecialAction.LockWorkstation);
                break;

            case HelperMessageType.Flow:
                _canEncode = HelperMessages.DecodeBool(payload);
                break;
        }
    }

    private IHostMedia RequireMedia() =>
        _media ?? throw new InvalidOperationException("Auxiliar sem configuração de sessão.");

    private InProcessHostMedia CreateMedia()
    {
        var media = new InProcessHostMedia(_permissions!, _logger, allowTouch: true, followInputDesktop: _followInputDesktop);
        // Blocks the encoder's callback until the frame is written, so this handler never has more
        // than one frame in flight. The other events send without waiting.
        media.FrameEncoded += f => SendAsync(HelperMessageType.Frame, HelperMessages.EncodeFrame(f)).GetAwaiter().GetResult();
        media.CursorChanged += c => SendAsync(HelperMessageType.Cursor, PeerMessages.EncodeCursor(c));
        media.InputBlockChanged += b => SendAsync(HelperMessageType.InputBlock, PeerMessages.EncodeInt32(b));
        media.Failed += reason => SendAsync(HelperMessageType.Failed, PeerMessages.EncodeText(reason));
        return media;
    }

    private void SendStatus()
    {
        var media = RequireMedia();
        var bounds = media.CaptureBounds;
        SendAsync(HelperMessageType.Status, HelperMessages.EncodeStatus(new HelperStatus(
            media.EncoderName, media.StatusMessage,
            bounds.Left, bounds.Top, bounds.Right, bounds.Bottom)));
    }

    private async Task SendAsync(HelperMessageType type, byte[] payload)
    {
        // Read once so the null check and the send use the same instance.
        var pipe = _pipe;
        if (pipe is null)
        {
            return;
        }
        try
        {
            await pipe.SendAsync((byte)type, payload).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _logger.LogInformation("Envio ao serviço falhou: {Reason}", ex.Message);
        }
    }
}
