namespace CyvaRex.Capture;

/// <summary>Estado de uma <see cref="CaptureSession"/>.</summary>
public enum CaptureSessionState
{
    Starting,
    Running,
    Recovering,
    Failed,
    Stopped,
}

/// <summary>Resultado de uma espera por quadro no <see cref="DesktopDuplicationCapturer"/>.</summary>
public enum AcquireOutcome
{
    /// <summary>Imagem nova copiada no buffer.</summary>
    Frame,

    /// <summary>Só o ponteiro mudou.</summary>
    CursorOnly,

    /// <summary>Nada mudou no intervalo.</summary>
    Timeout,

    /// <summary>A duplicação foi invalidada e precisa ser recriada.</summary>
    Lost,
}

/// <summary>Instantes (QPC) de um quadro: apresentação pelo Windows (0 se não houve) e obtenção.</summary>
public readonly record struct FrameTiming(long PresentQpc, long AcquiredQpc, int AccumulatedFrames);

/// <summary>Uma retomada da captura após perda de acesso.</summary>
public sealed record RecoveryRecord(DateTimeOffset At, string Reason, double DurationMs, int NewWidth, int NewHeight, bool Simulated);
