using System.Text;

namespace CyvaRex.Infrastructure.Diagnostics;

/// <summary>
/// Relatório legível de diagnóstico, preservando o status de
/// cada item. O texto passa pelo <see cref="ReportSanitizer"/>, que substitui o
/// caminho do perfil, o nome do usuário e o nome da máquina.
/// </summary>
public sealed record DiagnosticsReport(
    DateTimeOffset GeneratedAt,
    string AppVersion,
    IReadOnlyList<DiagnosticCheck> Checks)
{
    /// <summary>Rótulo legível de um status de diagnóstico.</summary>
    public static string StatusLabel(DiagnosticStatus status) => status switch
    {
        DiagnosticStatus.Ok => "OK",
        DiagnosticStatus.Info => "INFO",
        DiagnosticStatus.Warning => "ALERTA",
        DiagnosticStatus.Error => "ERRO",
        DiagnosticStatus.NotConfigured => "NÃO CONFIGURADO",
        DiagnosticStatus.NotImplemented => "NÃO IMPLEMENTADO",
        _ => status.ToString()
    };

    /// <summary>Texto do relatório (cabeçalho + checagens por categoria), sanitizado.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("ÁgilDesk — Relatório de diagnóstico");
        // Invariant formatting keeps digits and separators independent of the current culture; zzz
        // writes the offset as, for example, -03:00.
        sb.AppendLine(System.FormattableString.Invariant($"Gerado em: {GeneratedAt:yyyy-MM-dd HH:mm:ss zzz}"));
        sb.AppendLine(System.FormattableString.Invariant($"Versão: {AppVersion}"));
        sb.AppendLine("Este relatório não contém senhas, chaves privadas, tokens nem conteúdo do usuário.");
        // GroupBy keeps categories in order of first appearance and keeps checks in their original
        // order within each group; nothing is sorted.
        foreach (var group in Checks.GroupBy(c => c.Category))
        {
            sb.AppendLine();
            sb.AppendLine(System.FormattableString.Invariant($"## {group.Key}"));
            foreach (var check in group)
            {
                sb.AppendLine(System.FormattableString.Invariant(
                    $"[{StatusLabel(check.Status)}] {check.Name}: {check.Detail}"));
            }
        }

        // Sanitization runs over the whole text, so names inside check details are replaced too.
        return ReportSanitizer.Sanitize(sb.ToString());
    }
}
