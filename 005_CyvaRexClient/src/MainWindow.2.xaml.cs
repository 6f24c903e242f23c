using CyvaRex.Client.ViewModels;
using System.Windows;

namespace CyvaRex.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created by the container, so the view model comes from DI.
    /// </summary>
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
