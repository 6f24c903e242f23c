using System.Runtime.InteropServices;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Options;

namespace CyvaRex.Client.ViewModels;

/// <summary>Tela "Sobre": versão, componentes e suporte. A verificação de atualização ainda é um
/// stub (assinatura digital exigida antes de habilitar — ver ROADMAP.md).</summary>
public sealed class AboutViewModel : ObservableObject
{
    /// <summary>
    /// IOptions gives one value for the app's lifetime, so later edits to the support settings are
    /// not shown here.
    /// </summary>
    public AboutViewModel(IOptions<SupportOptions> support)
    {
        Support = support.Value;
    }

    public static string Version => DiagnosticsService.AppVersion;

    /// <summary>
    /// ProcessArchitecture reports the running process, not the OS, so a 32-bit process on a 64-bit
    /// machine shows X86.
    /// </summary>
    public static string Runtime =>
        $"{RuntimeInformation.FrameworkDescription} · {RuntimeInformation.ProcessArchitecture}";

    public SupportOptions Support { get; }

    public static string UpdateStatus =>
        "A verificação de atualizações ainda não está disponível. O mecanismo previsto aceita somente " +
        "pacotes assinados digitalmente pela Nortech e verificados antes da instalação (ver ROADMAP.md).";

    /// <summary>
    /// Built once and shared by every instance; it is not read from loaded assemblies, so update it
    /// when packages change.
    /// </summary>
    public static IReadOnlyList<ThirdPartyComponent> Components { get; } =
    [
        new(".NET 8 / WPF", "MIT", "Plataforma e interface"),
        new("CommunityToolkit.Mvvm", "MIT", "Infraestrutura MVVM"),
        new("Microsoft.Extensions.Hosting", "MIT", "Injeção de dependência e configuração"),
        new("Serilog (+ Sinks.File, Extensions.Hosting)", "Apache-2.0", "Logging estruturado com rotação"),
    ];
}
