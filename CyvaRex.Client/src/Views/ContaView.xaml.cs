using System.Windows.Controls;
using CyvaRex.Client.ViewModels;

namespace CyvaRex.Client.Views;

/// <summary>
/// Tela Sua conta: entrar / criar conta. Os campos de senha ficam no code-behind —
/// a senha nunca passa por binding, e a criação lê o campo "Confirmar" daqui.
/// </summary>
public partial class ContaView : UserControl
{
    public ContaView()
    {
        InitializeComponent();
    }

    private void OnSignupClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Does nothing unless the DataContext is a ContaViewModel. The returned task is discarded,
        // so the click handler does not wait for it.
        if (DataContext is ContaViewModel vm)
            _ = SubmitSignupAsync(vm);
    }

    private async System.Threading.Tasks.Task SubmitSignupAsync(ContaViewModel vm)
    {
        // Both boxes are cleared only on success, so after a failed sign-up the user keeps what
        // was typed.
        if (await vm.SubmitSignupAsync(SignupPasswordBox.Password, SignupConfirmBox.Password)
                .ConfigureAwait(true))
        {
            SignupPasswordBox.Clear();
            SignupConfirmBox.Clear();
        }
    }
}
