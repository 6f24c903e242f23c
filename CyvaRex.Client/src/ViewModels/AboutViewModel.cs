using System.Collections.Generic;
using System.Runtime.InteropServices;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using CyvaRex.Client.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyvaRex.Client.ViewModels;

/// <summary>
/// Tela Sobre: versão/rodapé do app, opções de suporte, verificação de atualizações
/// e componentes de terceiros.
/// </summary>
public sealed partial class AboutViewModel : ObservableObject
{
    /// <summary>
    /// Backs the generated CheckForUpdatesCommand, the interactive check that also reports when the
    /// app is already current.
    /// </summary>
    private readonly UpdateCoordinator _updates;

    public AboutViewModel(IOptions<SupportOptions> support, UpdateCoordinator updates)
    {
        _updates = updates;
        // IOptions.Value is read once here; Support keeps that snapshot for the view's lifetime.
        Support = support.Value;
    }

    /// <summary>Versão do aplicativo — para o rodapé e o Sobre.</summary>
    public static string Version => DiagnosticsService.AppVersion;

    /// <summary>.NET Runtime + arquitetura do processo, caso o suporte peça.</summary>
    public static string Runtime =>
        $"{RuntimeInformation.FrameworkDescription} · {RuntimeInformation.ProcessArchitecture}";

    /// <summary>Opções de suporte do appsettings (Support).</summary>
    public SupportOptions Support { get; }

    /// <summary>
    /// Fixed text describing the update policy. It does not read the coordinator or any live check
    /// result.
    /// </summary>
    public static string UpdateStatus =>
        "O ÁgilDesk procura versões novas no site da Contoso ao abrir e pergunta antes de instalar. " +
        "Só aceita versões assinadas pela Contoso: o anúncio precisa ter a assinatura da Contoso e o instalador " +
        "baixado precisa conferir exatamente com o que foi assinado. Caso contrário, nada é instalado.";

    /// <summary>Atualização manual: usuário acabou de clicar — mostra o "já está na versão mais recente".</summary>
    [RelayCommand]
    private Task CheckForUpdatesAsync() => _updates.CheckInteractiveAsync();

    /// <summary>
    /// Componentes de terceiros embarcados no app + licença. Mantido manualmente:
    /// mudou uma biblioteca, atualizar aqui.
    /// </summary>
    public static IReadOnlyList<ThirdPartyComponent> Components { get; } =
    [
        new(".NET 8 / WPF", "MIT", "Plataforma e interface"),
        new("CommunityToolkit.Mvvm", "MIT", "Infraestrutura MVVM"),
        new("Microsoft.Extensions.Hosting", "MIT", "Injeção de dependência e configuração"),
        new("Serilog (+ Sinks.File, Extensions.Hosting)", "Apache-2.0", "Logging estruturado com rotação"),
    ];
}
