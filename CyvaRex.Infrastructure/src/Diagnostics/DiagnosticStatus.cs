namespace CyvaRex.Infrastructure.Diagnostics;

/// <summary>Resultado de uma verificação; os rótulos ficam em <see cref="DiagnosticsReport.StatusLabel"/>.</summary>
public enum DiagnosticStatus
{
    Ok,
    Info,
    Warning,
    Error,
    NotConfigured,
    NotImplemented,
}
