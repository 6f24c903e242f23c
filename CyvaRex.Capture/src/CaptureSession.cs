/*
 * Runs one monitor's desktop duplication on a dedicated background thread. The thread keeps the
 * duplicator alive, copies frames into FrameBuffer, and records timing and area samples. When the
 * duplicator cannot be created or is lost, the thread disposes it and recreates it, waiting with a
 * growing backoff. The thread and callers on other threads share state in two ways: counters,
 * samples and recovery records are guarded by one lock, and the state, status message and loss
 * request live in volatile fields. Start must be called once before any frames arrive, and Dispose
 * cancels the loop and waits briefly for it to end.
 */
using System.Diagnostics;
using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Capture;

/// <summary>
/// Uma sessão de captura por monitor: thread própria que mantém a duplicação viva, recupera de perdas,
/// publica Quadros no <see cref="FrameBuffer"/> e registra métricas reais (sem suavização).
/// </summary>
public sealed class CaptureSession : IDisposable
{
    /// <summary>Tempo máximo de espera por um quadro quando a tela está parada (não indica erro).</summary>
    private const int AcquireTimeoutMs = 100;

    /// <summary>
    /// Guards the counters, sample sets, rate meter, recovery list and _statsStart. The capture
    /// thread writes them, and GetStatistics and ResetStatistics read or clear them from other
    /// threads.
    /// </summary>
    private readonly object _statsSync = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly SampleSet _presentToCopied = new(20000), _acquireToCopied = new(20000), _changedArea = new(20000), _rects = new(20000);
    private readonly RateMeter _fps = new(TimeSpan.FromSeconds(1));
    private readonly List<RecoveryRecord> _recoveries = [];

    private long _statsStart;
    /// <summary>
    /// _accumulated sums the AccumulatedFrames metadata of each delivered frame, so it can exceed
    /// _frames when several presents were merged.
    /// </summary>
    private long _frames, _cursorOnly, _timeouts, _accumulated, _fullFrames;
    /// <summary>
    /// _cpuNow is refreshed by the capture thread after every loop pass without the lock.
    /// ResetStatistics copies it into _cpuAtStart so reported CPU time restarts from that point.
    /// </summary>
    private long _cpuAtStart, _cpuNow;
    /// <summary>
    /// Set from any thread and consumed once by the capture loop, which clears it before simulating
    /// the loss.
    /// </summary>
    private volatile bool _simulateLoss;

    private volatile CaptureSessionState _state = CaptureSessionState.Starting;
    private volatile string _statusMessage = "Iniciando captura…";

    /// <summary>Buffer de Quadros desta captura.</summary>
    public DesktopFrameBuffer FrameBuffer { get; } = new();

    /// <summary>Identificação do backend em uso.</summary>
    public string Backend { get; private set; } = "DXGI Desktop Duplication";

    /// <summary>Prepara a captura do <paramref name="monitor"/> em uma thread dedicada; <see cref="Start"/> a inicia.</summary>
    public CaptureSession(CaptureMonitor monitor)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        Monitor = monitor;
        // The thread is only created here and does not run until Start. Being a background thread,
        // it will not keep the process alive on exit.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Captura " + monitor.DeviceName,
            Priority = ThreadPriority.AboveNormal,
        };
    }

    /// <summary>Monitor capturado.</summary>
    public CaptureMonitor Monitor { get; }

    public CaptureSessionState State => _state;

    /// <summary>Chamado na thread de captura antes de criar (ou recriar) a duplicação, por exemplo para trocar de desktop.</summary>
    public Action? BeforeDuplication { get; init; }

    public string StatusMessage => _statusMessage;

    /// <summary>Disparado quando o estado muda (em thread de captura — marshale para UI).</summary>
    public event EventHandler? StateChanged;

    /// <summary>Inicia a medição e a thread de captura.</summary>
    public void Start()
    {
        lock (_statsSync)
        {
            // Stamped before the thread starts so Elapsed covers the whole run. A second Start
            // call throws from Thread.Start.
            _statsStart = Stopwatch.GetTimestamp();
        }
        _thread.Start();
    }

    /// <summary>Dispara o teste automatizado de retomada: fecha a duplicação como se o Windows a tivesse invalidado.</summary>
    public void SimulateAccessLost() => _simulateLoss = true;

    /// <summary>Zera apenas as métricas (o Quadro em tela é mantido).</summary>
    public void ResetStatistics()
    {
        lock (_statsSync)
        {
            _presentToCopied.Clear();
            _acquireToCopied.Clear();
            _changedArea.Clear();
            _rects.Clear();
            _fps.Clear();
            // Recovery records are not cleared here, so GetStatistics still lists them after a
            // reset.
            _frames = _cursorOnly = _timeouts = _accumulated = _fullFrames = 0;
            _statsStart = Stopwatch.GetTimestamp();
            _cpuAtStart = _cpuNow;
        }
    }

    /// <summary>Consistent snapshot of the current metrics.</summary>
    public CaptureStatistics GetStatistics()
    {
        lock (_statsSync)
        {
            var now = Stopwatch.GetTimestamp();
            // Everything is read under one lock so the counters and summaries match. The recovery
            // list is copied into a new collection, so later recoveries do not appear in an
            // earlier snapshot.
            return new CaptureStatistics(
                Stopwatch.GetElapsedTime(_statsStart, now),
                _frames,
                _cursorOnly,
                _timeouts,
                _accumulated,
                _fps.RatePerSecond(now),
                _presentToCopied.Summarize(),
                _acquireToCopied.Summarize(),
                _changedArea.Summarize(),
                _rects.Summarize(),
                _fullFrames,
                (_cpuNow - _cpuAtStart) / 10000.0,
                FrameBuffer.Width,
                FrameBuffer.Height,
                [.. _recoveries]);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancelling also wakes a backoff wait early, because that wait blocks on the token's wait
        // handle.
        _stop.Cancel();
        if (_thread.IsAlive && !_thread.Join(TimeSpan.FromSeconds(2)))
        {
            Trace.TraceWarning("Captura de {0} não terminou em 2 s", Monitor.DeviceName);
        }
        _stop.Dispose();
    }

    private void Run()
    {
        // A lostAt value of 0 means no loss is pending. Otherwise it holds the first loss
        // timestamp, and recovery duration is measured from it.
        DesktopDuplicationCapturer? capturer = null;
        long lostAt = 0;
        string? lostReason = null;
        bool lostSimulated = false;
        int backoff = 50;

        DesktopDuplicationCapturer.TryEnablePerMonitorDpiAwarenessForThread();

        try
        {
            while (!_stop.IsCancellationRequested)
            {
                if (capturer is null)
                {
                    try
                    {
                        // Invoked before every creation attempt, including each retry after a
                        // loss.
                        BeforeDuplication?.Invoke();
                        capturer = new DesktopDuplicationCapturer(Monitor.DeviceName);
                        capturer.Initialize();
                        // Resized on every recreation because the mode or resolution may have
                        // changed while access was lost.
                        FrameBuffer.Resize(capturer.Width, capturer.Height);
                        Backend = capturer.UsesDuplicateOutput1
                            ? "DXGI Desktop Duplication (IDXGIOutput5.DuplicateOutput1)"
                            : "DXGI Desktop Duplication (IDXGIOutput1.DuplicateOutput)";
                        // Resets the retry delay so a later loss starts again at 50 ms.
                        backoff = 50;
                        SetState(CaptureSessionState.Running,
                            capturer.RotationDegrees == 0
                                ? FormattableString.Invariant($"Capturando {capturer.Width}×{capturer.Height} em {capturer.AdapterName}")
                                : FormattableString.Invariant($"Capturando {capturer.Width}×{capturer.Height} — monitor girado {capturer.RotationDegrees}°: imagem exibida sem correção de rotação (limitação da prova de conceito)"));
                    }
                    catch (CaptureUnavailableException ex)
                    {
                        capturer?.Dispose();
                        capturer = null;
                        // A non-transient error is fatal only on the first start. Once a loss is
                        // pending, every error is retried.
                        if (!ex.IsTransient && lostAt == 0)
                        {
                            SetState(CaptureSessionState.Failed, ex.Message);
                            return;
                        }
                        // Keeps the first loss time across repeated failures, so the recorded
                        // duration includes every retry.
                        lostAt = lostAt == 0 ? Stopwatch.GetTimestamp() : lostAt;
                        lostReason ??= ex.Message;
                        SetState(CaptureSessionState.Recovering, ex.Message);
                        _stop.Token.WaitHandle.WaitOne(backoff);
                        // The delay doubles up to a ceiling: 50, 100, 200, 400, then 500 ms for
                        // every later attempt.
                        backoff = Math.Min(backoff * 2, 500);
                        continue;
                    }
                }

                // Teste de retomada: descarta a duplicação como o Windows faria.
                if (_simulateLoss)
                {
                    _simulateLoss = false;
                    // The capturer is non-null here, because the creation branch above either
                    // assigns it or continues the loop.
                    capturer.Dispose();
                    capturer = null;
                    lostAt = Stopwatch.GetTimestamp();
                    lostReason = "Perda de acesso simulada (teste)";
                    lostSimulated = true;
                    SetState(CaptureSessionState.Recovering, lostReason);
                    continue;
                }

                // On success, TryAcquire copies pixels into FrameBuffer itself and fills info with
                // timing and region data.
                var outcome = capturer.TryAcquire(AcquireTimeoutMs, FrameBuffer, out var info);
                var now = Stopwatch.GetTimestamp();

                switch (outcome)
                {
                    case AcquireOutcome.Frame:
                        FrameBuffer.UpdateCursor(capturer.Cursor);
                        // A recovery is recorded only on the first real frame after a loss.
                        // Cursor-only updates and timeouts leave it pending.
                        if (lostAt != 0)
                        {
                            RecordRecovery(lostAt, now, lostReason ?? "Duplicação perdida", lostSimulated);
                            lostAt = 0;
                            lostReason = null;
                            lostSimulated = false;
                        }
                        RecordFrame(info, now);
                        break;

                    case AcquireOutcome.CursorOnly:
                        FrameBuffer.UpdateCursor(capturer.Cursor);
                        lock (_statsSync) { _cursorOnly++; }
                        break;

                    case AcquireOutcome.Timeout:
                        lock (_statsSync) { _timeouts++; }
                        break;

                    case AcquireOutcome.Lost:
                        // The capturer is dropped, and the next pass enters the creation branch to
                        // rebuild it with the same backoff logic.
                        lostAt = now;
                        lostReason = FormattableString.Invariant($"Duplicação invalidada pelo Windows (0x{capturer.LastLostResult:X8})");
                        lostSimulated = false;
                        capturer.Dispose();
                        capturer = null;
                        SetState(CaptureSessionState.Recovering, lostReason);
                        break;
                }

                _cpuNow = Qpc.CurrentThreadCpuTime();
            }

            // Reached only when the loop exits through cancellation.
            SetState(CaptureSessionState.Stopped, "Captura encerrada.");
        }
        catch (Exception ex)
        {
            // Any exception other than CaptureUnavailableException during creation ends the
            // session as Failed, with no retry.
            SetState(CaptureSessionState.Failed, "Erro inesperado na captura: " + ex.Message);
            Trace.TraceError("Captura de {0} falhou: {1}", Monitor.DeviceName, ex);
        }
        finally
        {
            capturer?.Dispose();
        }
    }

    private void RecordFrame(in AcquiredFrameInfo info, long now)
    {
        // Computed outside the lock. The zero check below avoids dividing by zero before the
        // buffer has a size.
        var fullArea = (double)FrameBuffer.Width * FrameBuffer.Height;
        lock (_statsSync)
        {
            _frames++;
            _accumulated += info.Timing.AccumulatedFrames;
            if (info.FullFrame) { _fullFrames++; }
            _fps.Mark(now);

            // Read after the copy has finished, so both latencies end at completion of the CPU
            // copy.
            var copiedAt = Stopwatch.GetTimestamp();
            _presentToCopied.Add(Qpc.ToMilliseconds(copiedAt - info.Timing.PresentQpc));
            _acquireToCopied.Add(Qpc.ToMilliseconds(copiedAt - info.Timing.AcquiredQpc));
            // Example: a changed area of 207360 on a 1920×1080 buffer (2073600) records 10%.
            _changedArea.Add(fullArea > 0 ? info.ChangedArea / fullArea * 100.0 : 0);
            _rects.Add(info.DirtyRectCount + info.MoveRectCount);
        }
    }

    private void RecordRecovery(long lostAt, long now, string reason, bool simulated)
    {
        // Wall-clock time stamps when the recovery happened. Its duration comes from the QPC
        // difference, for example 150 ms between loss and first frame.
        var record = new RecoveryRecord(DateTimeOffset.Now, reason, Qpc.ToMilliseconds(now - lostAt),
            FrameBuffer.Width, FrameBuffer.Height, simulated);
        lock (_statsSync) { _recoveries.Add(record); }
        SetState(CaptureSessionState.Running,
            FormattableString.Invariant($"Captura retomada em {record.DurationMs:0} ms ({record.NewWidth}×{record.NewHeight})"));
    }

    private void SetState(CaptureSessionState state, string message)
    {
        // Fields are always updated, but StateChanged fires only when the state or message text
        // differs. Repeated Recovering calls with the same message therefore raise no event.
        var changed = state != _state || !string.Equals(message, _statusMessage, StringComparison.Ordinal);
        _state = state;
        _statusMessage = message;
        if (changed) { StateChanged?.Invoke(this, EventArgs.Empty); }
    }
}
