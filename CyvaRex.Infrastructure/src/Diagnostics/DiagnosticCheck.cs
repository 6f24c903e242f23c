namespace CyvaRex.Infrastructure.Diagnostics;

/// <summary>
/// Category and Name identify the check; Status and Detail give its result.
/// </summary>
public sealed record DiagnosticCheck(
    string Category,
    string Name,
    DiagnosticStatus Status,
    string Detail)
{
    /// <summary>Rótulo do status, o mesmo do relatório exportado.</summary>
    public string StatusLabel => DiagnosticsReport.StatusLabel(Status);
}
