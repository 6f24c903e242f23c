using CyvaRex.Sharing;

namespace CyvaRex.Client.Sessions.Input;

/// <summary>
/// Atalho do menu da janela da sessão: uma ação do sistema pedida ao host ou uma sequência de
/// teclas. As teclas vão como códigos de varredura (set 1), o que o host injeta.
/// </summary>
public sealed record RemoteShortcut(string Name, IReadOnlyList<(ushort ScanCode, bool Extended)> Keys, RemoteSpecialAction? Special = null)
{
    /// <summary>Falso quando o Windows não aceita o atalho vindo de outro programa.</summary>
    public bool IsAvailable { get; init; } = true;

    public static IReadOnlyList<RemoteShortcut> All { get; } =
    [
        // Ctrl+Alt+Del é a sequência de atenção segura: o Windows não a aceita como teclas injetadas.
        new("Ctrl+Alt+Del", []) { IsAvailable = false },
        new("Bloquear o computador", [], RemoteSpecialAction.LockWorkstation),
        new("Gerenciador de Tarefas (Ctrl+Shift+Esc)", [(0x1D, false), (0x2A, false), (0x01, false)]),
        new("Alternar janelas (Alt+Tab)", [(0x38, false), (0x0F, false)]),
        new("Fechar janela (Alt+F4)", [(0x38, false), (0x3E, false)]),
        new("Menu Iniciar (Win)", [(0x5B, true)]),
        new("Área de trabalho (Win+D)", [(0x5B, true), (0x20, false)]),
        new("Executar (Win+R)", [(0x5B, true), (0x13, false)]),
        new("Explorador de Arquivos (Win+E)", [(0x5B, true), (0x12, false)]),
    ];

    public override string ToString() => Name;
}
