/*
 * Turns one capture measurement, or a live set of statistics, into text using the invariant
 * culture. ToMarkdown writes a heading, a process line, then one metric table per monitor in the
 * order of m.Windows, adding encoder rows and one row per recovery when present. Summary builds a
 * few status lines from current capture, display, encoder and process figures. Both share the Mb
 * helper for byte counts.
 */
using System.Globalization;
using System.Text;
using CyvaRex.Capture;
using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Client.CaptureTest;

/// <summary>
/// Renderiza uma medição como tabelas Markdown, para o resultado da bancada colar direto na
/// narrativa. Só monta texto, não interpreta: os números ficam como o campo mediu, com
/// o resumo completo de cada métrica. O codificador, quando disponível, vem na
/// mesma tabela por monitor, porque os números se referem ao mesmo beat.
/// </summary>
public static class CaptureReport
{
    /// <summary>
    /// Every number and date goes through this culture, so decimals use a point and the output does
    /// not change with the locale of the bench machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Markdown completo de uma medição: metadados + processo + um bloco por monitor.</summary>
    public static string ToMarkdown(CaptureMeasurement m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var sb = new StringBuilder();
        // Passing Inv to AppendLine formats the date and the numbers below with the invariant
        // culture, not with the current thread's culture.
        sb.AppendLine(Inv, $"### Medição {m.At:yyyy-MM-dd HH:mm:ss} — {m.Configuration}");
        sb.AppendLine();
        sb.AppendLine(Inv, $"- Máquina: {m.Machine}");
        sb.AppendLine(Inv, $"- Duração medida: {m.Duration.TotalSeconds:0.0} s (após aquecimento)");
        // Each Mb call in this line and the next goes through the same invariant formatting.
        sb.AppendLine(Inv, $"- Processo ÁgilDesk inteiro (captura + exibição WPF + codificação): CPU {m.Process.CpuPercentOfMachine:0.0}% da máquina ({m.Process.CpuPercentOfCore:0}% de um processador lógico, {m.Process.LogicalProcessors} lógicos); " +
                           $"working set {Mb(m.Process.WorkingSetBytes)} (pico {Mb(m.Process.PeakWorkingSetBytes)}); privada {Mb(m.Process.PrivateBytes)}; heap gerenciado {Mb(m.Process.ManagedHeapBytes)}");
        sb.AppendLine();
        // A blank line after each table separates it from the next monitor's heading so the
        // Markdown tables do not run together.
        foreach (var w in m.Windows)
        {
            var c = w.Capture;
            var d = w.Display;
            sb.AppendLine(Inv, $"**{w.Monitor.DisplayName}** — {w.Backend}; gerador: {w.Generator}");
            sb.AppendLine();
            sb.AppendLine("| Métrica | Valor |");
            sb.AppendLine("|---|---|");
            sb.AppendLine(Inv, $"| Quadros capturados | {c.Frames} ({c.AverageFps:0.0} FPS; {c.FullFrames} integrais; {c.CursorOnlyUpdates} só ponteiro; {c.Timeouts} esperas sem mudança) |");
            sb.AppendLine(Inv, $"| Apresentações acumuladas pelo Windows | {c.AccumulatedPresents} |");
            sb.AppendLine(Inv, $"| Quadros exibidos na janela de teste | {d.FramesShown} ({d.AverageFps:0.0} FPS; {d.FramesSkipped} agregados por chegarem entre dois quadros do WPF) |");
            sb.AppendLine(Inv, $"| Área alterada por quadro (%) | {c.ChangedAreaPercent} |");
            sb.AppendLine(Inv, $"| Retângulos por quadro (dirty + move) | {c.RectsPerFrame} |");
            sb.AppendLine(Inv, $"| Apresentação → cópia na memória (ms) | {c.PresentToCopiedMs} |");
            sb.AppendLine(Inv, $"| Aquisição → cópia na memória (ms) | {c.AcquireToCopiedMs} |");
            sb.AppendLine(Inv, $"| Apresentação → imagem atualizada na janela (ms) | {d.PresentToShownMs} |");
            // A monitor with no marker samples gets explanatory text in place of an empty summary.
            // The failure count is appended only when it is above zero.
            sb.AppendLine(Inv, $"| Marcador desenhado → imagem atualizada na janela (ms) | {(d.MarkerToShownMs.Count > 0 ? d.MarkerToShownMs.ToString() : "sem marcador neste monitor")}" +
                               $"{(d.MarkerReadFailures > 0 ? $" ({d.MarkerReadFailures} leituras inválidas descartadas)" : string.Empty)} |");
            sb.AppendLine(Inv, $"| Cópia para o WriteableBitmap (ms) | {d.UploadMs} |");
            sb.AppendLine(Inv, $"| CPU da thread de captura | {c.CaptureThreadCpuPercentOfCore:0.0}% de um processador lógico |");
            // Encoder rows appear only when this window has encode statistics. The pattern binds
            // them to e for the rows below.
            if (w.Encode is { } e)
            {
                sb.AppendLine(Inv, $"| Codificador | {e.Encoder} |");
                // When an error is set, its row comes before the counters, which are still
                // printed.
                if (e.Error is not null) sb.AppendLine(Inv, $"| Erro de codificação | {e.Error} |");
                sb.AppendLine(Inv, $"| Quadros codificados | {e.FramesOut} de {e.FramesIn} entregues ({e.Fps:0.0} FPS; {e.KeyFrames} quadros-chave) |");
                sb.AppendLine(Inv, $"| Taxa média | {e.BitrateKbps:0} kbit/s |");
                sb.AppendLine(Inv, $"| Bytes por quadro | {e.FrameBytes} |");
                sb.AppendLine(Inv, $"| Conversão BGRA→NV12 (ms) | {e.ConvertMs} |");
                sb.AppendLine(Inv, $"| Entrega → saída do codificador (ms) | {e.EncodeMs} |");
                sb.AppendLine(Inv, $"| CPU da thread de codificação | {e.EncoderThreadCpuPercentOfCore:0.0}% de um processador lógico |");
            }
            // Adds one row per recovery, in list order. An empty list adds none.
            foreach (var r in c.Recoveries)
            {
                sb.AppendLine(Inv, $"| Recuperação {(r.Simulated ? "(simulada)" : "(real)")} | {r.DurationMs:0} ms — {r.Reason} → {r.NewWidth}×{r.NewHeight} |");
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>Resumo curto, em poucas linhas, para o ponto de status da janela.</summary>
    public static string Summary(CaptureStatistics c, DisplayStatistics d, Capture.Encoding.EncodeStatistics? e, ProcessResourceUsage p)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(d);
        var sb = new StringBuilder();
        sb.AppendLine(Inv, $"Captura: {c.CurrentFps:0} FPS · {c.Width}×{c.Height} · área alterada média {c.ChangedAreaPercent.Mean:0.0}%");
        sb.AppendLine(Inv, $"Exibição: {d.CurrentFps:0} FPS · apresentação→janela p50 {d.PresentToShownMs.P50:0.0} ms / p95 {d.PresentToShownMs.P95:0.0} ms");
        // The marker line is left out entirely when there are no samples, instead of printing an
        // empty percentile.
        if (d.MarkerToShownMs.Count > 0)
            sb.AppendLine(Inv, $"Marcador→janela: p50 {d.MarkerToShownMs.P50:0.0} ms / p95 {d.MarkerToShownMs.P95:0.0} ms");
        // An encoder error replaces the whole metrics line. The metrics branch uses string.Create
        // with Inv because the conditional yields a plain string that the AppendLine call no
        // longer formats.
        if (e is not null)
            sb.AppendLine(e.Error is not null
                ? $"H.264: erro — {e.Error}"
                : string.Create(Inv, $"H.264: {e.Fps:0} FPS · {e.BitrateKbps:0} kbit/s · conversão p50 {e.ConvertMs.P50:0.0} ms · codificação p50 {e.EncodeMs.P50:0.0} ms"));
        sb.AppendLine(Inv, $"Processo: CPU {p.CpuPercentOfMachine:0.0}% da máquina ({p.CpuPercentOfCore:0}% de 1 lógico) · memória {Mb(p.WorkingSetBytes)}" +
                           $" · thread de captura {c.CaptureThreadCpuPercentOfCore:0.0}% de 1 lógico");
        if (c.Recoveries.Count > 0)
        {
            // Only the most recent recovery is described, next to the total count.
            var r = c.Recoveries[^1];
            sb.AppendLine(Inv, $"Recuperações: {c.Recoveries.Count} · última {r.DurationMs:0} ms{(r.Simulated ? " (simulada)" : string.Empty)}");
        }
        // TrimEnd drops the newline left by the last AppendLine, so the status text ends on its
        // last line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Converts bytes to binary megabytes with one decimal place. For example, 1572864 bytes / 1024
    /// / 1024 = 1.5, which prints as "1.5 MB".
    /// </summary>
    private static string Mb(long bytes) => string.Create(Inv, $"{bytes / 1024.0 / 1024.0:0.0} MB");
}
