using System.Windows;
using System.Windows.Controls;
using CyvaRex.Client.ViewModels;

namespace CyvaRex.Client.Views;

/// <summary>
/// Tela inicial do app. Os campos de senha (conectar e desbloquear acesso não
/// supervisionado) ficam no code-behind: a senha nunca passa por binding, e lê-los
/// aqui evita vazá-la pelo evento PasswordChanged.
/// </summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();

        // Attached again on each DataContext change, so any new HomeViewModel also gets a reader
        // for this box.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is HomeViewModel vm)
            {
                // Reading the box empties it, so each typed password is handed over at most once.
                vm.ReadUnattendedPassword = () =>
                {
                    var pwd = UnattendedPasswordBox.Password;
                    UnattendedPasswordBox.Clear();
                    return pwd;
                };
            }
        };
    }
}
