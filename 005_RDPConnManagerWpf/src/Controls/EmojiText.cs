/*
 * Attached property that rebuilds a TextBlock's inlines whenever its value changes, splitting the
 * text with EmojiCatalog.Segments into plain runs and emoji hosted in ColorEmoji elements. Each
 * emoji's width and height are bound to the TextBlock's FontSize through a scaling converter, so
 * they follow later font size changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Controls;

/// <summary>Replaces emoji in a <see cref="TextBlock"/>'s text with inline
/// <see cref="ColorEmoji"/>, sized at 1.3 times the text's font size and top aligned;
/// everything else stays a plain <see cref="System.Windows.Documents.Run"/>.</summary>
public static class EmojiText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(EmojiText),
            new PropertyMetadata(null, OnTextChanged));

    private static readonly IValueConverter EmojiSize = new ScaleBy(1.3);

    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

    private sealed class ScaleBy(double factor) : IValueConverter
    {
        /// <summary>
        /// The result is rounded to whole units, e.g. a font size of 14 gives 18.2, which becomes
        /// 18; a value that is not a double falls back to 18.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is double size ? Math.Round(size * factor) : 18.0;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text) return;
        // Every change rebuilds the inlines from scratch, so old runs and emoji never pile up.
        text.Inlines.Clear();
        foreach (EmojiSegment segment in EmojiCatalog.Segments(e.NewValue as string))
        {
            if (!segment.IsEmoji)
            {
                text.Inlines.Add(new System.Windows.Documents.Run(segment.Text));
                continue;
            }

            var color = new ColorEmoji { Emoji = segment.Text, Margin = new Thickness(1, 0, 1, 0) };
            // The binding's source is the TextBlock itself, not its DataContext, and the same
            // binding feeds both width and height so the emoji stays square.
            Binding fontSize = new("FontSize") { Source = text, Converter = EmojiSize };
            color.SetBinding(FrameworkElement.WidthProperty, fontSize);
            color.SetBinding(FrameworkElement.HeightProperty, fontSize);
            text.Inlines.Add(new System.Windows.Documents.InlineUIContainer(color)
            {
                BaselineAlignment = BaselineAlignment.Top,
            });
        }
    }
}
