using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaRex.Client.Services;

namespace CyvaRex.Client.ViewModels;

/// <summary>
/// Tela Sua conta: entrar e sair como técnico, e criar a conta com o código enviado por e-mail.
/// As senhas vêm direto dos PasswordBox, nunca por binding.
/// </summary>
public sealed partial class ContaViewModel(TechnicianLoginService login) : ObservableObject
{
    public TechnicianLoginService Login { get; } = login;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _signupName = string.Empty;

    [ObservableProperty]
    private string _signupEmail = string.Empty;

    [ObservableProperty]
    private string _signupCode = string.Empty;

    /// <summary>O cadastro foi aceito e espera o código do e-mail.</summary>
    [ObservableProperty]
    private bool _awaitingCode;

    [ObservableProperty]
    private string? _message;

    [RelayCommand]
    private async Task LoginAsync(PasswordBox? password)
    {
        Message = await Login.LoginAsync(Email, password?.Password ?? string.Empty).ConfigureAwait(true);
        if (Message is null)
        {
            password?.Clear();
        }
    }

    [RelayCommand]
    private Task LogoutAsync() => Login.LogoutAsync();

    /// <summary>True quando o servidor aceitou o cadastro: a tela limpa as senhas.</summary>
    public async Task<bool> SubmitSignupAsync(string password, string confirm)
    {
        if (password != confirm)
        {
            Message = "As senhas não conferem.";
            return false;
        }

        Message = await Login.SignupAsync(SignupName, SignupEmail, password).ConfigureAwait(true);
        if (Message is not null)
        {
            return false;
        }

        AwaitingCode = true;
        Message = "Enviamos um código para o seu e-mail. Digite-o abaixo para concluir o cadastro.";
        return true;
    }

    [RelayCommand]
    private async Task ConfirmSignupAsync()
    {
        Message = await Login.ConfirmSignupAsync(SignupEmail, SignupCode).ConfigureAwait(true);
        if (Message is null)
        {
            AwaitingCode = false;
            SignupCode = string.Empty;
        }
    }
}
