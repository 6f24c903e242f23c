using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyvaRex.Capture.Diagnostics;

/// <summary>Conversões dos instantes do contador de alta resolução (Stopwatch/QPC).</summary>
public static partial class Qpc
{
    public static double ToMilliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>Tempo de CPU (kernel + usuário) da thread atual, em unidades de 100 ns.</summary>
    public static long CurrentThreadCpuTime()
    {
        GetThreadTimes(GetCurrentThread(), out _, out _, out long kernel, out long user);
        return kernel + user;
    }

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentThread();

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetThreadTimes(nint thread, out long creationTime, out long exitTime, out long kernelTime, out long userTime);
}
