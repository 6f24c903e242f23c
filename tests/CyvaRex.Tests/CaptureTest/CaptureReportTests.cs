/*
 * Feeds fixed capture, display, encode and process statistics into CaptureReport and checks exact
 * text fragments. ToMarkdown builds a section with a header, a process line and a table per
 * monitor. It adds encoder rows only when encode statistics are given, and an error row only when
 * they carry an error. Summary builds four lines, adding an H.264 line with rate or error only
 * when encoding ran.
 */
using CyvaRex.Capture;
using CyvaRex.Capture.Diagnostics;
using CyvaRex.Capture.Encoding;
using CyvaRex.Client.CaptureTest;

namespace CyvaRex.Tests.CaptureTest;

public class CaptureReportTests
{
    /// <summary>
    /// The values are chosen so the expected text can be traced: 600 frames over 10 seconds show as
    /// 60.0 FPS, and the single recovery record, flagged simulated, shows as 120 ms ending at
    /// 1920×1080.
    /// </summary>
    private static readonly CaptureStatistics Capture = new(
        TimeSpan.FromSeconds(10), 600, 5, 2, 7, 60, new SampleSummary(600, 4, 8, 5), new SampleSummary(600, 1, 2, 1.5),
        new SampleSummary(600, 3, 10, 4.2), new SampleSummary(600, 2, 5, 2.5), 1, 500, 1920, 1080,
        [new RecoveryRecord(DateTimeOffset.UnixEpoch, "acesso perdido", 120, 1920, 1080, true)]);

    private static readonly DisplayStatistics Display = new(
        TimeSpan.FromSeconds(10), 590, 10, 59, new SampleSummary(590, 20, 30, 21), default, 0, new SampleSummary(590, 1, 2, 1.2));

    /// <summary>
    /// Memory is given in bytes: 200 MiB prints as 200.0 MB for the working set and 256 MiB as its
    /// peak.
    /// </summary>
    private static readonly ProcessResourceUsage Process = new(6.2, 50, 8, 200 * 1024 * 1024, 256 * 1024 * 1024, 150 * 1024 * 1024, 3 * 1024 * 1024);

    /// <summary>
    /// The average rate 3999.6 prints rounded as 4000 kbit/s, and the error argument decides
    /// whether an error row or error text appears.
    /// </summary>
    private static EncodeStatistics Encode(string? error) => new(
        error, "H264 Encoder MFT", 590, 580, 58, 2, 3999.6, new SampleSummary(580, 8000, 20000, 8600),
        new SampleSummary(580, 2, 4, 2.5), new SampleSummary(580, 6, 9, 6.5), 25);

    private static string Markdown(EncodeStatistics? encode) => CaptureReport.ToMarkdown(new CaptureMeasurement(
        new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero), TimeSpan.FromSeconds(10), "1 monitor(es)", [
            new CaptureWindowMeasurement(new CaptureMonitor(@"\\.\DISPLAY1", new PixelRect(0, 0, 1920, 1080), true, "Monitor 1"),
                "DXGI Desktop Duplication", "SmallWindow", Capture, Display, encode),
        ], Process, "BANCADA"));

    [Fact]
    public void Measurement_without_encoding_keeps_the_capture_table()
    {
        string markdown = Markdown(null);

        Assert.StartsWith("### Medição 2025-03-04 05:06:07 — 1 monitor(es)", markdown);
        Assert.Contains("CPU 6.2% da máquina (50% de um processador lógico, 8 lógicos); working set 200.0 MB (pico 256.0 MB)", markdown);
        Assert.Contains("**Monitor 1** — DXGI Desktop Duplication; gerador: SmallWindow", markdown);
        Assert.Contains("| Quadros capturados | 600 (60.0 FPS; 1 integrais; 5 só ponteiro; 2 esperas sem mudança) |", markdown);
        Assert.Contains("| Marcador desenhado → imagem atualizada na janela (ms) | sem marcador neste monitor |", markdown);
        Assert.Contains("| Recuperação (simulada) | 120 ms — acesso perdido → 1920×1080 |", markdown);
        // Without encode statistics no encoder row appears at all.
        Assert.DoesNotContain("Codificador", markdown);
    }

    [Fact]
    public void Measurement_with_encoding_adds_the_encoder_rows()
    {
        string markdown = Markdown(Encode("falhou"));

        Assert.Contains("| Codificador | H264 Encoder MFT |", markdown);
        Assert.Contains("| Erro de codificação | falhou |", markdown);
        Assert.Contains("| Quadros codificados | 580 de 590 entregues (58.0 FPS; 2 quadros-chave) |", markdown);
        Assert.Contains("| Taxa média | 4000 kbit/s |", markdown);
        Assert.DoesNotContain("Erro de codificação", Markdown(Encode(null)));
    }

    [Fact]
    public void Summary_shows_the_encoder_line_only_with_encoding()
    {
        string without = CaptureReport.Summary(Capture, Display, null, Process);
        string with = CaptureReport.Summary(Capture, Display, Encode(null), Process);

        // Line endings are normalized before comparing, so the check holds whatever newline
        // Summary emits.
        Assert.Equal(
            "Captura: 60 FPS · 1920×1080 · área alterada média 4.2%\n" +
            "Exibição: 59 FPS · apresentação→janela p50 20.0 ms / p95 30.0 ms\n" +
            "Processo: CPU 6.2% da máquina (50% de 1 lógico) · memória 200.0 MB · thread de captura 5.0% de 1 lógico\n" +
            "Recuperações: 1 · última 120 ms (simulada)",
            without.ReplaceLineEndings("\n"));
        // The conversion and encoding times shown are the p50 values of their sample summaries, 2
        // and 6 ms.
        Assert.Contains("H.264: 58 FPS · 4000 kbit/s · conversão p50 2.0 ms · codificação p50 6.0 ms", with);
        Assert.Contains("H.264: erro — falhou", CaptureReport.Summary(Capture, Display, Encode("falhou"), Process));
    }
}
