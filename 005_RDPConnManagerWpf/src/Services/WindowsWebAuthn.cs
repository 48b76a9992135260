using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RDPConnManager.Wpf.Services;

/// <summary>Windows security-key (WebAuthn) and sign-in prompts: the window they are shown over.</summary>
public static partial class WindowsWebAuthn
{
    /// <summary>The handle of the program's active window, else the foreground window: the parent of the system's prompts.</summary>
    public static nint ActiveWindowHandle()
    {
        var active = Application.Current?.Dispatcher.CheckAccess() == true ? WindowOwnership.ActiveWindow(null) : null;
        return active is not null ? new WindowInteropHelper(active).Handle : GetForegroundWindow();
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
