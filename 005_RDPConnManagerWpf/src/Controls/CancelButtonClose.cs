using System.Windows;
using System.Windows.Controls;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// Makes a cancel button (IsCancel) close its window also when the window was opened with Show:
/// WPF itself closes only windows opened with ShowDialog.
/// </summary>
public static class CancelButtonClose
{
    public static void Register() =>
        EventManager.RegisterClassHandler(typeof(Button), System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnClick));

    private static void OnClick(object sender, RoutedEventArgs e)
    {
        // WPF answers a cancel button in a dialog itself, by setting DialogResult.
        if (sender is Button { IsCancel: true } button && Window.GetWindow(button) is { } window
            && ShowingAsDialog?.GetValue(window) is false)
        {
            window.Close();
        }
    }

    // Non-public WPF field; if a WPF build lacks it, modeless windows keep WPF's own behaviour.
    private static readonly System.Reflection.FieldInfo? ShowingAsDialog = typeof(Window).GetField(
        "_showingAsDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
}
