using System.Diagnostics;
using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Capture.Encoding;

/// <summary>Quadro codificado com o instante (QPC) da captura que o originou e as dimensões.</summary>
public sealed record EncodedVideo(EncodedFrame Frame, long CaptureQpc, int Width, int Height);

/// <summary>Métricas do pipeline de codificação; <paramref name="Error"/> é a última falha, que o parou.</summary>
public sealed record EncodeStatistics(
    string? Error,
    string Encoder,
    long FramesIn,
    long FramesOut,
    double Fps,
    long KeyFrames,
    double BitrateKbps,
    SampleSummary FrameBytes,
    SampleSummary ConvertMs,
    SampleSummary EncodeMs,
    double EncoderThreadCpuPercentOfCore);

/// <summary>
/// Thread própria que lê o <see cref="DesktopFrameBuffer"/> da captura no ritmo pedido, converte para
/// NV12 só as regiões que mudaram, codifica em H.264 e publica os quadros e as mudanças do ponteiro.
/// Um quadro-chave ou uma taxa de bits pedidos recriam o codificador, que sempre começa por um
/// quadro-chave.
/// </summary>
public sealed class H264EncodePipeline : IDisposable
{
    private readonly IFrameReader _reader;
    private readonly H264EncoderInfo _info;
    private readonly int _frameRate;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _statsSync = new();
    private readonly SampleSet _frameBytes = new(20000), _convertMs = new(20000), _encodeMs = new(20000);
    private MediaFoundationH264Encoder? _encoder;
    private byte[] _nv12 = [];
    private int _width, _height;
    private CursorState _cursor;
    /// <summary>The NV12 frame holds changes that were not encoded yet.</summary>
    private bool _pending;
    private long _captureQpc;
    private long _lastSampleTime;
    private volatile int _bitrateKbps;
    private volatile bool _restart;
    private volatile bool _keyFrame;
    private long _start, _framesIn, _framesOut, _keyFrames, _bytes, _cpu;
    private string? _error;

    public H264EncodePipeline(DesktopFrameBuffer source, H264EncoderInfo encoder, int frameRate, int bitrateKbps)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRate);
        _info = encoder;
        _frameRate = frameRate;
        _bitrateKbps = bitrateKbps;
        _reader = source.CreateReader();
        _thread = new Thread(Run) { IsBackground = true, Name = "Codificação H.264" };
    }

    /// <summary>Consultado antes de cada codificação: false adia e as mudanças se acumulam. Null: sempre codifica.</summary>
    public Func<bool>? CanEncode { get; init; }

    /// <summary>Quadro codificado, na thread do pipeline.</summary>
    public event Action<EncodedVideo>? FrameEncoded;

    /// <summary>O ponteiro mudou (posição, visibilidade ou forma), na thread do pipeline.</summary>
    public event Action<CursorState>? CursorChanged;

    public void Start()
    {
        lock (_statsSync)
        {
            _start = Stopwatch.GetTimestamp();
        }
        _thread.Start();
    }

    public void RequestKeyFrame()
    {
        _keyFrame = true;
        _restart = true;
    }

    public void SetBitrate(int kbps)
    {
        _bitrateKbps = kbps;
        _restart = true;
    }

    public EncodeStatistics GetStatistics()
    {
        lock (_statsSync)
        {
            double seconds = _start == 0 ? 0 : Stopwatch.GetElapsedTime(_start).TotalSeconds;
            return new EncodeStatistics(_error, _info.Name, _framesIn, _framesOut,
                seconds > 0 ? _framesOut / seconds : 0,
                _keyFrames,
                seconds > 0 ? _bytes * 8 / 1000.0 / seconds : 0,
                _frameBytes.Summarize(), _convertMs.Summarize(), _encodeMs.Summarize(),
                // CPU time is in 100 ns units: 10,000 per millisecond.
                seconds > 0 ? _cpu / 10000.0 / (seconds * 1000) * 100 : 0);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        if ((_thread.ThreadState & System.Threading.ThreadState.Unstarted) != 0)
        {
            _reader.Dispose();
        }
        else if (!_thread.Join(TimeSpan.FromSeconds(2)))
        {
            Trace.TraceWarning("Codificação H.264 com {0} não terminou em 2 s", _info.Name);
        }
    }

    private void Run()
    {
        long interval = Stopwatch.Frequency / _frameRate;
        long next = Stopwatch.GetTimestamp();
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                Read();
                if ((_pending || _keyFrame) && _width > 0 && _height > 0 && (CanEncode?.Invoke() ?? true))
                {
                    EncodeCurrent();
                }
                var cpu = Qpc.CurrentThreadCpuTime();
                lock (_statsSync)
                {
                    _cpu = cpu;
                }

                // Paced at the frame rate; when behind, the next frame starts at once without
                // trying to catch up.
                next += interval;
                long now = Stopwatch.GetTimestamp();
                if (next < now)
                {
                    next = now;
                }
                _stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds((double)(next - now) / Stopwatch.Frequency));
            }
        }
        catch (Exception ex)
        {
            lock (_statsSync)
            {
                _error = ex.Message;
            }
            Trace.TraceError("Codificação H.264 com {0} falhou: {1}", _info.Name, ex);
        }
        finally
        {
            _encoder?.Dispose();
            _reader.Dispose();
        }
    }

    private void Read()
    {
        CursorState? cursorChanged = null;
        _reader.TryRead((in FrameSnapshot frame) =>
        {
            // NV12 needs even sizes, so an odd last column or row is left out.
            int width = frame.Width & ~1, height = frame.Height & ~1;
            if (width != _width || height != _height)
            {
                _width = width;
                _height = height;
                _nv12 = new byte[Nv12Converter.BufferSize(width, height)];
                _restart = true;
            }
            if (frame.ChangedRects.Count > 0 && width > 0 && height > 0)
            {
                long started = Stopwatch.GetTimestamp();
                foreach (var rect in frame.ChangedRects)
                {
                    Nv12Converter.Convert(frame.Pixels, frame.Stride, _nv12, width, height, rect);
                }
                double ms = Qpc.ToMilliseconds(Stopwatch.GetTimestamp() - started);
                lock (_statsSync)
                {
                    _convertMs.Add(ms);
                }
                _pending = true;
                _captureQpc = frame.Timing.AcquiredQpc;
            }
            if (frame.Cursor != _cursor)
            {
                _cursor = frame.Cursor;
                cursorChanged = frame.Cursor;
            }
        });
        // Raised after the read so the capture is not held up by the handler.
        if (cursorChanged is { } cursor)
        {
            CursorChanged?.Invoke(cursor);
        }
    }

    private void EncodeCurrent()
    {
        // Cleared before the encoder is recreated, so a request that arrives meanwhile is kept for
        // the next frame.
        bool restart = _restart;
        _restart = false;
        _keyFrame = false;
        if (restart || _encoder is null)
        {
            _encoder?.Dispose();
            _encoder = null;
            _encoder = MediaFoundationH264Encoder.Create(_info, new H264EncoderSettings(_width, _height, _frameRate, _bitrateKbps));
        }

        // A key frame of an unchanged screen shows the screen as it is now. The sample time is the
        // capture instant in 100 ns units, kept strictly increasing for the encoder.
        long captureQpc = _pending ? _captureQpc : Stopwatch.GetTimestamp();
        _pending = false;
        long sampleTime = Math.Max((long)(captureQpc * (10_000_000.0 / Stopwatch.Frequency)), _lastSampleTime + 1);
        _lastSampleTime = sampleTime;

        var outputs = new List<EncodedFrame>(_encoder.Encode(_nv12, sampleTime));
        // An asynchronous hardware encoder delivers a few milliseconds after the input; waiting up
        // to half a frame interval sends the frame now rather than one interval later.
        outputs.AddRange(_encoder.CollectPending(TimeSpan.FromSeconds(0.5 / _frameRate)));
        lock (_statsSync)
        {
            _framesIn++;
        }
        foreach (var output in outputs)
        {
            lock (_statsSync)
            {
                _framesOut++;
                _keyFrames += output.IsKeyFrame ? 1 : 0;
                _bytes += output.Data.Length;
                _frameBytes.Add(output.Data.Length);
                if (!double.IsNaN(output.EncodeMs))
                {
                    _encodeMs.Add(output.EncodeMs);
                }
            }
            // The sample time carries the capture instant (see above) back in 100 ns units.
            long outputCaptureQpc = (long)(output.SampleTime * (Stopwatch.Frequency / 10_000_000.0));
            FrameEncoded?.Invoke(new EncodedVideo(output, outputCaptureQpc, _width, _height));
        }
    }
}
