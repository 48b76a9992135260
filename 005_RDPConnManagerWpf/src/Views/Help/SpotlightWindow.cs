using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// The tutorial's frame around whatever a step is showing: one red, breathing border drawn around
/// a screen rectangle. The window is click-through and never activates; it is placed in device
/// pixels so it lands on exactly this slice of screen at any DPI.
/// </summary>
internal sealed class SpotlightWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_NOACTIVATE = 0x8000000;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, int flags);

    private readonly Border _frame = new() { CornerRadius = new CornerRadius(10) };
    private readonly DispatcherTimer _pulse = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public SpotlightWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        IsHitTestVisible = false;
        _frame.BorderBrush = new SolidColorBrush(BrandColors.Red);
        Content = _frame;
        _pulse.Tick += delegate
        {
            // The border breathes between 3 and 5 at about 0.8 Hz. The timer runs only while the
            // window is visible.
            _frame.BorderThickness = new Thickness(3 + 2 * (.5 + .5 * Math.Sin(_clock.Elapsed.TotalSeconds * 5)));
        };
        SourceInitialized += delegate
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            // Reading the style first and OR-ing in the new flags keeps the existing extended
            // styles. Transparent passes clicks through, no-activate keeps focus where it was, and
            // tool-window keeps the window out of Alt+Tab.
            long style = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            SetWindowLongPtr(hwnd, GWL_EXSTYLE,
                new IntPtr(style | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
        };
        Closed += delegate { _pulse.Stop(); };
        IsVisibleChanged += delegate { _pulse.IsEnabled = IsVisible; };
    }

    /// <summary>
    /// Frames one rectangle with a small margin around it. <paramref name="toDevice"/> maps the
    /// framed rectangle to device pixels for the final placement.
    /// </summary>
    public void Highlight(Rect screenRect, Matrix toDevice)
    {
        const double Margin = 8;
        Rect frame = Rect.Inflate(screenRect, Margin, Margin);
        // The first Show needs a size in logical units to create the handle. The exact
        // device-pixel placement below then overrides it.
        if (!IsVisible)
        {
            Left = frame.Left;
            Top = frame.Top;
            Width = frame.Width;
            Height = frame.Height;
            Show();
        }
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Until the handle exists, only the logical placement applies.
        if (hwnd == IntPtr.Zero) return;
        Point topLeft = toDevice.Transform(frame.TopLeft), bottomRight = toDevice.Transform(frame.BottomRight);
        // Placing the window in device pixels, without changing Z-order or activating it, keeps
        // the frame aligned on mixed-DPI monitors, where logical coordinates would drift.
        SetWindowPos(hwnd, IntPtr.Zero,
            (int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
            (int)Math.Round(bottomRight.X - topLeft.X), (int)Math.Round(bottomRight.Y - topLeft.Y),
            SWP_NOZORDER | SWP_NOACTIVATE);
    }
}
