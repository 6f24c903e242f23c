namespace CyvaRex.Infrastructure.Diagnostics;

/// <summary>
/// Sanitização do relatório de diagnóstico: substitui o caminho do
/// perfil do usuário, o nome do usuário e o nome da máquina antes do relatório
/// ser exibido ou salvo.
/// </summary>
public static class ReportSanitizer
{
    /// <summary>Sanitiza o texto do relatório.</summary>
    public static string Sanitize(string text)
    {
        // Null is rejected; empty text comes back empty.
        ArgumentNullException.ThrowIfNull(text);
        var result = text;

        // Caminho do perfil do usuário → %USERPROFILE% (antes do tratamento
        // de nome para que o caminho inteiro seja coberto primeiro).
        var profile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile))
        {
            // Ignoring case matches the path even when a check wrote it with different casing.
            result = result.Replace(profile, "%USERPROFILE%", System.StringComparison.OrdinalIgnoreCase);
        }

        // Nome do usuário (tokens curtos são ignorados para evitar falsos positivos).
        result = ReplaceToken(result, System.Environment.UserName, "<usuário>");

        // Nome da máquina.
        result = ReplaceToken(result, System.Environment.MachineName, "<computador>");

        return result;
    }

    private static string ReplaceToken(string text, string token, string replacement)
    {
        // The length check also skips an empty token, which Replace would reject with an
        // exception.
        return token.Length >= 3
            ? text.Replace(token, replacement, System.StringComparison.OrdinalIgnoreCase)
            : text;
    }
}
