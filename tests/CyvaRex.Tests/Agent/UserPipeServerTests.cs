/*
 * Runs UserPipeServer.ServeAsync over an in-process named pipe pair and talks to it through a
 * FramedPipe client using AgentClientProtocol messages. Create shares one AgentSettingsStore among
 * the coordinator, gate, helper supervisor and server. A change made through the pipe is therefore
 * visible to a fresh store over the same directory. ConnectAsync connects both ends before serving
 * starts and returns the serving task, which ends when the client disposes its pipe. Whether the
 * caller is at the console or an administrator is passed in directly.
 */
using System.IO.Pipes;
using CyvaRex.Agent;
using CyvaRex.Agent.Helper;
using CyvaRex.Core.Protocol;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Security.Credentials;
using CyvaRex.Sharing.Agent;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CyvaRex.Tests.Agent;

/// <summary>
/// O protocolo do pipe do app sobre um named pipe de verdade, pela conexão que o UserPipeServer atende;
/// o pipe com ACL e a identidade do chamador são do Windows e não rodam aqui.
/// </summary>
public sealed class UserPipeServerTests : IDisposable
{
    /// <summary>
    /// Bounds every pipe wait so a missing reply fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly string _dir = Directory.CreateTempSubdirectory("h6-pipe-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Status_comes_on_connect_and_only_an_administrator_changes_the_settings(bool administrator)
    {
        var paths = new AgentPaths(_dir);
        var (_, server) = Create(paths);
        var (client, serving) = await ConnectAsync(server, atConsole: false, administrator);

        // The first frame after connecting is the status; with no identity stored yet it reports
        // NeedsIdentity, along with the service version.
        var status = Assert.IsType<AgentStatus>(AgentClientProtocol.TryDeserialize((await client.ReceiveAsync().WaitAsync(Timeout))!.Value.Payload));
        Assert.True(status.NeedsIdentity);
        Assert.Equal(DiagnosticsService.AppVersion, status.ServiceVersion);
        Assert.Equal(1, server.ConnectedCount);

        // The technician list mixes case, spaces and a duplicate. When the change is allowed it is
        // saved trimmed, lowercased and deduplicated in order, so three entries become two.
        await client.SendAsync(1, AgentClientProtocol.Serialize(
            new ChangeAgentSettings(true, true, "senha-do-computador", ["  Ana@Example.com", "ana@example.com", "Bruno@Example.com"])));
        var result = await NextAsync<AgentResult>(client);

        // For a non-administrator the result fails and the stored settings never have both flags
        // on together.
        Assert.Equal(administrator, result.Success);
        var saved = new AgentSettingsStore(paths).Current;
        Assert.Equal(administrator, saved.UnattendedEnabled && saved.AllowElevatedControl);
        if (administrator)
        {
            Assert.True(PasswordHasher.Verify("senha-do-computador", saved.UnattendedPasswordHash!));
            Assert.Equal(["ana@example.com", "bruno@example.com"], saved.UnattendedTechnicians);
        }

        await client.DisposeAsync();
        // Disposing the client ends ServeAsync, after which the server no longer counts the
        // connection.
        await serving.WaitAsync(Timeout);
        Assert.Equal(0, server.ConnectedCount);
    }

    [Fact]
    public async Task An_app_at_the_console_that_connects_later_gets_the_pending_request()
    {
        var (coordinator, server) = Create(new AgentPaths(_dir));
        // Sem o console do Windows aqui, o pedido fica pendente como se um app o mostrasse.
        coordinator.SendToConsoleUser = _ => 1;
        // The incoming session expires a minute from now, so it is still pending when the console
        // app connects.
        coordinator.OnMessage(new IncomingSessionMessage("s1", "123456789", "Técnico", "ab:cd", 3, DateTimeOffset.UtcNow.AddMinutes(1)));

        // Connecting with atConsole true makes the server deliver the pending request; NextAsync
        // skips the status frame that arrives first.
        var (client, serving) = await ConnectAsync(server, atConsole: true, administrator: false);

        Assert.Equal("s1", (await NextAsync<SharedIncomingRequest>(client)).SessionId);
        await client.DisposeAsync();
        await serving.WaitAsync(Timeout);
    }

    private static (AgentCoordinator Coordinator, UserPipeServer Server) Create(AgentPaths paths)
    {
        var settings = new AgentSettingsStore(paths);
        var coordinator = new AgentCoordinator(paths, settings, new HelperSupervisor(settings, NullLogger<HelperSupervisor>.Instance),
            new UnattendedGate(settings, TimeProvider.System), Options.Create(new ServerOptions()), TimeProvider.System, NullLoggerFactory.Instance);
        return (coordinator, new UserPipeServer(coordinator, settings, NullLogger<UserPipeServer>.Instance));
    }

    /// <summary>
    /// A fresh pipe name per call keeps concurrent tests from colliding. Both ends are connected
    /// before ServeAsync starts, and the administrator answer is handed over as a callback.
    /// </summary>
    private static async Task<(FramedPipe Client, Task Serving)> ConnectAsync(UserPipeServer server, bool atConsole, bool administrator)
    {
        var name = "h6-agent-" + Guid.NewGuid().ToString("N");
        var serverStream = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var clientStream = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(serverStream.WaitForConnectionAsync(), clientStream.ConnectAsync()).WaitAsync(Timeout);
        var serving = server.ServeAsync(new FramedPipe(serverStream, AgentClientProtocol.MaxMessageBytes), 1, atConsole, () => administrator, CancellationToken.None);
        return (new FramedPipe(clientStream, AgentClientProtocol.MaxMessageBytes), serving);
    }

    /// <summary>
    /// Reads frames until one deserializes to T, skipping other message types; a closed pipe gives
    /// a null frame, which throws EndOfStreamException rather than looping forever.
    /// </summary>
    private static async Task<T> NextAsync<T>(FramedPipe pipe) where T : AgentClientMessage
    {
        while (true)
        {
            var frame = await pipe.ReceiveAsync().WaitAsync(Timeout) ?? throw new EndOfStreamException();
            if (AgentClientProtocol.TryDeserialize(frame.Payload) is T message)
                return message;
        }
    }
}
