/*
 * Plays a ConfettiField in a borderless, transparent window laid over the field's area. Once the
 * native handle exists, the window's extended styles are set so it ignores the mouse, never takes
 * focus and stays out of the taskbar, and it is placed in device pixels. After loading, each
 * rendered frame advances the field by the elapsed time and repaints the inner Canvas, which draws
 * the field. The window closes itself when the field reports Done, and the Closed handler unhooks
 * the frame callback.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// The confetti's stage: a transparent click-through window placed over the field's
/// area, advanced once per rendered frame and closed when the field is done.
/// </summary>
internal sealed class ConfettiWindow : Window
{
    private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_NOACTIVATE = 0x8000000,
                      WS_EX_TOOLWINDOW = 0x80,
                      SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, int flags);

    private readonly ConfettiField _field;
    private readonly Canvas _canvas;
    private readonly Rect _rect;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time of the previous frame; it starts at zero, so the first step covers the time since
    /// construction, capped below.
    /// </summary>
    private double _last;
    private TimeSpan _lastRendering;

    public ConfettiWindow(ConfettiField field, Matrix toDevice)
    {
        _field = field;
        _rect = field.Area;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        IsHitTestVisible = false;
        (Left, Top, Width, Height) = (_rect.Left, _rect.Top, _rect.Width, _rect.Height);
        // The field's coordinates are in the same space as its Area, so shifting by minus the
        // area's top-left maps that corner to the canvas origin.
        _canvas = new Canvas(field, new Vector(-_rect.Left, -_rect.Top)) { IsHitTestVisible = false };
        Content = _canvas;
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The new flags are OR'ed onto the current value so the styles WPF already set are
            // kept.
            long exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            SetWindowLongPtr(hwnd, GWL_EXSTYLE,
                new IntPtr(exStyle | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
            // toDevice turns the DIP rectangle into device pixels, e.g. a 400-wide area at scale
            // 1.5 becomes 600 pixels.
            var from = toDevice.Transform(_rect.TopLeft);
            var to = toDevice.Transform(_rect.BottomRight);
            SetWindowPos(hwnd, IntPtr.Zero, (int)Math.Round(from.X), (int)Math.Round(from.Y),
                (int)Math.Round(to.X - from.X), (int)Math.Round(to.Y - from.Y),
                SWP_NOZORDER | SWP_NOACTIVATE);
        };
        Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        Closed += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs rendered)
        {
            // Rendering can fire more than once for the same frame; a repeated RenderingTime is
            // skipped so the field is not stepped twice.
            if (rendered.RenderingTime == _lastRendering) return;
            _lastRendering = rendered.RenderingTime;
        }
        double t = _clock.Elapsed.TotalSeconds;
        // Capping the step at 0.05 s keeps a stall, say 0.3 s, from throwing pieces far in one
        // jump.
        _field.Update(Math.Clamp(t - _last, 0, 0.05));
        _last = t;
        if (_field.Done) { Close(); return; }
        _canvas.InvalidateVisual();
    }

    private sealed class Canvas : FrameworkElement
    {
        private readonly ConfettiField _field;
        private readonly Vector _offset;
        public Canvas(ConfettiField field, Vector offset) { _field = field; _offset = offset; }
        protected override void OnRender(DrawingContext dc) => _field.Draw(dc, _offset);
    }
}
