using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaRex.Client.Services;
using CyvaRex.Client.Sessions;
using CyvaRex.Core.Identity;
using CyvaRex.Core.Permissions;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Identity;
using CyvaRex.Transport;

namespace CyvaRex.Client.ViewModels;

/// <summary>
/// Tela inicial: o ID e o código temporário deste computador, o estado da ligação com o servidor,
/// e o acesso a outro computador pelo ID, com o código dele, a senha do acesso não supervisionado
/// (digitada ou guardada) ou, sem nenhum dos dois, o aceite de quem está nele. Construído na thread
/// da interface.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject
{
    /// <summary>O que se pede; quem está do outro lado desmarca o que não quiser liberar.</summary>
    private const SessionPermissions Requested =
        SessionPermissionRules.StandardSupport | SessionPermissions.FileTransfer | SessionPermissions.Clipboard;

    private readonly SessionCoordinator _coordinator;
    private readonly RemoteSessionsHost _sessions;
    private readonly ISettingsStore _settings;
    private readonly SavedPasswordStore _passwords;
    private readonly TimeProvider _time;

    public HomeViewModel(SessionCoordinator coordinator, AccessCodeService accessCode, RemoteSessionsHost sessions,
        ISettingsStore settings, SavedPasswordStore passwords, TimeProvider time, LocalDeviceService device)
    {
        _coordinator = coordinator;
        _sessions = sessions;
        _settings = settings;
        _passwords = passwords;
        _time = time;
        AccessCode = accessCode;

        // Os eventos chegam em outras threads; o estado da tela vive na da interface.
        var dispatcher = Dispatcher.CurrentDispatcher;
        coordinator.ConnectionChanged += (_, _) => dispatcher.InvokeAsync(ShowConnection);
        // Com o serviço servindo, o ID mostrado passa a ser o dele.
        coordinator.Agent.StatusChanged += _ => dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(MyId)));
        // Uma identidade nova (conflito de ID) muda o ID mostrado.
        device.IdentityChanged += (_, _) => dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(MyId)));
        settings.Changed += (_, _) => dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(RecentConnections)));
        ShowConnection();
    }

    /// <summary>Lê (e esvazia) a caixa de senha da tela; atribuído pelo HomeView.</summary>
    public Func<string>? ReadUnattendedPassword { get; set; }

    /// <summary>Código temporário, contagem e renovação.</summary>
    public AccessCodeService AccessCode { get; }

    public string MyId => DeviceId.TryParse(_coordinator.ShareableDeviceId, out var id)
        ? id!.ToDisplayString()
        : _coordinator.ShareableDeviceId;

    public IReadOnlyList<RecentConnection> RecentConnections => _settings.Current.RecentConnections;

    public bool HasSavedPassword => DeviceId.TryParse(TargetId, out var id) && _passwords.Has(id!.Value);

    [ObservableProperty]
    private string _connectionText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedPassword))]
    private string _targetId = string.Empty;

    [ObservableProperty]
    private string _targetCode = string.Empty;

    [ObservableProperty]
    private bool _rememberPassword;

    [ObservableProperty]
    private string? _statusMessage;

    [RelayCommand]
    private void RenewCode() => AccessCode.Renew("manual");

    [RelayCommand]
    private void PickRecent(RecentConnection recent) => TargetId = recent.DeviceId;

    [RelayCommand]
    private void ForgetPassword()
    {
        if (DeviceId.TryParse(TargetId, out var id))
        {
            _passwords.Forget(id!.Value);
            OnPropertyChanged(nameof(HasSavedPassword));
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        if (!DeviceId.TryParse(TargetId, out var parsed))
        {
            StatusMessage = "Confira o ID do computador: são 10 dígitos.";
            return;
        }

        var target = parsed!.Value;
        // Senha digitada vale mais que o código, e o código mais que a senha guardada; sem nenhum
        // dos três, o pedido vai sem código e o usuário do outro computador aceita ou recusa.
        var typed = ReadUnattendedPassword?.Invoke();
        var code = string.IsNullOrWhiteSpace(TargetCode) ? null : TargetCode;
        var password = !string.IsNullOrEmpty(typed) ? typed : code is null ? _passwords.Get(target) : null;

        StatusMessage = "Aguardando o outro computador…";
        // Toda tentativa entra nas recentes, dê certo ou não.
        await _settings.SaveAsync(_settings.Current.WithRecentConnection(target, _time.GetUtcNow())).ConfigureAwait(true);

        var result = await _coordinator.RequestSessionAsync(target, Requested, code, cancellationToken, password)
            .ConfigureAwait(true);
        if (!result.Authorized || result.Session is not { } session)
        {
            StatusMessage = result.Message;
            return;
        }

        StatusMessage = null;
        TargetCode = string.Empty;
        await _settings.SaveAsync(_settings.Current.WithRecentConnection(target, _time.GetUtcNow(), session.PeerName)).ConfigureAwait(true);
        if (!string.IsNullOrEmpty(typed) && RememberPassword)
        {
            _passwords.Save(target, typed);
        }
        // Senha recusada pelo outro computador não fica guardada.
        session.Ended += (_, _) =>
        {
            if (session.UnattendedRefused)
            {
                _passwords.Forget(target);
            }
        };
        OnPropertyChanged(nameof(HasSavedPassword));
        _sessions.Show(session);
    }

    private void ShowConnection()
    {
        var error = _coordinator.ConnectionError is { } why ? $": {why}" : ".";
        ConnectionText = !_coordinator.IsConfigured
            ? "Servidor ÁgilDesk não configurado."
            : _coordinator.ConnectionState switch
            {
                SignalingState.Online => "Conectado ao servidor ÁgilDesk: pronto para receber acessos.",
                SignalingState.Connecting => "Conectando ao servidor ÁgilDesk…",
                SignalingState.Rejected => "O servidor ÁgilDesk recusou este computador" + error,
                _ => "Sem conexão com o servidor ÁgilDesk" + error,
            };
    }
}
