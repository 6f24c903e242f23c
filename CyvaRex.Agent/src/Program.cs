/*
 * Entry point with two modes: with exactly two arguments and "--helper" first, it runs a
 * HelperHost on the second argument and returns its result; otherwise it builds a generic host set
 * up as a Windows service, wires configuration, singletons and hosted services, and runs until
 * shutdown. Either way Serilog's global logger is configured before any work and flushed in a
 * finally block, so buffered log events are written even when an exception escapes.
 */
using CyvaRex.Agent;
using CyvaRex.Agent.Helper;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Logging;
using CyvaRex.Infrastructure.Update;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

// If launched with "--helper" as the first argument, run as session helper instead of service.
if (args.Length == 2 && args[0] == "--helper")
{
    var helperPaths = new AgentPaths();
    Serilog.Log.Logger = LoggingSetup.Configure(new LoggerConfiguration(), helperPaths.AsAppPaths(), "Helper").CreateLogger();
    try
    {
        using var factory = LoggerFactory.Create(b => b.AddSerilog());
        // The helper's integer result becomes the process exit code, and the logger factory is
        // disposed when this block ends.
        return await new HelperHost(args[1], factory.CreateLogger<HelperHost>()).RunAsync(CancellationToken.None).ConfigureAwait(false);
    }
    finally
    {
        await Serilog.Log.CloseAndFlushAsync().ConfigureAwait(false);
    }
}

var paths = new AgentPaths();
// The flag is true when running under the SYSTEM account or as an elevated process.
paths.EnsureCreated(Environment.UserName.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) || Environment.IsPrivilegedProcess);

Serilog.Log.Logger = LoggingSetup.Configure(new LoggerConfiguration(), paths.AsAppPaths(), "Agent").CreateLogger();

try
{
    // The content root is the executable's folder, so appsettings.json resolves there rather than
    // from the working directory; the ProgramData file added below is registered last, so its keys
    // override earlier sources, including command-line arguments.
    var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
    {
        Args = args,
        ContentRootPath = AppContext.BaseDirectory,
    });

    // ProgramData overrides
    builder.Configuration.AddJsonFile(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyvaRex", "appsettings.json"),
        optional: true,
        reloadOnChange: false);

    builder.Services.AddWindowsService(o => o.ServiceName = "CyvaRexAgent");
    builder.Services.AddSerilog();

    builder.Services.Configure<ServerOptions>(builder.Configuration.GetSection("CyvaRex:Server"));
    builder.Services.AddSingleton(TimeProvider.System);
    builder.Services.AddSingleton(paths);
    builder.Services.AddSingleton<AgentSettingsStore>();
    builder.Services.AddSingleton<HelperSupervisor>();
    builder.Services.AddSingleton<UnattendedGate>();
    builder.Services.AddSingleton<AgentCoordinator>();
    // Resolving the registered singleton means one shared instance is both injectable and run by
    // the host, while AddHostedService<AgentCoordinator>() would construct a second instance;
    // UserPipeServer follows the same pattern.
    builder.Services.AddHostedService(sp => sp.GetRequiredService<AgentCoordinator>());
    builder.Services.AddSingleton<UserPipeServer>();
    builder.Services.AddHostedService(sp => sp.GetRequiredService<UserPipeServer>());

    builder.Services.Configure<UpdateOptions>(builder.Configuration.GetSection("CyvaRex:Update"));
    builder.Services.AddHttpClient("update");
    builder.Services.AddSingleton<UpdateService>();
    builder.Services.AddHostedService<AgentUpdater>();

    var host = builder.Build();
    await host.RunAsync().ConfigureAwait(false);
    // Zero is returned only after the host stops normally; exceptions propagate after the finally
    // block flushes the log.
    return 0;
}
finally
{
    await Serilog.Log.CloseAndFlushAsync().ConfigureAwait(false);
}
