using System.Windows.Controls;

namespace CyvaRex.Client.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// All content comes from AboutView.xaml.
    /// </summary>
    public AboutView()
    {
        InitializeComponent();
    }
}
