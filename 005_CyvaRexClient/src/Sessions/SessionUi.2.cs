using System.Collections.Concurrent;
using System.Collections.Generic;
using CyvaRex.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Disparador da interface do lado de quem <b>responde</b>.
///
/// <para>Escuta o <see cref="SessionCoordinator"/>, que é quem sabe do pedido antes da
/// janela — ele tem o registro, o token e o prazo. A janela é só vista: recebe o modelo
/// pronto e não assina nada do coordenador, porque fechá-la antes da resposta deixaria o
/// pedido pendurado até o prazo expirar e o par ficaria esperando uma decisão que não veio.</para>
/// </summary>
public sealed class SessionUi
{
    private readonly SessionCoordinator _coordinator;
    private readonly ILogger<SessionUi> _logger;

    // Uma janela por sessão, porque o coordenador aceita vários pedidos em paralelo e a
    // saída de um fecha só o seu — com uma janela única o segundo pedido atropelaria o
    // primeiro e o par que ficou esperando seria respondido pelo lugar errado.
    private readonly Dictionary<string, IncomingRequestWindow> _requests
        = new(System.StringComparer.Ordinal);

    private System.Windows.Threading.Dispatcher? _dispatcher;

    public SessionUi(SessionCoordinator coordinator, ILogger<SessionUi> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
    }

    /// <summary>
    /// Passar a exibir as janelas, no dispatcher de quem chama. Os eventos do coordenador
    /// descem em outras threads e são repassados a esse dispatcher.
    /// </summary>
    public void Attach()
    {
        // Attach must run on the UI thread, because this dispatcher is the one every handler below
        // marshals to. Call it once, since each call adds another set of handlers.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        _coordinator.IncomingRequestReceived += (_, request) =>
            _ = _dispatcher.InvokeAsync(() => ShowRequest(request));
        _coordinator.IncomingRequestClosed += (_, sessionId) =>
            _ = _dispatcher.InvokeAsync(() => CloseRequest(sessionId));
        _coordinator.HostSessionStarted += (_, session) =>
            _ = _dispatcher.InvokeAsync(() => ShowSharing(session));
    }

    /// <summary>
    /// Abre a tela de um acesso remoto em curso com o controle remoto embutido.
    ///
    /// <para>Estático porque não carrega nada do registro de janelas de pedido. O modelo
    /// nasce com os arquivos já ligados nele; a janela de arquivos usa esta como dona.</para>
    /// </summary>
    public static void ShowViewer(ViewerSession session)
    {
        RemoteSessionWindow? window = null;
        var files = new SessionFilesUi(session, () => window);
        window = new RemoteSessionWindow(new RemoteSessionViewModel(session, files));
        window.Show();
        // The session starts only after the window is shown, and the call is not awaited.
        _ = session.StartAsync();
    }

    private void ShowRequest(IncomingRequest request)
    {
        var window = new IncomingRequestWindow(new IncomingRequestViewModel(_coordinator, request));
        // A repeated SessionId overwrites the entry, so only the latest window stays registered.
        _requests[request.Message.SessionId] = window;
        window.Closed += (_, _) => _requests.Remove(request.Message.SessionId);
        // Janela exibida, mas não ativada, não recebe o Enter/Esc.
        window.Show();
        window.Activate();
        _logger.LogInformation("Janela de autorização exibida para o pedido {SessionId}", request.Message.SessionId);
    }

    private void CloseRequest(string sessionId)
    {
        // The entry is removed first. An unknown or already-closed id returns here without doing
        // anything.
        if (!_requests.Remove(sessionId, out var window))
        {
            return;
        }
        (window.DataContext as IncomingRequestViewModel)?.CloseWithoutAnswer();
    }

    private void ShowSharing(HostSession session)
    {
        // On the answering side the files UI has no owner window.
        var files = new SessionFilesUi(session, () => null);
        var bar = new SharingIndicatorWindow(new SharingIndicatorViewModel(session, files));
        bar.Show();

        // A barra fecha quando a sessão termina e o motivo é mostrado. O aviso sai do
        // dispatcher: o evento desce na thread de quem derrubou a conexão.
        session.Ended += (_, reason) => _ = _dispatcher!.InvokeAsync(() =>
        {
            // The bar is closed before the message box, because MessageBox.Show blocks until it is
            // dismissed.
            bar.CloseForSessionEnd();
            System.Windows.MessageBox.Show(
                $"O acesso remoto de {session.PeerDisplay} terminou.\n\nMotivo: {SessionStateText.ToDisplay(reason)}" +
                    (session.FailureDetail is { } detail ? "\n" + detail : string.Empty),
                "ÁgilDesk",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        });
    }
}
