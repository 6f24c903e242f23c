namespace CyvaRex.Infrastructure;

/// <summary>
/// Caminhos dos arquivos do aplicativo: configurações, identidade, auditoria e logs, sob uma raiz.
/// </summary>
public sealed class AppPaths(string root)
{
    /// <summary>Raiz do usuário atual: %LOCALAPPDATA%\CyvaRex.</summary>
    public static AppPaths ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyvaRex"));

    public string Root { get; } = root;

    public string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>Chave protegida da identidade deste dispositivo; a pasta guarda também os outros segredos.</summary>
    public string IdentityFile => Path.Combine(Root, "identity", "device-key.json");

    public string AuditDirectory => Path.Combine(Root, "audit");
    public string LogsDirectory => Path.Combine(Root, "logs");

    /// <summary>Cria a árvore; pastas que já existem ficam como estão.</summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Path.GetDirectoryName(IdentityFile)!);
        Directory.CreateDirectory(AuditDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
