using System.Diagnostics;
using System.Windows;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Update;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CyvaRex.Client.Services;

/// <summary>
/// Procura versão nova (ao abrir, em segundo plano, e quando o usuário pede), pergunta antes de
/// instalar e, aceita, baixa o instalador conferido, abre-o e encerra o app. Nunca durante um acesso.
/// </summary>
public sealed class UpdateCoordinator(
    UpdateService updates,
    IOptions<UpdateOptions> options,
    ILogger<UpdateCoordinator> logger)
{
    /// <summary>Verdadeiro enquanto há acesso em andamento: a atualização espera.</summary>
    public Func<bool>? IsBusy { get; set; }

    /// <summary>Silenciosa: só fala se houver versão nova.</summary>
    public async Task CheckInBackgroundAsync()
    {
        if (!options.Value.IsConfigured || IsBusy?.Invoke() == true)
        {
            return;
        }

        try
        {
            if (await updates.CheckAsync().ConfigureAwait(true) is { } manifest)
            {
                await OfferAsync(manifest).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            logger.LogWarning("Verificação de atualização falhou: {Reason}", ex.Message);
        }
    }

    /// <summary>Pedida pelo usuário: responde sempre, inclusive "já está na versão mais recente".</summary>
    public async Task CheckInteractiveAsync()
    {
        if (!options.Value.IsConfigured)
        {
            Say("A verificação de atualizações está desativada neste computador.");
            return;
        }
        if (IsBusy?.Invoke() == true)
        {
            Say("Há um acesso remoto em andamento. Verifique as atualizações depois que ele terminar.");
            return;
        }

        try
        {
            if (await updates.CheckAsync().ConfigureAwait(true) is { } manifest)
            {
                await OfferAsync(manifest).ConfigureAwait(true);
            }
            else
            {
                Say($"O ÁgilDesk já está na versão mais recente ({DiagnosticsService.AppVersion}).");
            }
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            logger.LogWarning("Verificação de atualização falhou: {Reason}", ex.Message);
            Say("Não foi possível verificar atualizações agora. Tente de novo mais tarde.");
        }
    }

    private async Task OfferAsync(UpdateManifest manifest)
    {
        if (MessageBox.Show(
                $"A versão {manifest.Version} do ÁgilDesk está disponível (esta é a {DiagnosticsService.AppVersion})."
                + "\n\nInstalar agora? O ÁgilDesk será fechado durante a instalação.",
                "ÁgilDesk",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Um acesso pode ter começado enquanto a pergunta estava aberta.
        if (IsBusy?.Invoke() == true)
        {
            Say("Há um acesso remoto em andamento. A atualização fica para depois.");
            return;
        }

        var installer = Path.Combine(Path.GetTempPath(), $"CyvaRex-Setup-{manifest.Version}.exe");
        await updates.DownloadAsync(manifest, installer).ConfigureAwait(true);
        logger.LogInformation("Instalando a versão {Version}", manifest.Version);
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        App.ExitForUpdate();
    }

    /// <summary>Rede, manifesto ilegível ou de assinatura errada, disco, instalador recusado no UAC.</summary>
    private static bool IsFailure(Exception ex) =>
        ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException
            or System.Text.Json.JsonException or System.ComponentModel.Win32Exception;

    private static void Say(string text) =>
        MessageBox.Show(text, "ÁgilDesk", MessageBoxButton.OK, MessageBoxImage.Information);
}
