using System.Windows;
using CyvaRex.Client.ViewModels;

namespace CyvaRex.Client.Views;

/// <summary>Buscador do histórico de acessos deste computador (code-behind fino).</summary>
public partial class ComputerHistoryWindow : Window
{
    /// <summary>
    /// This window only binds the given view model as DataContext; closing it is its sole logic.
    /// </summary>
    public ComputerHistoryWindow(ComputerHistoryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
