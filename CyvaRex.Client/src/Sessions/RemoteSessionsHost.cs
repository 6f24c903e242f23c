using CyvaRex.Client.Services;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Configuration;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Abre a tela de um acesso remoto autorizado, com o controle remoto embutido, e inicia a sessão.
/// O modelo nasce com os arquivos já ligados nele; a janela de arquivos usa esta como dona.
/// </summary>
public sealed class RemoteSessionsHost(ISettingsStore settings, TrayIconService tray)
{
    public void Show(ViewerSession session)
    {
        RemoteSessionWindow? window = null;
        var files = new SessionFilesUi(session, () => window);
        // O modo de ponteiro escolhido na janela vale para os próximos acessos.
        window = new RemoteSessionWindow(new RemoteSessionViewModel(session, files, settings.Current.RemotePointerMode,
            mode => _ = settings.SaveAsync(settings.Current with { RemotePointerMode = mode })));
        // Na bandeja, o acesso em curso faz a saída do programa pedir confirmação.
        var trayEntry = tray.AddSession(session.PeerDisplay, files.Show, () => _ = session.EndAsync(SessionEndReason.LocalUserEnded));
        window.Closed += (_, _) => trayEntry.Dispose();
        window.Show();
        // The session starts only after the window is shown, and the call is not awaited.
        _ = session.StartAsync();
    }
}
