using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Identity;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Infrastructure.Audit;

/// <summary>
/// Grava eventos de auditoria na identidade local do agente. Falha de gravação nunca interrompe a sessão
/// remota (registra erro e segue) — a conexão não pode cair por problema de disco.
/// </summary>
public sealed class AuditRecorder
{
    private readonly IAuditLog _log;
    /// <summary>
    /// Invoked for every event, so each record carries the id in effect when it was recorded.
    /// </summary>
    private readonly Func<string> _localDeviceId;
    private readonly TimeProvider _time;
    private readonly ILogger<AuditRecorder> _logger;

    /// <summary>Permite que a identidade local mude sem recriar o gravador.</summary>
    public AuditRecorder(IAuditLog log, Func<string> localDeviceId, TimeProvider time, ILogger<AuditRecorder> logger)
    {
        _log = log;
        _localDeviceId = localDeviceId;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// localDevice.Id is read only when an event is recorded. The null check in the body still
    /// rejects a missing service at construction.
    /// </summary>
    public AuditRecorder(IAuditLog log, LocalDeviceService localDevice, TimeProvider time, ILogger<AuditRecorder> logger)
        : this(log, () => localDevice.Id.Value, time, logger)
    {
        ArgumentNullException.ThrowIfNull(localDevice);
    }

    /// <summary>Registra um evento. Nunca lança por falha de gravação em disco.</summary>
    public async Task RecordAsync(AuditEventType type, string? remoteDeviceId = null, string? sessionId = null,
        IReadOnlyDictionary<string, string>? details = null, CancellationToken cancellationToken = default)
    {
        // The event is built outside the try. Failures from the id delegate or the clock are not
        // caught and reach the caller. Details is never null.
        var evt = new AuditEvent
        {
            Type = type,
            Timestamp = _time.GetUtcNow(),
            SessionId = sessionId,
            LocalDeviceId = _localDeviceId(),
            RemoteDeviceId = remoteDeviceId,
            ClientVersion = DiagnosticsService.AppVersion,
            Details = details ?? new Dictionary<string, string>(),
        };

        try
        {
            await _log.AppendAsync(evt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Falha ao gravar evento de auditoria {Type}", type);
        }
    }
}
