namespace CyvaRex.Transport;

public sealed record class MouseInputMessage(
    MouseAction Action,
    int X,
    int Y,
    MouseButton Button,
    int WheelDelta);

/// <summary>
/// Down tells press from release, so each keystroke needs two messages.
/// </summary>
public sealed record class KeyInputMessage(ushort ScanCode, bool Extended, bool Down);
