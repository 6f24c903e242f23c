namespace CyvaRex.Client.Sessions;

/// <summary>Um degrau nomeado da lista de qualidade; o número fica como dica.</summary>
public sealed record QualityOption(string Name, int Kbps)
{
    /// <summary>
    /// A list bound without a template displays only the Name.
    /// </summary>
    public override string ToString() => Name;
}
