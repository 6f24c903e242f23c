using CyvaRex.Core.Protocol;
using CyvaRex.Security.Access;
using CyvaRex.Security.Identity;
using CyvaRex.SignalingServer;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaRex.Tests.Transport;

/// <summary>O servidor substituto numa porta livre de 127.0.0.1, compartilhado pelos testes de Transport.</summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Bounds every wait in these tests, so a missing message fails the test instead of hanging it.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public StandInServer Server { get; private set; } = null!;

    /// <summary>
    /// Port 0 lets the system pick a free port. Server.BaseUrl carries the chosen address.
    /// </summary>
    public async Task InitializeAsync() => Server = await StandInServer.StartAsync(0);

    public async Task DisposeAsync() => await Server.DisposeAsync();

    public async Task<SignalingClient> OnlineAsync(DeviceIdentity identity)
    {
        var client = new SignalingClient(new SignalingClientOptions(Server.BaseUrl, "teste", "PC " + identity.Id.Value, null),
            identity, NullLogger<SignalingClient>.Instance);
        var online = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before Start so the transition to Online cannot be missed.
        client.StateChanged += (_, state) => { if (state == SignalingState.Online) online.TrySetResult(); };
        client.Start();
        await online.Task.WaitAsync(Timeout);
        return client;
    }

    /// <summary>A próxima mensagem do tipo pedido (assinada antes de enviar o que a provoca).</summary>
    public static Task<T> NextAsync<T>(SignalingClient client) where T : SignalingMessage
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Declared before being assigned so the lambda can unsubscribe itself.
        EventHandler<SignalingMessage>? handler = null;
        handler = (_, message) =>
        {
            // Only the first matching message completes the task and unsubscribes. Other message
            // types pass by.
            if (message is T match && received.TrySetResult(match)) client.MessageReceived -= handler;
        };
        client.MessageReceived += handler;
        // If no matching message arrives within the timeout, the task fails with TimeoutException.
        return received.Task.WaitAsync(Timeout);
    }

    /// <summary>Publica o código no host e espera o servidor tê-lo processado (uma ida e volta na mesma conexão).</summary>
    public static async Task PublishCodeAsync(SignalingClient host, string code)
    {
        // The wait is subscribed before anything is sent, so a fast reply is not missed.
        var history = NextAsync<SessionHistoryMessage>(host);
        await host.SendAsync(new PublishAccessCodeMessage(AccessCodeHashing.ComputeBase64(code), DateTimeOffset.UtcNow.AddMinutes(10)));
        // The history reply comes back on the same connection after the publish, so awaiting it
        // shows the code has been handled.
        await host.SendAsync(new RequestSessionHistoryMessage());
        await history;
    }

    /// <summary>Dois computadores online, o visualizador autorizado pelo código do host: as duas autorizações.</summary>
    public async Task<(SessionAuthorizedMessage Host, SessionAuthorizedMessage Viewer)> AuthorizeAsync(
        DeviceIdentity hostIdentity, DeviceIdentity viewerIdentity)
    {
        // Both clients are disposed when this returns. Callers use the returned authorizations
        // afterwards to reach the relay.
        await using var host = await OnlineAsync(hostIdentity);
        await using var viewer = await OnlineAsync(viewerIdentity);
        await PublishCodeAsync(host, "ABCD1234");
        var hostAuthorized = NextAsync<SessionAuthorizedMessage>(host);
        var viewerAuthorized = NextAsync<SessionAuthorizedMessage>(viewer);
        // "ABCD-1234" is the dashed form of the code published just above.
        await viewer.SendAsync(new RequestSessionMessage("r1", hostIdentity.Id.Value, 7, "ABCD-1234"));
        return (await hostAuthorized, await viewerAuthorized);
    }
}

/// <summary>
/// Test classes marked with this collection share one server and do not run in parallel with each
/// other.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StandInServerCollection : ICollectionFixture<StandInServerFixture>
{
    public const string Name = "Servidor substituto";
}
