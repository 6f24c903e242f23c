using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace CyvaRex.Agent.Native;

/// <summary>
/// Sessões do Windows vistas do serviço (sessão 0): qual está no console, se há alguém nela e
/// como abrir um processo lá dentro.
/// </summary>
public static class SessionProcess
{
    private const uint NoConsoleSession = 0xFFFFFFFF;
    private const int WtsUserName = 5;
    private const uint TokenAllAccess = 0xF01FF;
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;

    /// <summary>A sessão ligada ao console físico, ou null enquanto nenhuma está (troca de sessão).</summary>
    public static int? ActiveConsoleSession()
    {
        var session = WTSGetActiveConsoleSessionId();
        return session == NoConsoleSession ? null : (int)session;
    }

    public static bool HasLoggedOnUser(int sessionId)
    {
        if (WTSQueryUserToken((uint)sessionId, out var token))
        {
            CloseHandle(token);
            return true;
        }

        if (!WTSQuerySessionInformation(0, (uint)sessionId, WtsUserName, out var buffer, out _))
        {
            return false;
        }

        try
        {
            return !string.IsNullOrEmpty(Marshal.PtrToStringUni(buffer));
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// Abre <paramref name="exe"/> na sessão, no desktop "winsta0\default", com o token pedido.
    /// Devolve o PID. Lança Win32Exception quando o Windows recusa um dos passos.
    /// </summary>
    public static int Start(int sessionId, HelperToken token, string exe, string args)
    {
        var primary = token == HelperToken.User ? UserToken(sessionId) : SystemToken(sessionId);
        try
        {
            if (!CreateEnvironmentBlock(out var block, primary, false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock");
            }

            try
            {
                var startup = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = "winsta0\\default",
                };
                // CreateProcessAsUser may write into the command line, so it goes in a buffer.
                var commandLine = new StringBuilder($"\"{exe}\" {args}");
                if (!CreateProcessAsUser(primary, exe, commandLine, 0, 0, false,
                        CreateUnicodeEnvironment | CreateNoWindow, block, Path.GetDirectoryName(exe),
                        ref startup, out var process))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser");
                }

                CloseHandle(process.hThread);
                CloseHandle(process.hProcess);
                return process.dwProcessId;
            }
            finally
            {
                DestroyEnvironmentBlock(block);
            }
        }
        finally
        {
            CloseHandle(primary);
        }
    }

    private static nint UserToken(int sessionId)
    {
        if (!WTSQueryUserToken((uint)sessionId, out var user))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken");
        }

        try
        {
            return Duplicate(user);
        }
        finally
        {
            CloseHandle(user);
        }
    }

    /// <summary>The service's own SYSTEM token, duplicated and moved into the target session.</summary>
    private static nint SystemToken(int sessionId)
    {
        using var self = Process.GetCurrentProcess();
        if (!OpenProcessToken(self.Handle, TokenAllAccess, out var own))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken");
        }

        nint primary;
        try
        {
            primary = Duplicate(own);
        }
        finally
        {
            CloseHandle(own);
        }

        var session = sessionId;
        if (!SetTokenInformation(primary, TokenSessionId, ref session, sizeof(int)))
        {
            var error = Marshal.GetLastWin32Error();
            CloseHandle(primary);
            throw new Win32Exception(error, "SetTokenInformation");
        }

        return primary;
    }

    private static nint Duplicate(nint token)
    {
        if (!DuplicateTokenEx(token, MaximumAllowed, 0, SecurityImpersonation, TokenPrimary, out var primary))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx");
        }

        return primary;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(nint hServer, uint sessionId, int infoClass, out nint buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint existingToken, uint desiredAccess, nint tokenAttributes,
        int impersonationLevel, int tokenType, out nint newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint tokenHandle, int tokenInformationClass, ref int tokenInformation, int tokenInformationLength);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(nint token, string applicationName, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags, nint environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
