using Microsoft.Win32;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>
/// Shows a common file dialog, owned by the given window when there is one.
/// </summary>
internal static class TunnelFileDialogs
{
    /// <summary>
    /// ShowDialog returns a nullable bool, so a closed or cancelled dialog counts as false.
    /// </summary>
    public static bool Show(CommonDialog dialog, System.Windows.Window? owner) =>
        (owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
}
