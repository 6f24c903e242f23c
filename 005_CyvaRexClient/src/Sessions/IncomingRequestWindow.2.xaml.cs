using System.ComponentModel;
using System.Windows;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Janela exibida ao host quando um viewer solicita uma sessão.
/// </summary>
public partial class IncomingRequestWindow : Window
{
    private readonly IncomingRequestViewModel _viewModel;
    private bool _closingFromViewModel;

    public IncomingRequestWindow(IncomingRequestViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) =>
        {
            // This marks the close as requested by the view model so OnClosing does not notify the
            // view model back.
            _closingFromViewModel = true;
            Close();
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_closingFromViewModel)
        {
            // A close started by the user is reported to the view model without waiting. The
            // window still closes.
            _ = _viewModel.OnWindowClosingAsync();
        }

        base.OnClosing(e);
    }
}
