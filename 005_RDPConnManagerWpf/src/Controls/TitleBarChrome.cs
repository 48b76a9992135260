using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// Own title bar of a window drawn in its client area: the bar drags and double-clicks like the
/// system caption, the three caption buttons minimize, maximize/restore and close, and a maximized
/// window keeps its content inside the screen.
/// </summary>
public static class TitleBarChrome
{
    private const string MaximizeGlyph = "\uE922";
    private const string RestoreGlyph = "\uE923";

    public static void Attach(Window window, FrameworkElement titleBar, Button minButton, Button maxButton,
        Button closeButton, FrameworkElement root)
    {
        var chrome = new WindowChrome
        {
            CaptionHeight = titleBar.Height > 0 ? titleBar.Height : 32,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        };
        WindowChrome.SetWindowChrome(window, chrome);
        // The caption height follows the bar, whose height the window may change.
        titleBar.SizeChanged += (_, _) => chrome.CaptionHeight = titleBar.ActualHeight;

        foreach (var button in new[] { minButton, maxButton, closeButton })
            WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        minButton.Click += (_, _) => window.WindowState = WindowState.Minimized;
        maxButton.Click += (_, _) => window.WindowState =
            window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        closeButton.Click += (_, _) => window.Close();

        void Sync()
        {
            var maximized = window.WindowState == WindowState.Maximized;
            maxButton.Content = maximized ? RestoreGlyph : MaximizeGlyph;
            // A maximized borderless window reaches past the screen by the resize frame; the margin
            // brings its content back inside.
            var frame = SystemParameters.WindowResizeBorderThickness;
            root.Margin = maximized
                ? new Thickness(frame.Left + 1, frame.Top + 1, frame.Right + 1, frame.Bottom + 1)
                : new Thickness(0);
        }
        window.StateChanged += (_, _) => Sync();
        Sync();
    }
}
