/*
 * Checks SampleSet summaries, made of count, nearest-rank p50 and p95, and mean, and that the set
 * keeps only its latest samples up to capacity. Also checks that RateMeter counts marks within its
 * window, with times given in Stopwatch ticks.
 */
using System.Diagnostics;
using CyvaRex.Capture.Diagnostics;

namespace CyvaRex.Tests.Capture;

public class SampleSetTests
{
    [Fact]
    public void Summary_gives_nearest_rank_percentiles_and_mean()
    {
        var set = new SampleSet(1000);
        foreach (var value in Enumerable.Range(1, 100).Reverse())
        {
            set.Add(value);
        }

        // Values 1 to 100 added in reverse still give nearest-rank p50 = 50, p95 = 95 and mean
        // 50.5, so adding order does not matter.
        Assert.Equal(new SampleSummary(100, 50, 95, 50.5), set.Summarize());
    }

    [Fact]
    public void Set_keeps_only_the_latest_samples_up_to_its_capacity()
    {
        var set = new SampleSet(10);
        foreach (var value in Enumerable.Range(1, 20))
        {
            set.Add(value);
        }

        // Capacity 10 keeps 11 to 20: p50 is the 5th value, 15, and p95 the 10th, 20.
        Assert.Equal(new SampleSummary(10, 15, 20, 15.5), set.Summarize());
        set.Clear();
        Assert.Equal(0, set.Summarize().Count);
    }

    [Fact]
    public void Rate_meter_counts_the_marks_inside_its_window()
    {
        var meter = new RateMeter(TimeSpan.FromSeconds(1));
        long step = Stopwatch.Frequency / 10;
        for (int i = 0; i < 30; i++)
        {
            meter.Mark(i * step);
        }

        // Marks land every tenth of a second; the one-second window ending at the last mark holds
        // ten of them, so the rate is 10, and two seconds later none remain.
        Assert.Equal(10, meter.RatePerSecond(29 * step), 6);
        Assert.Equal(0, meter.RatePerSecond(29 * step + 2 * Stopwatch.Frequency));
    }
}
