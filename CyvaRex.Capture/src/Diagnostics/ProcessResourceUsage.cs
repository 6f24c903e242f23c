namespace CyvaRex.Capture.Diagnostics;

/// <summary>Uso de recursos do processo inteiro num período de medição.</summary>
public sealed record ProcessResourceUsage(
    double CpuPercentOfMachine,
    double CpuPercentOfCore,
    int LogicalProcessors,
    long WorkingSetBytes,
    long PeakWorkingSetBytes,
    long PrivateBytes,
    long ManagedHeapBytes);
