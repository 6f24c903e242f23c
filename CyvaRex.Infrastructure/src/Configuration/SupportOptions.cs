namespace CyvaRex.Infrastructure.Configuration;

/// <summary>Dados institucionais de suporte exibidos no botão "Suporte" (site, e-mail e telefone configuráveis).</summary>
public sealed class SupportOptions
{
    /// <summary>
    /// Configuration path from which these options are bound.
    /// </summary>
    public const string SectionName = "CyvaRex:Support";

    /// <summary>
    /// DisplayName does not affect IsConfigured; only Url, Email or Phone count.
    /// </summary>
    public string? DisplayName { get; set; }
    public string? Url { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }

    /// <summary>Há pelo menos um canal de contato preenchido.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Url)
        || !string.IsNullOrWhiteSpace(Email)
        || !string.IsNullOrWhiteSpace(Phone);
}
