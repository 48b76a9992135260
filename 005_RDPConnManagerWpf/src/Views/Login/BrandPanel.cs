using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Login;

/// <summary>The accent-coloured side panel of the login windows: the program's name over a headline of one or more lines.</summary>
public sealed class BrandPanel : Border
{
    private readonly TextBlock _headline = new() { FontSize = 22, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };

    public BrandPanel()
    {
        Width = 220;
        Padding = new Thickness(24);
        SetResourceReference(BackgroundProperty, "Rcm.Accent.ActiveBrush");
        var name = new TextBlock { Text = Services.Dialogs.AppTitle, FontWeight = FontWeights.SemiBold };
        name.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.Font.Brand");
        _headline.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.Font.Display");
        var panel = new StackPanel { Children = { name, _headline } };
        panel.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Rcm.Accent.ActiveForegroundBrush");
        Child = panel;
    }

    /// <summary>The headline, one line per entry.</summary>
    public string?[] Headline
    {
        get => _headline.Text.Split('\n');
        set => _headline.Text = string.Join("\n", value);
    }
}
