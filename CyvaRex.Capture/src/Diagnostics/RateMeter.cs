namespace CyvaRex.Capture.Diagnostics;

/// <summary>Taxa de eventos por segundo numa janela deslizante, com instantes do Stopwatch.</summary>
public sealed class RateMeter
{
    private readonly Queue<long> _marks = new();
    private readonly long _windowTicks;

    public RateMeter(TimeSpan window)
    {
        _windowTicks = (long)(window.TotalSeconds * System.Diagnostics.Stopwatch.Frequency);
    }

    public void Mark(long timestamp)
    {
        _marks.Enqueue(timestamp);
        Trim(timestamp);
    }

    /// <summary>Eventos dentro da janela que termina em <paramref name="now"/>, por segundo.</summary>
    public double RatePerSecond(long now)
    {
        Trim(now);
        return _marks.Count / ((double)_windowTicks / System.Diagnostics.Stopwatch.Frequency);
    }

    public void Clear() => _marks.Clear();

    private void Trim(long now)
    {
        while (_marks.Count > 0 && _marks.Peek() <= now - _windowTicks)
        {
            _marks.Dequeue();
        }
    }
}
