using System.ComponentModel;
using System.Windows;

namespace CyvaRex.Client.Sessions;

/// <summary>Janela mostrada enquanto alguém pede acesso ao computador.</summary>
public partial class IncomingRequestWindow : Window
{
    private readonly IncomingRequestViewModel _viewModel;
    private bool _closingFromViewModel;

    public IncomingRequestWindow(IncomingRequestViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The flag is set before Close because Close raises OnClosing synchronously.
        viewModel.CloseRequested += (_, _) => { _closingFromViewModel = true; Close(); };
    }

    /// <summary>Fechar por qualquer caminho que não seja o ViewModel avisa o ViewModel, para que o pedido não fique parado.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // This skips the notification when the ViewModel itself asked for the close.
        if (!_closingFromViewModel)
            _viewModel.OnWindowClosingAsync();
        base.OnClosing(e);
    }
}
