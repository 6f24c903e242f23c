namespace CyvaRex.Core.Audit;

/// <summary>
/// Evento de auditoria imutável. Apenas metadados operacionais: nunca telemetria externa, e nunca
/// segredos (códigos de acesso, senhas, conteúdo de clipboard, dados pessoais).
/// </summary>
public sealed record AuditEvent
{
    /// <summary>Tipo do evento; rotulagem em português fica em <see cref="AuditEventTypeText"/>.</summary>
    public required AuditEventType Type { get; init; }

    /// <summary>UTC.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Identifiers only; they may be absent for events not tied to a session or peer.
    /// </summary>
    public string? SessionId { get; init; }

    public string? LocalDeviceId { get; init; }

    public string? RemoteDeviceId { get; init; }

    /// <summary>Ator verificado (ex.: quem aceitou a sessão); nunca nome auto-declarado.</summary>
    public string? VerifiedActor { get; init; }

    /// <summary>
    /// Optional; allows events to be tied to the build that produced them.
    /// </summary>
    public string? ClientVersion { get; init; }

    /// <summary>Pares adicionais de metadados. Nunca carregar segredos aqui.</summary>
    public IReadOnlyDictionary<string, string> Details { get; init; } = new Dictionary<string, string>();
}
