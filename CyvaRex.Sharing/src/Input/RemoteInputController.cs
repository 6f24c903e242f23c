using CyvaRex.Capture;
using CyvaRex.Core.Permissions;
using CyvaRex.Transport;

namespace CyvaRex.Sharing.Input;

/// <summary>
/// Aplica no host o mouse e o teclado recebidos do viewer: as coordenadas chegam relativas ao
/// monitor capturado e são deslocadas para a área de trabalho virtual. Nada é injetado sem a
/// permissão de controle, e o que ficou pressionado é solto ao parar ou ao perder o controle.
/// </summary>
public sealed class RemoteInputController
{
    private readonly object _gate = new();
    private readonly IInputInjector _injector;
    private readonly SessionPermissionSet _permissions;
    private readonly HashSet<MouseButton> _heldButtons = new();
    private readonly HashSet<(ushort ScanCode, bool Extended)> _heldKeys = new();
    private PixelRect? _bounds;

    public RemoteInputController(IInputInjector injector, SessionPermissionSet permissions)
    {
        _injector = injector;
        _permissions = permissions;
        // Revoking control mid-drag or mid-combination must not leave anything pressed.
        _permissions.Revoked += (_, revoked) =>
        {
            if ((revoked & SessionPermissions.ControlInput) != 0)
            {
                ReleaseAll();
            }
        };
    }

    /// <summary>Starts applying input on the monitor whose virtual-desktop edges are given.</summary>
    public void Activate(PixelRect bounds)
    {
        lock (_gate)
        {
            _bounds = bounds;
        }
    }

    /// <summary>Stops applying input and returns how many keys and buttons were released.</summary>
    public int Deactivate()
    {
        lock (_gate)
        {
            _bounds = null;
            return ReleaseAll();
        }
    }

    public void Apply(MouseInputMessage mouse)
    {
        lock (_gate)
        {
            if (_bounds is not { } bounds || !_permissions.IsGranted(SessionPermissions.ControlInput))
            {
                return;
            }

            // Every action carries the pointer position, so the press, release or wheel happens
            // where the viewer saw the pointer.
            _injector.MoveTo(bounds.Left + mouse.X, bounds.Top + mouse.Y);
            switch (mouse.Action)
            {
                case MouseAction.Down when _injector.Button(mouse.Button, true):
                    _heldButtons.Add(mouse.Button);
                    break;
                case MouseAction.Up:
                    _injector.Button(mouse.Button, false);
                    _heldButtons.Remove(mouse.Button);
                    break;
                case MouseAction.Wheel:
                    _injector.Wheel(mouse.WheelDelta);
                    break;
            }
        }
    }

    public void Apply(KeyInputMessage key)
    {
        lock (_gate)
        {
            if (_bounds is null || !_permissions.IsGranted(SessionPermissions.ControlInput))
            {
                return;
            }

            if (!_injector.Key(key.ScanCode, key.Extended, key.Down))
            {
                return;
            }

            if (key.Down)
            {
                _heldKeys.Add((key.ScanCode, key.Extended));
            }
            else
            {
                _heldKeys.Remove((key.ScanCode, key.Extended));
            }
        }
    }

    /// <summary>Releases every key and button still held and returns how many there were.</summary>
    public int ReleaseAll()
    {
        lock (_gate)
        {
            var count = _heldButtons.Count + _heldKeys.Count;
            foreach (var button in _heldButtons)
            {
                _injector.Button(button, false);
            }

            foreach (var (scanCode, extended) in _heldKeys)
            {
                _injector.Key(scanCode, extended, false);
            }

            _heldButtons.Clear();
            _heldKeys.Clear();
            return count;
        }
    }
}
