using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace CyvaRex.Client.Services;

public sealed class StartupRegistration
{
    public const string BackgroundArgument = "--background";

    // Per-user Run key, read at sign-in.
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CyvaRex";

    private readonly ILogger<StartupRegistration> _logger;

    public StartupRegistration(ILogger<StartupRegistration> logger) => _logger = logger;

    /// <summary>The running executable.</summary>
    public static string? ExecutablePath => Environment.ProcessPath;

    /// <summary>
    /// True when the running executable is an installed copy (under a Program Files
    /// folder). A portable copy running from Downloads is not.
    /// </summary>
    public static bool IsInstalledCopy
    {
        get
        {
            var exe = ExecutablePath;
            if (exe is null)
            {
                return false;
            }
            return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath)
                .Where(p => !string.IsNullOrEmpty(p))
                .Any(p => exe.StartsWith(Path.TrimEndingDirectorySeparator(p!) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>True when the Run value exists, whatever its content (this user).</summary>
    public bool IsRegistered()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts; a value of another kind reports not registered.
        return run?.GetValue(ValueName) is string;
    }

    /// <summary>
    /// Makes the Run value match <paramref name="enabled"/>. Enabling without an
    /// installed copy is skipped: a Run command pointing at a temporary download
    /// would break on the next sign-in.
    /// </summary>
    public bool Apply(bool enabled)
    {
        try
        {
            // Opens the key, or creates it if absent.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (!enabled)
            {
                // The log line appears only when a value was actually removed.
                if (run.GetValue(ValueName) is not null)
                {
                    run.DeleteValue(ValueName, throwOnMissingValue: false);
                    _logger.LogInformation("Início com o Windows desativado");
                }
                // Disabling succeeds whether or not a value existed.
                return true;
            }

            if (!IsInstalledCopy)
            {
                _logger.LogInformation("Início com o Windows não registrado: esta cópia não está instalada ({Path})", ExecutablePath);
                // False tells the caller that enabling did not take effect.
                return false;
            }

            // Quoted so a path with spaces, such as under Program Files, stays a single argument.
            var command = $"\"{ExecutablePath}\" {BackgroundArgument}";
            // Rewritten only when it differs, for example after the executable moved. Case is
            // ignored, as in Windows paths.
            if (!string.Equals(run.GetValue(ValueName) as string, command, StringComparison.OrdinalIgnoreCase))
            {
                run.SetValue(ValueName, command, RegistryValueKind.String);
                _logger.LogInformation("Início com o Windows ativado: {Command}", command);
            }
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            _logger.LogWarning(ex, "Não foi possível ajustar o início com o Windows");
            return false;
        }
    }
}
