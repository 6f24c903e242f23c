/*
 * Starts the WPF client, keeps one instance per logon session and wires the background services.
 * OnStartup sets pt-BR culture, then takes one of two paths: a service-settings argument opens
 * only a settings window, while a normal start claims a named mutex and listens on a named event
 * that later launches use to bring this window forward. The normal path then configures Serilog,
 * builds the host with all registrations and options, and starts services in a fixed order in
 * OnHostStarted. The static IsExiting flag is set before every Shutdown, so MainWindow.OnClosing
 * lets the window close instead of hiding it. OnExit takes everything down in order and finally
 * releases the mutex.
 */
using System.Globalization;
using System.Linq;
using System.Windows;

using CyvaRex.Client.Services;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

using CyvaRex.Client.Sessions;

using CyvaRex.Client.CaptureTest;

using CyvaRex.Infrastructure;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Identity;
using CyvaRex.Infrastructure.Logging;
using CyvaRex.Infrastructure.Update;
using CyvaRex.Transport;

using Serilog;

using AboutViewModel = CyvaRex.Client.ViewModels.AboutViewModel;
using ContaViewModel = CyvaRex.Client.ViewModels.ContaViewModel;
using HistoryViewModel = CyvaRex.Client.ViewModels.HistoryViewModel;
using HomeViewModel = CyvaRex.Client.ViewModels.HomeViewModel;
using DiagnosticsViewModel = CyvaRex.Client.ViewModels.DiagnosticsViewModel;
using MainViewModel = CyvaRex.Client.ViewModels.MainViewModel;
using SettingsViewModel = CyvaRex.Client.ViewModels.SettingsViewModel;

namespace CyvaRex.Client;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so each signed-in user can
    /// run their own instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\CyvaRex.Client.SingleInstance";
    /// <summary>
    /// A second launch opens this event by name and sets it to ask the running instance to show its
    /// window.
    /// </summary>
    private const string ShowWindowEventName = @"Local\CyvaRex.Client.ShowWindow";

    /// <summary>
    /// Holds the mutex only while this process owns it; it stays null in settings-window mode and
    /// is nulled when another instance already holds it.
    /// </summary>
    private System.Threading.Mutex? _singleInstance;
    private System.Threading.EventWaitHandle? _showWindowSignal;
    /// <summary>
    /// Because executeOnlyOnce is false, the registration keeps firing on every signal until OnExit
    /// unregisters it.
    /// </summary>
    private System.Threading.RegisteredWaitHandle? _showWindowWait;
    private IHost? _host;

    public static bool IsExiting { get; private set; }

    public static void RequestExit()
    {
        // The host is null after a startup failure or in settings-window mode, so the tray lookup
        // yields null and the app exits without asking.
        var tray = (Current as App)?._host?.Services.GetService<TrayIconService>();
        // The prompt appears only when sessions are active, and its default button is No, so any
        // answer other than an explicit Yes keeps the app running.
        if (tray?.HasActiveSessions == true &&
            MessageBox.Show(
                "Há um acesso remoto em andamento. Sair do ÁgilDesk encerra esse acesso."
                + "\n\nDeseja sair mesmo assim?",
                "ÁgilDesk",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        IsExiting = true;
        Current.Shutdown();
    }

    // Encerramento automático para aplicar uma atualização baixada — sem
    // perguntar, pois o próprio usuário acabou de aceitar instalá-la.
    public static void ExitForUpdate()
    {
        IsExiting = true;
        Current.Shutdown();
    }

    // Encerramento solicitado pelo Windows (desligamento, logoff) — nunca faz
    // perguntas; o próprio sistema encerra os apps em execução logo em seguida.
    public static void AllowExit()
    {
        // Both WM_QUERYENDSESSION and WM_ENDSESSION call this, so the second call returns here.
        if (IsExiting)
        {
            return;
        }

        IsExiting = true;
        // Shutdown is queued on the dispatcher instead of run inside the window-message hook, and
        // an InvalidOperationException there means shutdown is already under way.
        Current.Dispatcher.BeginInvoke((Action)(() =>
        {
            try
            {
                Current.Shutdown();
            }
            catch (InvalidOperationException)
            {
                // O aplicativo já está encerrando.
            }
        }));
    }

    public static void ShowMainWindow()
    {
        // MainWindow is assigned only at the end of OnHostStarted, so a signal that arrives
        // earlier does nothing.
        var window = Current.MainWindow;
        if (window is null)
        {
            return;
        }

        // Show alone would leave a minimized window minimized, so the state is restored and
        // Activate then brings the window to the foreground.
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The default-culture properties cover threads created later, and the current-thread
        // setters cover the UI thread that is already running.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("pt-BR");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("pt-BR");
        var culture = CultureInfo.GetCultureInfo("pt-BR");
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        // WPF formats bound values with the element Language rather than CurrentCulture, so this
        // override makes numbers and dates in bindings use pt-BR.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
                System.Windows.Markup.XmlLanguage.GetLanguage("pt-BR")));

        // This check runs before the mutex, so the settings window can open while a full instance
        // is running; it uses its own AgentConnection outside the host and ends the process when
        // the window closes.
        if (e.Args.Contains(Views.ServiceSettingsWindow.Argument, StringComparer.OrdinalIgnoreCase))
        {
            // Modo de configuração do serviço: abre apenas a janela de opções,
            // sem a interface completa.
            var connection = new AgentConnection(NullLogger<AgentConnection>.Instance);
            connection.Start();
            var settingsWindow = new Views.ServiceSettingsWindow(connection);
            settingsWindow.Closed += (_, _) => Shutdown();
            MainWindow = settingsWindow;
            settingsWindow.Show();
            return;
        }

        // When created is false, another instance already holds the mutex and this process does
        // not own it, even though initiallyOwned was requested.
        _singleInstance = new System.Threading.Mutex(initiallyOwned: true, SingleInstanceMutexName, out var created);
        if (!created)
        {
            // Já existe uma instância rodando: traz a janela dela e encerra esta.
            if (!e.Args.Contains(StartupRegistration.BackgroundArgument, StringComparer.OrdinalIgnoreCase)
                && System.Threading.EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var running))
            {
                using (running)
                {
                    running.Set();
                }
            }

            // The mutex is nulled so that OnExit skips ReleaseMutex on a mutex this process never
            // owned.
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        // AutoReset means each Set releases one wait and resets the event, so each later launch
        // produces one ShowMainWindow call.
        _showWindowSignal = new System.Threading.EventWaitHandle(
            initialState: false,
            System.Threading.EventResetMode.AutoReset,
            ShowWindowEventName);
        _showWindowWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(
            _showWindowSignal,
            (_, _) => Dispatcher.InvokeAsync(ShowMainWindow),
            state: null,
            millisecondsTimeOutInterval: -1,
            executeOnlyOnce: false);

        var paths = AppPaths.ForCurrentUser();
        // The folders are created before logging is configured, so the log directory exists when
        // the first entry is written.
        paths.EnsureCreated();

        Log.Logger = LoggingSetup
            .Configure(new LoggerConfiguration(), paths, component: "Client")
            .CreateLogger();

        // The handlers are registered after Log.Logger is set up, so they can write the exceptions
        // they catch.
        RegisterGlobalExceptionHandlers();
        Log.Information("ÁgilDesk {Version} iniciando", DiagnosticsService.AppVersion);

        try
        {
            // A failure while building the host, starting it or running OnHostStarted shows the
            // logs path and exits with code 1.
            _host = BuildHost(paths);
            _host.Start();
            OnHostStarted(_host.Services, e.Args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Falha na inicialização");
            MessageBox.Show(
                "O ÁgilDesk não pôde ser iniciado."
                + $"\n\n{ex.Message}"
                + $"\n\nDetalhes foram registrados em:\n{paths.LogsDirectory}",
                "ÁgilDesk",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Shutdown still runs OnExit, which copes with a host that was built but only partly
            // started.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            try
            {
                // Each step waits with a bounded timeout: up to 3 s to dispose the sessions, 2 s
                // for the audit entry and 3 s to stop the host. A timed-out Wait returns false
                // without throwing, while a faulted task surfaces as an AggregateException and is
                // caught below.
                _host.Services.GetRequiredService<SessionCoordinator>()
                    .DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));

                // ApplicationStopped is recorded before the host stops, while its services are still
                // usable.
                _host.Services.GetRequiredService<AuditRecorder>()
                    .RecordAsync(Core.Audit.AuditEventType.ApplicationStopped)
                    .Wait(TimeSpan.FromSeconds(2));

                _host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is AggregateException or OperationCanceledException or ObjectDisposedException)
            {
                Log.Warning(ex, "Falha ao encerrar serviços");
            }
            finally
            {
                // The tray icon is disposed in finally, so it is removed even when the shutdown
                // steps fail, and before the provider itself is disposed.
                _host.Services.GetService<TrayIconService>()?.Dispose();
                _host.Dispose();
            }
        }

        _showWindowWait?.Unregister(null);
        _showWindowSignal?.Dispose();
        Log.Information("ÁgilDesk encerrado (código {ExitCode})", e.ApplicationExitCode);
        // The log is flushed before the mutex is released, so a new instance cannot start while
        // this one is still writing.
        Log.CloseAndFlush();
        // OnExit runs on the UI thread that acquired the mutex in OnStartup, and ReleaseMutex must
        // be called from the owning thread.
        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private static IHost BuildHost(AppPaths paths)
    {
        // Using the base directory as the content root finds the appsettings.json next to the
        // executable whatever the working directory is.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(
            new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });

        // Configuração opcional da máquina: <commonappdata>\CyvaRex\appsettings.json.
        var machinePolicyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyvaRex",
            "appsettings.json");
        // The machine-wide file is added last, so its keys override the defaults the builder
        // loaded earlier.
        builder.Configuration.AddJsonFile(machinePolicyPath, optional: true, reloadOnChange: false);

        // Serilog já foi configurado de forma estática; o cliente compartilha essa
        // mesma instância para cada componente receber um ILogger<T> próprio.
        builder.Services.AddSerilog();

        builder.Services.Configure<ServerOptions>(
            builder.Configuration.GetSection("CyvaRex:Server"));
        builder.Services.Configure<SupportOptions>(
            builder.Configuration.GetSection("CyvaRex:Support"));
        builder.Services.Configure<UpdateOptions>(
            builder.Configuration.GetSection("CyvaRex:Update"));

        builder.Services.AddHttpClient("update");
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddSingleton<UpdateCoordinator>();

        // Each handler this named client creates checks the server certificate against the pin
        // configured in ServerOptions.
        builder.Services.AddHttpClient("diagnostics")
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                var policy = ServerCertificatePolicy.Create(
                    sp.GetRequiredService<IOptions<ServerOptions>>().Value.CertificatePinSha256);
                return new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback =
                        (request, cert, chain, errors) => policy(request, cert, chain, errors),
                };
            });

        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(TimeProvider.System);

        // These factory registrations pass file-system paths from AppPaths, which the container
        // cannot supply by itself.
        builder.Services.AddSingleton<ISettingsStore>(sp => new JsonSettingsStore(
            paths.SettingsFile,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<JsonSettingsStore>>()));

        builder.Services.AddSingleton<HashChainedAuditLog>(sp => new HashChainedAuditLog(
            paths.AuditDirectory,
            sp.GetRequiredService<TimeProvider>()));

        // A mesma instância da auditoria encadeada por hash é exposta também
        // como IAuditLog.
        builder.Services.AddSingleton<Core.Audit.IAuditLog>(sp =>
            sp.GetRequiredService<HashChainedAuditLog>());

        builder.Services.AddSingleton<LocalDeviceService>();
        builder.Services.AddSingleton<AuditRecorder>();
        builder.Services.AddSingleton<DiagnosticsService>();
        builder.Services.AddSingleton<TrayIconService>();
        builder.Services.AddSingleton<StartupRegistration>();
        builder.Services.AddSingleton<IDialogService, DialogService>();
        builder.Services.AddSingleton<IClipboardService, ClipboardService>();
        builder.Services.AddSingleton<AccessCodeService>();
        builder.Services.AddSingleton<SavedPasswordStore>();
        builder.Services.AddSingleton<AgentConnection>();
        builder.Services.AddSingleton<SessionCoordinator>();

        builder.Services.AddSingleton<TechnicianLoginService>();
        builder.Services.AddSingleton<SessionUi>();
        builder.Services.AddSingleton<RemoteSessionsHost>();
        builder.Services.AddSingleton<CaptureTestLauncher>();
        // The capture-test view model is transient, so each resolution gets a fresh instance,
        // unlike the singleton view models.
        builder.Services.AddTransient<CaptureTestViewModel>();
        builder.Services.AddSingleton<HomeViewModel>();
        builder.Services.AddSingleton<ContaViewModel>();
        builder.Services.AddSingleton<HistoryViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();
        builder.Services.AddSingleton<DiagnosticsViewModel>();
        builder.Services.AddSingleton<AboutViewModel>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<MainWindow>();

        return builder.Build();
    }

    private static void OnHostStarted(IServiceProvider services, string[] args)
    {
        var logger = services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>();
        var audit = services.GetRequiredService<AuditRecorder>();
        var device = services.GetRequiredService<LocalDeviceService>();
        var settingsStore = services.GetRequiredService<ISettingsStore>();

        logger.LogInformation(
            "Dispositivo {DeviceId} ({Origin}); chave {Fingerprint}",
            device.Id.Value,
            device.Origin,
            device.Identity.Fingerprint);

        // The returned task is not awaited, so a fault would reach only the unobserved-task
        // handler registered at startup.
        audit.RecordAsync(Core.Audit.AuditEventType.ApplicationStarted);

        // Only the Generated and Recovered origins record an extra audit event; any other origin
        // records nothing more.
        if (device.Origin == Security.Identity.DeviceIdentityOrigin.Generated)
        {
            audit.RecordAsync(
                Core.Audit.AuditEventType.DeviceIdentityCreated,
                details: new Dictionary<string, string>
                {
                    ["fingerprint"] = device.Identity.Fingerprint,
                });
        }
        else if (device.Origin == Security.Identity.DeviceIdentityOrigin.Recovered)
        {
            logger.LogWarning("Identidade do dispositivo recriada: {Detail}", device.OriginDetail);

            audit.RecordAsync(
                Core.Audit.AuditEventType.DeviceIdentityRegenerated,
                details: new Dictionary<string, string>
                {
                    ["fingerprint"] = device.Identity.Fingerprint,
                });
        }

        // Retention uses the months from saved settings and returns how many monthly files it
        // deleted.
        var pruned = services.GetRequiredService<HashChainedAuditLog>()
            .ApplyRetention(settingsStore.Current.AuditRetentionMonths);
        if (pruned > 0)
        {
            logger.LogInformation("Retenção de auditoria: {Count} arquivo(s) mensal(is) removido(s)", pruned);
        }

        var trayIcon = services.GetRequiredService<TrayIconService>();
        // The handlers are attached before Show, so tray commands work from the moment the icon
        // appears.
        trayIcon.OpenRequested += (_, _) => ShowMainWindow();
        trayIcon.ExitRequested += (_, _) => RequestExit();
        trayIcon.Show();

        services.GetRequiredService<StartupRegistration>()
            .Apply(settingsStore.Current.StartWithWindows);

        services.GetRequiredService<AccessCodeService>().Start();

        services.GetRequiredService<AgentConnection>().Start();
        services.GetRequiredService<SessionUi>().Attach();

        var coordinator = services.GetRequiredService<SessionCoordinator>();
        // The instance is not kept; resolving the singleton here creates it before
        // coordinator.Start rather than on first use.
        services.GetRequiredService<TechnicianLoginService>();
        coordinator.Start();

        var updateOptions = services.GetRequiredService<IOptions<UpdateOptions>>().Value;
        var checker = services.GetRequiredService<UpdateCoordinator>();
        // The delegate reads the coordinator live on every call, so an update check sees the
        // current session state.
        checker.IsBusy = () => coordinator.HasActiveSession;

        if (updateOptions.CheckOnStartup)
        {
            // A verificação roda também quando o aplicativo inicia em segundo plano.
            checker.CheckInBackgroundAsync();
        }

        // MainWindow is assigned even for a background start, so later tray or second-instance
        // requests have a window to show.
        var window = services.GetRequiredService<MainWindow>();
        Current.MainWindow = window;

        if (args.Contains(StartupRegistration.BackgroundArgument, StringComparer.OrdinalIgnoreCase))
        {
            logger.LogInformation("Iniciado em segundo plano (bandeja)");
        }
        else
        {
            window.Show();
        }

        // The benchmark runs only when the arguments parse into options, and its task is not
        // awaited.
        if (CaptureBenchmarkOptions.TryParse(args, out var captureBenchmark) && captureBenchmark is not null)
        {
            services.GetRequiredService<CaptureTestLauncher>().RunBenchmarkAsync(captureBenchmark);
        }
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // UI-thread exceptions are handled and the app keeps running, while AppDomain exceptions
        // are only logged and flushed because the process may be terminating.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Fatal(args.ExceptionObject as Exception, "Exceção não tratada (encerrando: {IsTerminating})", args.IsTerminating);
            Log.CloseAndFlush();
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Exceção não observada em tarefa assíncrona");
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            args.SetObserved();
        };
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Exceção não tratada na interface");
        MessageBox.Show(
            "Ocorreu um erro inesperado. A operação foi interrompida, mas o ÁgilDesk continua em execução."
            + "\n\nSe o problema persistir, exporte um relatório em Diagnóstico e envie ao suporte.",
            "ÁgilDesk",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Setting Handled keeps the dispatcher running after the warning is shown.
        e.Handled = true;
    }
}
