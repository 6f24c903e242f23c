using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyvaRex.Capture;

namespace CyvaRex.Client.CaptureTest;

/// <summary>
/// Janela que move um quadrado a cada quadro do WPF, para a captura ter mudanças a medir.
/// </summary>
public partial class MotionGeneratorWindow : Window
{
    private readonly MotionArea _area;
    private readonly long _start = Stopwatch.GetTimestamp();

    public MotionGeneratorWindow(MotionArea area)
    {
        InitializeComponent();
        _area = area;
        CompositionTarget.Rendering += OnRendering;
        Closed += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>Leva a janela para o <paramref name="monitor"/>; em tela cheia, ocupa o monitor inteiro.</summary>
    public void MoveTo(CaptureMonitor monitor)
    {
        // Left/Top are in device-independent units; the monitor bounds are in pixels.
        WindowState = WindowState.Normal;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        Left = (monitor.Bounds.Left + 100) / dpi.DpiScaleX;
        Top = (monitor.Bounds.Top + 100) / dpi.DpiScaleY;
        if (_area == MotionArea.FullScreen)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        double t = Stopwatch.GetElapsedTime(_start).TotalSeconds;
        Canvas.SetLeft(Box, (ActualWidth - Box.Width) * (0.5 + 0.5 * Math.Sin(t * 2.0)));
        Canvas.SetTop(Box, (ActualHeight - Box.Height) * (0.5 + 0.5 * Math.Cos(t * 1.3)));
    }
}
