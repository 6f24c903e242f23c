/*
 * Builds, entirely in code, a WPF window that shows and changes the agent's protected settings
 * through an AgentConnection. The constructor creates the controls, subscribes to the connection's
 * StatusChanged and fills the controls from the current status, so the window updates itself
 * whenever the service reports. Show copies a status into the checkboxes and the technician list
 * and enables Salvar only once a status exists. SaveAsync reads the controls back into a
 * ChangeAgentSettings, sends it through the agent and clears both password boxes afterwards. Every
 * style and brush is looked up with FindResource, so those resource keys must be reachable from
 * the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyvaRex.Client.Services;
using CyvaRex.Sharing.Agent;

namespace CyvaRex.Client.Views;

/// <summary>
/// Configurações protegidas do agente (escalada na tela do técnico + modo não
/// supervisionado). Esta janela só existe na instância elevada aberta pela própria
/// instância desta máquina (<c>--configurar-servico</c>): escalar NÃO pode ser
/// alcançável pela rede, então a entrega passa pelo canal autenticado do agente
/// — a mesma senha (DPAPI) e a mesma política que o serviço aplica de qualquer modo.
/// </summary>
public sealed class ServiceSettingsWindow : Window
{
    /// <summary>Argumento de segunda instância. Único caminho de configuração elevada.</summary>
    public const string Argument = "--configurar-servico";

    /// <summary>
    /// Used only by UpdateStrength, to word and colour the hint under the password box.
    /// </summary>
    private const int MinPassword = 8;
    private readonly AgentConnection _agent;
    private readonly TextBlock _strength;
    private readonly CheckBox _elevated;
    private readonly CheckBox _unattended;
    private readonly PasswordBox _password;
    private readonly PasswordBox _confirm;
    private readonly TextBox _technicians;
    private readonly TextBlock _status;
    private readonly Button _save;

    public ServiceSettingsWindow(AgentConnection agent)
    {
        _agent = agent;
        Title = "Configurações protegidas do ÁgilDesk";
        Width = 560;
        // The width stays fixed at 560 while the height follows the content, so the window grows
        // when the status or strength text wraps onto more lines.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush");

        _elevated = Toggle("Permitir controle de telas de administrador",
            "O técnico passa a controlar o UAC, janelas executadas como administrador, Ctrl+Alt+Del e a tela de bloqueio durante o acesso.");
        _unattended = Toggle("Acesso não supervisionado",
            "Técnicos autorizados acessam este computador com a senha abaixo, sem ninguém passar o código — inclusive sem ninguém logado. O acesso continua aparecendo no selo e no histórico.");

        _password = new PasswordBox { MaxLength = 128 };
        _confirm = new PasswordBox { MaxLength = 128 };
        _technicians = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 70,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _strength = new TextBlock { Margin = new Thickness(0, 6, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
        _save = new Button { Content = "Salvar", Style = (Style)FindResource("Button.Primary"), MinWidth = 110, IsDefault = true };
        // Save runs asynchronously from the click, and the handler awaits it so the UI thread
        // stays free while the agent answers.
        _save.Click += async (_, _) => await SaveAsync();

        var close = new Button
        {
            Content = "Fechar",
            Style = (Style)FindResource("Button.Secondary"),
            MinWidth = 110,
            Margin = new Thickness(10, 0, 0, 0),
            IsCancel = true
        };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = "Configurações protegidas", Style = (Style)FindResource("Text.SectionTitle") },
                new TextBlock
                {
                    Text = "Só administradores do Windows mudam estas opções. Elas valem para todos os usuários deste computador.",
                    Style = (Style)FindResource("Text.Caption"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 16)
                },
                _elevated,
                Spacer(),
                _unattended,
                Label("NOVA SENHA ÁGILDESK DESTE COMPUTADOR (MÍNIMO 8 CARACTERES; EM BRANCO = MANTER)"),
                Styled(_password),
                _strength,
                Label("CONFIRMAR A SENHA"),
                Styled(_confirm),
                Label("TÉCNICOS PERMITIDOS (UM E-MAIL POR LINHA; EM BRANCO = QUALQUER CONTA DE TÉCNICO)"),
                _technicians,
                _status,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0), Children = { _save, close }
                }
            }
        };

        // O serviço responde com o estado completo logo após a autorização.
        _agent.StatusChanged += status => Dispatcher.InvokeAsync(() => Show(status));
        // Each keystroke recomputes the hint, so the strength text always describes what the box
        // holds right now.
        _password.PasswordChanged += (_, _) => UpdateStrength();
        Show(_agent.Status);            // já temos a resposta deste login? então não esperar.
        UpdateStrength();
    }

    /// <summary>
    /// Turns the password length and character variety into a hint. Variety counts the presence of
    /// lowercase, uppercase, digits and any other character, so it ranges from 0 to 4. "abc" gives
    /// "3 caractere(s) · mínimo 8" in red. "abcdefgh" has variety 1, so it is rated fraca.
    /// "Abc12345" has variety 3 but is shorter than 12, so it is rated média. "Senha-Forte2024" has
    /// 15 characters and variety 4, so it is rated forte.
    /// </summary>
    private void UpdateStrength()
    {
        var pwd = _password.Password;
        if (pwd.Length == 0)
        {
            _strength.Text = "Em branco: mantém a senha atual.";
            _strength.Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
            return;
        }
        var longEnough = pwd.Length >= MinPassword;
        var variety = (pwd.Any(char.IsLower) ? 1 : 0) + (pwd.Any(char.IsUpper) ? 1 : 0)
                      + (pwd.Any(char.IsDigit) ? 1 : 0) + (pwd.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        var strength = !longEnough ? string.Empty
            : pwd.Length >= 12 && variety >= 3 ? " · força: forte"
            : variety >= 2 ? " · força: média" : " · força: fraca";
        _strength.Text = longEnough ? $"{pwd.Length} caracteres{strength}" : $"{pwd.Length} caractere(s) · mínimo {MinPassword}";
        _strength.Foreground = (System.Windows.Media.Brush)FindResource(longEnough ? "SuccessBrush" : "ErrorBrush");
    }

    /// <summary>
    /// A null status means no answer yet, and saving stays disabled until one arrives. Any later
    /// status overwrites the checkboxes and the technician list, including edits that have not been
    /// saved.
    /// </summary>
    private void Show(AgentStatus? status)
    {
        _save.IsEnabled = status is not null;
        if (status is null)
        {
            // O serviço ainda não respondeu. Como continuamos ouvindo aqui,
            // a janela atualiza sozinha ao chegar a resposta.
            _status.Text = "Aguardando o serviço ÁgilDesk… Se não aparecer, confira em Serviços do Windows se o \"Serviço ÁgilDesk\" está em execução.";
            return;
        }
        _elevated.IsChecked = status.AllowElevatedControl;
        _unattended.IsChecked = status.UnattendedEnabled;
        // Technicians are shown one per line, matching how SaveAsync splits the text back into a
        // list.
        _technicians.Text = string.Join(Environment.NewLine, status.UnattendedTechnicians);
        _status.Text = status.UnattendedHasPassword ? "Senha do computador definida." : "Nenhuma senha definida ainda.";
    }

    private async Task SaveAsync()
    {
        // Runs before anything is sent. Two empty boxes also match, which leads to the "keep the
        // current password" case below.
        if (_password.Password != _confirm.Password)
        {
            _status.Text = "As senhas não conferem.";
            return;
        }
        // Splitting on both CR and LF with RemoveEmptyEntries and TrimEntries drops the empty
        // piece that CRLF would leave, along with blank and whitespace-only lines. For example,
        // "a@x\r\n\r\n b@y " becomes ["a@x", "b@y"], and an empty box becomes an empty array.
        var technicians = _technicians.Text
            .Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        var settings = new ChangeAgentSettings(
            _elevated.IsChecked == true,
            _unattended.IsChecked == true,
            // Em branco = manter a atual (não "limpar").
            string.IsNullOrEmpty(_password.Password) ? null : _password.Password,
            technicians);
        // Disabling Salvar while the request is pending stops a second click from sending the
        // settings twice.
        _save.IsEnabled = false;
        var result = await _agent.ChangeSettingsAsync(settings).ConfigureAwait(true);
        // Both boxes are cleared after either result, so the typed password does not stay in the
        // window.
        _password.Clear();
        _confirm.Clear();
        _save.IsEnabled = true;
        _status.Text = result.Success
            ? "Salvo. Vale a partir do próximo acesso (desligar encerra na hora os acessos não supervisionados)."
            : result.Error;
    }

    /// <summary>
    /// Wraps a bold title and a wrapped caption, limited to 430 wide, inside a CheckBox that uses
    /// the ToggleSwitch style. The checked state is what SaveAsync reads.
    /// </summary>
    private CheckBox Toggle(string title, string detail)
    {
        var check = new CheckBox { Style = (Style)FindResource("ToggleSwitch") };
        check.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, Style = (Style)FindResource("Text.Body"), FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = detail, Style = (Style)FindResource("Text.Caption"), TextWrapping = TextWrapping.Wrap, MaxWidth = 430 }
            }
        };
        return check;
    }

    /// <summary>
    /// Returns the same box it was given, so the box can be styled inline inside the Children
    /// initializer while the field still points to it.
    /// </summary>
    private PasswordBox Styled(PasswordBox box)
    {
        box.Style = (Style)FindResource("PasswordInput");
        return box;
    }

    private TextBlock Label(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("Text.Label"),
        Margin = new Thickness(0, 14, 0, 6)
    };

    private static Border Spacer() => new() { Height = 14 };
}
