/*
 * Plays the agent service against AgentConnection over the real AgentClientProtocol.PipeName pipe.
 * The local ServeAsync starts the connection, accepts it, pushes a status and waits for
 * StatusChanged to report that status. A settings request must reach the service and its
 * AgentResult must reach the caller. When the service drops, StatusChanged reports null, IsServing
 * turns false, and the connection reaches a new server without help.
 */
using System.IO.Pipes;
using System.Threading.Channels;
using CyvaRex.Client.Services;
using CyvaRex.Sharing.Agent;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyvaRex.Tests.Client;

public class AgentConnectionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Takes_the_pushed_status_gets_answers_and_reconnects_after_the_service_drops()
    {
        // Unbounded so the StatusChanged handler never blocks; every status change, including null
        // on disconnect, is read back in order.
        var changes = Channel.CreateUnbounded<AgentStatus?>();
        await using var connection = new AgentConnection(NullLogger<AgentConnection>.Instance);
        connection.StatusChanged += status => changes.Writer.TryWrite(status);

        // O serviço empurra o status logo na ligação e responde a um pedido.
        var service = await ServeAsync("1234567890");
        Assert.True(connection.IsServing);
        var answer = connection.ChangeSettingsAsync(new ChangeAgentSettings(UnattendedEnabled: true));
        var request = (await service.ReceiveAsync().WaitAsync(Timeout))!.Value;
        Assert.Equal(new ChangeAgentSettings(UnattendedEnabled: true), AgentClientProtocol.TryDeserialize(request.Payload));
        await service.SendAsync(1, AgentClientProtocol.Serialize(new AgentResult(false, "recusado")));
        Assert.Equal(new AgentResult(false, "recusado"), await answer.WaitAsync(Timeout));

        // O serviço cai: o status some e a conexão volta sozinha.
        await service.DisposeAsync();
        Assert.Null(await changes.Reader.ReadAsync().AsTask().WaitAsync(Timeout));
        Assert.False(connection.IsServing);
        await using var again = await ServeAsync("9876543210");
        // ServeAsync only returns after the new status was raised, so Status already holds the
        // second device id.
        Assert.Equal("9876543210", connection.Status?.DeviceId);

        async Task<FramedPipe> ServeAsync(string deviceId)
        {
            var server = new NamedPipeServerStream(AgentClientProtocol.PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            connection.Start();
            await server.WaitForConnectionAsync().WaitAsync(Timeout);
            var pipe = new FramedPipe(server, AgentClientProtocol.MaxMessageBytes);
            await pipe.SendAsync(1, AgentClientProtocol.Serialize(new AgentStatus(
                deviceId, "fp", true, null, false, false, false, false, [], "1.0.0")));
            Assert.Equal(deviceId, (await changes.Reader.ReadAsync().AsTask().WaitAsync(Timeout))?.DeviceId);
            return pipe;
        }
    }
}
