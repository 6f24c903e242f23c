using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Identity;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Infrastructure.Audit;

/// <summary>
/// Fachada de auditoria: preenche os campos canônicos (dispositivos, versão do
/// cliente, tempo) e envia ao log de auditoria. Falhas de gravação nunca
/// derrubam o caminho do usuário — são registradas como erro estruturado.
/// </summary>
public sealed class AuditRecorder(
    IAuditLog log,
    LocalDeviceService localDevice,
    TimeProvider time,
    ILogger<AuditRecorder> logger)
{
  public async Task RecordAsync(
      AuditEventType type,
      string? remoteDeviceId = null,
      string? sessionId = null,
      IReadOnlyDictionary<string, string>? details = null,
      CancellationToken cancellationToken = default)
  {
    // The timestamp comes from the injected TimeProvider, so tests can fix the time. A null
    // details argument is stored as an empty dictionary.
    var auditEvent = new AuditEvent
    {
      Type = type,
      Timestamp = time.GetUtcNow(),
      SessionId = sessionId,
      LocalDeviceId = localDevice.Id.Value,
      RemoteDeviceId = remoteDeviceId,
      ClientVersion = DiagnosticsService.AppVersion,
      Details = details ?? new Dictionary<string, string>()
    };

    // Only I/O and access errors are swallowed. Cancellation and any other exception still reach
    // the caller.
    try
    {
      await log.AppendAsync(auditEvent, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // The event itself is not retried or queued, so it is lost apart from this log entry.
      logger.LogError(ex, "Falha ao gravar evento de auditoria {Type}", type);
    }
  }
}
