using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using CyvaRex.Agent.Native;
using CyvaRex.Sharing.Agent;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Agent.Helper;

/// <summary>
/// Abre o auxiliar (este mesmo exe com <c>--helper &lt;pipe&gt;</c>) na sessão do console, com o
/// token do usuário ou, para o controle elevado e sem ninguém conectado, com o do SYSTEM. O pipe
/// tem nome único, uma só instância e só o serviço e o usuário do auxiliar podem abri-lo.
/// </summary>
public sealed class HelperSupervisor(AgentSettingsStore settings, ILogger<HelperSupervisor> logger)
{
    /// <summary>Quanto se espera o auxiliar conectar e dizer que está pronto.</summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);

    /// <summary>O último auxiliar entregue.</summary>
    public HelperConnection? Current { get; private set; }

    /// <summary>Abre um auxiliar novo e espera o <see cref="HelperMessageType.Ready"/> dele.</summary>
    public async Task<HelperConnection> AcquireAsync(CancellationToken cancellationToken)
    {
        var session = SessionProcess.ActiveConsoleSession()
            ?? throw new InvalidOperationException("Nenhuma sessão no console agora.");
        var token = settings.Current.AllowElevatedControl || !SessionProcess.HasLoggedOnUser(session)
            ? HelperToken.System
            : HelperToken.User;
        var name = "CyvaRex.Helper." + Guid.NewGuid().ToString("N");
        var server = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, Security(session, token));
        try
        {
            var processId = SessionProcess.Start(session, token, Environment.ProcessPath!, "--helper " + name);
            using var ready = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ready.CancelAfter(ReadyTimeout);
            await server.WaitForConnectionAsync(ready.Token).ConfigureAwait(false);
            var pipe = new FramedPipe(server);
            if (await pipe.ReceiveAsync(ready.Token).ConfigureAwait(false) is not { Type: (byte)HelperMessageType.Ready } hello
                || !HelperMessages.DecodeBool(hello.Payload))
            {
                throw new InvalidOperationException("O auxiliar não ficou pronto.");
            }

            logger.LogInformation("Auxiliar {Pid} pronto na sessão {Session} com o token {Token}", processId, session, token);
            return Current = new HelperConnection(pipe, processId, session, token);
        }
        catch
        {
            await server.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>SYSTEM sempre; com o token do usuário, também a conta dele, só para ler e escrever.</summary>
    private static PipeSecurity Security(int session, HelperToken token)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        if (token == HelperToken.User)
        {
            if (!WTSQueryUserToken((uint)session, out var user))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken");
            }

            try
            {
                using var identity = new WindowsIdentity(user);
                security.AddAccessRule(new PipeAccessRule(identity.User!, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            finally
            {
                CloseHandle(user);
            }
        }

        return security;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
