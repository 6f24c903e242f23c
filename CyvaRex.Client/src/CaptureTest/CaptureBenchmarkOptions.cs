/*
 * Parses command-line arguments into benchmark settings when the capture-test switch is present,
 * and builds a one-line summary of those settings. Arguments of the form --key=value go into a
 * case-insensitive dictionary, bare flags are checked by presence, and missing keys fall back to
 * defaults. Numbers are parsed with the invariant culture, so a malformed value throws instead of
 * being skipped.
 */
using System.Globalization;

namespace CyvaRex.Client.CaptureTest;

/// <summary>
/// Parâmetros do benchmark de gravação de vídeo (<c>--teste-captura</c>).
/// </summary>
public sealed record CaptureBenchmarkOptions(
    IReadOnlyList<int> Monitors,
    MotionArea? Generator,
    string Encoder,
    TimeSpan Duration,
    TimeSpan Warmup,
    int WindowsMonitor,
    string? OutputPath,
    bool ExitWhenDone,
    bool SimulateLoss,
    int MonitorSwitches,
    bool GeneratorOnly,
    (int Monitor, int X, int Y)? ExternalMarker)
{
    public const string Switch = "--teste-captura";

    public static bool TryParse(IReadOnlyList<string> args, out CaptureBenchmarkOptions? options)
    {
        ArgumentNullException.ThrowIfNull(args);
        options = null;

        // Without the switch this returns false and leaves options null, and no other argument is
        // examined.
        if (!args.Contains(Switch, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Keeps only arguments that start with "--" and contain "=", splitting at the first "=",
        // so "--saida=a=b" maps "saida" to "a=b". A repeated key makes ToDictionary throw.
        var values = args
            .Where(a => a.StartsWith("--", StringComparison.Ordinal) && a.Contains('=', StringComparison.Ordinal))
            .Select(a => a[2..].Split('=', 2))
            .ToDictionary(p => p[0].ToLowerInvariant(), p => p[1], StringComparer.OrdinalIgnoreCase);

        string Get(string key, string fallback) =>
            values.TryGetValue(key, out var value) ? value : fallback;

        // An absent or empty "monitores" value gives an empty list, and "1, 2" becomes [1, 2]
        // after trimming.
        var monitors = Get("monitores", string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(v => int.Parse(v, CultureInfo.InvariantCulture))
            .ToList();

        // Any unrecognised value falls back to the small window, the same result as the default
        // "janela".
        MotionArea? generator = Get("gerador", "janela").ToLowerInvariant() switch
        {
            "tela" => MotionArea.FullScreen,
            "nenhum" => null,
            _ => MotionArea.SmallWindow,
        };

        // Durations accept fractional seconds, so "1.5" gives 1.5 s. Bare flags must match
        // exactly, so "--sair=1" does not set ExitWhenDone.
        options = new CaptureBenchmarkOptions(
            monitors,
            generator,
            Get("codificador", "nenhum").ToLowerInvariant(),
            TimeSpan.FromSeconds(double.Parse(Get("duracao", "30"), CultureInfo.InvariantCulture)),
            TimeSpan.FromSeconds(double.Parse(Get("aquecimento", "3"), CultureInfo.InvariantCulture)),
            int.Parse(Get("janelas-monitor", "1"), CultureInfo.InvariantCulture),
            values.TryGetValue("saida", out var output) ? output : null,
            args.Contains("--sair", StringComparer.OrdinalIgnoreCase),
            args.Contains("--simular-perda", StringComparer.OrdinalIgnoreCase),
            int.Parse(Get("trocas-monitor", "0"), CultureInfo.InvariantCulture),
            args.Contains("--somente-gerador", StringComparer.OrdinalIgnoreCase),
            ParseMarker(Get("marcador", string.Empty)));
        return true;
    }

    private static (int Monitor, int X, int Y)? ParseMarker(string value)
    {
        // "2:100,200" splits into three parts and gives (2, 100, 200). An empty string or any
        // other part count yields null, and a non-numeric part throws.
        var parts = value.Split([':', ',']);
        return parts.Length == 3
            ? (int.Parse(parts[0], CultureInfo.InvariantCulture),
                int.Parse(parts[1], CultureInfo.InvariantCulture),
                int.Parse(parts[2], CultureInfo.InvariantCulture))
            : null;
    }

    /// <summary>
    /// When an external marker is set, it is reported in place of the Generator value.
    /// </summary>
    public string Describe() =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Monitors.Count} monitor(es) capturado(s) [{string.Join(", ", Monitors)}], " +
            $"gerador {(ExternalMarker is { } m ? $"externo (D3D11) no monitor {m.Monitor}" : Generator?.ToString() ?? "nenhum")}, " +
            $"codificador {Encoder}{(SimulateLoss ? ", perdas simuladas a cada 3 s" : string.Empty)}");
}
