using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CyvaRex.Client.Sessions.Input;

/// <summary>
/// Gancho de teclado de baixo nível da janela da sessão: as teclas que o Windows guarda para si
/// (Win, Alt+Tab, Alt+Esc, Ctrl+Esc) não chegam aos eventos do WPF; enquanto a janela pode
/// encaminhar, o gancho as envia ao host e as segura aqui.
/// </summary>
public sealed class KeyboardCapture : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint LlkhfExtended = 0x01;
    private const uint LlkhfAltDown = 0x20;
    private const int VkTab = 0x09, VkEscape = 0x1B, VkLWin = 0x5B, VkRWin = 0x5C, VkControl = 0x11;

    private readonly Func<bool> _canForward;
    private readonly Action<ushort, bool, bool> _send;
    private readonly HookProc _proc;
    private nint _hook;

    public KeyboardCapture(Func<bool> canForward, Action<ushort, bool, bool> send)
    {
        _canForward = canForward;
        _send = send;
        // The delegate is kept in a field so the collector does not free it while the hook is set.
        _proc = OnKey;
    }

    public void Install()
    {
        if (_hook != 0) return;
        _hook = SetWindowsHookExW(WhKeyboardLl, _proc, GetModuleHandleW(null), 0);
        if (_hook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Dispose()
    {
        if (_hook == 0) return;
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private nint OnKey(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<KbdLlHookStruct>(data);
            var alt = (key.Flags & LlkhfAltDown) != 0;
            var ctrl = GetAsyncKeyState(VkControl) < 0;
            var reserved = key.VkCode is VkLWin or VkRWin
                || (key.VkCode == VkTab && alt)
                || (key.VkCode == VkEscape && (alt || ctrl));
            if (reserved && _canForward())
            {
                var down = message is WmKeyDown or WmSysKeyDown;
                _send((ushort)key.ScanCode, (key.Flags & LlkhfExtended) != 0, down);
                return 1; // segura a tecla aqui: ela só vale no host
            }
        }

        return CallNextHookEx(_hook, code, message, data);
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? moduleName);
}
