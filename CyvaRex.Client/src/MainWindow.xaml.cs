using System.ComponentModel;
using System.Windows;

using CyvaRex.Client.Services;
using CyvaRex.Client.ViewModels;

namespace CyvaRex.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 message identifiers for session end.
    /// </summary>
    private const int WmQueryEndSession = 0x0011;
    private const int WmEndSession = 0x0016;

    private readonly TrayIconService _tray;
    private bool _trayHintShown;
    private bool _systemClosing;

    public MainWindow(MainViewModel viewModel, TrayIconService tray)
    {
        InitializeComponent();
        DataContext = viewModel;
        _tray = tray;

        // The hook is added at SourceInitialized because the window handle exists only from then
        // on.
        SourceInitialized += (_, _) =>
        {
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source)
            {
                source.AddHook(WndProc);
            }
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closes pass through only while the app is exiting or Windows is ending the session.
        if (!App.IsExiting && !_systemClosing)
        {
            // Fechar a janela não encerra o aplicativo: ele continua atendendo pedidos
            // de acesso pela bandeja até que a saída seja solicitada explicitamente.
            e.Cancel = true;
            Hide();

            // The hint is shown once per process.
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _tray.Notify(
                    "O ÁgilDesk continua aberto",
                    "Ele fica aqui, ao lado do relógio, para receber pedidos de acesso. Para sair, clique com o botão direito no ícone.");
            }
        }

        base.OnClosing(e);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Desligamento, reinício ou logoff do Windows: não dá para cancelar nem
        // perguntar — apenas libera o encerramento.
        if (msg is WmQueryEndSession or WmEndSession)
        {
            _systemClosing = true;
            App.AllowExit();
        }

        // Handled stays false and zero is returned, so WPF and default processing still see these
        // messages.
        return IntPtr.Zero;
    }
}
