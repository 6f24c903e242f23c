using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace CyvaRex.Capture.Encoding;

/// <summary>Inicia o Media Foundation uma vez por processo (MFStartup).</summary>
public static partial class MediaFoundationRuntime
{
    /// <summary>MF_VERSION: MF_SDK_VERSION (2) no alto, MF_API_VERSION (0x70) embaixo.</summary>
    private const uint MfVersion = 0x00020070;
    private const uint MfStartupFull = 0;

    private static readonly object Sync = new();
    private static bool _started;

    public static void EnsureStarted()
    {
        lock (Sync)
        {
            if (_started)
            {
                return;
            }
            ((Result)MFStartup(MfVersion, MfStartupFull)).CheckError();
            _started = true;
        }
    }

    [LibraryImport("mfplat.dll")]
    private static partial int MFStartup(uint version, uint flags);
}
