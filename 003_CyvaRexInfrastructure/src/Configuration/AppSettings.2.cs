namespace CyvaRex.Infrastructure.Configuration;

/// <summary>
/// Preferências do usuário, versionadas para permitir migração. Apenas
/// preferências não sensíveis — segredos vão ao cofre. Ficam num arquivo JSON
/// local; ACL não é o dever principal (são preferências, não credenciais).
/// </summary>
public sealed record AppSettings
{
  /// <summary>
  /// Normalize always writes this value, so a file saved by this code carries the current version.
  /// </summary>
  public const int CurrentSchemaVersion = 1;
  /// <summary>
  /// Upper bound that Normalize applies to RecentConnections.
  /// </summary>
  public const int MaxRecentConnections = 10;

  /// <summary>Versão do esquema do arquivo, para migrações futuras.</summary>
  public int SchemaVersion { get; init; } = CurrentSchemaVersion;

  /// <summary>Nome amigável exibido na tela de conexão deste dispositivo.</summary>
  public string? FriendlyName { get; init; }

  /// <summary>Habilita o código de acesso deste dispositivo.</summary>
  public bool AccessCodeEnabled { get; init; } = true;

  /// <summary>Validade, em minutos, do código próprio gerado. Limitada por
  /// segurança (mínimo 2, máximo 60).</summary>
  public int AccessCodeLifetimeMinutes { get; init; } = MaxRecentConnections;

  /// <summary>Compartilhamento de clipboard já habilitado nas próximas sessões.</summary>
  public bool ClipboardSyncByDefault { get; init; }

  /// <summary>Tamanho máximo, em MB, de um arquivo enviado por transferência.</summary>
  public int MaxFileTransferMegabytes { get; init; } = 2048;

  /// <summary>Meses de retenção dos registros de auditoria.</summary>
  public int AuditRetentionMonths { get; init; } = 12;

  /// <summary>Conexões recentes, da mais recente para a mais antiga.</summary>
  public IReadOnlyList<RecentConnection> RecentConnections { get; init; } = [];

  /// <summary>Normaliza e limita os valores ao esquema e aos intervalos válidos.</summary>
  public AppSettings Normalize() => this with
  {
    SchemaVersion = CurrentSchemaVersion,
    FriendlyName = string.IsNullOrWhiteSpace(FriendlyName) ? null : FriendlyName.Trim()[..Math.Min(FriendlyName.Trim().Length, 64)],
    AccessCodeLifetimeMinutes = Math.Clamp(AccessCodeLifetimeMinutes, 2, 60),
    MaxFileTransferMegabytes = Math.Clamp(MaxFileTransferMegabytes, 1, 100 * 1024),
    AuditRetentionMonths = Math.Clamp(AuditRetentionMonths, 1, 60),
    RecentConnections = (RecentConnections ?? [])
        .Where(r => !string.IsNullOrWhiteSpace(r.DeviceId))
        .GroupBy(r => r.DeviceId, StringComparer.Ordinal)
        .Select(g => g.MaxBy(r => r.LastAttemptAt)!)
        .OrderByDescending(r => r.LastAttemptAt)
        .Take(MaxRecentConnections)
        .ToList()
  };

  /// <summary>
  /// Records an attempt for deviceId and returns a new normalized instance, so the entry moves to
  /// the front and the list stays at most MaxRecentConnections long; the current instance is left
  /// unchanged.
  /// </summary>
  public AppSettings WithRecentConnection(string deviceId, DateTimeOffset at)
  {
    // Any older entry for the same device is dropped first, so the device appears once with the
    // new time.
    var updated = this with
    {
      RecentConnections = [new RecentConnection(deviceId, at), .. RecentConnections.Where(r => r.DeviceId != deviceId)]
    };

    // Normalize also drops blank device ids and trims the list. Example: with 10 entries and a new
    // device, the oldest entry falls off.
    return updated.Normalize();
  }
}

/// <summary>
/// Entries with the same DeviceId are merged by ordinal comparison, keeping the latest
/// LastAttemptAt.
/// </summary>
public sealed record RecentConnection(string DeviceId, DateTimeOffset LastAttemptAt);
