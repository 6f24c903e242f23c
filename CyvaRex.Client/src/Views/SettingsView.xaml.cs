using System.Windows.Controls;

namespace CyvaRex.Client.Views;

/// <summary>Tela de ajustes exibida dentro do shell.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
