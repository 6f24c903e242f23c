/*
 * Builds a Serilog configuration that writes events at Information and above to one rolling file
 * per component under the logs directory, adding a Component property to each event. The caller
 * creates the logger from the returned configuration.
 */
using Serilog;

namespace CyvaRex.Infrastructure.Logging;

/// <summary>
/// Serilog bootstrap: daily rolling log files under AppPaths.LogsDirectory,
/// tagged with the component name.
/// </summary>
public static class LoggingSetup
{
    public const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes; because rollOnFileSizeLimit is set, reaching this size
    /// starts a new numbered file within the same day.
    /// </summary>
    public const long FileSizeLimitBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Counts files, not days: size-based rolls add files, so a busy day can push older days out
    /// sooner.
    /// </summary>
    public const int RetainedFileCount = 14;

    public static LoggerConfiguration Configure(
        LoggerConfiguration config, AppPaths paths, string component)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(paths);

        // For component "Agent" the path becomes "agent-.log" and the rolling date is inserted
        // before the extension, so each component gets its own daily files.
        return config
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", Serilog.Events.LogEventLevel.Warning)
            .Enrich.WithProperty("Component", component)
            .WriteTo.File(
                Path.Combine(paths.LogsDirectory, $"{component.ToLowerInvariant()}-.log"),
                outputTemplate: OutputTemplate,
                formatProvider: System.Globalization.CultureInfo.InvariantCulture,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: FileSizeLimitBytes,
                retainedFileCountLimit: RetainedFileCount);
    }
}
