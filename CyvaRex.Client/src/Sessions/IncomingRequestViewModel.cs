using System.Collections.ObjectModel;
using System.Globalization;

using CyvaRex.Core.Identity;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System.Windows.Threading;

namespace CyvaRex.Client.Sessions;

/// <summary>Uma permissão oferecida, com caixa (marcada ao receber o pedido).</summary>
public sealed partial class PermissionChoice(
    SessionPermissions permission,
    bool isChecked,
    bool isEnabled,
    string? note) : ObservableObject
{
    public SessionPermissions Permission { get; } = permission;

    public string Title => SessionPermissionRules.ToDisplay(Permission);

    [ObservableProperty]
    private bool _isChecked = isChecked;

    public bool IsEnabled { get; } = isEnabled;

    /// <summary>Nota explicativa (ex.: "Indisponível nesta versão") — nunca erro.</summary>
    public string? Note { get; } = note;
}

/// <summary>
/// ViewModel da janela de solicitação de acesso recebida. O fingerprint é a
/// identidade verificada pelo canal cifrado; o nome amigável é <b>não verificado</b> e
/// exibido explicitamente como tal. O countdown segue a expiração aceita — não renegocia.
/// </summary>
public sealed partial class IncomingRequestViewModel : ObservableObject
{
    /// <summary>Subconjunto real — só o que a sessão honra.</summary>
    private const SessionPermissions SupportedNow =
        SessionPermissions.ViewScreen
        | SessionPermissions.ControlInput
        | SessionPermissions.FileTransfer;

    private readonly DispatcherTimer _timer;
    private readonly Func<bool, SessionPermissions, Task> _respond;
    private bool _answered;

    public IncomingRequestViewModel(
        IncomingSessionMessage message,
        Func<bool, SessionPermissions, Task> respond)
    {
        ArgumentNullException.ThrowIfNull(message);
        _respond = respond;
        Message = message;
        FromDisplay = DeviceId.TryParse(message.FromDeviceId, out var id) && id is not null
            ? id.ToDisplayString()
            : message.FromDeviceId;
        Fingerprint = message.FromFingerprint;
        UnverifiedName = string.IsNullOrWhiteSpace(message.FromFriendlyName) ? null : message.FromFriendlyName;

        foreach (var permission in SessionPermissionRules.Enumerate((SessionPermissions)message.Permissions))
        {
            var supported = (SupportedNow & permission) == permission;
            Permissions.Add(new PermissionChoice(
                permission,
                isChecked: supported, // marcadas por padrão; as indisponíveis exibidas desmarcadas
                isEnabled: supported,
                note: supported ? null : "Indisponível nesta versão"));
        }

        Total = message.ExpiresAt - DateTimeOffset.UtcNow;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Tick();
        Tick();
        _timer.Start();
    }

    public ObservableCollection<PermissionChoice> Permissions { get; } = [];

    public IncomingSessionMessage Message { get; }

    public string FromDisplay { get; }

    /// <summary>Identidade verificada — o que o usuário compara fora de banda.</summary>
    public string Fingerprint { get; }

    /// <summary>Nome amigável: não foi verificado contra o dispositivo.</summary>
    public string? UnverifiedName { get; }

    [ObservableProperty]
    private string _remainingText = string.Empty;

    [ObservableProperty]
    private double _remainingFraction = 1d;

    /// <summary>Pede à janela que feche após responder, expirar ou ser cancelada.</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private async Task AcceptAsync()
    {
        var granted = Permissions
            .Where(p => p.IsChecked && p.IsEnabled)
            .Aggregate(SessionPermissions.None, (acc, p) => acc | p.Permission);
        if (granted == SessionPermissions.None
            || SessionPermissionRules.Validate(granted) is { Count: > 0 })
        {
            return; // sem permissão válida: permitir é inválido — nada a enviar
        }

        await AnswerAsync(accept: true, granted).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task RefuseAsync() => AnswerAsync(accept: false, SessionPermissions.None);

    /// <summary>Fechou sem responder (cancelado pelo outro lado / outra janela).</summary>
    public void CloseWithoutAnswer()
    {
        _answered = true;
        _timer.Stop();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public Task OnWindowClosingAsync()
    {
        if (!_answered)
        {
            return AnswerAsync(accept: false, SessionPermissions.None);
        }

        return Task.CompletedTask;
    }

    private async Task AnswerAsync(bool accept, SessionPermissions granted)
    {
        if (_answered)
        {
            return;
        }

        _answered = true;
        _timer.Stop();
        await _respond(accept, granted).ConfigureAwait(true);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Tick()
    {
        var remaining = Message.ExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            RemainingText = "Expirou";
            RemainingFraction = 0d;
            CloseWithoutAnswer();
            return;
        }

        RemainingText = remaining.ToString(@"m\:ss", CultureInfo.InvariantCulture);
        RemainingFraction = Total.TotalSeconds > 0
            ? remaining.TotalSeconds / Total.TotalSeconds
            : 0d;
    }

    private TimeSpan Total { get; }
}
