/*
 * Mouse and key event records; an omitted button and wheel delta default to none and zero.
 */
namespace CyvaRex.Transport;

public sealed record class MouseInputMessage(
    MouseAction Action,
    int X,
    int Y,
    MouseButton Button = MouseButton.None,
    int WheelDelta = 0);

public sealed record class KeyInputMessage(ushort ScanCode, bool Extended, bool Down);
