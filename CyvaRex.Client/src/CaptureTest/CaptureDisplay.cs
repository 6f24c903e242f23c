/*
 * Copies each newly captured frame into a WPF WriteableBitmap, draws the cursor on top, and keeps
 * display-side statistics. Render reads the latest snapshot through a reader created in the
 * constructor. Inside the read callback it rebuilds the bitmap when the size changes, restores the
 * pixels the previous cursor covered, copies the changed rectangles and composes the cursor again.
 * Render, ResetStatistics and GetStatistics share the counters and sample sets. Only frames with
 * at least one changed rectangle add to the statistics.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyvaRex.Capture;
using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Client.CaptureTest;

/// <summary>表示側の統計値一式。</summary>
public sealed record DisplayStatistics(
    TimeSpan Elapsed,
    long FramesShown,
    long FramesSkipped,
    double CurrentFps,
    SampleSummary PresentToShownMs,
    SampleSummary MarkerToShownMs,
    long MarkerReadFailures,
    SampleSummary UploadMs)
{
    /// <summary>Elapsed 秒当たりの平均を返す。経過秒の平均 FPS。</summary>
    public double AverageFps => Elapsed.TotalSeconds > 0 ? FramesShown / Elapsed.TotalSeconds : 0;
}

/// <summary>
/// 取得フレームのダーティー矩形を <see cref="System.Windows.Media.Imaging.WriteableBitmap"/> へ描画し、
/// 合成カーソルを重ね、表示側の統計を取る。
/// </summary>
public sealed class CaptureDisplay : IDisposable
{
    private readonly IFrameReader _reader;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Pixels the last composed cursor overwrote in the back buffer. The next Render copies them
    /// back from the new frame so the old cursor leaves no trail.
    /// </summary>
    private PixelRect _cursorArea;
    private long _shown;
    private long _skipped;
    private long _markerFailures;
    private readonly SampleSet _presentToShown = new(20000);
    private readonly SampleSet _markerToShown = new(20000);
    private readonly SampleSet _upload = new(20000);
    private readonly RateMeter _fps = new(TimeSpan.FromSeconds(1));
    /// <summary>
    /// Start of the measurement window. GetStatistics turns it into Elapsed, so AverageFps is
    /// FramesShown divided by the seconds since construction or the last ResetStatistics.
    /// </summary>
    private long _start = Stopwatch.GetTimestamp();

    /// <summary>取得フレームの共有領域を指定してインスタンスを生成する。</summary>
    public CaptureDisplay(DesktopFrameBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _reader = source.CreateReader();
    }

    /// <summary>描画先のビットマップ。<see cref="Render"/> の前は null。生成されると <see cref="BitmapChanged"/> が上がる。</summary>
    public WriteableBitmap? Bitmap => _bitmap;

    /// <summary>
    /// 遅延マーカーの埋め込み位置（<see cref="LatencyMarker"/> 参照）。
    /// 設定されると、描画したフレームに埋め込まれた値を読み、埋め込みから表示までの遅延を
    /// <see cref="DisplayStatistics.MarkerToShownMs"/> へ積む。
    /// 読めなかったフレームの数は <see cref="DisplayStatistics.MarkerReadFailures"/> に載る。
    /// </summary>
    public (int X, int Y, int Bits)? Marker { get; set; }

    /// <summary>
    /// <see cref="Bitmap"/> のインスタンスが作り直されたときに上がる（初回生成と寸法変更）。
    /// </summary>
    public event EventHandler? BitmapChanged;

    /// <summary>
    /// 最新フレームをビットマップへ反映する。フレームを読めたときに真を返す。
    /// </summary>
    public bool Render()
    {
        bool updated = false;
        _reader.TryRead((in FrameSnapshot frame) =>
        {
            long renderStart = Stopwatch.GetTimestamp();
            // Bgr32 gives 4 bytes per pixel, which matches the byte offsets in CopyRect.
            if (_bitmap is null || frame.SizeChanged || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
            {
                // 寸法が変わったのでビットマップを作り直す。
                _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, palette: null);
                // A fresh bitmap holds no cursor, so there is nothing to restore on the next
                // frame.
                _cursorArea = default;
                BitmapChanged?.Invoke(this, EventArgs.Empty);
            }

            // ダーティー矩形だけをロック中に書き込む。
            WriteableBitmap bitmap = _bitmap;

            bitmap.Lock();
            long shownAt;
            try
            {
                Span<byte> backBuffer;
                unsafe
                {
                    // The span covers stride times height bytes of the locked back buffer. It is
                    // valid only until Unlock runs in the finally block.
                    backBuffer = new Span<byte>((void*)bitmap.BackBuffer, bitmap.BackBufferStride * frame.Height);
                }
                int backStride = bitmap.BackBufferStride;

                // 直前のフレームが置いたカーソルの描画領域を、現在のフレームで戻す。
                if (!_cursorArea.IsEmpty)
                {
                    // Restores from frame.Pixels, which holds the whole frame, so this works even
                    // when the area is outside the changed rectangles.
                    CopyRect(frame.Pixels, frame.Stride, backBuffer, backStride, _cursorArea);
                    AddDirty(bitmap, _cursorArea);
                }

                foreach (PixelRect rect in frame.ChangedRects)
                {
                    CopyRect(frame.Pixels, frame.Stride, backBuffer, backStride, rect);
                    AddDirty(bitmap, rect);
                }

                // Cleared before composing, so a hidden cursor or an empty compose result leaves
                // nothing to restore next time.
                _cursorArea = default;
                CursorState cursor = frame.Cursor;
                if (cursor.Visible && cursor.Shape is not null)
                {
                    _cursorArea = CursorCompositor.Compose(backBuffer, backStride, frame.Width, frame.Height, cursor.Shape, cursor.X, cursor.Y);
                    if (!_cursorArea.IsEmpty)
                    {
                        AddDirty(bitmap, _cursorArea);
                    }
                }
            }
            finally
            {
                bitmap.Unlock();
            }

            shownAt = Stopwatch.GetTimestamp();
            // A frame with no changed rectangles is still drawn, for example for cursor movement,
            // but adds nothing to the statistics.
            if (frame.ChangedRects.Count > 0)
            {
                _shown++;
                // Counts frames replaced before they could be read. For example,
                // FramesSinceLastRead of 3 adds 2. A value of 0 or 1 adds nothing.
                _skipped += Math.Max(0, frame.FramesSinceLastRead - 1);
                _fps.Mark(shownAt);
                _upload.Add(Qpc.ToMilliseconds(shownAt - renderStart));

                // A PresentQpc of zero is taken as no present time, so no sample is added.
                if (frame.Timing.PresentQpc != 0)
                {
                    _presentToShown.Add(Qpc.ToMilliseconds(shownAt - frame.Timing.PresentQpc));
                }

                if (Marker is { } marker)
                {
                    // Decodes from the frame's own pixels rather than the bitmap, so the composed
                    // cursor is not part of what is read.
                    if (LatencyMarker.TryDecode(frame.Pixels, frame.Stride, frame.Width, frame.Height, marker.X, marker.Y, marker.Bits, out uint value))
                    {
                        _markerToShown.Add(Qpc.ToMilliseconds(LatencyMarker.ElapsedTicks(shownAt, value)));
                    }
                    else
                    {
                        _markerFailures++;
                    }
                }
            }

            updated = true;
        });
        // True whenever TryRead ran the callback, even when no rectangle changed.
        return updated;
    }

    /// <summary>統計をリセットする（計測開始直前に呼ぶ）。</summary>
    public void ResetStatistics()
    {
        _presentToShown.Clear();
        _markerToShown.Clear();
        _upload.Clear();
        _fps.Clear();
        _shown = _skipped = _markerFailures = 0;
        _start = Stopwatch.GetTimestamp();
    }

    /// <summary>現在の統計値。</summary>
    public DisplayStatistics GetStatistics()
    {
        long now = Stopwatch.GetTimestamp();
        return new DisplayStatistics(
            Stopwatch.GetElapsedTime(_start, now),
            _shown, _skipped, _fps.RatePerSecond(now),
            _presentToShown.Summarize(), _markerToShown.Summarize(), _markerFailures,
            _upload.Summarize());
    }

    /// <inheritdoc />
    public void Dispose() => _reader.Dispose();

    /// <summary>指定矩形をバックバッファへコピーする。</summary>
    private static void CopyRect(ReadOnlySpan<byte> src, int srcStride, Span<byte> dst, int dstStride, PixelRect r)
    {
        // Each pixel is 4 bytes. For a rectangle with Left 10 and Width 5, each row copies 20
        // bytes starting 40 bytes into that row of both buffers.
        int rowBytes = r.Width * 4;
        for (int y = r.Top; y < r.Bottom; y++)
        {
            src.Slice(y * srcStride + r.Left * 4, rowBytes).CopyTo(dst.Slice(y * dstStride + r.Left * 4, rowBytes));
        }
    }

    /// <summary>
    /// Marks the region for WPF to refresh once the bitmap is unlocked.
    /// </summary>
    private static void AddDirty(WriteableBitmap bitmap, PixelRect r) => bitmap.AddDirtyRect(new Int32Rect(r.Left, r.Top, r.Width, r.Height));
}
