using System.ComponentModel;
using System.Windows;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// The file-transfer window for one session.
/// </summary>
public partial class TransfersWindow : Window
{
    private bool allowClose;

    public TransfersWindow(TransfersViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Called when the session ends, so the window can go.</summary>
    public void CloseForSessionEnd()
    {
        // This flag lets the next close go through instead of being turned into a hide.
        allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Until the session ends, closing only hides, so the window and its list survive being
        // reopened.
        if (!allowClose)
        {
            // Closing only hides the window until the session ends.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
