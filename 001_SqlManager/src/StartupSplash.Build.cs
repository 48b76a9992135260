namespace SqlManager;

public static partial class StartupSplash
{
    /// <summary>Okno ekranu startowego: nazwa, wersja i podpis etapu w kolorach motywu.</summary>
    private static Window Build(bool dark)
    {
        var fg = dark ? Brushes.White : Brushes.Black;
        // Build stores the caption in the static _status so later stage updates can change its
        // text; each call to Build replaces the field with a new TextBlock.
        _status = new TextBlock { Text = "Uruchamianie…", Foreground = fg, Opacity = 0.7, Margin = new Thickness(0, 12, 0, 0) };
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = AppInfo.Name, FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = fg });
        panel.Children.Add(new TextBlock { Text = "v" + AppInfo.Version, Foreground = fg, Opacity = 0.7 });
        panel.Children.Add(_status);
        // The window has no border, stays on top and is left out of the taskbar; its background
        // follows the same dark flag as the text colour.
        return new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
            Width = 420, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x24) : Color.FromRgb(0xF7, 0xF7, 0xF9)),
            Content = panel,
        };
    }
}
