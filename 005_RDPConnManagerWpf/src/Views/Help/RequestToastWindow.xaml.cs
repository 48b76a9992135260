using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Help;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// Bottom-corner popup that asks the user something. Stacks with
/// <see cref="ToastWindow"/>s; the ViewModel owns the content.
/// </summary>
public partial class RequestToastWindow
{
    /// <summary>
    /// Win32 FLASHW flags: caption and taskbar button together, plus the timer bits so flashing
    /// runs until the window comes to the foreground.
    /// </summary>
    private const uint FlashAll = 0x0000_0003 | 0x0000_0004 | 0x0000_000C;

    /// <summary>
    /// Field order and widths must match the native FLASHWINFO layout, because the struct is passed
    /// by reference to user32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>
    /// Private so that every toast goes through ShowRequest, which positions it, plays the sound
    /// and flashes the owner.
    /// </summary>
    private RequestToastWindow(string title, string text,
        Action<bool, string> respond, RequestToastButtons buttons)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new RequestToastViewModel(title, text, respond, buttons));
    }

    /// <summary>Shows a request in the bottom corner; the answer goes back
    /// through <paramref name="respond"/>.</summary>
    public static RequestToastWindow ShowRequest(Window? owner, string title,
        string text, Action<bool, string> respond,
        RequestToastButtons? buttons = null)
    {
        var toast = new RequestToastWindow(title, text, respond, buttons!);
        // The final position needs ActualWidth and ActualHeight, which are only known once the
        // window is loaded, so Place runs then.
        toast.Loaded += (_, _) => toast.Place();

        // A first guess near the corner so the window does not appear elsewhere before Loaded
        // moves it.
        var area = SystemParameters.WorkArea;
        toast.Left = area.Right - toast.Width - 4;
        toast.Top = area.Bottom - 220;
        toast.Show();
        // A chime on top of the flashing taskbar button, so the user notices
        // even when he is somewhere else entirely.
        System.Media.SystemSounds.Exclamation.Play();

        // Flash only when the owner is in the background; an active window needs no attention
        // call.
        if (owner is { IsActive: false })
        {
            var helper = new WindowInteropHelper(owner);
            // The handle stays zero until the owner has been shown, and FlashWindowEx needs a real
            // window.
            if (helper.Handle != IntPtr.Zero)
            {
                var info = new FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                    hwnd = helper.Handle,
                    dwFlags = FlashAll,
                    uCount = 5
                };
                FlashWindowEx(ref info);
            }
        }
        return toast;
    }

    /// <summary>Bottom-most free spot: stacked on top of other alert toasts;
    /// without them the corner.</summary>
    private void Place()
    {
        var area = SystemParameters.WorkArea;
        // Every visible alert toast except this one adds its height. With two 100-high toasts
        // open, this one sits 200 higher.
        double stackedHeight = System.Windows.Application.Current.Windows.OfType<Window>()
            .Where(w => w != this && w.IsVisible &&
                (w is RequestToastWindow or ToastWindow))
            .Sum(w => w.ActualHeight);
        Left = area.Right - ActualWidth - 4;
        // Clamped to the work area top, so a tall stack never pushes the toast off screen.
        Top = Math.Max(area.Top, area.Bottom - ActualHeight - 4 - stackedHeight);
    }
}
