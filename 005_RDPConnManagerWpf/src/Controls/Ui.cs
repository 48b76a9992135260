using System.Windows;
using System.Windows.Controls;

namespace RDPConnManager.Wpf.Controls;

/// <summary>Small helpers for controls built in code.</summary>
public static class Ui
{
    /// <summary>Puts a glyph of the icon font before the control's text, or alone when it has none.</summary>
    public static void SetIcon(ContentControl control, string glyph)
    {
        var icon = new TextBlock { Text = glyph, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        if (control.Content is not string { Length: > 0 } text)
        {
            control.Content = icon;
            return;
        }
        icon.Margin = new Thickness(0, 0, 6, 0);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        control.Content = panel;
    }
}
