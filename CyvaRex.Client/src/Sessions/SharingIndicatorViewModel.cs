using System.Windows.Threading;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Estado da janela que o usuário vê enquanto a tela dele está sendo acessada: pílula compacta
/// no canto ("Acesso remoto: vendo a tela", "Conexão perdida"…), com troca de arquivos e o botão de
/// encerrar. Reflete o <see cref="ISharedSessionView"/>; se já nasce reconectando (a sessão entrou já
/// estando retomada), aparece nesse estado.
/// </summary>
public sealed partial class SharingIndicatorViewModel : ObservableObject
{
    private readonly ISharedSessionView _session;
    private readonly DispatcherTimer _timer;
    private readonly Action _openFiles;

    [ObservableProperty] private string _titleText = "Conectando…";
    [ObservableProperty] private string _detailText = string.Empty;
    [ObservableProperty] private string _tooltipText = string.Empty;
    [ObservableProperty] private bool _isReconnecting;
    [ObservableProperty] private bool _isCollapsed;

    public SharingIndicatorViewModel(ISharedSessionView session, Action openFiles)
    {
        _session = session;
        _openFiles = openFiles;
        // The one-second interval matches the seconds shown in the elapsed time. Ticks run on the
        // UI thread, so the bound properties change there.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Refresh once here so the pill shows the real state right away, including a session that
        // starts out reconnecting, instead of "Conectando…" until the first tick.
        Refresh();
    }

    public string PeerDisplay => _session.PeerDisplay;
    /// <summary>
    /// A running DispatcherTimer stays referenced by the dispatcher, so this view model keeps
    /// refreshing until Stop is called.
    /// </summary>
    public void Stop() => _timer.Stop();
    public bool FilesAllowed => _session.FilesAllowed;

    [RelayCommand]
    private void OpenFiles() => _openFiles();

    /// <summary>
    /// The generated async command stays disabled while ending is in progress, so repeated clicks
    /// don't end the session twice.
    /// </summary>
    [RelayCommand]
    private Task EndAsync() => _session.EndAsync();

    [RelayCommand]
    private void ToggleCollapsed() => IsCollapsed = !IsCollapsed;

    /// <summary>
    /// Elapsed uses "hh", the hours component, so days are dropped: a session of 25 hours shows
    /// 01:00:00.
    /// </summary>
    private void Refresh()
    {
        IsReconnecting = _session.CurrentState == SessionState.Reconnecting;

        // Texto do estado atual
        (TitleText, DetailText) = _session.CurrentState switch
        {
            SessionState.Connected => (
                (_session.IsUnattended ? "Acesso não supervisionado: " : "Acesso remoto: ")
                + (_session.CanControl
                    ? (_session.IsElevated ? "vendo e controlando, inclusive telas de administrador" : "vendo e controlando")
                    : "vendo a tela"),
                $"{PeerDisplay} · {_session.Elapsed:hh\\:mm\\:ss}"),

            SessionState.Reconnecting => (
                "Conexão perdida",
                $"tentando retomar com {PeerDisplay}…"),

            SessionState.Closing or SessionState.Closed or SessionState.Failed => (
                "Acesso encerrado",
                $"{PeerDisplay}"),

            _ => ("Conectando…", PeerDisplay)
        };

        // This must come after the title and detail are assigned, because it reads both.
        TooltipText = $"{TitleText} — {DetailText}. Clique para ver ou encerrar.";
    }
}

/// <summary>
/// Item de um monitor na barra de seleção: um botão numerado sobre o desenho da borda do monitor no
/// retrato da tela do cliente.
/// </summary>
public sealed partial class MonitorButton : ObservableObject
{
    public MonitorButton(int index, int number, string toolTip)
    {
        Index = index;
        Number = number;
        ToolTip = toolTip;
    }

    /// <summary>Índice na lista de monitores, como o agente numera.</summary>
    public int Index { get; }

    /// <summary>Número de exibição (1, 2, 3…).</summary>
    public int Number { get; }

    /// <summary>Nome/etiqueta ("Monitor 1 (principal)", "Monitor 2"…).</summary>
    public string ToolTip { get; }

    [ObservableProperty] private bool _isSelected;
}

/// <summary>Modo do ponteiro remoto, para o combo.</summary>
public sealed record PointerOption(RemotePointerMode Mode, string Name)
{
    /// <summary>
    /// Combos show the name instead of the record's default member list.
    /// </summary>
    public override string ToString() => Name;
}
