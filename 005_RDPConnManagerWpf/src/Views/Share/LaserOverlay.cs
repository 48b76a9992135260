/*
 * Shows a red dot with a name beside it over an RDP session control, in a borderless, transparent,
 * always-on-top window. The constructor builds the dot and the label and sets up a 2-second timer
 * whose tick hides the window. When the native handle exists, it adds extended styles so mouse
 * clicks pass through and the window never takes focus. Point maps session client coordinates to
 * screen pixels and then to WPF units, centres the dot there, shows the window and restarts the
 * timer. Without a fresh call, the dot disappears after 2 s.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;

using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Share;

/// <summary>Puntero compartido: un circulo rojo con un nombre al lado, siempre encima y sin bloquear
/// los clics (ventana transparente atravesable).</summary>
public sealed class LaserOverlay : Window
{
    /// <summary>
    /// Diameter of the dot in WPF units. Point subtracts half of it (22 / 2 = 11) so the dot's
    /// centre, not its top-left corner, lands on the target point.
    /// </summary>
    private const int Size = 22;
    /// <summary>
    /// Restarted by every visible Point call, so the tick only fires after 2 s without updates.
    /// </summary>
    private readonly DispatcherTimer _hide;
    private readonly TextBlock _label;

    public LaserOverlay()
    {
        _hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _label = new TextBlock { Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(4, 1, 4, 1) };
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;   // se adapta al contenido
        var dot = new System.Windows.Shapes.Ellipse { Width = Size, Height = Size,
            Fill = new SolidColorBrush(Color.FromArgb(208, 255, 32, 32)), Stroke = Brushes.White,
            StrokeThickness = 2,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Red, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9 } };
        Content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { dot, new System.Windows.Controls.Border { Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)),
                CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0), Child = _label } } };
        _hide.Tick += (_, _) => { _hide.Stop(); Hide(); };        // al quedarse quieto, se oculta
        // Extended window styles need the native handle, which exists only from SourceInitialized
        // on.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // OR-ing keeps the styles already on the window. WS_EX_TRANSPARENT lets clicks reach
            // the windows below, WS_EX_TOOLWINDOW keeps the window out of Alt+Tab, and
            // WS_EX_NOACTIVATE stops it taking focus.
            SetWindowLong(hwnd, GwlExstyle, GetWindowLong(hwnd, GwlExstyle)
                | WsExTransparent | WsExToolwindow | WsExNoactivate);
        };
    }

    /// <summary>Coloca el punto en la posicion (coordenadas de cliente de la sesion) con el nombre al
    /// lado. Si no debe verse o la sesion no esta visible, se oculta; tras 2 s quieto tambien.</summary>
    public void Point(RdpSessionControl session, int x, int y, bool visible, string name)
    {
        // Stopping the timer here keeps a pending tick from firing on an already hidden window.
        if (!visible || session.IsDisposed || !session.Visible) { _hide.Stop(); Hide(); return; }
        var pt = session.PointToScreen(new System.Drawing.Point(x, y));
        // PointToScreen returns physical pixels, but Left and Top are device-independent units. At
        // 150% scaling, pixel 300 becomes 200. Without a presentation source the identity matrix
        // leaves values unscaled.
        var src = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
        var toDip = src?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        var wp = toDip.Transform(new System.Windows.Point(pt.X, pt.Y));
        _label.Text = name;
        Left = wp.X - Size / 2;
        Top = wp.Y - Size / 2;
        // Show is called only when hidden. ShowActivated being false keeps focus in the session.
        if (!IsVisible) Show();
        _hide.Stop(); _hide.Start();
    }

    // --- Win32 (click-through) ---
    private const int GwlExstyle = -20, WsExTransparent = 0x00000020, WsExToolwindow = 0x00000080,
        WsExNoactivate = 0x08000000;
    /// <summary>
    /// The Ptr entry points with nint keep full pointer-width style values on 64-bit processes.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLong(nint hwnd, int index, nint value);
}
