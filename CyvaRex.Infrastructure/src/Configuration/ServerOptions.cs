namespace CyvaRex.Infrastructure.Configuration;

public sealed class ServerOptions
{
    /// <summary>
    /// Configuration path from which these options are bound.
    /// </summary>
    public const string SectionName = "CyvaRex:Server";

    /// <summary>Vazio = sinalização não configurada.</summary>
    public string? SignalingUrl { get; set; }

    /// <summary>Hosts "ip:porta" dos servidores de retransmissão (TURN).</summary>
    public string[] RelayServers { get; set; } = [];

    /// <summary>SHA-256 (hex) do SPKI do certificado aceito dos servidores.</summary>
    public string? CertificatePinSha256 { get; set; }

    /// <summary>Exige TLS; independe do pin.</summary>
    public bool RequireTls { get; set; } = true;

    /// <summary>
    /// A URL made only of whitespace also counts as not configured.
    /// </summary>
    public bool IsSignalingConfigured => !string.IsNullOrWhiteSpace(SignalingUrl);
}
