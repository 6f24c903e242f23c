using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyvaRex.Client.Sessions;

/// <summary>
/// Ponteiro de quem assiste, desenhado sobre a tela deste computador: um círculo que não recebe
/// cliques e não aparece na captura. As coordenadas são pixels da tela.
/// </summary>
public sealed class PresenterPointerWindow : Window
{
    private const int Size = 24;
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;
    private const uint SwpNoSize = 0x0001, SwpNoActivate = 0x0010;
    private static readonly nint HwndTopmost = -1;

    public PresenterPointerWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Width = Height = Size;
        Content = new Ellipse
        {
            Fill = new SolidColorBrush(Color.FromArgb(0xB0, 0xE5, 0x39, 0x35)),
            Stroke = Brushes.White,
            StrokeThickness = 2,
        };
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLongPtrW(handle, GwlExStyle,
                (nint)((long)GetWindowLongPtrW(handle, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate));
            SharingIndicatorWindow.ExcludeFromCapture(this);
        };
    }

    public void MoveTo(int x, int y)
    {
        if (!IsVisible)
        {
            Show();
        }

        SetWindowPos(new WindowInteropHelper(this).Handle, HwndTopmost, x - Size / 2, y - Size / 2, 0, 0, SwpNoSize | SwpNoActivate);
    }

    public void HidePointer() => Hide();

    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint window, int index);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtrW(nint window, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}
