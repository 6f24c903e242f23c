namespace CyvaRex.Infrastructure.Configuration;

/// <summary>Política de exibição do ponteiro do controlador.</summary>
public enum RemotePointerMode
{
    /// <summary>Exibe o cursor remoto e envia o ponteiro do apresentador.</summary>
    Both,
    /// <summary>Exibe só o cursor remoto.</summary>
    RemoteOnly,
    /// <summary>Envia só o ponteiro do apresentador.</summary>
    OwnOnly,
    /// <summary>Sem indicador visual.</summary>
    None,
}

/// <summary>
/// Entries are keyed by DeviceId. Normalize keeps one entry per id, compared ordinally: the one
/// with the latest LastAttemptAt.
/// </summary>
public sealed record RecentConnection(string DeviceId, DateTimeOffset LastAttemptAt, string? FriendlyName = null);

/// <summary>Preferências não sensíveis do usuário.</summary>
public sealed record AppSettings
{
    public const int CurrentSchemaVersion = 1;
    public const int MaxRecentConnections = 10;

    /// <summary>Versão do formato.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string? FriendlyName { get; init; }
    public bool AccessCodeEnabled { get; init; } = true;
    public int AccessCodeLifetimeMinutes { get; init; } = 10;
    public bool ClipboardSyncByDefault { get; init; } = false;

    // Limites e retenção amplos por padrão, configuráveis nas Configurações.
    public int MaxFileTransferMegabytes { get; init; } = 2048;
    public int AuditRetentionMonths { get; init; } = 12;
    public bool StartWithWindows { get; init; } = true;
    public RemotePointerMode RemotePointerMode { get; init; } = RemotePointerMode.Both;
    public IReadOnlyList<RecentConnection> RecentConnections { get; init; } = [];

    /// <summary>
    /// Returns a copy with every value in range. The name is trimmed and cut to 64 characters, the
    /// lifetime is clamped to 2–60, transfers to 1–102400 MB and retention to 1–60 months. For
    /// example, a lifetime of 90 becomes 60, and a blank name becomes null.
    /// </summary>
    public AppSettings Normalize() => this with
    {
        SchemaVersion = CurrentSchemaVersion,
        FriendlyName = string.IsNullOrWhiteSpace(FriendlyName) ? null : FriendlyName.Trim()[..Math.Min(FriendlyName.Trim().Length, 64)],
        AccessCodeLifetimeMinutes = Math.Clamp(AccessCodeLifetimeMinutes, 2, 60),
        MaxFileTransferMegabytes = Math.Clamp(MaxFileTransferMegabytes, 1, 102400),
        AuditRetentionMonths = Math.Clamp(AuditRetentionMonths, 1, 60),
        RecentConnections = (RecentConnections ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r.DeviceId))
            .GroupBy(r => r.DeviceId, StringComparer.Ordinal)
            .Select(g => g.MaxBy(r => r.LastAttemptAt)!)
            .OrderByDescending(r => r.LastAttemptAt)
            .Take(MaxRecentConnections)
            .ToList(),
    };

    /// <summary>Registra uma tentativa (sucesso ou falha) no topo e reduz o histórico ao limite de dez.</summary>
    public AppSettings WithRecentConnection(string deviceId, DateTimeOffset at, string? friendlyName = null)
    {
        // If no name is given, the new entry takes the name already stored for that device, so a
        // retry keeps its label.
        List<RecentConnection> list = [new(deviceId, at, friendlyName ?? RecentConnections.FirstOrDefault(r => r.DeviceId == deviceId)?.FriendlyName)];
        // Older entries for the same device are dropped here. Normalize keeps the latest timestamp
        // per id, so without this an old entry with a later time would replace the new one.
        list.AddRange(RecentConnections.Where(r => r.DeviceId != deviceId));
        // Normalize orders by timestamp, so the new entry lands on top only when `at` is the
        // newest time in the list.
        return (this with { RecentConnections = list }).Normalize();
    }
}
