namespace CyvaRex.Capture;

/// <summary>A capture/convert operation failed. <see cref="IsTransient"/> indicates whether a session
/// refresh can reasonably be retried without application intervention.</summary>
public sealed class CaptureUnavailableException : Exception
{
    public CaptureUnavailableException()
    {
    }

    public CaptureUnavailableException(string message)
        : base(message)
    {
    }

    public CaptureUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>The Win32 signed HRESULT, `HResult32` rather than the CLR-reserved `HResult` name.</summary>
    public int HResult32 { get; init; }

    /// <summary>
    /// Set only by the thrower; the constructors leave it false, so callers treat an exception as
    /// permanent unless it is marked.
    /// </summary>
    public bool IsTransient { get; init; }
}

/// <summary>Result of one successfully acquired desktop frame and its access interval.</summary>
public readonly record struct AcquiredFrameInfo(
    int DirtyRectCount,
    int MoveRectCount,
    long ChangedArea,
    bool FullFrame,
    bool ProtectedContentMaskedOut,
    FrameTiming Timing);
