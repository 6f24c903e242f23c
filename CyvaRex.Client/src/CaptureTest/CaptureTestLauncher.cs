using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using CyvaRex.Capture;
using CyvaRex.Capture.Encoding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Client.CaptureTest;

/// <summary>
/// Abre o teste local de captura pela página de diagnóstico (<see cref="Open"/>) e roda o
/// benchmark de <c>--teste-captura</c> (<see cref="RunBenchmarkAsync"/>).
/// </summary>
public sealed class CaptureTestLauncher
{
    /// <summary>Pixels por bloco do marcador externo (<c>--marcador</c>).</summary>
    private const int MarkerBlockSize = 8;

    private readonly IServiceProvider _services;
    private readonly ILogger<CaptureTestLauncher> _logger;

    public CaptureTestLauncher(IServiceProvider services, ILogger<CaptureTestLauncher> logger)
    {
        _services = services;
        _logger = logger;
    }

    public void Open() => new CaptureTestWindow(_services.GetRequiredService<CaptureTestViewModel>()).Show();

    /// <summary>
    /// Gerador, captura, aquecimento e medição; grava o Markdown em <c>--saida</c> e, com
    /// <c>--sair</c>, encerra o aplicativo mesmo após uma falha. Roda na thread da interface.
    /// </summary>
    public async Task RunBenchmarkAsync(CaptureBenchmarkOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _logger.LogInformation("Teste de captura: {Configuration}", options.Describe());
        MotionGeneratorWindow? generator = null;
        CaptureTestWindow? window = null;
        try
        {
            // Os números de monitor da linha de comando começam em 1, na ordem da enumeração.
            var all = MonitorEnumerator.GetMonitors();
            if (options.Generator is { } area)
            {
                generator = new MotionGeneratorWindow(area);
                generator.Show();
                generator.MoveTo(all[options.WindowsMonitor - 1]);
            }

            CaptureTestViewModel? test = null;
            if (!options.GeneratorOnly)
            {
                test = _services.GetRequiredService<CaptureTestViewModel>();
                window = new CaptureTestWindow(test);
                window.Show();
                // Sem --monitores, captura o monitor principal.
                test.StartCapture(
                    options.Monitors.Count > 0 ? options.Monitors.Select(n => all[n - 1]).ToList() : all.Where(m => m.IsPrimary).ToList(),
                    SelectEncoder(options.Encoder));
                if (options.ExternalMarker is { } marker)
                {
                    foreach (var m in test.Monitors.Where(m => m.Session.Monitor == all[marker.Monitor - 1]))
                    {
                        m.Display.Marker = (marker.X, marker.Y, MarkerBlockSize);
                    }
                }
            }

            await Task.Delay(options.Warmup);
            test?.ResetStatistics();

            var clock = Stopwatch.StartNew();
            int losses = 0, switches = 0;
            while (clock.Elapsed < options.Duration)
            {
                await Task.Delay(100);
                if (test is not null && options.SimulateLoss && clock.Elapsed >= TimeSpan.FromSeconds(3 * (losses + 1)))
                {
                    losses++;
                    foreach (var m in test.Monitors)
                    {
                        m.Session.SimulateAccessLost();
                    }
                }
                // As trocas se espalham por igual na medição; a cada uma o gerador passa ao monitor seguinte.
                if (generator is not null && switches < options.MonitorSwitches &&
                    clock.Elapsed >= options.Duration * (switches + 1) / (options.MonitorSwitches + 1))
                {
                    switches++;
                    generator.MoveTo(all[(options.WindowsMonitor - 1 + switches) % all.Count]);
                }
            }

            if (test is not null)
            {
                var measurement = new CaptureMeasurement(
                    DateTimeOffset.Now,
                    clock.Elapsed,
                    options.Describe(),
                    test.Monitors.Select(m => new CaptureWindowMeasurement(
                        m.Session.Monitor,
                        m.Session.Backend,
                        options.ExternalMarker is { } x && m.Session.Monitor == all[x.Monitor - 1]
                            ? "externo (D3D11)"
                            : options.Generator?.ToString() ?? "nenhum",
                        m.Session.GetStatistics(),
                        m.Display.GetStatistics(),
                        m.Encoder?.GetStatistics())).ToList(),
                    test.GetProcessUsage(),
                    $"{Environment.MachineName} ({RuntimeInformation.OSDescription}, {Environment.ProcessorCount} processadores lógicos)");
                string markdown = CaptureReport.ToMarkdown(measurement);
                _logger.LogInformation("Resultado do teste de captura:{NewLine}{Report}", Environment.NewLine, markdown);
                if (options.OutputPath is { } path)
                {
                    await File.WriteAllTextAsync(path, markdown);
                }
            }
        }
        finally
        {
            // Fechar a janela encerra a captura (e registra o fim na auditoria).
            generator?.Close();
            window?.Close();
            if (options.ExitWhenDone)
            {
                App.RequestExit();
            }
        }
    }

    /// <summary>
    /// <c>nenhum</c>: sem codificador; <c>hardware</c> ou <c>software</c>: o primeiro desse tipo;
    /// outro valor: o primeiro cujo nome o contém.
    /// </summary>
    private static H264EncoderInfo? SelectEncoder(string value) => value == "nenhum"
        ? null
        : H264EncoderCatalog.GetEncoders().FirstOrDefault(e => value switch
        {
            "hardware" => e.IsHardware,
            "software" => !e.IsHardware,
            _ => e.Name.Contains(value, StringComparison.OrdinalIgnoreCase),
        }) ?? throw new NotSupportedException($"Codificador H.264 \"{value}\" não disponível neste Windows.");
}
