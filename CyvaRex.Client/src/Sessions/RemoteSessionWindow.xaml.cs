/*
 * Turns mouse and keyboard input on two image surfaces into transport messages sent through the
 * view model. Mouse positions are scaled from control units to source-frame pixels. Key events
 * arrive both from WPF key handlers and from a low-level hook, and each path checks the view
 * model's input permission and that keyboard focus is within RemoteArea. Deactivating the window
 * or losing focus releases held input, closing disposes the hook, and the view model closes the
 * window through CloseRequested.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyvaRex.Client.Sessions.Input;
using CyvaRex.Transport;
using MouseAction = CyvaRex.Transport.MouseAction;
using MouseButton = CyvaRex.Transport.MouseButton;

namespace CyvaRex.Client.Sessions;

public partial class RemoteSessionWindow : Window
{
    private readonly RemoteSessionViewModel _viewModel;
    private readonly KeyboardCapture _keyboard;
    /// <summary>
    /// Last mapped pointer position; (-1, -1) means none yet, so the first move that maps inside
    /// the frame is always sent.
    /// </summary>
    private (int X, int Y) _lastMouse = (-1, -1);

    public RemoteSessionWindow(RemoteSessionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model asks to close once the ended session has shown its message.
        viewModel.CloseRequested += (_, _) => Close();

        // Mouse input is captured on both image surfaces through the view only;
        // the ViewModel never sees the control.
        foreach (var surface in new[] { FitImage, FullImage })
        {
            surface.PreviewMouseMove += OnMouseMove;
            surface.PreviewMouseDown += OnMouseDown;
            surface.PreviewMouseUp += OnMouseUp;
            surface.PreviewMouseWheel += OnMouseWheel;
            surface.MouseLeave += (_, _) => _viewModel.SendPresenterPointer(0, 0, visible: false);
        }

        // Keyboard input flows two ways: WPF key events while the window is active,
        // and the low-level hook for keys Windows reserves (Win/Alt+Tab/Esc).
        PreviewKeyDown += (_, e) => OnKey(e, down: true);
        PreviewKeyUp += (_, e) => OnKey(e, down: false);

        // The hook forwards a key only while this window is active, focus is inside RemoteArea and
        // input is permitted; otherwise the key stays local.
        _keyboard = new KeyboardCapture(
            canForward: () => IsActive && RemoteArea.IsKeyboardFocusWithin && _viewModel.CanSendInput,
            send: (scan, extended, down) => _viewModel.SendKey(new KeyInputMessage(scan, extended, down)));
        Loaded += (_, _) =>
        {
            // If the hook cannot be installed, the WPF key handlers above remain the only source
            // of key input.
            try { _keyboard.Install(); }
            catch (System.ComponentModel.Win32Exception) { /* no hook: WPF handlers only */ }
        };
        Closed += (_, _) => _keyboard.Dispose();

        // Switching windows releases everything held on the remote side.
        Deactivated += (_, _) => _viewModel.ReleaseAllInput();
        RemoteArea.LostKeyboardFocus += (_, _) => _viewModel.ReleaseAllInput();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _viewModel.OnWindowClosingAsync();
        base.OnClosing(e);
    }

    private void OnShortcutsClick(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu on click, anchored to the button itself.
        ShortcutsButton.ContextMenu.PlacementTarget = ShortcutsButton;
        ShortcutsButton.ContextMenu.IsOpen = true;
    }

    // Viewer control coordinates -> source-frame pixel coordinates for this image
    // surface (its current scaling), or false when nothing is displayed.
    private static bool TryMap(Image image, MouseEventArgs e, out int x, out int y)
    {
        x = y = 0;
        if (image.Source is not System.Windows.Media.Imaging.BitmapSource source ||
            image.ActualWidth <= 0 || image.ActualHeight <= 0)
            return false;
        var p = e.GetPosition(image);
        // Scales by source pixels per control unit: an image 800 units wide showing a 1920-pixel
        // frame maps p.X = 400 to 400 * 1920 / 800 = 960.
        x = (int)Math.Floor(p.X * source.PixelWidth / image.ActualWidth);
        y = (int)Math.Floor(p.Y * source.PixelHeight / image.ActualHeight);
        return true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Events that map to the same source pixel as the last one are dropped, so sub-pixel
        // movement sends nothing.
        if (!TryMap((Image)sender, e, out var x, out var y) || (x, y) == _lastMouse)
            return;
        _lastMouse = (x, y);
        // The presenter's pointer goes without the control permission; the move itself needs it.
        _viewModel.SendPresenterPointer(x, y, visible: true);
        if (_viewModel.CanSendInput)
            _viewModel.SendMouse(new MouseInputMessage(MouseAction.Move, x, y));
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is taken before the permission check, so any click puts keyboard focus in
        // RemoteArea.
        RemoteArea.Focus(); // let the control receive key input
        if (!_viewModel.CanSendInput || !TryMap((Image)sender, e, out var x, out var y))
            return;
        ((Image)sender).CaptureMouse();
        // The surface captured the mouse just before this, so the matching Up still reaches it
        // when the button is released outside the image.
        _viewModel.SendMouse(new MouseInputMessage(MouseAction.Down, x, y, Map(e.ChangedButton)));
        e.Handled = true;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        var image = (Image)sender;
        if (_viewModel.CanSendInput && TryMap(image, e, out var x, out var y))
        {
            _viewModel.SendMouse(new MouseInputMessage(MouseAction.Up, x, y, Map(e.ChangedButton)));
            e.Handled = true;
        }

        // Capture is dropped only once every button is up, so releasing one button mid-drag while
        // another is held keeps events arriving.
        if (e.LeftButton == MouseButtonState.Released &&
            e.RightButton == MouseButtonState.Released &&
            e.MiddleButton == MouseButtonState.Released)
            image.ReleaseMouseCapture();
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_viewModel.CanSendInput || !TryMap((Image)sender, e, out var x, out var y))
            return;
        _viewModel.SendMouse(new MouseInputMessage(MouseAction.Wheel, x, y, MouseButton.None, e.Delta));
        e.Handled = true;
    }

    private void OnKey(KeyEventArgs e, bool down)
    {
        if (!_viewModel.CanSendInput || !RemoteArea.IsKeyboardFocusWithin)
            return;
        if (KeyTranslator.TryTranslate(KeyTranslator.RealKey(e), out var scan, out var extended))
            _viewModel.SendKey(new KeyInputMessage(scan, extended, down));
        // The key is marked handled even when no scan code exists, so keys meant for the remote
        // side don't trigger local WPF commands.
        e.Handled = true;
    }

    /// <summary>
    /// Buttons with no transport equivalent map to MouseButton.None.
    /// </summary>
    private static MouseButton Map(System.Windows.Input.MouseButton button) => button switch
    {
        System.Windows.Input.MouseButton.Left => MouseButton.Left,
        System.Windows.Input.MouseButton.Right => MouseButton.Right,
        System.Windows.Input.MouseButton.Middle => MouseButton.Middle,
        System.Windows.Input.MouseButton.XButton1 => MouseButton.X1,
        System.Windows.Input.MouseButton.XButton2 => MouseButton.X2,
        _ => MouseButton.None,
    };
}
