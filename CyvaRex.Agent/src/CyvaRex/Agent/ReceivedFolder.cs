using System.Runtime.InteropServices;
using System.Text;
using CyvaRex.Agent.Native;

namespace CyvaRex.Agent;

/// <summary>
/// Onde o serviço grava os arquivos que o técnico envia: a pasta Downloads\ÁgilDesk do usuário do
/// console, a mesma do app; sem ninguém conectado, a pasta "received" do agent.
/// </summary>
public static class ReceivedFolder
{
    public static string Resolve(AgentPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (SessionProcess.ActiveConsoleSession() is { } session && WTSQueryUserToken((uint)session, out var token))
        {
            try
            {
                var size = 260;
                var profile = new StringBuilder(size);
                if (GetUserProfileDirectory(token, profile, ref size))
                {
                    return Path.Combine(profile.ToString(), "Downloads", "ÁgilDesk");
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        return Path.Combine(paths.Root, "received");
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetUserProfileDirectoryW")]
    private static extern bool GetUserProfileDirectory(nint token, StringBuilder profileDir, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
