using System.Runtime.InteropServices;
using System.Windows.Input;

namespace CyvaRex.Client.Sessions.Input;

/// <summary>Tecla do WPF para o código de varredura que o host injeta.</summary>
public static class KeyTranslator
{
    private const uint MapVkToVscEx = 4;

    /// <summary>A tecla de fato pressionada: com Alt o WPF entrega Key.System, e a tecla vem em SystemKey.</summary>
    public static Key RealKey(KeyEventArgs e) => e.Key switch
    {
        Key.System => e.SystemKey,
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.DeadCharProcessed => e.DeadCharProcessedKey,
        _ => e.Key,
    };

    /// <summary>
    /// O layout do teclado local decide o código; o prefixo 0xE0 marca as teclas estendidas
    /// (setas, Ctrl e Alt da direita, Insert/Delete…).
    /// </summary>
    public static bool TryTranslate(Key key, out ushort scan, out bool extended)
    {
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        var code = virtualKey == 0 ? 0 : MapVirtualKeyW((uint)virtualKey, MapVkToVscEx);
        scan = (ushort)(code & 0xFF);
        extended = (code & 0xFF00) is 0xE000 or 0xE100;
        return scan != 0;
    }

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint code, uint mapType);
}
