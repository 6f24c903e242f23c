using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaRex.Capture.Encoding;
using CyvaRex.Client.Sessions.Input;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Sessions;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Sharing.Input;
using CyvaRex.Transport;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Estado da janela da sessão remota no PC viewer: quadro mais recente do host,
/// controle, atalhos, transferência de arquivos, qualidade, monitores, estatísticas e estado
/// visível. A imagem remota é um <see cref="WriteableBitmap"/> reaproveitado enquanto o
/// tamanho do quadro não muda.
/// </summary>
public sealed partial class RemoteSessionViewModel : ObservableObject
{
    /// <summary>
    /// Modos de ponteiro oferecidos ao cliente; a ordem segue o enum
    /// <see cref="RemotePointerMode"/> para o binding do combobox.
    /// </summary>
    public IReadOnlyList<PointerOption> PointerOptions { get; } =
    [
        new(RemotePointerMode.Both, "Ponteiro: ambos"),
        new(RemotePointerMode.RemoteOnly, "Ponteiro: só o remoto"),
        new(RemotePointerMode.OwnOnly, "Ponteiro: só o meu"),
        new(RemotePointerMode.None, "Ponteiro: nenhum"),
    ];

    private readonly ViewerSession _session;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _statsTimer;
    private readonly SessionFilesUi _files;
    private readonly Action<RemotePointerMode>? _savePointerMode;
    private RemoteImage? _pending;
    private int _renderScheduled;
    private bool _suppressMonitorChange;

    public RemoteSessionViewModel(
        ViewerSession session,
        SessionFilesUi files,
        RemotePointerMode pointerMode = RemotePointerMode.Both,
        Action<RemotePointerMode>? savePointerMode = null)
    {
        _files = files;
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _savePointerMode = savePointerMode;
        // The field is set directly so that OnPointerModeChanged does not run during construction.
        // The startup value is not saved back, and the mode is applied explicitly on the next
        // line.
        _pointerMode = pointerMode;
        ApplyPointerMode();
        // The dispatcher of the constructing thread is captured, so the view model has to be
        // created on the UI thread that owns the window.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // The field is set directly so that no quality request is sent to the host at
        // construction. Index 2 is "Alta", 4000 kbit/s.
        _selectedQuality = Qualities[2];
        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _statsTimer.Tick += (_, _) => RefreshStats();
        // Frames are not marshalled here. Schedule coalesces them and posts a single render at
        // Render priority.
        session.ImageReady += (_, image) => Schedule(image);
        session.MonitorsReceived += (_, monitors) =>
            _ = _dispatcher.InvokeAsync(() => SetMonitors(monitors));
        session.StateChanged += (_, change) =>
            _ = _dispatcher.InvokeAsync(() => OnState(change));
        session.ControlChanged += (_, _) => _ = _dispatcher.InvokeAsync(RefreshControl);
        session.InputBlockChanged += (_, block) =>
            _ = _dispatcher.InvokeAsync(() => InputBlockedMessage = InputBlockProbe.Describe(block));
        RefreshControl();
        session.Ended += (_, reason) => _ = _dispatcher.InvokeAsync(() =>
        {
            // O host fechou/saiu: confirma o encerramento na própria janela e fecha depois de
            // um instante (espelho da MainAppViewModel no lado do host).
            EndedMessage = "Sessão encerrada: " + SessionStateText.ToDisplay(reason)
                + (session.FailureDetail is { } detail ? Environment.NewLine + detail : string.Empty);
            _statsTimer.Stop();
            // The end message stays visible for 2.5 s before the window is asked to close.
            var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            closeTimer.Tick += (_, _) =>
            {
                // The timer stops itself first, so CloseRequested is raised only once.
                closeTimer.Stop();
                CloseRequested?.Invoke(this, EventArgs.Empty);
            };
            closeTimer.Start();
        });
        _statsTimer.Start();
    }

    public string Title => "Computador remoto " + _session.PeerDisplay + " — ÁgilDesk";

    public string PeerDisplay => _session.PeerDisplay;

    /// <summary>
    /// Nome do host vindo do HELLO/catálogo, sem o código de identificação —
    /// dado público: a janela da sessão exibe o nome e nunca o hash/senha.
    /// </summary>
    public string PeerName => _session.PeerName;

    [ObservableProperty]
    private WriteableBitmap? _image;

    [ObservableProperty]
    private string _stateText = "Conectando…";

    [ObservableProperty]
    private string _statsText = string.Empty;

    /// <summary>
    /// Descrição do bloqueio de entrada informado pelo host (por exemplo, diálogo elevado/UAC).
    /// Vazio enquanto não há sinal.
    /// </summary>
    [ObservableProperty]
    private string _inputBlockedMessage = string.Empty;

    /// <summary>
    /// Esconde o cursor local na área da imagem remota nos modos "só o remoto" (o cursor do
    /// host no quadro é a única imagem do cursor) e "nenhum".
    /// </summary>
    public bool HideLocalCursor
    {
        get
        {
            var mode = PointerMode;
            return mode == RemotePointerMode.RemoteOnly || mode == RemotePointerMode.None;
        }
    }

    /// <summary>
    /// Modo de ponteiro selecionado. Alterar aplica o modo ao cursor remoto e
    /// salva a preferência.
    /// </summary>
    [ObservableProperty]
    private RemotePointerMode _pointerMode;

    [RelayCommand]
    private void SetPointerMode(PointerOption? option)
    {
        if (option is not null)
        {
            PointerMode = option.Mode;
        }
    }

    /// <summary>
    /// Aplica o modo ao cursor remoto: ele é exibido nos modos "ambos" e "só o remoto"; o
    /// overlay é repintado em seguida.
    /// </summary>
    private void ApplyPointerMode()
    {
        _session.ShowRemoteCursor = PointerMode is RemotePointerMode.Both or RemotePointerMode.RemoteOnly;
        _session.RefreshCursorOverlay();
    }

    [ObservableProperty]
    private bool _fitToWindow = true;

    /// <summary>A sessão terminou (host saiu, queda definitiva): a janela fecha após um instante.</summary>
    public bool IsEnded => EndedMessage is not null;

    /// <summary>
    /// Sinaliza à janela da sessão que deve fechar após o encerramento ter sido confirmado
    /// (caminho do host encerrando).
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>Texto exibido quando a sessão termina (encerrada pelo host).</summary>
    [ObservableProperty]
    private string? _endedMessage;

    /// <summary>
    /// Atalhos de sistema oferecidos na toolbar.
    /// </summary>
    public IReadOnlyList<RemoteShortcut> Shortcuts => RemoteShortcut.All;

    /// <summary>
    /// A transferência de arquivos foi concedida nesta sessão.
    /// </summary>
    public bool FilesAllowed => _session.Permissions.IsGranted(SessionPermissions.FileTransfer);

    /// <summary>
    /// O host concedeu o controle de mouse e teclado a este viewer.
    /// </summary>
    [ObservableProperty]
    private bool _controlGranted;

    /// <summary>
    /// Projeção da negociação de controle na UI: autorizado (ligável) ou só visualização —
    /// texto distinto quando a causa foi recusa da permissão.
    /// </summary>
    [ObservableProperty]
    private string _controlStatus = string.Empty;

    /// <summary>
    /// Exibe o teclado virtual sobre a imagem remota.
    /// </summary>
    [ObservableProperty]
    private bool _showVirtualKeyboard;

    [RelayCommand]
    private void OpenFiles()
    {
        _files.Show();
    }

    /// <summary>
    /// Controle ligado pelo usuário (toggle na toolbar); o valor é repassado à sessão.
    /// </summary>
    public bool ControlEnabled
    {
        get => _session.ControlEnabled;
        set
        {
            _session.ControlEnabled = value;
            OnPropertyChanged(nameof(ControlEnabled));
        }
    }

    /// <summary>Envio de eventos permitido pela sessão.</summary>
    public bool CanSendInput => _session.CanSendInput;

    /// <summary>Envia um evento de mouse ao host (code-behind traduz coordenadas para o monitor selecionado).</summary>
    public void SendMouse(MouseInputMessage mouse)
    {
        _session.SendMouse(mouse);
    }

    /// <summary>Envia um evento de teclado ao host.</summary>
    public void SendKey(KeyInputMessage key)
    {
        _session.SendKey(key);
    }

    /// <summary>
    /// O ponteiro do apresentador só é enviado nos modos "ambos" e "só o meu".
    /// </summary>
    public bool SendsPresenterPointer
    {
        get
        {
            var mode = PointerMode;
            return mode == RemotePointerMode.Both || mode == RemotePointerMode.OwnOnly;
        }
    }

    /// <summary>Envia a atualização de posição do ponteiro do apresentador.</summary>
    public void SendPresenterPointer(int x, int y, bool visible)
    {
        // Modos sem o ponteiro mandam "escondido": o host não o renderiza nos frames.
        _session.SendPointer(x, y, visible && SendsPresenterPointer);
    }

    /// <summary>
    /// Solta todas as entradas pressionadas na sessão remota: perda de foco, minimizar a
    /// janela da sessão ou ela não visível.
    /// </summary>
    public void ReleaseAllInput()
    {
        _session.ReleaseAllInput();
    }

    [RelayCommand]
    private void SendShortcut(RemoteShortcut? shortcut)
    {
        if (shortcut is not null)
        {
            _session.SendShortcut(shortcut);
        }
    }

    /// <summary>Monitores do host (catálogo), para o seletor multi-monitor.</summary>
    public ObservableCollection<RemoteMonitorInfo> Monitors { get; } = new();

    [ObservableProperty]
    private RemoteMonitorInfo? _selectedMonitor;

    /// <summary>True quando o host tem mais de um monitor (exibe o seletor).</summary>
    public bool HasMultipleMonitors => Monitors.Count > 1;

    /// <summary>Opções de qualidade oferecidas ao usuário.</summary>
    public IReadOnlyList<QualityOption> Qualities { get; } =
    [
        new("Baixa (1 Mbit/s)", 1000),
        new("Média (2,5 Mbit/s)", 2500),
        new("Alta (4 Mbit/s)", 4000),
        new("Máxima (8 Mbit/s)", 8000),
    ];

    [ObservableProperty]
    private QualityOption _selectedQuality;

    /// <summary>Botões dos monitores do host, um por monitor.</summary>
    public ObservableCollection<MonitorButton> MonitorButtons { get; } = new();

    [RelayCommand]
    private void SelectMonitor(MonitorButton? button)
    {
        if (button is not null)
        {
            // An Index that is not in the current list keeps the current selection.
            SelectedMonitor = Monitors.FirstOrDefault(m => m.Index == button.Index) ?? SelectedMonitor;
        }
    }

    [RelayCommand]
    private void SelectQuality(QualityOption? quality)
    {
        if (quality is not null)
        {
            SelectedQuality = quality;
        }
    }

    /// <summary>
    /// Troca de monitor atualiza o botão selecionado e pede ao host o monitor escolhido,
    /// exceto durante a atualização da lista de monitores.
    /// </summary>
    partial void OnSelectedMonitorChanged(RemoteMonitorInfo? value)
    {
        UpdateMonitorSelection();
        if (value is not null && !_suppressMonitorChange)
        {
            _ = _session.SelectMonitorAsync(value.Index);
        }
    }

    partial void OnSelectedQualityChanged(QualityOption value)
    {
        _ = _session.SetQualityAsync(value.Kbps);
    }

    /// <summary>Destrutivo: o usuário remoto vê a sessão encerrar.</summary>
    [RelayCommand]
    private Task EndAsync()
    {
        return _session.EndAsync(SessionEndReason.LocalUserEnded);
    }

    /// <summary>Encerramento ao fechar a própria janela: para as estatísticas e encerra a sessão.</summary>
    public Task OnWindowClosingAsync()
    {
        _statsTimer.Stop();
        return _session.EndAsync(SessionEndReason.LocalUserEnded);
    }

    private void RefreshControl()
    {
        ControlGranted = _session.ControlGranted;
        ControlStatus = !_session.ControlGranted
            ? (_session.Permissions.Requested.HasFlag(SessionPermissions.ControlInput)
                ? "Controle não autorizado pelo usuário remoto — só visualização"
                : "Só visualização")
            : (_session.ControlEnabled ? "Controlando mouse e teclado" : "Controle pausado por você");
        // Control can change inside the session, so bindings to ControlEnabled are refreshed
        // together with the status.
        OnPropertyChanged(nameof(ControlEnabled));
    }

    partial void OnEndedMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(IsEnded));
    }

    partial void OnPointerModeChanged(RemotePointerMode value)
    {
        ApplyPointerMode();
        OnPropertyChanged(nameof(HideLocalCursor));
        _savePointerMode?.Invoke(value);
    }

    private void SetMonitors(IReadOnlyList<RemoteMonitorInfo> monitors)
    {
        // While the list is rebuilt, selection changes must not ask the host to switch monitors,
        // because the user has not chosen one.
        _suppressMonitorChange = true;
        var selectedIndex = SelectedMonitor?.Index;
        Monitors.Clear();
        foreach (var monitor in monitors)
        {
            Monitors.Add(monitor);
        }

        // The previous choice is kept if the new list has the same Index. Otherwise the primary
        // monitor is used, then the first one. An empty list leaves no selection.
        SelectedMonitor = monitors.FirstOrDefault(m => m.Index == selectedIndex)
            ?? monitors.FirstOrDefault(m => m.IsPrimary)
            ?? (monitors.Count > 0 ? monitors[0] : null);
        _suppressMonitorChange = false;

        // The buttons are rebuilt after the selection. The selection callback therefore marked the
        // old buttons, and the selection is applied again below.
        MonitorButtons.Clear();
        // Button numbers are 1-based and follow list order, not monitor Index. Index is what
        // SelectMonitor matches on.
        var number = 1;
        foreach (var monitor in monitors)
        {
            MonitorButtons.Add(new MonitorButton(
                monitor.Index,
                number,
                $"Monitor {number}: {monitor.Width}×{monitor.Height}{(monitor.IsPrimary ? " (principal)" : string.Empty)}"));
            number++;
        }

        UpdateMonitorSelection();
        OnPropertyChanged(nameof(HasMultipleMonitors));
    }

    private void UpdateMonitorSelection()
    {
        foreach (var button in MonitorButtons)
        {
            button.IsSelected = SelectedMonitor?.Index == button.Index;
        }
    }

    /// <summary>
    /// Guarda o quadro mais recente; se nenhum snapshot de renderização está agendado,
    /// agenda — assim a thread de rede não se bloqueia e a UI nunca enfileira quadros
    /// antigos (princípio de latência: frescor > completude).
    /// </summary>
    private void Schedule(RemoteImage image)
    {
        // The newest frame replaces any frame not yet drawn, so a burst of frames leads to only
        // one render of the last one.
        Volatile.Write(ref _pending, image);
        // Only the caller that moves the flag from 0 to 1 posts a render. Other callers just
        // overwrite _pending. This runs on the thread that raises ImageReady, without waiting for
        // the UI.
        if (Interlocked.Exchange(ref _renderScheduled, 1) == 0)
        {
           _ = _dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)Render);
        }
    }

    private void Render()
    {
        // The flag is cleared before the pending frame is taken. A frame that arrives between
        // these two lines therefore schedules another pass instead of being stranded. That later
        // pass may find nothing left and returns early.
        Interlocked.Exchange(ref _renderScheduled, 0);
        var image = Interlocked.Exchange(ref _pending, null);
        if (image is null)
        {
            return;
        }

        // The bitmap is reallocated only when the frame size changes. Replacing Image raises a
        // change notification, so the binding picks up the new bitmap.
        if (Image is null || Image.PixelWidth != image.Width || Image.PixelHeight != image.Height)
        {
            // Bgr32 ignores the fourth byte of each pixel, so the Bgra buffer is copied as is and
            // its alpha byte has no effect.
            Image = new WriteableBitmap(image.Width, image.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
        }

        // The stride is 4 bytes per pixel, with no padding assumed. For example, a frame 1920
        // pixels wide needs 7680 bytes per row.
        Image.WritePixels(new System.Windows.Int32Rect(0, 0, image.Width, image.Height), image.Bgra, image.Width * 4, 0);
    }

    private void OnState(SessionStateChange change)
    {
        // Paused is shown as "Conectado". Reconnecting gets its own text, and every other state
        // uses the shared display text.
        StateText = change.To switch
        {
            SessionState.Connected => "Conectado",
            SessionState.Reconnecting => "Conexão perdida — tentando retomar…",
            _ => SessionStateText.ToDisplay(change.To),
        };
    }

    private void RefreshStats()
    {
        var stats = _session.GetStatistics();
        // With no latency samples a dash is shown instead of percentiles.
        var latency = stats.LatencyMs.Count <= 0
            ? "latência —"
            : string.Create(CultureInfo.InvariantCulture, $"latência p50 {stats.LatencyMs.P50:0} ms · p95 {stats.LatencyMs.P95:0} ms");
        // The pt-BR culture gives decimal commas, so 2500 kbit/s reads "2,5 Mbit/s". The latency
        // part was already formatted with the invariant culture.
        StatsText = string.Create(
            CultureInfo.GetCultureInfo("pt-BR"),
            $"{stats.Fps:0} FPS · {stats.KilobitsPerSecond / 1000.0:0.0} Mbit/s · {latency} · RTT {stats.RttMs:0} ms · decodificação {stats.DecodeMs:0.0} ms · {_session.TransportDescription}");
    }
}
