namespace CyvaRex.Infrastructure.Audit;

/// <summary>
/// Resultado da verificação completa da cadeia de eventos de auditoria
/// (REQLOGI-024).
/// </summary>
public sealed record AuditVerificationResult(
    bool IsValid,
    int EntryCount,
    string? File,
    int? FirstInvalidLine,
    string Message);
