using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RDPConnManager.Wpf;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// Emotes above TelbeDex's head: a rounded white balloon with a pointer, popping
/// in on a spring, then rising and fading. Text emotes are drawn as big, bold
/// glyphs; the others (heart, note, star) are shapes in their own color.
/// </summary>
internal static class Emote
{
    /// <summary>Lifetime of an emote in seconds.</summary>
    public const double Life = 1.9;

    private static readonly Typeface Bold = new(new FontFamily("Segoe UI Variable Display, Segoe UI"),
        FontStyles.Normal, FontWeights.Black, FontStretches.Normal);

    public static void Draw(DrawingContext dc, EmoteKind kind, Point anchor,
        double age, bool calm, double dpi)
    {
        // Nothing is drawn outside the emote's lifetime, so callers may pass any age.
        if (kind == EmoteKind.None || age < 0 || age >= Life) return;
        // Spring pop in normal motion; calm mode holds the size still and only
        // fades in.
        double pop = calm ? 1 : Ease.Spring(age * 1.10);
        // Fades out over the last 0.35 s; in calm mode it also fades in over the first 0.15 s. At
        // age 1.72 the alpha is 0.18 / 0.35 ≈ 0.51.
        double alpha = Math.Clamp((Life - age) / 0.35, 0, 1) * (calm ? Math.Min(1, age / 0.15) : 1);
        double rise = calm ? 0 : -Ease.OutCubic(age / Life) * 10;
        // The wobble decays with exp(-2.5·age), so it is nearly still after about a second.
        double swing = calm ? 0 : Math.Sin(age * 9) * 6 * Math.Exp(-age * 2.5);

        var red = SpaceDog.Solid(BrandColors.Red);
        var black = SpaceDog.Solid(Color.FromRgb(0x1E, 0x22, 0x30));

        var label = kind switch
        {
            EmoteKind.Exclaim => Text("!", 20, red, dpi),
            EmoteKind.Question => Text("?", 20, red, dpi),
            EmoteKind.Bark => Text(L.T("tutorial.sydanor.woof"), 14, red, dpi),
            EmoteKind.Sweat => Text("…", 18, black, dpi),
            _ => null
        };
        // At least 30 wide, with 8 of padding on each side of wider text such as the bark word.
        double badgeWidth = label != null ? Math.Max(30, label.Width + 16) : 30;

        // Four pushes. Each must be matched by one of the four Pops at the end, or later drawing
        // inherits this opacity and transform.
        dc.PushOpacity(alpha);
        dc.PushTransform(new TranslateTransform(anchor.X, anchor.Y + rise));
        dc.PushTransform(new RotateTransform(swing));
        // Scaling about the origin, which is the pointer tip at the anchor, makes the balloon grow
        // out of the pointer.
        dc.PushTransform(new ScaleTransform(pop, pop, 0, 0));

        // The badge: a rounded white balloon with a sharp pointer; the pop
        // and the swing grow it from the pointer and wobble it on it. A soft
        // shadow keeps it legible on the mascot's white coat.
        var badge = new Rect(-badgeWidth / 2, -36, badgeWidth, 30);
        var shadow = SpaceDog.Solid(Color.FromArgb(70, 0, 0, 10));
        dc.DrawRoundedRectangle(shadow, null,
            new Rect(badge.X + 1.5, badge.Y + 2.5, badge.Width, badge.Height), 15, 15);
        var white = SpaceDog.Solid(Colors.White);
        dc.DrawRoundedRectangle(white, null, badge, 15, 15);
        var pointer = new StreamGeometry();
        using (var g = pointer.Open())
        {
            // The pointer points down-left from the balloon's bottom edge at -6 toward the anchor.
            g.BeginFigure(new Point(-7, -7), true, true);
            g.LineTo(new Point(-9, 2), true, false);
            g.LineTo(new Point(4, -7), true, false);
        }
        // Frozen because it is drawn once and never changed.
        pointer.Freeze();
        dc.DrawGeometry(white, null, pointer);

        // Icons sit in the badge's own middle, so the pop scales them together
        // with it.
        var center = new Point(0, badge.Y + 15);
        if (label != null)
        {
            dc.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));
        }
        else
        {
            var (geometry, color, scale) = kind switch
            {
                EmoteKind.Heart => (ArtShapes.Heart, BrandColors.Red, 9.5),
                EmoteKind.Note => (ArtShapes.Note, Color.FromRgb(0x1E, 0x22, 0x30), 10.0),
                _ => (ArtShapes.Star, Color.FromRgb(0xF5, 0xB4, 0x00), 11.0)
            };
            // A heart also beats, except in calm mode; ♪ and ★ hold still.
            double beat = kind == EmoteKind.Heart && !calm
                ? 1 + 0.12 * Math.Max(0, Math.Sin(age * 14)) : 1;
            // The heart is nudged half a unit down so it looks centered.
            dc.PushTransform(new TranslateTransform(center.X, center.Y + (kind == EmoteKind.Heart ? 0.5 : 0)));
            dc.PushTransform(new ScaleTransform(scale * beat, scale * beat));
            dc.DrawGeometry(SpaceDog.Solid(color), null, geometry);
            // These two pops undo the icon's translate and scale; the outer four come after.
            dc.Pop();
            dc.Pop();
        }

        dc.Pop();
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    // Bold, with enough stroke weight to keep the glyph solid against the bubble.
    private static FormattedText Text(string text, double size, Brush brush, double dpi)
        => new(text, L.Culture, FlowDirection.LeftToRight, Bold, size, brush, dpi);
}
