using System.Windows;

namespace CyvaRex.Client.CaptureTest;

/// <summary>Janela do teste local de captura; fechar a janela encerra a captura.</summary>
public partial class CaptureTestWindow : Window
{
    public CaptureTestWindow(CaptureTestViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Closed += (_, _) => viewModel.Stop();
    }
}
