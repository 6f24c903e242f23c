namespace CyvaRex.Capture;

/// <summary>Métricas instrumentadas de uma sessão de captura.</summary>
/// <param name="Elapsed">Tempo decorrido desde o início da medição.</param>
/// <param name="Frames">Frames entregues.</param>
/// <param name="CursorOnlyUpdates">Quadros que eram apenas mudança do ponteiro (metadados).</param>
/// <param name="Timeouts">Intervalos de espera sem nenhuma atividade na tela (normal em desktop parado).</param>
/// <param name="AccumulatedPresents">Mudanças agregadas em quadros conforme os metadados do DXGI.</param>
/// <param name="CurrentFps">Taxa instantânea.</param>
/// <param name="PresentToCopiedMs">Tempo da VBlank da composição até a cópia na CPU.</param>
/// <param name="AcquireToCopiedMs">Tempo desde a obtenção até a cópia terminar.</param>
/// <param name="ChangedAreaPercent">Área atualizada no quadro, como % da tela.</param>
/// <param name="RectsPerFrame">Regiões (sujas + movidas) informadas pelo Windows por quadro.</param>
/// <param name="FullFrames">Quadros completos recopiados (primeiro quadro, mudança de modo, reacesso etc.).</param>
/// <param name="CaptureThreadCpuMs">Tempo de CPU consumido pela thread de captura.</param>
/// <param name="Width">Largura atual do Quadro.</param>
/// <param name="Height">Altura atual do Quadro.</param>
/// <param name="Recoveries">Tempos medidos de retomada após perda de acesso.</param>
public sealed record CaptureStatistics(
    TimeSpan Elapsed,
    long Frames,
    long CursorOnlyUpdates,
    long Timeouts,
    long AccumulatedPresents,
    double CurrentFps,
    Diagnostics.SampleSummary PresentToCopiedMs,
    Diagnostics.SampleSummary AcquireToCopiedMs,
    Diagnostics.SampleSummary ChangedAreaPercent,
    Diagnostics.SampleSummary RectsPerFrame,
    long FullFrames,
    double CaptureThreadCpuMs,
    int Width,
    int Height,
    IReadOnlyList<RecoveryRecord> Recoveries)
{
    /// <summary>Taxa média de quadros reais no período.</summary>
    public double AverageFps => Elapsed.TotalSeconds > 0 ? Frames / Elapsed.TotalSeconds : 0;

    /// <summary>CPU da thread de captura como fração de um núcleo.</summary>
    public double CaptureThreadCpuPercentOfCore =>
        Elapsed.TotalMilliseconds > 0 ? CaptureThreadCpuMs / Elapsed.TotalMilliseconds * 100 : 0;
}
