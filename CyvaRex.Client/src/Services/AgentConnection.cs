/*
 * Keeps a named-pipe connection to a local agent service open from a background loop, reconnecting
 * three seconds after each failed attempt or disconnect, and turns received messages into events.
 * Requests are serialized by a semaphore: each sends one frame and waits up to 15 seconds for the
 * next AgentResult the loop receives. Until Start has run and a connection exists, requests return
 * a failure result and code publication does nothing. Events are raised on the loop's thread-pool
 * thread, not the UI thread.
 */
using CyvaRex.Sharing.Agent;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;

namespace CyvaRex.Client.Services;

public sealed class AgentConnection : IAsyncDisposable
{
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(3);
    private readonly ILogger<AgentConnection> _logger;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Allows one request in flight, because a reply is paired with whatever _waiting holds rather
    /// than by any identifier.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    /// <summary>
    /// Null while disconnected; only RunAsync sets and clears it, so callers copy it to a local
    /// before use.
    /// </summary>
    private FramedPipe? _pipe;
    private TaskCompletionSource<AgentResult>? _waiting;
    private Task? _loop;

    public AgentConnection(ILogger<AgentConnection> logger) => _logger = logger;

    public AgentStatus? Status { get; private set; }

    /// <summary>
    /// True only after a status with a device id has arrived; it turns false whenever the
    /// connection drops.
    /// </summary>
    public bool IsServing => Status?.DeviceId is not null;

    public event Action<AgentStatus?>? StatusChanged;
    public event Action<SharedSessionStarted>? SessionStarted;
    public event Action<SharedSessionEnded>? SessionEnded;
    public event Action<PresenterPointer>? PointerChanged;
    public event Action<SharedIncomingRequest>? RequestReceived;
    public event Action<SharedRequestClosed>? RequestClosed;

    /// <summary>
    /// The ??= keeps repeated calls from starting a second loop.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    public Task<AgentResult> OfferIdentityAsync(string pkcs8Base64) => RequestAsync(new OfferIdentity(pkcs8Base64));

    public Task<AgentResult> EndSessionAsync(string sessionId) => RequestAsync(new EndSharedSession(sessionId));

    public Task<AgentResult> ChangeSettingsAsync(ChangeAgentSettings change) => RequestAsync(change);

    public Task<AgentResult> AnswerRequestAsync(string sessionId, bool accept, int grantedPermissions)
        => RequestAsync(new AnswerSharedRequest(sessionId, accept, grantedPermissions));

    public async Task PublishCodeAsync(string hashBase64, DateTimeOffset? expiresAt)
    {
        // Publication expects no AgentResult, so it does not take _requestLock and is simply
        // skipped while disconnected.
        var pipe = _pipe;
        if (pipe is null)
        {
            return;
        }
        try
        {
            // Frame type 1: code hash and expiry.
            await pipe.SendAsync(1, AgentClientProtocol.Serialize(new PublishCode(hashBase64, expiresAt))).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // A pipe that closes mid-send only loses this publication, which is logged at debug
            // level.
            _logger.LogDebug("Código não entregue ao serviço: {Reason}", ex.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loop exit instead of reconnecting; disposing the pipe then
        // ends any pending receive.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_pipe is not null)
        {
            await _pipe.DisposeAsync().ConfigureAwait(false);
        }
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        // Disposed only after the loop has finished, since the loop reads the token until then.
        _stop.Dispose();
        _requestLock.Dispose();
    }

    private async Task<AgentResult> RequestAsync(AgentClientMessage request)
    {
        await _requestLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var pipe = _pipe;
            if (pipe is null)
            {
                return new AgentResult(false, "O serviço ÁgilDesk não está rodando neste computador.");
            }
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // when Dispatch sets the result, so the receive loop is not stalled.
            var waiting = new TaskCompletionSource<AgentResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting = waiting;
            await pipe.SendAsync(1, AgentClientProtocol.Serialize(request)).ConfigureAwait(false);
            // After 15 seconds WaitAsync throws TimeoutException, which the catch below turns into
            // a failure result.
            return await waiting.Task.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or TimeoutException)
        {
            return new AgentResult(false, "O serviço ÁgilDesk não respondeu.");
        }
        finally
        {
            // Clearing _waiting makes a reply that arrives after a timeout fall through in
            // Dispatch.
            _waiting = null;
            _requestLock.Release();
        }
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var stream = new NamedPipeClientStream(".", AgentClientProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Connects on the local machine with a two-second timeout; a TimeoutException
                // falls through to the retry delay below.
                await stream.ConnectAsync(2_000, _stop.Token).ConfigureAwait(false);
                // await using disposes the pipe when receiving ends or throws, before the finally
                // block clears the state.
                await using var pipe = new FramedPipe(stream, AgentClientProtocol.MaxMessageBytes);
                _pipe = pipe;
                _logger.LogInformation("Ligado ao serviço ÁgilDesk");

                // A null from ReceiveAsync ends the inner loop and is handled like any other
                // disconnect.
                while (await pipe.ReceiveAsync(_stop.Token).ConfigureAwait(false) is var received && received is not null)
                {
                    Dispatch(AgentClientProtocol.TryDeserialize(received.Value.Payload));
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidDataException or UnauthorizedAccessException)
            {
            }
            catch (OperationCanceledException)
            {
                break;
            }
            finally
            {
                // Only a connection that was actually made raises StatusChanged(null), so repeated
                // failed connect attempts stay silent.
                if (_pipe is not null)
                {
                    _pipe = null;
                    Status = null;
                    StatusChanged?.Invoke(null);
                    _logger.LogInformation("Sem ligação com o serviço ÁgilDesk");
                }
            }

            try
            {
                await Task.Delay(Retry, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Dispatch(AgentClientMessage? message)
    {
        // Null or unrecognised messages match no case and are dropped.
        switch (message)
        {
            case AgentStatus status:
                Status = status;
                StatusChanged?.Invoke(status);
                break;
            case AgentResult result:
                _waiting?.TrySetResult(result);
                break;
            case SharedSessionStarted started:
                SessionStarted?.Invoke(started);
                break;
            case SharedSessionEnded ended:
                SessionEnded?.Invoke(ended);
                break;
            case PresenterPointer pointer:
                PointerChanged?.Invoke(pointer);
                break;
            case SharedIncomingRequest request:
                RequestReceived?.Invoke(request);
                break;
            case SharedRequestClosed request:
                RequestClosed?.Invoke(request);
                break;
        }
    }
}
