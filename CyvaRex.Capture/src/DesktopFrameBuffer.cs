namespace CyvaRex.Capture;

/// <summary>
/// Quadro BGRA mais recente de uma captura (4 bytes por pixel, linhas de Width * 4 bytes), com o
/// ponteiro. A captura escreve só as regiões que mudaram; cada leitor recebe, uma única vez, as
/// regiões alteradas desde a sua leitura anterior.
/// </summary>
public sealed class DesktopFrameBuffer
{
    /// <summary>
    /// Above this many pending rectangles a reader gets one full-frame rectangle instead, so a reader
    /// that stops reading does not grow its list without bound.
    /// </summary>
    private const int MaxPendingRects = 64;

    private readonly object _sync = new();
    private readonly List<Reader> _readers = [];
    private byte[] _pixels = [];
    private FrameTiming _timing;
    private CursorState _cursor;

    public int Width { get; private set; }

    public int Height { get; private set; }

    /// <summary>Redimensiona o quadro (conteúdo zerado); os leitores recebem SizeChanged.</summary>
    public void Resize(int width, int height)
    {
        lock (_sync)
        {
            if (width == Width && height == Height)
            {
                return;
            }
            Width = width;
            Height = height;
            _pixels = new byte[width * height * 4];
            foreach (var reader in _readers)
            {
                // Rectangles of the old size mean nothing in the new frame.
                reader.Rects.Clear();
                reader.SizeChanged = true;
            }
        }
    }

    /// <summary>Copia as regiões <paramref name="changed"/> de uma imagem BGRA do mesmo tamanho e as publica.</summary>
    public void Write(ReadOnlySpan<byte> source, int sourceStride, IReadOnlyList<PixelRect> changed, FrameTiming timing)
    {
        lock (_sync)
        {
            var bounds = PixelRect.FromSize(Width, Height);
            int stride = Width * 4;
            foreach (var rect in changed)
            {
                var r = rect.Intersect(bounds);
                for (int y = r.Top; y < r.Bottom; y++)
                {
                    source.Slice(y * sourceStride + r.Left * 4, r.Width * 4).CopyTo(_pixels.AsSpan(y * stride + r.Left * 4));
                }
            }
            _timing = timing;
            foreach (var reader in _readers)
            {
                reader.Frames++;
                foreach (var rect in changed)
                {
                    var r = rect.Intersect(bounds);
                    if (!r.IsEmpty) reader.Rects.Add(r);
                }
                if (reader.Rects.Count > MaxPendingRects)
                {
                    reader.Rects.Clear();
                    reader.Rects.Add(bounds);
                }
            }
        }
    }

    /// <summary>Publica o estado do ponteiro; os leitores só são avisados quando ele muda.</summary>
    public void UpdateCursor(CursorState cursor)
    {
        lock (_sync)
        {
            if (cursor == _cursor)
            {
                return;
            }
            _cursor = cursor;
            foreach (var reader in _readers)
            {
                reader.CursorChanged = true;
            }
        }
    }

    /// <summary>Novo leitor; a primeira leitura entrega o quadro atual inteiro.</summary>
    public IFrameReader CreateReader()
    {
        var reader = new Reader(this);
        lock (_sync)
        {
            if (Width > 0 && Height > 0)
            {
                reader.Rects.Add(PixelRect.FromSize(Width, Height));
            }
            _readers.Add(reader);
        }
        return reader;
    }

    private sealed class Reader(DesktopFrameBuffer owner) : IFrameReader
    {
        public readonly List<PixelRect> Rects = [];
        public bool SizeChanged;
        public bool CursorChanged;
        public int Frames;

        public bool TryRead(FrameReadCallback callback)
        {
            lock (owner._sync)
            {
                if (Rects.Count == 0 && !SizeChanged && !CursorChanged && Frames == 0)
                {
                    return false;
                }
                var snapshot = new FrameSnapshot
                {
                    Pixels = owner._pixels,
                    Stride = owner.Width * 4,
                    Width = owner.Width,
                    Height = owner.Height,
                    SizeChanged = SizeChanged,
                    ChangedRects = Rects,
                    Cursor = owner._cursor,
                    FramesSinceLastRead = Frames,
                    Timing = owner._timing,
                };
                try
                {
                    callback(in snapshot);
                }
                finally
                {
                    Rects.Clear();
                    SizeChanged = CursorChanged = false;
                    Frames = 0;
                }
                return true;
            }
        }

        public void Dispose()
        {
            lock (owner._sync)
            {
                owner._readers.Remove(this);
            }
        }
    }
}

/// <summary>Leitor de um <see cref="DesktopFrameBuffer"/>.</summary>
public interface IFrameReader : IDisposable
{
    /// <summary>
    /// Chama <paramref name="callback"/> com o quadro quando algo mudou desde a leitura anterior
    /// (regiões, tamanho ou ponteiro) e devolve true; devolve false sem chamar quando nada mudou.
    /// A captura espera enquanto o callback roda.
    /// </summary>
    bool TryRead(FrameReadCallback callback);
}

public delegate void FrameReadCallback(in FrameSnapshot frame);

/// <summary>O quadro como um leitor o vê; válido só durante o callback de <see cref="IFrameReader.TryRead"/>.</summary>
public readonly ref struct FrameSnapshot
{
    public ReadOnlySpan<byte> Pixels { get; init; }

    public int Stride { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>O tamanho mudou desde a leitura anterior.</summary>
    public bool SizeChanged { get; init; }

    /// <summary>Regiões alteradas desde a leitura anterior, já recortadas ao quadro.</summary>
    public IReadOnlyList<PixelRect> ChangedRects { get; init; }

    public CursorState Cursor { get; init; }

    /// <summary>Quadros publicados desde a leitura anterior.</summary>
    public int FramesSinceLastRead { get; init; }

    /// <summary>Instantes do quadro publicado mais recente.</summary>
    public FrameTiming Timing { get; init; }
}
