using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyvaRex.Capture.Diagnostics;
using CyvaRex.Core.Sessions;
using CyvaRex.Client.Sessions.Input;
using CyvaRex.Transport;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Tela de uma sessão remota: a imagem do remoto, estado da sessão e estatísticas (fase 2.3, contrato &#167;6.1 item 1).
/// Cada nova imagem chega pela thread do socket/decoder — substitui a imagem ainda não exibida, de modo que
/// só a imagem mais recente vai ao despachante de interface, em um WriteableBitmap reutilizado (sem quadro velho e sem GC).
/// </summary>
public sealed partial class RemoteSessionViewModel : ObservableObject
{
    private readonly ViewerSession _session;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _statsTimer;
    private readonly SessionFilesUi _files;
    /// <summary>
    /// Latest decoded image not yet shown; written by the socket/decoder thread, taken by Render on
    /// the UI thread. A newer image replaces an older one that was never displayed.
    /// </summary>
    private RemoteImage? _pending;
    /// <summary>
    /// 1 while a Render call is queued on the dispatcher, 0 otherwise; keeps at most one render
    /// queued no matter how fast images arrive.
    /// </summary>
    private int _renderScheduled;

    /// <summary>Monitores oferecidos pelo remoto (fase 4).</summary>
    public ObservableCollection<RemoteMonitorInfo> Monitors { get; } = [];

    /// <summary>Níveis de qualidade para escolha, do mais baixo ao mais alto.</summary>
    public IReadOnlyList<QualityOption> Qualities { get; } =
    [
        new("Baixa (1 Mbit/s)", 1000), new("Média (2,5 Mbit/s)", 2500),
        new("Alta (4 Mbit/s)", 4000), new("Máxima (8 Mbit/s)", 8000),
    ];

    /// <summary>
    /// Reused between images and recreated only when the remote image size changes, so steady
    /// streaming allocates no new bitmap per image.
    /// </summary>
    [ObservableProperty] private WriteableBitmap? _image;
    [ObservableProperty] private string _stateText = "Conectando…";
    [ObservableProperty] private string _statsText = string.Empty;
    [ObservableProperty] private bool _fitToWindow = true;
    [ObservableProperty] private RemoteMonitorInfo? _selectedMonitor;
    [ObservableProperty] private QualityOption _selectedQuality;
    [ObservableProperty] private string? _endedMessage;
    [ObservableProperty] private string _controlStatus = string.Empty;
    [ObservableProperty] private bool _controlGranted;

    /// <summary>Evita disparar a troca de monitor de novo ao reagir ao <c>MonitorsReceived</c>.</summary>
    private bool _suppressMonitorChange;

    public RemoteSessionViewModel(ViewerSession session, SessionFilesUi files)
    {
        _files = files;
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Default quality is the third option, 4000 kbit/s. The field is set directly so
        // OnSelectedQualityChanged does not fire and send a quality request during construction.
        _selectedQuality = Qualities[2];

        // Runs on the image-producing thread, so it must not touch UI objects; Schedule only hands
        // the image over and queues a render.
        session.ImageReady += (_, image) => Schedule(image);
        session.MonitorsReceived += (_, monitors) => _dispatcher.InvokeAsync(() => SetMonitors(monitors));
        session.StateChanged += (_, change) => _dispatcher.InvokeAsync(() => OnState(change));
        session.ControlChanged += (_, _) => _dispatcher.InvokeAsync(RefreshControl);
        // Called before any ControlChanged event can arrive, so ControlStatus is correct from the
        // first display.
        RefreshControl();
        session.Ended += (_, reason) => _dispatcher.InvokeAsync(() =>
            EndedMessage = "Sessão encerrada: " + SessionStateText.ToDisplay(reason)
                + (session.FailureDetail is { } detail ? Environment.NewLine + detail : string.Empty));

        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _statsTimer.Tick += (_, _) => RefreshStats();
        _statsTimer.Start();
    }

    public string Title => "Computador remoto " + _session.PeerDisplay + " — ÁgilDesk";
    public string PeerDisplay => _session.PeerDisplay;
    public bool IsEnded => EndedMessage is not null;

    /// <summary>Combinações de teclas pré-definidas para enviar ao controle remoto (fase 7).</summary>
    public IReadOnlyList<RemoteShortcut> Shortcuts => RemoteShortcut.All;

    /// <summary>O remoto liberou a transferência de arquivos nesta sessão.</summary>
    public bool FilesAllowed => _session.Permissions.IsGranted(CyvaRex.Core.Permissions.SessionPermissions.FileTransfer);

    [RelayCommand] private void OpenFiles() => _files.Show();

    /// <summary>
    /// Pausa e retoma o envio de mouse e teclado ao remoto sem encerrar a sessão.
    /// </summary>
    public bool ControlEnabled
    {
        get => _session.ControlEnabled;
        set { _session.ControlEnabled = value; OnPropertyChanged(); }
    }

    /// <summary>Se o envio de mouse e teclado ao remoto é possível no momento (fase 7).</summary>
    public bool CanSendInput => _session.CanSendInput;

    /// <summary>Envia um movimento, clique ou giro de mouse ao remoto (fase 3.5); silencioso quando desativado.</summary>
    public void SendMouse(MouseInputMessage mouse) => _session.SendMouse(mouse);

    /// <summary>Envia uma tecla ao remoto (fase 3.5); silencioso quando desativado.</summary>
    public void SendKey(KeyInputMessage key) => _session.SendKey(key);

    /// <summary>Solta no remoto todas as teclas e botões que estavam pressionados (fase 7, contrato &#167;7.2 item 8).</summary>
    public void ReleaseAllInput() => _session.ReleaseAllInput();

    /// <summary>Envia uma combinação de teclas ao remoto, apertando e soltando as teclas em ordem (fase 7).</summary>
    [RelayCommand]
    private void SendShortcut(RemoteShortcut shortcut)
    {
        if (shortcut is not null)
            _session.SendShortcut(shortcut);
    }

    /// <summary>Reflete o que o remoto aceitou do pedido de controle (contrato &#167;6.2): só visualização, ou mouse e teclado.</summary>
    private void RefreshControl()
    {
        ControlGranted = _session.ControlGranted;
        ControlStatus = !_session.ControlGranted
            ? (_session.Permissions.Requested.HasFlag(CyvaRex.Core.Permissions.SessionPermissions.InputControl)
                ? "Controle não autorizado pelo usuário remoto — só visualização"
                : "Só visualização")
            : _session.ControlEnabled ? "Controlando mouse e teclado" : "Controle pausado por você";
        OnPropertyChanged(nameof(ControlEnabled));
    }

    [RelayCommand]
    private Task EndAsync() => _session.EndAsync(SessionEndReason.Normal);

    /// <summary>Encerra a sessão e o timer de estatísticas quando a janela fecha (X da janela ou Encerrar).</summary>
    public Task OnWindowClosingAsync()
    {
        // The timer is stopped first so RefreshStats does not keep reading statistics from a
        // session that is ending.
        _statsTimer.Stop();
        return _session.EndAsync(SessionEndReason.Normal);
    }

    /// <summary>Recebe a lista de monitores do remoto e reflete o combo mantendo o monitor atual quando possível.</summary>
    private void SetMonitors(IReadOnlyList<RemoteMonitorInfo> monitors)
    {
        // Clearing the collection and reassigning SelectedMonitor raise OnSelectedMonitorChanged.
        // The flag stops those changes from being sent back to the remote as a monitor request it
        // did not ask for.
        _suppressMonitorChange = true;
        var selectedIndex = SelectedMonitor?.Index;
        Monitors.Clear();
        foreach (var m in monitors) Monitors.Add(m);
        // Preference order: the monitor already selected (same Index), then the primary one, then
        // the first in the list. An empty list leaves no selection.
        var next = monitors.FirstOrDefault(m => m.Index == selectedIndex)
            ?? monitors.FirstOrDefault(m => m.IsPrimary)
            ?? (monitors.Count > 0 ? monitors[0] : null);
        SelectedMonitor = next;
        _suppressMonitorChange = false;
    }

    /// <summary>Troca o monitor exibido ao usuário (fase 4).</summary>
    partial void OnSelectedMonitorChanged(RemoteMonitorInfo? value)
    {
        if (value is null || _suppressMonitorChange) return;
        _ = _session.SelectMonitorAsync(value.Index);
    }

    /// <summary>Troca o nível de qualidade pedido ao remoto (fase 4).</summary>
    partial void OnSelectedQualityChanged(QualityOption value) => _ = _session.SetQualityAsync(value.Kbps);

    /// <summary>Avisa a interface que <c>IsEnded</c> mudou junto com a mensagem de encerramento.</summary>
    partial void OnEndedMessageChanged(string? value) => OnPropertyChanged(nameof(IsEnded));

    /// <summary>
    /// Chamado por <see cref="ViewerSession"/> a cada imagem recebida do remoto. Guarda a imagem mais recente
    /// (sobrescrevendo a anterior, ainda não exibida) e, se a exibição na interface não estiver já agendada, agenda uma.
    /// </summary>
    private void Schedule(RemoteImage image)
    {
        // The image is stored before the flag is tested, so a Render that has already cleared the
        // flag still finds this image.
        Volatile.Write(ref _pending, image);
        // Only the caller that moves the flag from 0 to 1 queues a render. Render priority lets
        // pending layout and input run first.
        if (Interlocked.Exchange(ref _renderScheduled, 1) == 0)
            _dispatcher.BeginInvoke(DispatcherPriority.Render, Render);
    }

    /// <summary>Exibe a imagem pendente mais recente e reajusta o bitmap de exibição ao tamanho dela.</summary>
    private void Render()
    {
        // The flag is cleared before the image is taken. An image arriving after this point queues
        // a new render instead of being lost; the cost is at most one extra call that finds
        // nothing.
        Interlocked.Exchange(ref _renderScheduled, 0);
        var image = Interlocked.Exchange(ref _pending, null);
        if (image is null) return;   // já exibida por uma execução anterior

        if (Image is null || Image.PixelWidth != image.Width || Image.PixelHeight != image.Height)
            Image = new WriteableBitmap(image.Width, image.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);

        // Stride is width × 4 bytes, one 32-bit pixel each; 1920 px wide gives 7680 bytes per row.
        // The Bgra buffer is written as Bgr32, so the alpha byte is ignored.
        Image.WritePixels(new System.Windows.Int32Rect(0, 0, image.Width, image.Height), image.Bgra, image.Width * 4, 0);
    }

    private void OnState(SessionStateChange change)
    {
        StateText = change.To switch
        {
            SessionState.Connected => "Conectado",
            SessionState.Reconnecting => "Conexão perdida — tentando retomar…",
            _ => SessionStateText.ToDisplay(change.To),
        };
    }

    private void RefreshStats()
    {
        var s = _session.GetStatistics();
        // With no latency samples yet, a dash is shown instead of percentiles.
        var latency = s.LatencyMs.Count > 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"latência p50 {s.LatencyMs.P50:0} ms · p95 {s.LatencyMs.P95:0} ms")
            : "latência —";
        // Uses pt-BR so decimals take a comma. For example, 2500 kbit/s shows as "2,5 Mbit/s".
        StatsText = string.Create(System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
            $"{s.Fps:0} FPS · {s.KilobitsPerSecond / 1000:0.0} Mbit/s · {latency} · RTT {s.RttMs:0} ms · decodificação {s.DecodeMs:0.0} ms · {_session.TransportDescription}");
    }
}
