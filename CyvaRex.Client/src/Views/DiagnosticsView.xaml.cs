using System.Windows.Controls;

namespace CyvaRex.Client.Views;

/// <summary>Tela de diagnóstico exibida dentro do shell.</summary>
public partial class DiagnosticsView : UserControl
{
    /// <summary>
    /// No logic here; the screen's behaviour comes from its XAML and DataContext.
    /// </summary>
    public DiagnosticsView()
    {
        InitializeComponent();
    }
}
