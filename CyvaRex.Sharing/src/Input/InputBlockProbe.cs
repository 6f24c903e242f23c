using System.Runtime.InteropServices;
using CyvaRex.Sharing.Desktop;

namespace CyvaRex.Sharing.Input;

/// <summary>
/// Descobre se o Windows está recusando a entrada injetada pelo host, e descreve o bloqueio
/// para quem está do outro lado.
/// </summary>
public static class InputBlockProbe
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevation = 20;

    /// <summary>
    /// SecureDesktop while the input desktop is not "Default" (or cannot be opened by this process);
    /// ElevatedWindow while the foreground window belongs to an elevated process and this one is not.
    /// </summary>
    public static RemoteInputBlock Probe()
    {
        if (!string.Equals(InputDesktop.CurrentInputName(), "Default", StringComparison.OrdinalIgnoreCase))
        {
            return RemoteInputBlock.SecureDesktop;
        }

        var window = GetForegroundWindow();
        if (window == 0 || GetWindowThreadProcessId(window, out var processId) == 0)
        {
            return RemoteInputBlock.None;
        }

        return IsElevated(processId) && !IsElevated((uint)Environment.ProcessId)
            ? RemoteInputBlock.ElevatedWindow
            : RemoteInputBlock.None;
    }

    public static string Describe(RemoteInputBlock block) => block switch
    {
        RemoteInputBlock.ElevatedWindow =>
            "Uma janela de administrador está em primeiro plano no computador remoto; o mouse e o teclado não chegam a ela.",
        RemoteInputBlock.SecureDesktop =>
            "O computador remoto está na tela segura (UAC, Ctrl+Alt+Del ou bloqueio); o mouse e o teclado não chegam a ela.",
        _ => string.Empty,
    };

    private static bool IsElevated(uint processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
        {
            return false;
        }

        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
            {
                return false;
            }

            try
            {
                return GetTokenInformation(token, TokenElevation, out var elevated, sizeof(int), out _) && elevated != 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);
}
