namespace CyvaRex.Client.ViewModels;

/// <summary>
/// Item da aba "Acessados": um computador já acessado pelo operador.
/// </summary>
public sealed record AccessedComputerItem(
    string HostId,
    string Display,
    string Name,
    string LastAccessText,
    int Count,
    string ModeText)
{
    public bool HasName => !string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// Singular only for exactly one; zero reads "0 acessos".
    /// </summary>
    public string CountText => Count == 1 ? "1 acesso" : $"{Count} acessos";
}
