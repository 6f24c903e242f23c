using Vortice.DXGI;

namespace CyvaRex.Capture;

/// <summary>Um monitor ligado à área de trabalho, com as bordas em coordenadas da área de trabalho virtual.</summary>
public sealed record CaptureMonitor(string DeviceName, PixelRect Bounds, bool IsPrimary, string DisplayName);

/// <summary>Lista os monitores pelas saídas DXGI de todos os adaptadores.</summary>
public static class MonitorEnumerator
{
    public static IReadOnlyList<CaptureMonitor> GetMonitors()
    {
        var monitors = new List<CaptureMonitor>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using (output)
                    {
                        var description = output.Description;
                        if (!description.AttachedToDesktop)
                        {
                            continue;
                        }
                        var c = description.DesktopCoordinates;
                        var bounds = new PixelRect(c.Left, c.Top, c.Right, c.Bottom);
                        // The primary monitor is the one whose top-left corner is the origin of
                        // the virtual desktop.
                        bool primary = c.Left == 0 && c.Top == 0;
                        monitors.Add(new CaptureMonitor(description.DeviceName, bounds, primary,
                            FormattableString.Invariant($"Monitor {monitors.Count + 1} ({bounds.Width}×{bounds.Height}{(primary ? ", principal" : string.Empty)})")));
                    }
                }
            }
        }
        return monitors;
    }
}
