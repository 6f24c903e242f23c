using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using CyvaRex.Client.CaptureTest;
using CyvaRex.Client.Services;
using CyvaRex.Client.Sessions;
using CyvaRex.Client.ViewModels;
using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Identity;
using CyvaRex.Infrastructure.Logging;
using CyvaRex.Security.Identity;
using CyvaRex.Transport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace CyvaRex.Client;

/// <summary>
/// Ponto de entrada do cliente (TRANSPORT_SPEC §9.1; COMPONENT_DIAGRAMS §3.1). Host .NET Generic Host
/// apenas para DI/lifecycle.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Local\ scopes the mutex to the current user session, so each logged-on user can run one
    /// instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\CyvaRex.Client.SingleInstance";

    private Mutex? _singleInstance;
    private IHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Culture is fixed before any window or logger exists so formatting and UI text are always
        // Brazilian Portuguese.
        CultureInfo ptBr = CultureInfo.GetCultureInfo("pt-BR");
        CultureInfo.DefaultThreadCurrentCulture = ptBr;
        CultureInfo.DefaultThreadCurrentUICulture = ptBr;
        CultureInfo.CurrentUICulture = ptBr;
        CultureInfo.CurrentCulture = ptBr;
        // WPF bindings ignore CurrentCulture and use the element Language, so this override makes
        // bound dates and numbers format as pt-BR.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(ptBr.Name)));

        // Instância única (ROADMAP Épico 9): uma segunda instância não sobe um segundo host.
        _singleInstance = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out bool firstInstance);
        // The mutex is only released in OnExit when owned; a second instance disposes it without
        // releasing, since it never owned it.
        if (!firstInstance)
        {
            MessageBox.Show(
                "O ÁgilDesk já está aberto neste computador.",
                "ÁgilDesk",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown(0);
            return;
        }

        AppPaths paths = AppPaths.ForCurrentUser();
        paths.EnsureCreated();
        // Logging is set up before the host so failures in BuildHost or Start still reach the log
        // files.
        Log.Logger = LoggingSetup.Configure(new LoggerConfiguration(), paths, host: "Client").CreateLogger();
        RegisterGlobalExceptionHandlers();

        Log.Information("ÁgilDesk {Version} iniciando", DiagnosticsService.AppVersion);
        try
        {
            _host = BuildHost(paths);
            _host.Start();
            // OnHostStarted needs services from a started host; any exception here shows the error
            // box and exits with code 1.
            OnHostStarted(_host.Services, e.Args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Falha na inicialização");
            MessageBox.Show(
                "O ÁgilDesk não pôde ser iniciado.\n\n" + ex.Message +
                "\n\nDetalhes foram registrados em:\n" + paths.LogsDirectory,
                "ÁgilDesk",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // _host stays null when this is a second instance or BuildHost threw, so shutdown skips
        // the services.
        if (_host is not null)
        {
            try
            {
                // Ordem: interrompe sessão ativa → auditoria de encerramento → host.
                _host.Services.GetRequiredService<SessionCoordinator>()
                    .DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
                // Each step has its own timeout so a hung session or audit write cannot block exit
                // for more than about eight seconds in total.
                _ = _host.Services.GetRequiredService<AuditRecorder>()
                    .RecordAsync(AuditEventType.ApplicationStopped)
                    .Wait(TimeSpan.FromSeconds(2));
                _host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is AggregateException or OperationCanceledException or ObjectDisposedException)
            {
                Log.Warning(ex, "Falha ao encerrar serviços");
            }
            finally
            {
                // Dispose runs even when a stop step timed out or threw one of the listed
                // exceptions.
                _host.Dispose();
            }
        }

        Log.Information("ÁgilDesk encerrado (código {ExitCode})", e.ApplicationExitCode);
        // Flushed after the final log entry; any later Log call is not written.
        Log.CloseAndFlush();

        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private static IHost BuildHost(AppPaths paths)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
        });

        // Deployment opcional em ProgramData (§5.5/§5.6) lido ANTES do settings.json.
        string deploymentPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyvaRex", "appsettings.json");
        // Sources added later override earlier ones, so the ProgramData file overrides values read
        // before it; a missing file is ignored.
        builder.Configuration.AddJsonFile(deploymentPath, optional: true, reloadOnChange: false);

        builder.Services.AddSerilog();

        // Deployment/appsettings.example.json (§5.5), seção "CyvaRex:Server".
        builder.Services.Configure<ServerOptions>(
            builder.Configuration.GetSection("CyvaRex:Server"));
        builder.Services.Configure<SupportOptions>(
            builder.Configuration.GetSection("CyvaRex:Support"));

        // Diagnóstico reusa o mesmo pin de certificado do transporte (§6.1/§6.2).
        builder.Services.AddHttpClient("diagnostics").ConfigurePrimaryHttpMessageHandler(sp =>
        {
            // The pin is read when the handler is first built, so a changed pin applies only to
            // handlers created later.
            var policy = ServerCertificatePolicy.Create(
                sp.GetRequiredService<IOptions<ServerOptions>>().Value.CertificatePinSha256);
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                    policy(request, cert, chain, errors),
            };
        });

        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(TimeProvider.System);

        builder.Services.AddSingleton<ISettingsStore>(
            sp => new JsonSettingsStore(paths.SettingsFile, sp.GetRequiredService<ILogger<JsonSettingsStore>>()));
        // Registered by concrete type as well so ApplyRetention is reachable; IAuditLog resolves
        // to the same singleton instance.
        builder.Services.AddSingleton<HashChainedAuditLog>(
            sp => new HashChainedAuditLog(paths.AuditDirectory, sp.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton<IAuditLog>(sp => sp.GetRequiredService<HashChainedAuditLog>());
        builder.Services.AddSingleton<LocalDeviceService>();
        builder.Services.AddSingleton<AuditRecorder>();
        builder.Services.AddSingleton<DiagnosticsService>();
        builder.Services.AddSingleton<IDialogService, DialogService>();
        builder.Services.AddSingleton<IClipboardService, ClipboardService>();
        builder.Services.AddSingleton<AccessCodeService>();
        builder.Services.AddSingleton<SessionCoordinator>();
        builder.Services.AddSingleton<SessionUi>();
        builder.Services.AddSingleton<CaptureTestLauncher>();
        // Transient: each capture test gets a fresh view model state.
        builder.Services.AddTransient<CaptureTestViewModel>();
        builder.Services.AddSingleton<HomeViewModel>();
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
        ILogger<App> logger = services.GetRequiredService<ILogger<App>>();
        AuditRecorder audit = services.GetRequiredService<AuditRecorder>();
        LocalDeviceService device = services.GetRequiredService<LocalDeviceService>();
        ISettingsStore settings = services.GetRequiredService<ISettingsStore>();

        logger.LogInformation(
            "Dispositivo {DeviceId} ({Origin}); chave {Fingerprint}",
            device.Id.Value,
            device.Origin,
            device.Identity.Fingerprint);

        // Audit writes are not awaited here, so startup does not wait on disk I/O and a failure
        // surfaces as an unobserved task exception.
        audit.RecordAsync(AuditEventType.ApplicationStarted);
        if (device.Origin == DeviceIdentityOrigin.CreatedFirstRun)
        {
            audit.RecordAsync(AuditEventType.DeviceIdentityCreated,
                metadata: new Dictionary<string, string> { ["fingerprint"] = device.Identity.Fingerprint });
        }
        else if (device.Origin == DeviceIdentityOrigin.RecoveredRegenerated)
        {
            logger.LogWarning("Identidade do dispositivo recriada: {Detail}", device.OriginDetail);
            audit.RecordAsync(AuditEventType.DeviceIdentityRegenerated,
                metadata: new Dictionary<string, string> { ["fingerprint"] = device.Identity.Fingerprint });
        }

        // Retention runs after the startup events are queued; the returned count is the number of
        // monthly files removed.
        int pruned = services.GetRequiredService<HashChainedAuditLog>()
            .ApplyRetention(settings.Current.AuditRetentionMonths);
        if (pruned > 0)
        {
            logger.LogInformation("Retenção de auditoria: {Count} arquivo(s) mensal(is) removido(s)", pruned);
        }

        // Access codes and session UI are started before the coordinator, so session events find
        // the UI already attached.
        services.GetRequiredService<AccessCodeService>().Start();
        services.GetRequiredService<SessionUi>().Attach();
        services.GetRequiredService<SessionCoordinator>().Start();

        var window = services.GetRequiredService<MainWindow>();
        Current.MainWindow = window;
        window.Show();

        // The benchmark starts only after the main window is shown and runs without being awaited.
        if (CaptureBenchmarkOptions.TryParse(args, out CaptureBenchmarkOptions? benchmark) && benchmark is not null)
        {
            _ = services.GetRequiredService<CaptureTestLauncher>().RunBenchmarkAsync(benchmark);
        }
    }

    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Fatal(args.ExceptionObject as Exception, "Exceção não tratada (encerrando: {IsTerminating})", args.IsTerminating);
            Log.CloseAndFlush();
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Exceção não observada em tarefa assíncrona");
            // Marking the exception observed keeps it from escalating; it is only logged.
            args.SetObserved();
        };
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Exceção não tratada na interface");
        MessageBox.Show(
            "Ocorreu um erro inesperado. A operação foi interrompida, mas o ÁgilDesk continua em execução.\n\n" +
            "Se o problema persistir, exporte um relatório em Diagnóstico e envie ao suporte.",
            "ÁgilDesk",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Handled keeps the application running after a UI-thread exception instead of terminating
        // it.
        e.Handled = true;
    }
}
