using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using CyvaRex.Agent.Native;
using CyvaRex.Security.Credentials;
using CyvaRex.Sharing.Agent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace CyvaRex.Agent;

/// <summary>
/// O pipe "CyvaRex.Agent" por onde o ÁgilDesk de cada usuário fala com o serviço: recebe o estado
/// ao conectar e a cada mudança, os avisos de sessão e os pedidos sem código (só quem está no
/// console), e manda identidade, código, respostas e, de um administrador, as opções do serviço.
/// </summary>
public sealed class UserPipeServer : BackgroundService
{
    private readonly AgentCoordinator _coordinator;
    private readonly AgentSettingsStore _settings;
    private readonly ILogger<UserPipeServer> _logger;
    private readonly ConcurrentDictionary<Client, byte> _clients = new();

    public UserPipeServer(AgentCoordinator coordinator, AgentSettingsStore settings, ILogger<UserPipeServer> logger)
    {
        _coordinator = coordinator;
        _settings = settings;
        _logger = logger;
        coordinator.Broadcast += SendToAll;
        coordinator.SendToConsoleUser = message =>
        {
            var console = SessionProcess.ActiveConsoleSession();
            var listeners = _clients.Keys.Where(c => console is not null && c.SessionId == console).ToList();
            foreach (var client in listeners)
            {
                _ = SendAsync(client, message);
            }
            return listeners.Count;
        };
        // Quem mostra as opções do serviço vê as novas logo depois de gravadas.
        settings.Changed += (_, _) => SendToAll(coordinator.Status());
    }

    /// <summary>Quantos ÁgilDesk estão ligados ao serviço agora.</summary>
    public int ConnectedCount => _clients.Count;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var server = NamedPipeServerStreamAcl.Create(AgentClientProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, Security());
            try
            {
                await server.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                // Um cliente que desistiu antes de a ligação completar não derruba o servidor.
                await server.DisposeAsync().ConfigureAwait(false);
                continue;
            }

            var session = ClientSession(server);
            _ = ServeAsync(new FramedPipe(server, AgentClientProtocol.MaxMessageBytes), session,
                session is not null && session == SessionProcess.ActiveConsoleSession(), () => IsAdministrator(server), stoppingToken);
        }
    }

    /// <summary>Atende um ÁgilDesk ligado até ele fechar o pipe.</summary>
    internal async Task ServeAsync(FramedPipe pipe, int? sessionId, bool atConsole, Func<bool> isAdministrator, CancellationToken cancellationToken)
    {
        var client = new Client(pipe, sessionId, isAdministrator);
        _clients[client] = 0;
        try
        {
            // O app nunca pede o estado: ele chega ao conectar.
            await SendAsync(client, _coordinator.Status()).ConfigureAwait(false);
            // Um app que (re)conecta revê as sessões no ar e, no console, os pedidos pendentes.
            foreach (var message in _coordinator.Redelivery(atConsole))
            {
                await SendAsync(client, message).ConfigureAwait(false);
            }
            while (await pipe.ReceiveAsync(cancellationToken).ConfigureAwait(false) is { } frame)
            {
                // publish-code não tem resposta: o app toma qualquer "result" pela do pedido pendente.
                if (await HandleAsync(client, AgentClientProtocol.TryDeserialize(frame.Payload)).ConfigureAwait(false) is { } reply)
                {
                    await SendAsync(client, reply).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException)
        {
            _logger.LogDebug("ÁgilDesk desligado do serviço: {Reason}", ex.Message);
        }
        finally
        {
            _clients.TryRemove(client, out _);
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<AgentClientMessage?> HandleAsync(Client client, AgentClientMessage? message)
    {
        switch (message)
        {
            case AgentStatusRequest:
                return _coordinator.Status();
            case OfferIdentity offer:
                return _coordinator.OfferIdentity(offer);
            case PublishCode code:
                _coordinator.PublishCode(code);
                return null;
            case EndSharedSession end:
                return await _coordinator.EndSessionAsync(end.SessionId).ConfigureAwait(false);
            case AnswerSharedRequest answer:
                return await _coordinator.AnswerRequestAsync(answer).ConfigureAwait(false);
            case ChangeAgentSettings change:
                return ChangeSettings(client, change);
            default:
                return null;
        }
    }

    /// <summary>
    /// Grava as opções pedidas pela janela elevada. A senha vira hash; os técnicos vão em minúsculas,
    /// como o <see cref="UnattendedGate"/> os compara. Um campo nulo fica como está.
    /// </summary>
    private AgentResult ChangeSettings(Client client, ChangeAgentSettings change)
    {
        if (!client.IsAdministrator())
        {
            return new AgentResult(false, "Só um administrador deste computador pode mudar as opções do serviço.");
        }

        var current = _settings.Current;
        try
        {
            _settings.Save(current with
            {
                AllowElevatedControl = change.AllowElevatedControl ?? current.AllowElevatedControl,
                UnattendedEnabled = change.UnattendedEnabled ?? current.UnattendedEnabled,
                UnattendedPasswordHash = change.UnattendedPassword is { } password ? PasswordHasher.Hash(password) : current.UnattendedPasswordHash,
                UnattendedTechnicians = change.UnattendedTechnicians?.Select(t => t.Trim().ToLowerInvariant()).Distinct().ToArray()
                    ?? current.UnattendedTechnicians,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AgentResult(false, "Não foi possível gravar as opções do serviço: " + ex.Message);
        }

        _logger.LogInformation("Opções do serviço alteradas por um administrador");
        return new AgentResult(true);
    }

    private void SendToAll(AgentClientMessage message)
    {
        foreach (var client in _clients.Keys)
        {
            _ = SendAsync(client, message);
        }
    }

    private async Task SendAsync(Client client, AgentClientMessage message)
    {
        try
        {
            await client.Pipe.SendAsync(1, AgentClientProtocol.Serialize(message)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException)
        {
            _logger.LogDebug("Mensagem {Type} não entregue a um ÁgilDesk: {Reason}", message.GetType().Name, ex.Message);
        }
    }

    /// <summary>SYSTEM cria as instâncias; qualquer usuário autenticado só lê e escreve.</summary>
    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    private static int? ClientSession(NamedPipeServerStream pipe) =>
        GetNamedPipeClientSessionId(pipe.SafePipeHandle, out var session) ? (int)session : null;

    /// <summary>Só um token elevado de administrador passa (o app abre a janela com "runas").</summary>
    private static bool IsAdministrator(NamedPipeServerStream pipe)
    {
        var administrator = false;
        pipe.RunAsClient(() =>
        {
            using var caller = WindowsIdentity.GetCurrent();
            administrator = new WindowsPrincipal(caller).IsInRole(WindowsBuiltInRole.Administrator);
        });
        return administrator;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint sessionId);

    private sealed record Client(FramedPipe Pipe, int? SessionId, Func<bool> IsAdministrator);
}
