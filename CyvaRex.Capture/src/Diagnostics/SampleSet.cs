using System.Globalization;

namespace CyvaRex.Capture.Diagnostics;

/// <summary>Resumo de uma série de amostras; tudo zero quando não há amostras.</summary>
public readonly record struct SampleSummary(int Count, double P50, double P95, double Mean)
{
    public override string ToString() => Count == 0
        ? "sem amostras"
        : string.Create(CultureInfo.InvariantCulture, $"p50 {P50:0.00} · p95 {P95:0.00} · média {Mean:0.00} (n={Count})");
}

/// <summary>
/// Guarda as últimas <c>capacity</c> amostras (as mais antigas saem primeiro). Sem trava própria:
/// quem a usa de várias threads a protege.
/// </summary>
public sealed class SampleSet
{
    private readonly double[] _samples;
    private int _count;
    private int _next;

    public SampleSet(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _samples = new double[capacity];
    }

    public void Add(double value)
    {
        _samples[_next] = value;
        _next = (_next + 1) % _samples.Length;
        _count = Math.Min(_count + 1, _samples.Length);
    }

    public void Clear() => _count = _next = 0;

    /// <summary>Percentis pelo posto mais próximo: p50 de 1..100 é 50, p95 é 95.</summary>
    public SampleSummary Summarize()
    {
        if (_count == 0)
        {
            return default;
        }
        // Once the ring has wrapped every slot holds a sample, so the first _count slots are
        // exactly the kept samples in either case.
        var sorted = _samples[.._count];
        Array.Sort(sorted);
        return new SampleSummary(_count, Percentile(sorted, 50), Percentile(sorted, 95), sorted.Average());
    }

    private static double Percentile(double[] sorted, int percent) =>
        sorted[Math.Max(0, (int)Math.Ceiling(percent / 100.0 * sorted.Length) - 1)];
}
