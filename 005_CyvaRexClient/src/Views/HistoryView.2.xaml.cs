using CyvaRex.Client.ViewModels;
using System.Windows.Controls;

namespace CyvaRex.Client.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// XAML-only view; its DataContext comes from the parent binding.
    /// </summary>
    public HistoryView()
    {
        InitializeComponent();
    }
}
