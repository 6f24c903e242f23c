using System;
using System.Threading.Tasks;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Sessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// A barra em tempo real de que está sendo assistido, com o encerrar sempre à mão.
///
/// <para>A pessoa é a única que percebe que outro computador está vendo e movendo o dela.
/// Por isso o que aparece é a conexão ao vivo — o tempo só aparece quando a sessão está
/// ativa, e a perda dela aparece como perda, com a retomada como uma tentativa visível.</para>
/// </summary>
public sealed partial class SharingIndicatorViewModel : ObservableObject
{
    private readonly HostSession _session;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    [ObservableProperty]
    private bool _isReconnecting;

    private readonly SessionFilesUi _files;

    public SharingIndicatorViewModel(HostSession session, SessionFilesUi files)
    {
        _session = session;
        _files = files;
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += (_, _) => Refresh();
        // The timer ticks every second. The extra Refresh fills the status right away instead of
        // showing the placeholder.
        _timer.Start();
        Refresh();
    }

    public string PeerDisplay => _session.PeerDisplay;

    /// <summary>
    /// A running DispatcherTimer keeps ticking and keeps this model referenced, so the owner stops
    /// it when the bar closes.
    /// </summary>
    public void Stop() => _timer.Stop();

    /// <summary>Vem do que foi combinado, não do transporte.</summary>
    public bool FilesAllowed => _session.Permissions.IsGranted(SessionPermissions.FileTransfer);

    [RelayCommand]
    private void OpenFiles() => _files.Show();

    [RelayCommand]
    private Task EndAsync() => _session.EndAsync(SessionEndReason.MachineManuallyStopped);

    private void Refresh()
    {
        // The generated setter raises a change only when the value differs, so ticking every
        // second does not spam the binding.
        IsReconnecting = _session.State.State == SessionState.Reconnecting;
        // Elapsed is shown as hh:mm:ss, for example "01:05:03". Any state not listed here reads as
        // connecting.
        StatusText = _session.State.State switch
        {
            // O aviso diz se a tela só é vista ou também controlada, pelo CanControl da sessão.
            SessionState.Active =>
                $"Sua tela está sendo {(_session.CanControl ? "vista e controlada" : "vista")} por {PeerDisplay} · {_session.Elapsed:hh\\:mm\\:ss}",
            SessionState.Reconnecting =>
                $"Conexão com {PeerDisplay} perdida · tentando retomar…",
            SessionState.Ending or SessionState.Ended =>
                "Sessão encerrada",
            _ => $"Conectando com {PeerDisplay}…",
        };
    }

    [ObservableProperty]
    private string _statusText = "Conectando…";
}
