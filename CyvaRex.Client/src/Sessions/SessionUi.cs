using System.Windows;
using System.Windows.Threading;

using CyvaRex.Client.Services;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CyvaRex.Core.Sessions;
using CyvaRex.Sharing;
using CyvaRex.Sharing.Agent;

using Microsoft.Extensions.Logging;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Provedor do fluxo de UI de uma <see cref="SessionCoordinator"/>: exibe a
/// solicitação de acesso como janela (não mais MessageBox), o indicador persistente de
/// compartilhamento (com o visor para o apresentado) e o ícone na bandeja; no agente
/// delega as respostas e o encerramento ao CyvaRex-Servico via IPC.
/// </summary>
public sealed class SessionUi
{
    private readonly SessionCoordinator _coordinator;
    private readonly AgentConnection _agent;
    private readonly TrayIconService _tray;
    private readonly ILogger<SessionUi> _logger;
    private readonly Dictionary<string, IncomingRequestWindow> _requests =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _agentRequests = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (AgentSessionView View, SharingIndicatorWindow Indicator, PresenterPointerWindow Presenter, IDisposable TrayEntry)>
        _agentSessions = new(StringComparer.Ordinal);
    private Dispatcher? _dispatcher;

    public SessionUi(
        SessionCoordinator coordinator,
        AgentConnection agent,
        TrayIconService tray,
        ILogger<SessionUi> logger)
    {
        _coordinator = coordinator;
        _agent = agent;
        _tray = tray;
        _logger = logger;
    }

    public void Attach()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _coordinator.IncomingRequestReceived +=
            (_, request) => _dispatcher!.InvokeAsync(() => ShowRequest(request));
        _coordinator.IncomingRequestClosed +=
            (_, sessionId) => _dispatcher!.InvokeAsync(() => CloseRequest(sessionId));
        _coordinator.HostSessionStarted +=
            (_, session) => _dispatcher!.InvokeAsync(() => ShowSharing(session));
        _agent.RequestReceived +=
            request => _dispatcher!.InvokeAsync(() => ShowAgentRequest(request));
        _agent.RequestClosed +=
            closed => _dispatcher!.InvokeAsync(() => CloseRequest(closed.SessionId));
        _agent.SessionStarted +=
            started => _dispatcher!.InvokeAsync(() => ShowAgentSharing(started));
        _agent.SessionEnded +=
            ended => _dispatcher!.InvokeAsync(() => CloseAgentSharing(ended.SessionId));
        _agent.PointerChanged += pointer => _dispatcher!.InvokeAsync(() =>
        {
            if (_agentSessions.TryGetValue(pointer.SessionId, out var entry))
            {
                if (pointer.Visible)
                {
                    entry.Presenter.MoveTo(pointer.X, pointer.Y);
                }
                else
                {
                    entry.Presenter.HidePointer();
                }
            }
        });
        _agent.StatusChanged += status => _dispatcher!.InvokeAsync(() =>
        {
            if (status is null)
            {
                // Serviço caiu/reiniciou: a supervisão por heartbeat do lado do
                // serviço já encerrou as sessões nele — consistência na UI.
                foreach (var id in _agentSessions.Keys.ToList())
                {
                    CloseAgentSharing(id);
                }
                foreach (var id in _agentRequests.ToList())
                {
                    CloseRequest(id);
                }
            }
        });
    }

    /// <summary>Aviso persistente enquanto ALGUÉM acessa esta máquina em nome do serviço.</summary>
    private void ShowAgentSharing(SharedSessionStarted started)
    {
        if (_agentSessions.ContainsKey(started.SessionId))
        {
            return;
        }

        var view = new AgentSessionView(started, async id =>
        {
            var result = await _agent.EndSessionAsync(id).ConfigureAwait(true);
            if (!result.Success)
            {
                _logger.LogWarning("O serviço não encerrou o acesso {SessionId}: {Error}", id, result.Error);
            }
        });
        var indicator = new SharingIndicatorWindow(new SharingIndicatorViewModel(view, () =>
        {
            // No modo agente não há arquivos.
        }));
        indicator.Show();
        // Bandeja: identifica — e permite encerrar — o acesso mesmo com a janela
        // do aviso minimizada.
        var trayEntry = _tray.AddSession(view.PeerDisplay, () => { }, () => _ = view.EndAsync());
        // Canvas transparente do agente: atualizado pelos frames PresenterPointer
        // recebidos do serviço via IPC.
        var presenter = new PresenterPointerWindow();
        _agentSessions[started.SessionId] = (view, indicator, presenter, trayEntry);
        _logger.LogInformation(
            "Aviso de acesso pelo serviço exibido (sessão {SessionId}, não supervisionado: {Unattended})",
            started.SessionId, started.Unattended);
    }

    private void CloseAgentSharing(string sessionId)
    {
        if (_agentSessions.Remove(sessionId, out var entry))
        {
            entry.View.MarkEnded();
            entry.Indicator.CloseForSessionEnd();
            entry.Presenter.Close();
            entry.TrayEntry.Dispose();
        }
    }

    private void ShowRequest(IncomingRequest request) => ShowRequestWindow(
        request.Message,
        (accept, granted) => _coordinator.RespondAsync(request, accept, granted));

    /// <summary>Solicitação recebida pelo serviço: a resposta volta por IPC.</summary>
    private void ShowAgentRequest(SharedIncomingRequest request)
    {
        if (_requests.ContainsKey(request.SessionId))
        {
            return; // reentrega após reconexão: a janela já está aberta
        }

        var message = new IncomingSessionMessage(
            request.SessionId,
            request.FromDeviceId,
            request.FromFriendlyName,
            request.FromFingerprint,
            request.Permissions,
            request.ExpiresAt);
        _agentRequests.Add(request.SessionId);
        ShowRequestWindow(message, async (accept, granted) =>
        {
            var result = await _agent
                .AnswerRequestAsync(request.SessionId, accept, (int)granted)
                .ConfigureAwait(true);
            if (!result.Success)
            {
                _logger.LogWarning(
                    "O serviço não aceitou a resposta ao pedido {SessionId}: {Error}",
                    request.SessionId, result.Error);
            }
        });
    }

    private void ShowRequestWindow(
        IncomingSessionMessage message,
        Func<bool, SessionPermissions, Task> respond)
    {
        var window = new IncomingRequestWindow(new IncomingRequestViewModel(message, respond));
        _requests[message.SessionId] = window;
        window.Closed += (_, _) =>
        {
            _requests.Remove(message.SessionId);
            _agentRequests.Remove(message.SessionId);
        };
        window.Show();
        window.Activate();
        _logger.LogInformation("Janela de autorização exibida para o pedido {SessionId}", message.SessionId);
    }

    /// <summary>Outro lado cancelou: fecha a solicitação que ainda não respondemos.</summary>
    private void CloseRequest(string sessionId)
    {
        if (_requests.Remove(sessionId, out var window))
        {
            (window.DataContext as IncomingRequestViewModel)?.CloseWithoutAnswer();
        }
    }

    private void ShowSharing(HostSession session)
    {
        var files = new SessionFilesUi(
            session,
            () => null!);
        var indicator = new SharingIndicatorWindow(new SharingIndicatorViewModel(
            new HostSessionView(session),
            files.Show));
        indicator.Show();
        // Bandeja: sessão compartilhando fica acessível (e encerrável)
        // mesmo com a janela do aviso minimizada.
        var trayEntry = _tray.AddSession(session.PeerDisplay, files.Show, () => _ = session.EndAsync(SessionEndReason.LocalUserEnded));
        _logger.LogInformation(
            "Aviso de acesso exibido (fora da captura: {Excluded})", indicator.IsExcludedFromCapture);
        // Ponteiro do apresentado: overlay transparente recebe POINTER_UPDATE;
        // nunca aparece na captura (como o indicador).
        var presenter = new PresenterPointerWindow();
        session.PresenterPointerChanged += (_, p) => _dispatcher!.InvokeAsync(() =>
        {
            if (p.Visible)
            {
                presenter.MoveTo(p.X, p.Y);
            }
            else
            {
                presenter.HidePointer();
            }
        });
        // O aviso fecha quando a sessão termina e o motivo é mostrado; o evento desce na thread de
        // quem derrubou a conexão.
        session.Ended += (_, reason) => _dispatcher!.InvokeAsync(() =>
        {
            indicator.CloseForSessionEnd();
            presenter.Close();
            trayEntry.Dispose();
            // The windows are closed before the message box, because MessageBox.Show blocks until
            // it is dismissed.
            MessageBox.Show(
                $"O acesso remoto de {session.PeerDisplay} terminou.\n\nMotivo: {SessionStateText.ToDisplay(reason)}" +
                    (session.FailureDetail is { } detail ? "\n" + detail : string.Empty),
                "ÁgilDesk",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        });
    }
}
