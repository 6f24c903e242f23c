namespace CyvaRex.Infrastructure.Configuration;

/// <summary>
/// Canal de ajuda exibido na interface (Privacidade e Segurança) quando
/// configurado. Valores em branco mantêm o painel de suporte oculto — a
/// ausência de canal institucional não pode parecer falta de implementação.
/// </summary>
public sealed class SupportOptions
{
  /// <summary>
  /// Configuration path for binding. DisplayName alone does not make IsConfigured true, so a team
  /// name with no contact channel keeps the panel hidden.
  /// </summary>
  public const string SectionName = "CyvaRex:Support";

  /// <summary>Nome da equipe de TI exibido na interface.</summary>
  public string? DisplayName { get; set; }

  /// <summary>Página do canal de suporte, aberta pelo link-padrão do sistema.</summary>
  public string? Url { get; set; }

  /// <summary>E-mail de contato da TI.</summary>
  public string? Email { get; set; }

  /// <summary>Telefone/ramal de contato da TI.</summary>
  public string? Phone { get; set; }

  /// <summary>True quando há ao menos um canal configurado para exibir.</summary>
  public bool IsConfigured =>
    !string.IsNullOrWhiteSpace(Url) ||
    !string.IsNullOrWhiteSpace(Email) ||
    !string.IsNullOrWhiteSpace(Phone);
}
