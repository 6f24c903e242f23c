/*
 * Pins CaptureBenchmarkOptions.TryParse. It returns false and null unless --teste-captura is
 * present, and otherwise parses each --name=value switch into the options record, lowercasing the
 * encoder value and filling defaults for absent switches. A value that does not parse throws
 * FormatException, and a switch repeated in any letter case throws ArgumentException.
 */
using CyvaRex.Client.CaptureTest;

namespace CyvaRex.Tests.CaptureTest;

public class CaptureBenchmarkOptionsTests
{
    [Fact]
    public void Without_the_switch_nothing_is_parsed()
    {
        // Without the enabling switch, other arguments, even malformed ones, are ignored.
        Assert.False(CaptureBenchmarkOptions.TryParse(["--background", "--duracao=abc"], out var options));
        Assert.Null(options);
    }

    [Fact]
    public void Each_switch_is_parsed()
    {
        // The output path keeps its own '=' because only the first '=' splits name from value, and
        // the monitor list accepts a space after the comma.
        Assert.True(CaptureBenchmarkOptions.TryParse(
            ["--teste-captura", "--monitores=1, 2", "--gerador=tela", "--codificador=Hardware", "--duracao=12.5",
             "--aquecimento=2", "--janelas-monitor=2", "--trocas-monitor=3", "--saida=C:\\r=1.md", "--marcador=2:10,20",
             "--sair", "--simular-perda", "--somente-gerador"],
            out var options));

        // Monitors is compared on its own and then reused in the expected record, since record
        // equality compares the list by reference.
        Assert.Equal([1, 2], options!.Monitors);
        Assert.Equal(
            new CaptureBenchmarkOptions(options.Monitors, MotionArea.FullScreen, "hardware", TimeSpan.FromSeconds(12.5), TimeSpan.FromSeconds(2),
                2, "C:\\r=1.md", true, true, 3, true, (2, 10, 20)),
            options);
    }

    [Fact]
    public void Only_the_switch_gives_the_defaults()
    {
        Assert.True(CaptureBenchmarkOptions.TryParse(["--teste-captura"], out var options));

        Assert.Empty(options!.Monitors);
        Assert.Equal(
            new CaptureBenchmarkOptions(options.Monitors, MotionArea.SmallWindow, "nenhum", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(3),
                1, null, false, false, 0, false, null),
            options);
    }

    /// <summary>
    /// Unknown generator values fall back to SmallWindow, while nenhum gives no generator at all.
    /// </summary>
    [Theory]
    [InlineData("janela", MotionArea.SmallWindow)]
    [InlineData("tela", MotionArea.FullScreen)]
    [InlineData("nenhum", null)]
    [InlineData("telas", MotionArea.SmallWindow)]
    public void Generator_value_picks_the_motion_area(string value, MotionArea? expected)
    {
        CaptureBenchmarkOptions.TryParse(["--teste-captura", "--gerador=" + value], out var options);

        Assert.Equal(expected, options!.Generator);
    }

    [Theory]
    [InlineData("--duracao=trinta")]
    [InlineData("--monitores=1,x")]
    [InlineData("--janelas-monitor=")]
    [InlineData("--marcador=1:a,3")]
    public void A_bad_value_is_refused(string argument)
    {
        // Each malformed value throws FormatException, and an empty value counts as malformed.
        Assert.Throws<FormatException>(() => CaptureBenchmarkOptions.TryParse(["--teste-captura", argument], out _));
    }

    [Fact]
    public void A_repeated_switch_is_refused()
    {
        Assert.Throws<ArgumentException>(() =>
            CaptureBenchmarkOptions.TryParse(["--teste-captura", "--duracao=5", "--DURACAO=6"], out _));
    }
}
