using System.Windows.Controls;

namespace CyvaRex.Client.Views;

/// <summary>Tela de histórico de conexões exibida dentro do shell.</summary>
public partial class HistoryView : UserControl
{
    /// <summary>
    /// No logic here; the screen's behaviour comes from its XAML and DataContext.
    /// </summary>
    public HistoryView()
    {
        InitializeComponent();
    }
}
