using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Controls;

/// <summary>An attached placeholder for a <see cref="TextBox"/>: shows <c>Hint.Text</c>
/// as faint text only while the box is empty — what a plain <c>Text=""</c> placeholder
/// doesn't give you. Tracks visibility after the initial load too, so a box that only
/// appears later still gets its hint drawn.</summary>
public static class Hint
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Hint),
            new PropertyMetadata(null, OnTextChanged));

    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        // Unsubscribe first so changing the hint text never adds a second handler.
        box.Loaded -= Update;
        box.TextChanged -= Update;
        box.IsVisibleChanged -= VisibilityChanged;
        box.Loaded += Update;
        box.TextChanged += Update;
        box.IsVisibleChanged += VisibilityChanged;
        Update(box, EventArgs.Empty);
    }

    private static void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        Update(sender, EventArgs.Empty);

    private static void Update(object? sender, EventArgs e)
    {
        // Before the box joins a tree that has an adorner layer there is nowhere to draw; the
        // Loaded handler tries again.
        if (sender is not TextBox box || AdornerLayer.GetAdornerLayer(box) is not { } layer) return;

        HintAdorner? existing = layer.GetAdorners(box)?.OfType<HintAdorner>().FirstOrDefault();
        // Hidden boxes drop the adorner, and the IsVisibleChanged handler adds it back once they
        // show again.
        bool wanted = box.IsVisible && box.Text.Length == 0 && !string.IsNullOrEmpty(GetText(box));
        if (wanted && existing is null) layer.Add(new HintAdorner(box));
        else if (!wanted && existing is not null) layer.Remove(existing);
        else existing?.InvalidateVisual();
    }

    /// <summary>Paints on top of the box, at the text origin.</summary>
    private sealed class HintAdorner : Adorner
    {
        public HintAdorner(UIElement element) : base(element)
        {
            // Clicks go through to the TextBox under the hint.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (AdornedElement is not TextBox box) return;
            Brush foreground = box.TryFindResource("TextControlPlaceholderForeground") as Brush
                ?? box.TryFindResource("TextFillColorTertiaryBrush") as Brush
                ?? Brushes.Gray;

            var hint = new FormattedText(GetText(box) ?? "",
                System.Globalization.CultureInfo.CurrentUICulture,
                box.FlowDirection,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch),
                box.FontSize, foreground,
                VisualTreeHelper.GetDpi(box).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1,
                    box.ActualWidth - box.Padding.Left - box.Padding.Right - 8),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };

            // Single-line boxes center the text vertically; a multi-line one (a
            // TextBox with AcceptsReturn, or wrapping on) has nothing to center
            // against, so line its single-line hint up to the first line instead.
            double top = box.TextWrapping == TextWrapping.Wrap || box.AcceptsReturn
                ? box.Padding.Top + box.BorderThickness.Top + 1
                : (box.ActualHeight - hint.Height) / 2;
            // The two extra pixels follow the TextBox's own text inset.
            drawingContext.DrawText(hint, new Point(
                box.Padding.Left + box.BorderThickness.Left + 2,
                top));
        }
    }
}
