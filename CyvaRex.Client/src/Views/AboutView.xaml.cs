using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace CyvaRex.Client.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// Content comes from AboutView.xaml; the code only opens the support link.
    /// </summary>
    public AboutView()
    {
        InitializeComponent();
    }

    /// <summary>O link de suporte abre pelo programa-padrão do sistema.</summary>
    private void OnSupportLink(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.OriginalString) { UseShellExecute = true });
        e.Handled = true;
    }
}
