using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CyvaRex.Core.Identity;
using CyvaRex.Core.Permissions;
using CyvaRex.Core.Protocol;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyvaRex.Client.Sessions;

/// <summary>Um consentimento por permissão, com o motivo de não estar liberado.</summary>
public sealed partial class PermissionChoice : ObservableObject
{
    public PermissionChoice(SessionPermissions permission, bool isChecked, bool isEnabled, string? note)
    {
        IsChecked = isChecked;
        Permission = permission;
        IsEnabled = isEnabled;
        Note = note;
    }

    public SessionPermissions Permission { get; }
    public string Title => SessionPermissionRules.ToDisplay(Permission);

    /// <summary>Sem isto ficaria fingindo que a pessoa escolheu.</summary>
    public bool IsEnabled { get; }

    /// <summary>Explica por que a caixa está bloqueada.</summary>
    public string? Note { get; }

    /// <summary>
    /// The generator creates the IsChecked property with change notification. It is the only
    /// mutable state of a choice.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}

/// <summary>
/// A pergunta, a permissão e o prazo do acesso pedido.
///
/// <para>Não conhece janela nenhuma: pede o fechamento por <see cref="CloseRequested"/>.</para>
/// </summary>
public sealed partial class IncomingRequestViewModel : ObservableObject
{
    // O que hoje tem o que mostrar; o resto aparece bloqueado.
    private const SessionPermissions SupportedNow =
        SessionPermissions.ViewScreen | SessionPermissions.RemoteControl | SessionPermissions.FileTransfer;

    private readonly SessionCoordinator _coordinator;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private bool _answered;

    public IncomingRequestViewModel(SessionCoordinator coordinator, IncomingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        _coordinator = coordinator;
        Request = request;

        var message = request.Message;
        // O identificador cru não diz nada a quem precisa responder.
        FromDisplay = DeviceId.TryParse(message.FromDeviceId, out var id) && id is not null
            ? id.ToDisplayString()
            : message.FromDeviceId;
        Fingerprint = message.FromFingerprint;
        // A blank name becomes null, so the view can tell "no name" apart from a name.
        UnverifiedName = string.IsNullOrWhiteSpace(message.FromFriendlyName) ? null : message.FromFriendlyName;

        foreach (var permission in SessionPermissionRules.Enumerate((SessionPermissions)message.Permissions))
        {
            // A permission counts as supported only when all of its bits are in SupportedNow.
            var supported = (SupportedNow & permission) == permission;
            Permissions.Add(new PermissionChoice(
                permission,
                isChecked: supported,
                isEnabled: supported,
                note: supported ? null : "Indisponível nesta versão"));
        }

        // The total is measured from construction. With 30 s left, after 12 s the fraction is 18 /
        // 30 = 0.6.
        Total = message.ExpiresAt - DateTimeOffset.UtcNow;
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _timer.Tick += (_, _) => Tick();
        // This first Tick fills the text and the fraction before the first 250 ms interval.
        Tick();
        _timer.Start();
    }

    /// <summary>A resposta já foi dada — quem era dono da janela a fecha.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>O pedido.</summary>
    public IncomingRequest Request { get; }
    public string FromDisplay { get; }
    public string Fingerprint { get; }
    public string? UnverifiedName { get; }

    /// <summary>O prazo total, para o indicador de tempo liso.</summary>
    private TimeSpan Total { get; }

    [RelayCommand]
    private async Task AcceptAsync()
    {
        // A choice that is disabled never contributes, even if it is checked.
        var granted = Permissions.Where(p => p.IsChecked && p.IsEnabled)
                                 .Aggregate(SessionPermissions.None, (acc, p) => acc | p.Permission);
        // When nothing is granted or the combination fails validation, no answer is sent. The user
        // can still refuse or let the request expire.
        if (granted == SessionPermissions.None || SessionPermissionRules.Validate(granted).Count > 0)
        {
            // Não fecha: a permissão dita fica na janela.
            return;
        }
        // ConfigureAwait(true) resumes on the UI thread, where the CloseRequested handlers touch
        // the window.
        await AnswerAsync(accept: true, granted).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task RefuseAsync() => AnswerAsync(accept: false, SessionPermissions.None);

    /// <summary>
    /// Expirado ou cancelado: a resposta não existe mais do lado de quem pediu, então só
    /// fecha — mandar a recusa depois faria o coordenador rejeitar o token e deixaria a
    /// janela presa neste estado.
    /// </summary>
    public void CloseWithoutAnswer()
    {
        // The flag makes the OnWindowClosingAsync triggered by this close skip the refusal.
        _answered = true;
        _timer.Stop();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// O X da janela é "não" no sentido mais verdadeiro.
    ///
    /// <para>Fechar sem recusar deixaria o pedido pendurado até o prazo expirar.
    /// Async porque a recusa espera o envio terminar.</para>
    /// </summary>
    public Task OnWindowClosingAsync()
    {
        if (_answered)
        {
            return Task.CompletedTask;
        }
        return AnswerAsync(accept: false, SessionPermissions.None);
    }

    private async Task AnswerAsync(bool accept, SessionPermissions granted)
    {
        if (_answered)
        {
            return;
        }
        // The flag is set before the await, so a second click or closing the window during the
        // send never produces a second reply.
        _answered = true;
        _timer.Stop();
        await _coordinator.RespondAsync(Request, accept, granted).ConfigureAwait(true);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Tick()
    {
        var remaining = Request.Message.ExpiresAt - DateTimeOffset.UtcNow;
        // Exactly zero time remaining already counts as expired.
        if (remaining <= TimeSpan.Zero)
        {
            RemainingText = "Expirou";
            RemainingFraction = 0;
            CloseWithoutAnswer();
            return;
        }
        // For example, 95 s remaining is shown as "1:35".
        RemainingText = remaining.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
        // This guards against dividing by a total that is zero or negative.
        RemainingFraction = Total.TotalSeconds > 0
            ? remaining.TotalSeconds / Total.TotalSeconds
            : 0;
    }

    [ObservableProperty]
    private string _remainingText = string.Empty;

    /// <summary>
    /// The value starts at 1, a full bar, until the first Tick.
    /// </summary>
    [ObservableProperty]
    private double _remainingFraction = 1;

    public ObservableCollection<PermissionChoice> Permissions { get; } = new();
}
