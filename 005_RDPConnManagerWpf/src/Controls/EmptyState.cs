using System.Windows;
using System.Windows.Controls;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// The placeholder of an empty list or page: an icon, a title, a description and, below them,
/// the content (usually the button that fills the place).
/// </summary>
public class EmptyState : ContentControl
{
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(EmptyState));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyState));
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(EmptyState));

    public EmptyState()
    {
        // The placeholder itself takes no keyboard focus, but the content below it still can.
        Focusable = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        // Long descriptions wrap within 420 units rather than stretching across the page.
        panel.SetValue(MaxWidthProperty, 420.0);
        panel.AppendChild(Text(GlyphProperty, t =>
        {
            t.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
            t.SetValue(TextBlock.FontSizeProperty, 32.0);
        }));
        panel.AppendChild(Text(TitleProperty, t => t.SetResourceReference(StyleProperty, "Rcm.Text.Subtitle")));
        panel.AppendChild(Text(DescriptionProperty, t => t.SetResourceReference(StyleProperty, "Rcm.Text.Caption")));
        // A ContentPresenter in a ContentControl template shows the control's Content by default,
        // so the button passed as content appears here.
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(MarginProperty, new Thickness(0, 12, 0, 0));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        panel.AppendChild(content);
        // The template is built in code, so the control needs no style in a resource dictionary.
        Template = new ControlTemplate(typeof(EmptyState)) { VisualTree = panel };
    }

    private static FrameworkElementFactory Text(DependencyProperty source, Action<FrameworkElementFactory> look)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // A template binding is one-way, so the text follows Glyph, Title and Description whenever
        // they change.
        text.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(source));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        text.SetValue(MarginProperty, new Thickness(0, 4, 0, 0));
        // The look is applied after the shared defaults, so it can override any of them.
        look(text);
        return text;
    }

    public string? Glyph { get => (string?)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Description { get => (string?)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
}
