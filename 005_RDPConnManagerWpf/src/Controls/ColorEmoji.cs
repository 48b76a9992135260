using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Controls;

/// <summary>An emoji drawn from Segoe UI Emoji's colour tables (<see cref="EmojiFont"/>).
/// Falls back to plain grey text when the font has no such glyph.</summary>
public sealed class ColorEmoji : FrameworkElement
{
    public static readonly DependencyProperty EmojiProperty =
        DependencyProperty.Register(nameof(Emoji), typeof(string), typeof(ColorEmoji),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public ColorEmoji()
    {
        // SetCurrentValue rather than a local value, so styles and bindings such as EmojiText's
        // can still set the size.
        SetCurrentValue(WidthProperty, 20.0);
        SetCurrentValue(HeightProperty, 20.0);
        SnapsToDevicePixels = true;
    }

    public string? Emoji
    {
        get => (string?)GetValue(EmojiProperty);
        set => SetValue(EmojiProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double side = Math.Min(ActualWidth, ActualHeight);
        // Under 2 pixels there is nothing worth drawing; an empty Emoji draws nothing and isn't
        // hit-testable.
        if (side < 2 || string.IsNullOrEmpty(Emoji)) return;

        // A transparent fill makes the whole box hit-testable.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        Drawing? layered = EmojiFont.Get(EmojiCatalog.CodePoint(Emoji!));
        if (layered is null)
        {
            // At 0.8 of the side the fallback glyph fits inside the box with some room.
            var fallback = new FormattedText(Emoji!,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Emoji"), side * 0.8, Brushes.Gray,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(fallback, new Point((ActualWidth - fallback.Width) / 2,
                (ActualHeight - fallback.Height) / 2));
            return;
        }

        // The drawing is normalized into a one-unit box, so centering is
        // translate-then-scale.
        dc.PushTransform(new TranslateTransform(
            (ActualWidth - side) / 2, (ActualHeight - side) / 2));
        // Pushed after the translation so it applies first: the unit box grows to side, and then
        // moves to the centre.
        dc.PushTransform(new ScaleTransform(side, side));
        dc.DrawDrawing(layered);
        // One Pop for each Push, in reverse order.
        dc.Pop();
        dc.Pop();
    }
}
