/*
 * Turns an audit event type into the Portuguese label used when audit records are shown to people,
 * through a single pure lookup with no shared state and no required call order.
 */
namespace CyvaRex.Core.Audit;

/// <summary>
/// Static so it can host the extension method; it holds no fields, so calls from any thread need no
/// coordination.
/// </summary>
public static class AuditEventTypeText
{
    /// <summary>
    /// The discard arm falls back to Enum.ToString, so an enum member with no label here, or an
    /// undefined numeric value, still yields its name or number instead of throwing.
    /// </summary>
    public static string ToDisplay(this AuditEventType type) => type switch
    {
        AuditEventType.ApplicationStarted => "Aplicativo iniciado",
        AuditEventType.ApplicationStopped => "Aplicativo encerrado",
        AuditEventType.DeviceIdentityCreated => "Identidade do dispositivo criada",
        AuditEventType.DeviceIdentityRegenerated => "Identidade do dispositivo recriada",
        AuditEventType.AccessCodeIssued => "Código temporário gerado",
        AuditEventType.AccessCodeRevoked => "Código temporário revogado",
        AuditEventType.SettingsChanged => "Configurações alteradas",
        AuditEventType.ConnectionAttempted => "Tentativa de conexão",
        AuditEventType.SessionRequested => "Sessão solicitada",
        AuditEventType.SessionAuthorized => "Sessão autorizada",
        AuditEventType.SessionRefused => "Sessão recusada",
        AuditEventType.SessionStarted => "Sessão iniciada",
        AuditEventType.SessionEnded => "Sessão encerrada",
        AuditEventType.PermissionRevoked => "Permissão revogada",
        AuditEventType.UnattendedAccessChanged => "Acesso não supervisionado alterado",
        AuditEventType.DiagnosticsExported => "Diagnóstico exportado",
        AuditEventType.LocalCaptureTestStarted => "Teste local de captura iniciado",
        AuditEventType.LocalCaptureTestStopped => "Teste local de captura encerrado",
        AuditEventType.FileTransferred => "Transferência de arquivo",
        _ => type.ToString()
    };
}
