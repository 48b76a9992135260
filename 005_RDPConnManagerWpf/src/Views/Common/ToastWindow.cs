using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Wpf.Views.Common;

/// <summary>
/// The bottom-right toast. Stacks above any other toasts, closes after its duration unless the
/// mouse is over it, and clicking it runs the toast's activate command.
/// </summary>
public partial class ToastWindow : Window
{
    /// <summary>
    /// Static list of toasts currently on screen, in show order; it drives the stacking offset and
    /// is only touched on the UI thread.
    /// </summary>
    private static readonly List<ToastWindow> Open = new();
    private readonly ToastViewModel _vm;

    private ToastWindow(string title, string text, Brush accent, Action? click, TimeSpan duration,
                        string? glyph = null)
    {
        InitializeComponent();
        _vm = this.Bind(new ToastViewModel(title, text, accent, click, duration, glyph));

        // Card-specific wiring (owned by the view): clicking the toast activates it; hovering
        // holds it on screen; on close it leaves the stack.
        Card.MouseLeftButtonUp += (_, _) => _vm.ActivateCommand.Execute(null);
        // Hover pauses the countdown and leaving restarts it, so a toast the user is reading never
        // closes under the pointer.
        MouseEnter += (_, _) => _vm.StopTimer();
        MouseLeave += (_, _) => _vm.StartTimer();
        // Leaving the list on close lets later toasts stack against only the ones still showing.
        Closed += (_, _) => Open.Remove(this);
    }

    /// <summary>Pops a toast in the bottom-right, above any that are already showing. Returns it.</summary>
    public static ToastWindow ShowInfo(Window? owner, string title, string text,
                                       Brush? accent = null, Action? click = null, int seconds = 8,
                                       string? glyph = null)
    {
        // A null accent is passed through as is; the view-model receives whatever the caller gave.
        var toast = new ToastWindow(title, text, accent!, click, TimeSpan.FromSeconds(seconds), glyph);
        FlashTaskbar(owner);
        toast.Loaded += (_, _) =>
        {
            // stack: each new toast sits above the ones already showing
            var area = SystemParameters.WorkArea;
            // Heights of every other open toast are summed, so with two 100-pixel toasts up a
            // third sits 200 pixels higher. Positions are fixed at load and are not re-packed when
            // one below closes.
            var occupied = Open.Where(t => !ReferenceEquals(t, toast)).Sum(t => t.ActualHeight);
            toast.Left = area.Right - toast.ActualWidth - 4;
            toast.Top = area.Bottom - toast.ActualHeight - 4 - occupied;
        };
        // initial guess so it doesn't flash at the taskbar-button position before Loaded re-stacks it
        toast.Left = SystemParameters.WorkArea.Right - toast.Width - 4;
        toast.Top = SystemParameters.WorkArea.Bottom - 140;
        // Added before Show so Loaded, which runs during Show, finds it in the list and excludes
        // it by reference.
        Open.Add(toast);
        toast.Show();
        toast._vm.StartTimer();
        return toast;
    }

    /// <summary>
    /// Flash the main window's taskbar button while it's in the background — no-op if it's in
    /// the foreground.
    /// </summary>
    public static void FlashTaskbar(Window? owner, uint count = 0)
    {
        // A minimized window can still report IsActive, so it is flashed anyway; an unloaded owner
        // has no handle to flash.
        if (owner == null || !owner.IsLoaded || (owner.IsActive && owner.WindowState != WindowState.Minimized))
            return;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        if (hwnd == nint.Zero)
            return;

        // Size must hold the struct's own byte size or the call rejects it. Count 0 with the timer
        // flag keeps flashing until the window comes to the foreground.
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(),
                                   Hwnd = hwnd, Flags = 15 /* FLASHW_ALL | FLASHW_TIMERNOFG */, Count = count };
        FlashWindowEx(ref info);
    }

    /// <summary>
    /// Sequential layout keeps the field order the native call expects; IntPtr makes the handle
    /// pointer-sized on both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Hwnd;
        public uint Flags, Count, Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
