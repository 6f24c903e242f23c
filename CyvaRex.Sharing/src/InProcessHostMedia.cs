using System.Diagnostics;
using CyvaRex.Capture;
using EncodedFrame = CyvaRex.Capture.Encode.EncodedFrame;
using CyvaRex.Capture.Encoding;
using CyvaRex.Core.Permissions;
using CyvaRex.Sharing.Desktop;
using CyvaRex.Sharing.Input;
using CyvaRex.Transport;
using Microsoft.Extensions.Logging;

namespace CyvaRex.Sharing;

/// <summary>
/// Mídia do host no próprio processo: captura o monitor pelo DXGI, codifica em H.264 pelo
/// Media Foundation (hardware, com recuo para software se falhar) e injeta as entradas pelo
/// SendInput. O app a usa diretamente; no modo de serviço, o auxiliar a usa na sessão do usuário.
/// </summary>
public sealed class InProcessHostMedia : IHostMedia
{
    private readonly object _gate = new();
    private readonly ILogger _logger;
    private readonly RemoteInputController _input;
    private readonly bool _allowTouch;
    private readonly bool _followInputDesktop;
    private readonly Timer _inputBlockTimer;
    private CaptureSession? _capture;
    private H264EncodePipeline? _pipeline;
    private Timer? _watchdog;
    private int _lastShapeSent = -1;
    private bool _usingHardware;
    private int _monitorIndex;
    private int _bitrateKbps;
    private Func<bool> _canEncode = () => true;
    private RemoteInputBlock _inputBlock;
    private volatile bool _disposed;

    public InProcessHostMedia(SessionPermissionSet permissions, ILogger logger, bool allowTouch, bool followInputDesktop)
    {
        _logger = logger;
        _allowTouch = allowTouch;
        _followInputDesktop = followInputDesktop;
        _input = new RemoteInputController(new WindowsInputInjector(), permissions);
        _inputBlockTimer = new Timer(_ => CheckInputBlock(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public event Action<EncodedFrame>? FrameEncoded;
    public event Action<CursorUpdateMessage>? CursorChanged;
    public event Action<int>? InputBlockChanged;
    public event Action<string>? Failed;

    public string EncoderName { get; private set; } = string.Empty;
    public string StatusMessage => _capture?.StatusMessage ?? string.Empty;
    public PixelRect CaptureBounds { get; private set; }

    public IReadOnlyList<RemoteMonitorInfo> GetMonitors() => MonitorEnumerator.GetMonitors()
        .Select((m, i) => new RemoteMonitorInfo(i, m.DeviceName, m.Bounds.Width, m.Bounds.Height, m.IsPrimary))
        .ToList();

    public void StartCapture(int monitorIndex, int bitrateKbps, Func<bool> canEncode)
    {
        _monitorIndex = monitorIndex;
        _bitrateKbps = bitrateKbps;
        _canEncode = canEncode;
        StartCapture(forceSoftware: false);
    }

    private void StartCapture(bool forceSoftware)
    {
        lock (_gate)
        {
            // Once the session has ended (Dispose), neither a start nor the fallback restarts capture.
            if (_disposed)
            {
                return;
            }

            var monitor = MonitorEnumerator.GetMonitors()[_monitorIndex];
            var encoders = H264EncoderCatalog.GetEncoders();

            // Hardware encoder first, skipping the DX12-based ones; software otherwise.
            var encoder = forceSoftware
                ? null
                : encoders.FirstOrDefault(e => e.IsHardware && !e.Name.Contains("DX12", StringComparison.OrdinalIgnoreCase));
            encoder ??= encoders.FirstOrDefault(e => !e.IsHardware)
                        ?? throw new NotSupportedException("Nenhum codificador H.264 disponível neste Windows.");
            _usingHardware = encoder.IsHardware;
            EncoderName = encoder.Name;

            // Following the input desktop, the capture thread also moves to it (UAC, lock screen)
            // before each duplication, where the duplication of another desktop is refused.
            _capture = new CaptureSession(monitor)
            {
                BeforeDuplication = _followInputDesktop ? () => InputDesktop.SwitchCurrentThread() : null,
            };
            _pipeline = new H264EncodePipeline(_capture.FrameBuffer, encoder, 30, _bitrateKbps)
            {
                CanEncode = _canEncode,
            };
            // Resetting to -1 makes the first cursor update after a (re)start always include the
            // shape.
            _lastShapeSent = -1;
            _pipeline.FrameEncoded += OnFrameEncoded;
            _pipeline.CursorChanged += OnCursorChanged;
            _capture.Start();
            _pipeline.Start();

            // Watchdog: detects an encoder failure and falls back to software.
            _watchdog = new Timer(_ => CheckEncoder(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            CaptureBounds = monitor.Bounds;
            _input.Activate(monitor.Bounds);
            _logger.LogInformation("Capturando {Monitor} com {Encoder}", monitor.DeviceName, encoder.Name);
        }
    }

    public int StopCapture()
    {
        lock (_gate)
        {
            var stopping = Stopwatch.GetTimestamp();
            // The watchdog is stopped first so no further encoder check starts while the pipeline
            // is being torn down.
            _watchdog?.Dispose();
            _watchdog = null;
            // Keys and buttons still held by the viewer are released so none stay pressed on the
            // host.
            var droppedInput = _input.Deactivate();

            _capture?.Dispose();
            _capture = null;
            if (_pipeline is not null)
            {
                // Handlers are detached before disposal so late frames or cursor events from this
                // pipeline do not reach the session.
                _pipeline.FrameEncoded -= OnFrameEncoded;
                _pipeline.CursorChanged -= OnCursorChanged;
                _pipeline.Dispose();
                _pipeline = null;
                _logger.LogInformation("Captura e codificação paradas em {Ms:0} ms",
                    Stopwatch.GetElapsedTime(stopping).TotalMilliseconds);
            }

            return droppedInput;
        }
    }

    public void SetBitrate(int kbps)
    {
        _bitrateKbps = kbps;
        _pipeline?.SetBitrate(kbps);
    }

    public void RequestKeyFrame() => _pipeline?.RequestKeyFrame();

    public void Apply(MouseInputMessage mouse)
    {
        if (PrepareInput())
        {
            _input.Apply(mouse);
        }
    }

    public void Apply(KeyInputMessage key)
    {
        if (PrepareInput())
        {
            _input.Apply(key);
        }
    }

    public int ReleaseAll() => _input.ReleaseAll();

    public bool Perform(RemoteSpecialAction action) =>
        action == RemoteSpecialAction.LockWorkstation && PrepareInput() && LockWorkStation();

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        _inputBlockTimer.Dispose();
        StopCapture();
    }

    /// <summary>Input goes to the desktop that receives it now (UAC, lock screen) when following it.</summary>
    private bool PrepareInput()
    {
        if (_followInputDesktop)
        {
            InputDesktop.SwitchCurrentThread();
        }

        return _allowTouch;
    }

    private void CheckInputBlock()
    {
        var block = InputBlockProbe.Probe();
        // Following the input desktop reaches the secure desktop, so it no longer blocks input.
        if (_followInputDesktop && block == RemoteInputBlock.SecureDesktop)
        {
            block = RemoteInputBlock.None;
        }

        if (block != _inputBlock)
        {
            _inputBlock = block;
            InputBlockChanged?.Invoke((int)block);
        }
    }

    private void OnFrameEncoded(EncodedVideo video)
    {
        // This converts QPC ticks to microseconds. For example, a frequency of 10,000,000 and
        // 25,000,000 ticks gives 2,500,000 µs.
        var captureMicros = (long)(video.CaptureQpc * (1_000_000.0 / Stopwatch.Frequency));
        FrameEncoded?.Invoke(new EncodedFrame(captureMicros, video.Width, video.Height, video.Frame.IsKeyFrame, video.Frame.Data));
    }

    private void OnCursorChanged(CursorState cursor)
    {
        CursorShapeData? shapeData = null;
        var shape = cursor.Shape;
        // Pixel data is attached only when the shape version changes. Other updates carry just
        // position, visibility and version.
        if (shape is not null && cursor.ShapeVersion != _lastShapeSent)
        {
            // Copia o formato do cursor antes de enviar.
            shapeData = new CursorShapeData((int)shape.Type, shape.Width, shape.Height, shape.Pitch,
                shape.HotSpotX, shape.HotSpotY, shape.Data.ToArray());
            _lastShapeSent = cursor.ShapeVersion;
        }

        CursorChanged?.Invoke(new CursorUpdateMessage(cursor.Visible, cursor.X, cursor.Y, cursor.ShapeVersion, shapeData));
    }

    private void CheckEncoder()
    {
        var error = _pipeline?.GetStatistics().Error;
        if (error is null || _disposed)
        {
            return;
        }

        _logger.LogWarning("Codificador {Encoder} falhou ({Error})", EncoderName, error);
        // This is read before stopping so the fallback decision uses the encoder that actually
        // failed. A software encoder failure is reported instead of retrying.
        var wasHardware = _usingHardware;
        StopCapture();
        // The monitor list may have changed since capture started, so the stored index is checked
        // again before reuse.
        if (wasHardware && _monitorIndex < MonitorEnumerator.GetMonitors().Count)
        {
            StartCapture(forceSoftware: true);
        }
        else
        {
            Failed?.Invoke($"{EncoderName}: {error}");
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();
}
