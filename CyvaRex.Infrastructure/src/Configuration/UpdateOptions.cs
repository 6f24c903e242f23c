namespace CyvaRex.Infrastructure.Configuration;

/// <summary>Verificação de atualização por manifesto publicado.</summary>
public sealed class UpdateOptions
{
    public const string SectionName = "CyvaRex:Update";

    /// <summary>Endereço do manifesto JSON. Vazio desativa a verificação.</summary>
    public string ManifestUrl { get; set; } = "https://updates.example/app/latest.json";

    /// <summary>
    /// Has no effect while IsConfigured is false.
    /// </summary>
    public bool CheckOnStartup { get; set; } = true;

    /// <summary>O agente instala/atualiza o serviço persistente em background.</summary>
    public bool ServiceAutoInstall { get; set; } = true;

    /// <summary>De quantas em quantas horas o agente em execução busca uma versão nova em background.</summary>
    public int ServiceCheckIntervalHours { get; set; } = 6;

    /// <summary>Com o app do usuário fechado, quantos dias o agente espera antes de atualizar a máquina.</summary>
    public int ServiceUserGraceDays { get; set; } = 3;

    /// <summary>
    /// The default URL is non-empty, so checking stays on unless configuration sets a blank or
    /// whitespace value.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ManifestUrl);
}
