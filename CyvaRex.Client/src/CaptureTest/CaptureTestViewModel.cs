using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaRex.Capture;
using CyvaRex.Capture.Diagnostics;
using CyvaRex.Capture.Encoding;
using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure.Audit;

namespace CyvaRex.Client.CaptureTest;

/// <summary>Um monitor em teste: a captura, a exibição na janela e, se pedido, o codificador.</summary>
public sealed partial class CaptureTestMonitor : ObservableObject
{
    internal CaptureTestMonitor(CaptureMonitor monitor, H264EncoderInfo? encoder)
    {
        Session = new CaptureSession(monitor);
        Display = new CaptureDisplay(Session.FrameBuffer);
        Display.BitmapChanged += (_, _) => Image = Display.Bitmap;
        Encoder = encoder is null ? null : new H264EncodePipeline(Session.FrameBuffer, encoder, 30, 4000);
    }

    public string Title => Session.Monitor.DisplayName;

    internal CaptureSession Session { get; }

    internal CaptureDisplay Display { get; }

    internal H264EncodePipeline? Encoder { get; }

    [ObservableProperty]
    private ImageSource? _image;

    [ObservableProperty]
    private string? _statistics;
}

/// <summary>
/// Teste local de captura: captura os monitores, desenha cada um na janela a cada quadro do WPF e
/// mostra o resumo das métricas a cada segundo. Registra início e fim na auditoria.
/// </summary>
public sealed partial class CaptureTestViewModel : ObservableObject
{
    private readonly AuditRecorder _audit;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TimeSpan _cpuAtStart;
    private long _startedAt;

    public CaptureTestViewModel(AuditRecorder audit)
    {
        _audit = audit;
        _timer.Tick += (_, _) => RefreshStatistics();
    }

    public ObservableCollection<CaptureTestMonitor> Monitors { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(StopCommand))]
    private bool _isRunning;

    /// <summary>O botão Iniciar captura o monitor principal, sem codificador.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private void Start() => StartCapture(MonitorEnumerator.GetMonitors().Where(m => m.IsPrimary).ToList(), null);

    private bool CanStart() => !IsRunning;

    internal void StartCapture(IReadOnlyList<CaptureMonitor> monitors, H264EncoderInfo? encoder)
    {
        Monitors.Clear();
        foreach (var monitor in monitors)
        {
            Monitors.Add(new CaptureTestMonitor(monitor, encoder));
        }
        foreach (var m in Monitors)
        {
            m.Session.Start();
            m.Encoder?.Start();
        }
        ResetStatistics();
        CompositionTarget.Rendering += OnRendering;
        _timer.Start();
        IsRunning = true;
        _ = _audit.RecordAsync(AuditEventType.LocalCaptureTestStarted, details: new Dictionary<string, string>
        {
            ["monitores"] = string.Join(", ", monitors.Select(m => m.DisplayName)),
            ["codificador"] = encoder?.Name ?? "nenhum",
        });
    }

    /// <summary>Encerra a captura; as imagens ficam na janela com o último quadro.</summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }
        IsRunning = false;
        _timer.Stop();
        CompositionTarget.Rendering -= OnRendering;
        foreach (var m in Monitors)
        {
            m.Encoder?.Dispose();
            m.Display.Dispose();
            m.Session.Dispose();
        }
        _ = _audit.RecordAsync(AuditEventType.LocalCaptureTestStopped);
    }

    /// <summary>Zera as métricas de captura, de exibição e do processo (fim do aquecimento).</summary>
    internal void ResetStatistics()
    {
        foreach (var m in Monitors)
        {
            m.Session.ResetStatistics();
            m.Display.ResetStatistics();
        }
        using var process = Process.GetCurrentProcess();
        _cpuAtStart = process.TotalProcessorTime;
        _startedAt = Stopwatch.GetTimestamp();
    }

    /// <summary>Uso de recursos do processo inteiro desde <see cref="ResetStatistics"/>.</summary>
    internal ProcessResourceUsage GetProcessUsage()
    {
        using var process = Process.GetCurrentProcess();
        double elapsedMs = Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds;
        double ofCore = elapsedMs > 0 ? (process.TotalProcessorTime - _cpuAtStart).TotalMilliseconds / elapsedMs * 100 : 0;
        return new ProcessResourceUsage(ofCore / Environment.ProcessorCount, ofCore, Environment.ProcessorCount,
            process.WorkingSet64, process.PeakWorkingSet64, process.PrivateMemorySize64, GC.GetTotalMemory(false));
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        foreach (var m in Monitors)
        {
            m.Display.Render();
        }
    }

    private void RefreshStatistics()
    {
        var usage = GetProcessUsage();
        foreach (var m in Monitors)
        {
            m.Statistics = m.Session.StatusMessage + Environment.NewLine +
                CaptureReport.Summary(m.Session.GetStatistics(), m.Display.GetStatistics(), m.Encoder?.GetStatistics(), usage);
        }
    }
}
