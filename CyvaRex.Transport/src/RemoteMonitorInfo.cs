/*
 * Value-equal record describing one monitor and whether it is the primary one.
 */
namespace CyvaRex.Transport;

public sealed record class RemoteMonitorInfo(
    int Index,
    string Name,
    int Width,
    int Height,
    bool IsPrimary);
