using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using CyvaRex.Agent.Native;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Infrastructure.Diagnostics;
using CyvaRex.Infrastructure.Update;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CyvaRex.Agent;

/// <summary>
/// Estado de uma atualização anunciada, gravado à parte do código e do
/// <c>settings.json</c>, por uma razão: a contagem do tempo de espera
/// sobrevive a um reinício do serviço e vive num ficheiro trocado de uma vez,
/// para nunca ser lido pela metade.
/// </summary>
/// <param name="Version">A versão anunciada.</param>
/// <param name="FirstSeen">Quando esta versão apareceu pela primeira vez.</param>
/// <param name="RelaunchClient">
/// Depois de a versão nova subir, o serviço reabre o app na sessão da consola.
/// </param>
public sealed record AgentUpdateState(string Version, DateTimeOffset FirstSeen, bool RelaunchClient = false);

/// <summary>
/// Mantém a máquina na versão anunciada. Nasce depois de a sessão assistida
/// morrer em silêncio: atualização feita pelo app instalado depende de haver
/// alguém com a interface aberta e da cópia por utilizador em cada conta.
/// </summary>
public sealed partial class AgentUpdater(
    UpdateService updates,
    IOptions<UpdateOptions> options,
    AgentPaths paths,
    AgentCoordinator coordinator,
    UserPipeServer users,
    TimeProvider time,
    ILogger<AgentUpdater> logger) : BackgroundService
{
    /// <summary>Espera antes da primeira consulta depois de subir: a rede costuma estar a estabilizar nesse instante.</summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// O que uma atualização anunciada faz com este estado. Com o agent ocupado
    /// espera; sem ninguém ligado instala já. Com sessão aberta espera até o
    /// tempo combinado passar, e aí instala e relança o app.
    /// </summary>
    internal static AgentUpdateDecision Decide(bool busy, int usersConnected, DateTimeOffset firstSeen, DateTimeOffset now, TimeSpan userGrace) =>
        (busy, usersConnected) switch
        {
            (true, _) => AgentUpdateDecision.WaitBusy,
            (false, 0) => AgentUpdateDecision.Install,
            _ when now - firstSeen < userGrace => AgentUpdateDecision.WaitForUser,
            _ => AgentUpdateDecision.InstallAndRelaunch,
        };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This runs before the auto-install check, so an update already applied is still closed
        // out when service updates are switched off.
        RelaunchClientAfterUpdate();

        var settings = options.Value;
        if (!settings.ServiceAutoInstall || !settings.IsConfigured)
        {
            logger.LogInformation("Atualização pelo serviço desligada");
            return;
        }

        try
        {
            // Stopping the service during either delay throws OperationCanceledException, which is
            // caught below.
            await Task.Delay(FirstCheckDelay, time, stoppingToken).ConfigureAwait(false);

            // Out-of-range settings are pulled into range. For example, 0 becomes 1 hour and 500
            // becomes 168 hours, which is one week.
            var interval = TimeSpan.FromHours(Math.Clamp(settings.ServiceCheckIntervalHours, 1, 168));
            while (!stoppingToken.IsCancellationRequested)
            {
                // The check comes before the wait, so the first check happens ten minutes after
                // start and the next one a full interval later.
                await CheckOnceAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(interval, time, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // O serviço está a parar.
        }
    }

    /// <summary>
    /// Uma consulta: com versão nova anunciada, guarda quando ela apareceu, decide pelo
    /// <see cref="Decide"/> e, se é para instalar, baixa o instalador conferido e o corre em silêncio.
    /// </summary>
    private async Task CheckOnceAsync(CancellationToken cancellationToken)
    {
        try
        {
            var manifest = await updates.CheckAsync(cancellationToken).ConfigureAwait(false);
            if (manifest is null)
                return;

            var now = time.GetUtcNow();
            var state = LoadState();
            // A versão nova começa a contar o tempo de espera a partir de agora.
            if (state is null || UpdateService.CompareVersions(state.Version, manifest.Version) != 0)
            {
                state = new AgentUpdateState(manifest.Version, now);
                SaveState(state);
            }

            var decision = Decide(coordinator.IsBusy, users.ConnectedCount, state.FirstSeen, now,
                TimeSpan.FromDays(options.Value.ServiceUserGraceDays));
            logger.LogInformation("Versão {Version} anunciada: {Decision}", manifest.Version, decision);
            if (decision is AgentUpdateDecision.WaitBusy or AgentUpdateDecision.WaitForUser)
                return;

            SaveState(state with { RelaunchClient = decision == AgentUpdateDecision.InstallAndRelaunch });
            ClearOldInstallers();
            var installer = Path.Combine(paths.UpdatesDirectory, $"CyvaRex-Setup-{manifest.Version}.exe");
            await updates.DownloadAsync(manifest, installer, cancellationToken).ConfigureAwait(false);
            // O instalador para e substitui este serviço; a conclusão fica para o próximo arranque.
            Process.Start(new ProcessStartInfo(installer, "/VERYSILENT /NORESTART") { UseShellExecute = false })?.Dispose();
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Rede, manifesto, assinatura, disco ou instalador: tenta de novo na próxima consulta.
            logger.LogWarning("Atualização pelo serviço falhou: {Reason}", exception.Message);
        }
    }

    /// <summary>
    /// Depois de uma atualização aplicada, apaga o estado e, se foi pedido,
    /// reabre o app na sessão da consola a partir da pasta do serviço.
    /// </summary>
    private void RelaunchClientAfterUpdate()
    {
        var state = LoadState();
        // If the running version is older than the recorded one, the update has not landed yet.
        // The state stays and is checked again on the next start.
        if (state is null || UpdateService.CompareVersions(DiagnosticsService.AppVersion, state.Version) < 0)
            return;

        // A versão gravada já corre: a atualização acabou e o estado cai.
        TryDelete(paths.UpdateStateFile);

        logger.LogInformation("Atualização pelo serviço concluída: {Version}", DiagnosticsService.AppVersion);

        if (!state.RelaunchClient)
            return;

        // With no console session or no logged-on user, nothing is reopened. The state is already
        // gone, so there is no later retry.
        var session = SessionProcess.ActiveConsoleSession();
        if (session is null || !SessionProcess.HasLoggedOnUser(session.Value))
            return;

        try
        {
            // The app is started from the service's own folder, the copy the update just replaced.
            var exe = Path.Combine(AppContext.BaseDirectory, "CyvaRex.exe");
            SessionProcess.Start(session.Value, HelperToken.User, exe, "--background");
            logger.LogInformation("ÁgilDesk reaberto na sessão {Session} depois da atualização", session.Value);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            logger.LogWarning(exception, "Não foi possível reabrir o ÁgilDesk do usuário depois da atualização");
        }
    }

    private AgentUpdateState? LoadState()
    {
        try
        {
            return File.Exists(paths.UpdateStateFile)
                ? JsonSerializer.Deserialize<AgentUpdateState>(File.ReadAllText(paths.UpdateStateFile), Json)
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // Ilegível (ficheiro truncado, corrompido por antivírus, ou um
            // .tmp aberto no instante do ler) não pode derrubar o serviço.
            // Sem estado, a atualização segue e recomeça o tempo de espera daqui.
            logger.LogWarning("Estado da atualização ilegível ({Reason}); recomeça a contagem", exception.GetType().Name);
            // The caller reads null the same way as a missing file, meaning no update is recorded.
            return null;
        }
    }

    private void SaveState(AgentUpdateState state)
    {
        // The folder is created again here in case it was removed since start.
        Directory.CreateDirectory(paths.UpdatesDirectory);
        // The state is written to a side file and moved over the real one, so LoadState reads
        // either the old state or the new one, whole.
        var tmp = paths.UpdateStateFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
        File.Move(tmp, paths.UpdateStateFile, overwrite: true);
    }

    private void ClearOldInstallers()
    {
        // Only setup files matching the name pattern are removed. state.json and anything else in
        // the folder stay.
        foreach (var old in Directory.EnumerateFiles(paths.UpdatesDirectory, "CyvaRex-Setup-*.exe"))
            TryDelete(old);
    }

    private static void TryDelete(string path)
    {
        // O antivírus ou o próprio instalador podem estar a segurar o arquivo:
        // deixar para a próxima limpeza em vez de cair num erro não tratado.
        try { File.Delete(path); }
        catch (IOException)
        {
            // Deixa o arquivo para a próxima limpeza.
        }
    }
}

/// <summary>O que o <see cref="AgentUpdater"/> faz com uma versão anunciada.</summary>
public enum AgentUpdateDecision
{
    WaitBusy,
    Install,
    WaitForUser,
    InstallAndRelaunch,
}
