using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Faixa de aviso no topo da tela: o host deixa claro, para as pessoas no computador dele, que alguém está olhando.
/// Só fecha quando a sessão termina; o usuário não consegue fechá-la por conta própria.
/// </summary>
public partial class SharingIndicatorWindow : System.Windows.Window
{
    /// <summary>
    /// Set only by CloseForSessionEnd. Until then every close attempt is cancelled.
    /// </summary>
    private bool _allowClose;

    public SharingIndicatorWindow(SharingIndicatorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => Reposition();
        SizeChanged += (_, _) => Reposition();
    }

    /// <summary>O aviso não aparece na imagem enviada a quem acessa (Windows 10 2004 ou mais novo).</summary>
    public bool IsExcludedFromCapture { get; private set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        IsExcludedFromCapture = ExcludeFromCapture(this);
    }

    internal static bool ExcludeFromCapture(Window window) =>
        SetWindowDisplayAffinity(new WindowInteropHelper(window).Handle, WdaExcludeFromCapture);

    private const uint WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    public void CloseForSessionEnd()
    {
        // The flag must be set before Close, because Close runs OnClosing synchronously and would
        // otherwise cancel.
        _allowClose = true;
        (DataContext as SharingIndicatorViewModel)?.Stop();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Blocks closing by the user (Alt+F4 or the system menu) while the session is active.
        e.Cancel = !_allowClose;
        base.OnClosing(e);
    }

    private void Reposition()
    {
        var workArea = SystemParameters.WorkArea;
        // Centred horizontally at the top of the primary work area. Repositioning runs again on
        // each size change so the banner stays centred as its content changes size.
        Left = workArea.Left + (workArea.Width - ActualWidth) / 2;
        Top = workArea.Top;
    }
}
