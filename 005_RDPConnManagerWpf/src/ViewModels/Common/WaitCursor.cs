/*
 * Sets or clears the application-wide cursor override, and does nothing when no WPF Application
 * exists.
 */
using System.Windows;
using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Common;

public static class WaitCursor
{
    public static void Show() => Set(Cursors.Wait);
    public static void Hide() => Set(null);

    private static void Set(Cursor? cursor)
    {
        if (Application.Current is null) return;
        Mouse.OverrideCursor = cursor;
    }
}
