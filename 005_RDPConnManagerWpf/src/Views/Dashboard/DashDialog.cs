/*
 * Builds the common frame for the Start-page dialogs. It creates a title header, a content slot
 * that subclasses fill through Body, and a right-aligned footer with Cancel and a default OK
 * button. OK asks the virtual Accept hook before it sets DialogResult. The static helpers build a
 * wrapped caption, PropertyChanged-triggered bindings and a coloured icon chip that adapts to the
 * dark or light theme.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Shared shell for the Start-page dialogs; Cancel is IsCancel, so Escape closes every dialog.</summary>
public abstract class DashDialog : Window
{
    protected readonly Button Ok;
    /// <summary>
    /// Holds whatever a subclass assigns to Body. It is not focusable, so Tab moves straight into
    /// the subclass's own controls.
    /// </summary>
    private readonly ContentControl _content;
    protected UIElement Body
    {
        set => _content.Content = value;
    }

    protected DashDialog(string title, double width, double height, string okText)
    {
        Title = title;
        Width = width;
        // The window is made 40 units taller than the height argument.
        Height = height + 40;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _content = new ContentControl { Focusable = false };

        Ok = new Button { Content = okText, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        // SetResourceReference is a dynamic lookup, so the style follows later resource changes
        // such as a theme switch.
        Ok.SetResourceReference(StyleProperty, "Rcm.Button.Primary");
        // Setting DialogResult closes a modal window. When Accept returns false, the dialog stays
        // open.
        Ok.Click += (_, _) => { if (Accept()) DialogResult = true; };

        // Cancel is added before OK in the footer, so OK ends up rightmost.
        var cancel = new Button { Content = L.T("common.cancel"), MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        cancel.SetResourceReference(StyleProperty, "Rcm.Button.Secondary");
        var footer = new Border
        {
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Children =
                {
                    cancel,
                    Ok
                }
            }
        };
        footer.SetResourceReference(StyleProperty, "Rcm.DialogFooter");
        DockPanel.SetDock(footer, Dock.Bottom);
        var header = new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 4) };
        header.SetResourceReference(StyleProperty, "Rcm.Text.Subtitle");
        DockPanel.SetDock(header, Dock.Top);
        var body = new DockPanel
        {
            Margin = new Thickness(24, 20, 24, 16),
            Children = { header, _content }
        };
        // The footer is added first so it claims the bottom edge. The body DockPanel is the last
        // child, so it fills the rest; inside it, the header docks to the top and _content fills
        // below.
        Content = new DockPanel { Children = { footer, body } };
    }

    /// <summary>
    /// The hook that subclasses override to validate or commit before closing. The default always
    /// allows the dialog to close.
    /// </summary>
    protected virtual bool Accept() => true;

    protected static TextBlock Caption(string text)
    {
        var caption = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return caption;
    }

    protected static void Bind(FrameworkElement element, System.Windows.DependencyProperty property,
        string path, BindingMode mode = BindingMode.OneWay)
        => element.SetBinding(property, new Binding(path) { Mode = mode, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

    protected static Border Chip(string glyph, Color color, double size = 36)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontSize = size * 0.5,
            Foreground = DashColors.Brush(ThemeService.IsDark ? DashColors.Lighten(color) : color)
        };
        icon.SetResourceReference(StyleProperty, "Rcm.Icon");
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4.5),
            Background = DashColors.Brush(color, (byte)(ThemeService.IsDark ? 46 : 30)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        };
    }
}
