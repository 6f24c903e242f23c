namespace CyvaRex.Client.ViewModels;

/// <summary>Componente de terceiros exibido com sua licença e finalidade.</summary>
public sealed record ThirdPartyComponent(string Name, string License, string Purpose);
