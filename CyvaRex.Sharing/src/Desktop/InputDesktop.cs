using System.Runtime.InteropServices;

namespace CyvaRex.Sharing.Desktop;

/// <summary>
/// O desktop que recebe o teclado e o mouse agora: "Default" no uso normal, "Winlogon" no
/// UAC, no Ctrl+Alt+Del e na tela de bloqueio.
/// </summary>
public static class InputDesktop
{
    private const uint DesktopReadObjects = 0x0001;
    private const uint MaximumAllowed = 0x02000000;
    private const int UoiName = 2;

    /// <summary>Handle kept open while this thread works on the desktop it was switched to.</summary>
    [ThreadStatic]
    private static nint _threadDesktop;

    /// <summary>Nome do desktop de entrada, ou null se este processo não pode abri-lo.</summary>
    public static string? CurrentInputName()
    {
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == 0)
        {
            return null;
        }

        try
        {
            var name = new char[256];
            return GetUserObjectInformation(desktop, UoiName, name, name.Length * sizeof(char), out _)
                ? new string(name, 0, Math.Max(0, Array.IndexOf(name, '\0')))
                : null;
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    /// <summary>
    /// Põe a thread que chama no desktop de entrada atual, para capturar e injetar nele (seguir o
    /// Winlogon exige o token do sistema). Falso se o desktop não abre ou se a thread já tem
    /// janelas ou hooks, casos em que o Windows recusa a troca.
    /// </summary>
    public static bool SwitchCurrentThread()
    {
        var desktop = OpenInputDesktop(0, false, MaximumAllowed);
        if (desktop == 0)
        {
            return false;
        }

        if (!SetThreadDesktop(desktop))
        {
            CloseDesktop(desktop);
            return false;
        }

        // The previous handle is no longer this thread's desktop, so it can be closed now.
        var previous = _threadDesktop;
        _threadDesktop = desktop;
        if (previous != 0)
        {
            CloseDesktop(previous);
        }

        return true;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetUserObjectInformationW")]
    private static extern bool GetUserObjectInformation(nint hObj, int nIndex, [Out] char[] pvInfo, int nLength, out int lpnLengthNeeded);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint hDesktop);
}
