/*
 * Manages a technician's sign-in over the signaling connection. It keeps the session token
 * encrypted on disk with DPAPI for the current Windows user, so the session can be resumed later.
 * Login, signup confirmation and resume each go through ExchangeAsync: it sends a message through
 * the coordinator and parks a TaskCompletionSource, and OnMessage completes that source when the
 * matching result arrives. Signup has its own pending source. A one-slot semaphore serializes
 * these exchanges. Apply saves a successful result and fills the bindable properties, Clear undoes
 * both, and a saved session is resumed whenever the connection comes online.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using CyvaRex.Client.Sessions;
using CyvaRex.Core.Protocol;
using CyvaRex.Infrastructure;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Client.Services;

/// <summary>
/// Login de técnico do ÁgilDesk.
///
/// O token da sessão fica cifrado no disco com DPAPI, para a sessão
/// sobreviver a um reinício do computador.
/// </summary>
public sealed partial class TechnicianLoginService : ObservableObject, IDisposable
{
    /// <summary>
    /// Each exchange waits at most 20 seconds for the reply; after that WaitAsync throws
    /// TimeoutException, which the callers turn into a "no reply" message.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(20);

    private readonly SessionCoordinator _coordinator;
    private readonly ILogger<TechnicianLoginService> _logger;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Bound to the current user scope with a fixed purpose string, so the token file can only be
    /// unprotected by the same user with the same purpose.
    /// </summary>
    private readonly DpapiSecretProtector _protector = new(DataProtectionScope.CurrentUser, "TechnicianLogin.v1");
    /// <summary>
    /// Held for a whole request-reply exchange, so a second login, resume or signup waits instead
    /// of overwriting the pending completion source.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly string _tokenFile;

    /// <summary>
    /// Set only while ExchangeAsync holds _busy and null otherwise, so a login result arriving when
    /// nothing is awaited is dropped by OnMessage.
    /// </summary>
    private TaskCompletionSource<LoginResultMessage>? _waiting;
    private TaskCompletionSource<SignupResultMessage>? _waitingSignup;
    /// <summary>
    /// In-memory copy of the saved session; non-null means there is a token to resume on the next
    /// Online event.
    /// </summary>
    private StoredLogin? _stored;

    public TechnicianLoginService(SessionCoordinator coordinator, AppPaths paths, ILogger<TechnicianLoginService> logger)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(paths);
        _coordinator = coordinator;
        _logger = logger;
        // Captures the dispatcher of the constructing thread; handlers that may run on other
        // threads marshal property changes through it, so the service has to be created on the UI
        // thread.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // The token file sits in the same directory as the identity file.
        _tokenFile = Path.Combine(Path.GetDirectoryName(paths.IdentityFile)!, "technician-login.bin");

        // The saved identity is shown at once, but IsLoggedIn stays false until the server accepts
        // the token in ResumeAsync.
        _stored = LoadStored();
        if (_stored is not null)
        {
            Email = _stored.Email;
            DisplayName = _stored.DisplayName;
            Role = _stored.Role;
        }

        // A sinalização entrou no ar: retoma a sessão guardada.
        coordinator.ConnectionChanged += (_, state) =>
        {
            if (state == SignalingState.Online && _stored is not null)
            {
                // Not awaited; transport failures and timeouts are caught inside ExchangeAsync, so
                // the resume just ends quietly.
                _ = ResumeAsync(_stored.Token);
            }
            else if (state != SignalingState.Online)
            {
                // Only the flag drops on disconnect. _stored is kept so the next Online event
                // can resume the session.
                _dispatcher.InvokeAsync(() => IsLoggedIn = false);
            }
        };
        // Every incoming message goes to OnMessage, which reacts only to login, signup and
        // sign-out results.
        coordinator.MessageReceived += (_, message) => OnMessage(message);
    }

    /// <summary>
    /// The generated Role setter also raises change notifications for IsExternal, IsInternal and
    /// RoleText, since all three are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExternal), nameof(IsInternal), nameof(RoleText))]
    private string? _role;

    /// <summary>
    /// Changing IsLoggedIn also notifies IsLoggedOut, its computed inverse.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoggedOut))]
    private bool _isLoggedIn;

    [ObservableProperty]
    private string? _displayName;

    [ObservableProperty]
    private string? _email;

    /// <summary>O que aconteceu na última saída, ou null sem novidade.</summary>
    [ObservableProperty]
    private string? _notice;

    public bool IsLoggedOut => !IsLoggedIn;

    /// <summary>
    /// Conta externa de suporte pontual: um acesso por vez.
    /// </summary>
    public bool IsExternal => Role == "external";

    /// <summary>
    /// Any role other than "external", including null after Clear, counts as internal.
    /// </summary>
    public bool IsInternal => !IsExternal;

    public string RoleText => IsExternal ? "Conta externa · um acesso por vez" : "Conta interna";

    public void Dispose()
    {
        _busy.Dispose();
    }

    /// <summary>Cria a conta de técnico.</summary>
    public async Task<string?> SignupAsync(string displayName, string email, string password)
    {
        // Checked before taking the semaphore, so an offline state fails at once and appends the
        // coordinator's error text when there is one.
        if (_coordinator.ConnectionState != SignalingState.Online)
        {
            return "Sem conexão com o servidor ÁgilDesk" +
                (_coordinator.ConnectionError is { } why ? $": {why}" : ".");
        }

        await _busy.WaitAsync().ConfigureAwait(true);
        try
        {
            // Com o serviço de e-mail ligado, esta resposta vem sem a sessão:
            // só avisa que o código chegou na caixa.
            var waiting = new TaskCompletionSource<SignupResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before sending, so even a very fast reply finds the completion source in
            // place.
            _waitingSignup = waiting;
            await _coordinator.SendAsync(new SignupMessage(email.Trim(), displayName.Trim(), password)).ConfigureAwait(true);
            var result = await waiting.Task.WaitAsync(ReplyTimeout).ConfigureAwait(true);
            // Success returns null without calling Apply: signup alone does not log in, the
            // session only comes from ConfirmSignupAsync.
            return result.Success ? null : Describe(result.Error);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.Net.WebSockets.WebSocketException)
        {
            _logger.LogWarning("Cadastro sem resposta do servidor: {Reason}", ex.Message);
            return "O servidor não respondeu a tempo. Tente de novo.";
        }
        finally
        {
            // Cleared in finally, so a reply arriving after the timeout has nothing to complete.
            _waitingSignup = null;
            _busy.Release();
        }
    }

    /// <summary>
    /// Confere o código do e-mail e conecta a conta recém-criada.
    /// Null conectado; texto com o motivo do que deu errado.
    /// </summary>
    public async Task<string?> ConfirmSignupAsync(string email, string code)
    {
        if (_coordinator.ConnectionState != SignalingState.Online)
        {
            return "Sem conexão com o servidor ÁgilDesk" +
                (_coordinator.ConnectionError is { } why ? $": {why}" : ".");
        }

        // Mesma troca, mensagem diferente: a sessão só nasce com o código certo.
        var result = await ExchangeAsync(new ConfirmSignupMessage(email.Trim(), code.Trim())).ConfigureAwait(true);
        // Null covers both a timeout and a send failure, since ExchangeAsync turns both into null.
        if (result is null)
        {
            return "O servidor não respondeu a tempo. Tente de novo.";
        }
        if (!result.Success)
        {
            return Describe(result.Error);
        }

        Apply(result);
        _logger.LogInformation("Conta {Email} criada e conectada", result.Email);
        return null;
    }

    /// <summary>
    /// Entrar como técnico. Sem conexão com o servidor, avisa em vez de travar
    /// em silêncio. Null entrou; texto com o motivo, caso contrário.
    /// </summary>
    public async Task<string?> LoginAsync(string email, string password)
    {
        // Email is rejected if blank or whitespace, but the password only if empty, and it is sent
        // untrimmed.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            return "Informe o e-mail e a senha da sua conta de técnico.";
        }
        if (_coordinator.ConnectionState != SignalingState.Online)
        {
            return "Sem conexão com o servidor ÁgilDesk" +
                (_coordinator.ConnectionError is { } why ? $": {why}" : ".");
        }

        var result = await ExchangeAsync(new LoginMessage(email.Trim(), password)).ConfigureAwait(true);
        if (result is null)
        {
            return "O servidor não respondeu a tempo. Tente de novo.";
        }
        if (!result.Success)
        {
            return Describe(result.Error);
        }

        Apply(result);
        _logger.LogInformation("Técnico {Email} entrou", result.Email);
        return null;
    }

    public async Task LogoutAsync()
    {
        try
        {
            // Telling the server is best effort; the local session is cleared below even when the
            // send fails or the link is down.
            if (_coordinator.ConnectionState == SignalingState.Online)
            {
                await _coordinator.SendAsync(new LogoutMessage()).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.WebSockets.WebSocketException)
        {
            _logger.LogWarning("Não foi possível avisar o servidor da saída: {Reason}", ex.Message);
        }

        _logger.LogInformation("Técnico {Email} saiu", Email);
        // A null notice means a voluntary logout shows no message; the server's matching "logout"
        // sign-out is ignored in OnMessage.
        Clear(notice: null);
    }

    /// <summary>Retoma a sessão guardada; o token recusado é esquecido.</summary>
    private async Task ResumeAsync(string token)
    {
        // The continuation here may run off the UI thread, which is why Apply and Clear are
        // invoked through the dispatcher.
        var result = await ExchangeAsync(new ResumeLoginMessage(token)).ConfigureAwait(false);
        if (result is null)
        {
            // With no reply the stored token is kept, so the next Online event tries again.
            return;
        }
        // A rate-limited refusal keeps the stored token, so the next Online event tries again.
        // Any other refusal forgets the session and shows the reason.
        if (result.Success)
        {
            await _dispatcher.InvokeAsync(() => Apply(result));
        }
        else if (result.Error != "rate-limited")
        {
            await _dispatcher.InvokeAsync(() => Clear(Describe(result.Error)));
        }
    }

    /// <summary>Uma ida e um volta; null sem resposta (conexão caiu ou tempo esgotou).</summary>
    private async Task<LoginResultMessage?> ExchangeAsync(SignalingMessage request)
    {
        await _busy.WaitAsync().ConfigureAwait(false);
        try
        {
            var waiting = new TaskCompletionSource<LoginResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting = waiting;
            await _coordinator.SendAsync(request).ConfigureAwait(false);
            // ConfigureAwait(true) in the public callers brings their continuation back to the UI
            // context before they call Apply.
            return await waiting.Task.WaitAsync(ReplyTimeout).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.Net.WebSockets.WebSocketException)
        {
            _logger.LogWarning("Login sem resposta do servidor: {Reason}", ex.Message);
            return null;
        }
        finally
        {
            _waiting = null;
            _busy.Release();
        }
    }

    private void OnMessage(SignalingMessage message)
    {
        if (message is LoginResultMessage result)
        {
            // TrySetResult ignores any further result for an exchange that is already completed.
            _waiting?.TrySetResult(result);
        }
        else if (message is SignupResultMessage signup)
        {
            _waitingSignup?.TrySetResult(signup);
        }
        else if (message is SignedOutMessage signedOut)
        {
            // "logout" is the reason for the technician's own logout, which LogoutAsync has
            // already cleared; any other reason clears the session and shows it.
            if (signedOut.Reason != "logout")
            {
                _logger.LogInformation("Login encerrado pelo servidor: {Reason}", signedOut.Reason);
                _dispatcher.InvokeAsync(() => Clear(Describe(signedOut.Reason)));
            }
        }
    }

    private void Apply(LoginResultMessage result)
    {
        // Missing fields get fallbacks: the display name falls back to the email, then empty. A
        // null ExpiresAt becomes the current time, so on the next start LoadStored sees an expiry
        // not later than now and discards the file. The token is assumed present on a successful
        // result.
        _stored = new StoredLogin(
            result.Token!,
            result.Email ?? string.Empty,
            result.DisplayName ?? result.Email ?? string.Empty,
            result.ExpiresAt ?? DateTimeOffset.UtcNow,
            result.Role);
        // Saved before the properties change; a failed save is only logged, and the session lasts
        // until the program closes.
        Save(_stored);

        Email = _stored.Email;
        DisplayName = _stored.DisplayName;
        Role = _stored.Role;
        Notice = null;
        IsLoggedIn = true;
    }

    private void Clear(string? notice)
    {
        _stored = null;
        IsLoggedIn = false;
        Email = null;
        DisplayName = null;
        Role = null;
        Notice = notice;
        try
        {
            // Deleting a file that does not exist is not an error; only IOException is caught
            // here.
            File.Delete(_tokenFile);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Não foi possível apagar o login guardado");
        }
    }

    /// <summary>Texto curto do motivo do servidor, para o técnico entender a saída.</summary>
    private static string Describe(string? code) => code switch
    {
        "invalid-credentials" => "E-mail ou senha incorretos.",
        "account-disabled" => "Sua conta de técnico foi desativada. Fale com o administrador do ÁgilDesk.",
        "login-expired" => "Seu login expirou. Entre de novo para acessar outros computadores.",
        "rate-limited" => "Muitas tentativas seguidas. Aguarde um minuto e tente de novo.",
        "signup-disabled" => "O cadastro pelo ÁgilDesk está desligado neste servidor. Peça sua conta ao administrador.",
        "invalid-signup" => "Confira o nome e o e-mail.",
        "weak-password" => "A senha precisa ter pelo menos 8 caracteres.",
        "invalid-signup-code" => "Código incorreto ou vencido. Confira o e-mail ou volte e peça um código novo.",
        "mail-failed" => "Não foi possível enviar o e-mail com o código. Tente de novo em alguns minutos.",
        _ => "Não foi possível entrar. Tente de novo.",
    };

    /// <summary>
    /// Returns null for a missing file, content that fails to decrypt or parse, an empty token, or
    /// an expiry that is not later than now. Failures are logged with only the exception type name.
    /// </summary>
    private StoredLogin? LoadStored()
    {
        try
        {
            if (!File.Exists(_tokenFile))
            {
                return null;
            }

            var json = _protector.Unprotect(File.ReadAllBytes(_tokenFile));
            var login = JsonSerializer.Deserialize<StoredLogin>(json);
            return login is not null && login.ExpiresAt > DateTimeOffset.UtcNow && !string.IsNullOrEmpty(login.Token)
                ? login
                : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            _logger.LogWarning("Login guardado inválido; será preciso entrar de novo ({Reason})", ex.GetType().Name);
            return null;
        }
    }

    private void Save(StoredLogin login)
    {
        try
        {
            // Creates the folder on the first save in case the identity directory does not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_tokenFile)!);
            File.WriteAllBytes(_tokenFile, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(login)));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            _logger.LogWarning(ex, "Não foi possível guardar o login (valerá só até fechar o programa)");
        }
    }

    /// <summary>Quem logou: o que fica guardado cifrado no disco.</summary>
    private sealed record StoredLogin(string Token, string Email, string DisplayName, DateTimeOffset ExpiresAt, string? Role = null);
}
