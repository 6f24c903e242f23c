using CyvaRex.Client.ViewModels;
using Microsoft.Win32;
using System.Windows.Controls;

namespace CyvaRex.Client.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// XAML-only view; its DataContext comes from the parent binding.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }
}
