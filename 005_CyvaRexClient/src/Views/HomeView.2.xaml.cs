using System.Windows;
using System.Windows.Controls;
using CyvaRex.Client.ViewModels;

namespace CyvaRex.Client.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// XAML-only view; its DataContext comes from the parent binding.
    /// </summary>
    public HomeView()
    {
        InitializeComponent();
    }
}
