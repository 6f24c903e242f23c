/*
 * Drives RemoteInputController through a recording injector. It checks that mouse positions are
 * shifted by the active monitor's origin. It checks that the buttons and keys still down are
 * tracked and released on Deactivate, and that no further input gets through afterwards. It checks
 * that without the ControlInput permission nothing is injected, and that revoking the permission
 * mid-session releases what is held.
 */
using CyvaRex.Capture;
using CyvaRex.Core.Permissions;
using CyvaRex.Sharing.Input;
using CyvaRex.Transport;

namespace CyvaRex.Tests.Sharing;

public class RemoteInputControllerTests
{
    private static SessionPermissionSet Control() =>
        new(SessionPermissionRules.All, SessionPermissions.ViewScreen | SessionPermissions.ControlInput);

    [Fact]
    public void Input_is_offset_by_the_monitor_and_what_is_still_held_is_released_on_deactivate()
    {
        var injector = new RecordingInjector();
        var input = new RemoteInputController(injector, Control());
        input.Activate(new PixelRect(1920, -200, 3840, 880));

        input.Apply(new MouseInputMessage(MouseAction.Down, 10, 20, MouseButton.Left, 0));
        Assert.Equal(["MoveTo 1930 -180", "Button Left True"], injector.Calls);
        // Key 0x1D is pressed and stays down. Key 0x1E is pressed and released, so at deactivation
        // only 0x1D (29) and the left button are still held.
        input.Apply(new KeyInputMessage(0x1D, false, true));
        input.Apply(new KeyInputMessage(0x1E, false, true));
        input.Apply(new KeyInputMessage(0x1E, false, false));
        injector.Calls.Clear();

        // Deactivate returns how many releases it sent: the left button plus key 29 makes 2. Key
        // 0x1E is not released a second time.
        Assert.Equal(2, input.Deactivate());
        Assert.Equal(["Button Left False", "Key 29 False False"], injector.Calls);

        injector.Calls.Clear();
        // After deactivation the move is dropped, and nothing is left held, so ReleaseAll reports
        // 0.
        input.Apply(new MouseInputMessage(MouseAction.Move, 1, 1, MouseButton.None, 0));
        Assert.Empty(injector.Calls);
        Assert.Equal(0, input.ReleaseAll());
    }

    [Fact]
    public void Input_needs_the_control_permission_and_revoking_it_releases_held_keys()
    {
        var injector = new RecordingInjector();
        var viewOnly = new RemoteInputController(injector,
            new SessionPermissionSet(SessionPermissionRules.All, SessionPermissions.ViewScreen));
        viewOnly.Activate(new PixelRect(0, 0, 1920, 1080));
        // With only ViewScreen granted, nothing is injected, not even the cursor move that comes
        // before a button press.
        viewOnly.Apply(new MouseInputMessage(MouseAction.Down, 5, 5, MouseButton.Left, 0));
        viewOnly.Apply(new KeyInputMessage(0x1D, false, true));
        Assert.Empty(injector.Calls);

        var permissions = Control();
        var input = new RemoteInputController(injector, permissions);
        input.Activate(new PixelRect(0, 0, 1920, 1080));
        input.Apply(new KeyInputMessage(0x38, true, true));
        Assert.Equal(["Key 56 True True"], injector.Calls);

        permissions.Revoke(SessionPermissions.ControlInput);
        // The wheel event arriving after revocation is not injected. Instead, the held extended
        // key 56 is released, so the revocation takes effect on the next Apply.
        input.Apply(new MouseInputMessage(MouseAction.Wheel, 5, 5, MouseButton.None, 120));
        Assert.Equal(["Key 56 True True", "Key 56 True False"], injector.Calls);
    }

    /// <summary>
    /// Records every injector call as text so tests can compare the exact sequence. Every call
    /// reports success.
    /// </summary>
    private sealed class RecordingInjector : IInputInjector
    {
        public List<string> Calls { get; } = [];

        public bool MoveTo(int virtualX, int virtualY) => Record($"MoveTo {virtualX} {virtualY}");

        public bool Button(MouseButton button, bool down) => Record($"Button {button} {down}");

        public bool Wheel(int delta) => Record($"Wheel {delta}");

        public bool Key(ushort scanCode, bool extended, bool down) => Record($"Key {scanCode} {extended} {down}");

        private bool Record(string call)
        {
            Calls.Add(call);
            return true;
        }
    }
}
