using System.Windows;
using System.Windows.Controls;

namespace RDPConnManager.Wpf.Services;

/// <summary>A small borderless window that says what the program is doing while the session opens and the main window loads.</summary>
public static class SplashService
{
    private static Window? _window;
    private static TextBlock? _text;

    /// <summary>Shows the splash with the given text, or changes the text of the one shown.</summary>
    public static void Show(string text)
    {
        if (_window is null)
        {
            _text = new TextBlock { Margin = new Thickness(32, 24, 32, 24), FontSize = 14 };
            _text.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Text.Primary");
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Topmost = true,
                Title = Dialogs.AppTitle,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = Dialogs.AppTitle, FontSize = 20, Margin = new Thickness(32, 24, 32, 0) },
                        _text,
                    },
                },
            };
            _window.SetResourceReference(Control.BackgroundProperty, "Rcm.Surface.Card");
            _window.Show();
        }

        _text!.Text = text;
    }

    /// <summary>Closes the splash, if one is shown.</summary>
    public static void Hide()
    {
        _window?.Close();
        _window = null;
        _text = null;
    }
}
