using CyvaRex.Transport;

namespace CyvaRex.Sharing.Input;

public interface IInputInjector
{
    bool MoveTo(int virtualX, int virtualY);
    bool Button(MouseButton button, bool down);
    bool Wheel(int delta);
    /// <summary>
    /// A scan code plus the extended flag tells apart keys that share the same scan code.
    /// </summary>
    bool Key(ushort scanCode, bool extended, bool down);
}

public enum RemoteInputBlock
{
    /// <summary>
    /// Zero is the default, so an unset value means input is not blocked.
    /// </summary>
    None = 0,

    /// <summary>
    /// O desktop de entrada pertence a uma janela elevada e o auxiliar tem menos poder
    /// que ela; injetar o que passar daria força bruta de execução com privilégio.
    /// </summary>
    ElevatedWindow = 1,

    /// <summary>O desktop de entrada é o seguro (UAC, Ctrl+Alt+Del, bloqueio de tela).</summary>
    SecureDesktop = 2
}
