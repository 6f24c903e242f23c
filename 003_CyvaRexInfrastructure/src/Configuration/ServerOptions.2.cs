namespace CyvaRex.Infrastructure.Configuration;

/// <summary>
/// Configuração do servidor pessoal: tudo opcional com fallback local. Sem
/// <see cref="SignalingUrl"/> o uso é exclusivamente pela rede local.
/// </summary>
public sealed class ServerOptions
{
  /// <summary>
  /// Configuration path for binding; the colon separates nested sections.
  /// </summary>
  public const string SectionName = "CyvaRex:Server";

  /// <summary>URL do servidor de sinalização (wss://).</summary>
  public string? SignalingUrl { get; set; }

  /// <summary>Pinning opcional do certificado do servidor (SHA-256, hex).</summary>
  public string? CertificatePinSha256 { get; set; }

  /// <summary>Relays TURN opcionais.</summary>
  public string[] RelayServers { get; set; } = [];

  /// <summary>Exige TLS para servidor remoto. Desativar apenas em laboratório local.</summary>
  public bool RequireTls { get; set; } = true;

  /// <summary>True quando um servidor pessoal está provisionado.</summary>
  public bool IsSignalingConfigured => !string.IsNullOrWhiteSpace(SignalingUrl);
}
