/*
 * Paints the guided tour each frame from state it reads off the owning TutorialWindow: time, dog
 * pose, particles, star drift, bubble scale, emote and pointer side. OnRender takes one of two
 * paths. While docking it draws only smoke, the dog and flame particles. Otherwise it layers
 * stars, smoke, the shadow, flame and ring particles, the spacewalkers around the dog, the header,
 * the speech bubble, the emote and the edge wedge. FitHeight measures every step's text with the
 * same typefaces and column width, so the window can be sized before anything is drawn.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// The guided tour's painting surface: the starfield, the particles, the dog, its speech bubble
/// and the edge pointer. While docking only the dog and its particles are drawn.
/// </summary>
internal sealed class TutorialScene : FrameworkElement
{
    /// <summary>
    /// Each family string names a fallback face after the comma, used when the first face is not
    /// installed.
    /// </summary>
    private static readonly Typeface Ui = new("Segoe UI Variable Text, Segoe UI");
    private static readonly Typeface UiBold = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface Display = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal);

    // Position, depth and phase are seeded: frame timing does not change where the stars are.
    private readonly (double X, double Y, double Depth, double Phase)[] _stars;

    /// <summary>
    /// OnRender draws nothing until this is set and the window has at least one step.
    /// </summary>
    public TutorialWindow? Owner { get; set; }

    public TutorialScene()
    {
        // The fixed seed gives every scene the same 55 stars: X and Y as fractions in [0,1), depth
        // from 1 to 3.2, and a twinkle phase from 0 to 2π.
        var random = new Random(7);
        _stars = Enumerable.Range(0, 55).Select(_ => (random.NextDouble(), random.NextDouble(),
            1 + random.NextDouble() * 2.2, random.NextDouble() * Math.PI * 2)).ToArray();
        Cursor = Cursors.SizeAll;
    }

    /// <summary>
    /// While docking, the dog is centred and 0.8 times as wide as the surface is tall. For example,
    /// a 600×200 surface gives x 220 and width 160. Otherwise it is a fixed 150-wide column at the
    /// left, 44 px shorter than the surface, but never under 10 px.
    /// </summary>
    public static Rect DogRect(Size size, bool docking) => docking
        ? new Rect(size.Width / 2 - size.Height * .4, 0, size.Height * .8, size.Height)
        : new Rect(6, 10, 150, Math.Max(10, size.Height - 44));

    protected override void OnRender(DrawingContext dc)
    {
        TutorialWindow? window = Owner;
        if (window is null || window.Steps.Count == 0) return;
        double w = ActualWidth, h = ActualHeight, t = window.Now;
        Rect dog = DogRect(RenderSize, window.Docking);
        DogPose pose = window.Pose;

        // A transparent fill makes every point of the element hit-testable, not only the painted
        // shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        if (window.Docking)
        {
            // Smoke goes under the dog and flames over it, so exhaust appears to come from behind.
            DrawParticles(dc, window, true);
            SpaceDog.Draw(dc, dog, t, pose, window.DogTilt, window.DogThrust, window.FlameSway, window.ReducedMotion);
            DrawParticles(dc, window, false);
            return;
        }

        Vector shift = window.StarShift;
        foreach ((double fx, double fy, double depth, double phase) in _stars)
        {
            // Far stars crawl; near ones sweep past faster.
            byte alpha = (byte)(90 + 165 * (.5 + .5 * Math.Sin(t * 1.7 + phase)));
            // C# % keeps the dividend's sign, so adding w and taking % again wraps into [0,w). For
            // example, with w 800 and an offset of -200: -200 % 800 is -200, +800 gives 600, and %
            // 800 leaves 600. Deeper stars move up to 3.2 times as far for the same shift.
            double x = ((fx * w + shift.X * depth * .6) % w + w) % w;
            double y = ((fy * h + shift.Y * depth * .6) % h + h) % h;
            dc.DrawEllipse(SpaceDog.Solid(Color.FromArgb(alpha, 255, 255, 255)), null, new Point(x + depth / 2, y + depth / 2), depth / 2, depth / 2);
        }

        DrawParticles(dc, window, true);
        // Shadow strength is 1 while flying. Otherwise it is Hop/50 capped at 1.2, so a Hop of 25
        // gives 0.5.
        SpaceDog.DrawShadow(dc, dog, t, window.DogThrust, window.Flying ? 1 : Math.Min(1.2, pose.Hop / 50.0));
        DrawParticles(dc, window, false);
        // Spacewalkers are drawn twice, once behind and once in front of the dog, so they can pass
        // around it.
        Spacewalkers.Draw(dc, dog, t, front: false, window.ReducedMotion);
        SpaceDog.Draw(dc, dog, t, pose, window.DogTilt, window.DogThrust, window.FlameSway, window.ReducedMotion);
        Spacewalkers.Draw(dc, dog, t, front: true, window.ReducedMotion);

        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double textLeft = dog.Right + 4, textRight = w - 14;
        TutorialStep step = window.Steps[window.Index];
        // Passing double.MaxValue as the width leaves the header unwrapped.
        Text(dc, "Sydanor Ping".ToUpperInvariant(), 11.3, UiBold, Color.FromRgb(255, 150, 160), new Point(textLeft, 13), double.MaxValue, dpi);
        if (!window.Celebrating)
        {
            // The step counter is right-aligned by subtracting its measured width from the right
            // margin.
            FormattedText count = Formatted($"{window.Index + 1} / {window.Steps.Count}", 11.3, Ui, Color.FromRgb(160, 170, 210), dpi);
            dc.DrawText(count, new Point(textRight - count.Width, 13));
        }
        // The panel starts at y 36 and leaves 90 px below it during steps and 50 px while
        // celebrating. Both sides are floored at 10.
        var panel = new Rect(textLeft, 36, Math.Max(10, textRight - textLeft), Math.Max(10, h - (window.Celebrating ? 50 : 90)));

        double pop = window.BubbleScale;
        // At a pop of .01 or less the bubble is skipped. Opacity is pop×2.5, so it is fully opaque
        // from a pop of 0.4 onward.
        if (pop > .01)
        {
            // The scale pivots on the tail's tip, 12 px left of the panel, so the bubble grows out
            // of that point.
            var pivot = new Point(panel.Left - 12, panel.Top + 46);
            dc.PushOpacity(Math.Min(1, pop * 2.5));
            dc.PushTransform(new ScaleTransform(pop, pop, pivot.X, pivot.Y));
            SolidColorBrush fill = SpaceDog.Solid(Color.FromArgb(240, 255, 255, 255));
            dc.DrawRoundedRectangle(fill, null, panel, 12, 12);
            var tail = new StreamGeometry();
            using (StreamGeometryContext g = tail.Open())
            {
                g.BeginFigure(new Point(panel.Left + 1, panel.Top + 34), true, true);
                g.LineTo(pivot, true, false);
                g.LineTo(new Point(panel.Left + 1, panel.Top + 54), true, false);
            }
            dc.DrawGeometry(fill, null, tail);
            var content = new Rect(panel.Left + 12, panel.Top + 10, Math.Max(10, panel.Width - 24), Math.Max(10, panel.Height - 20));
            if (window.Celebrating)
            {
                FormattedText done = Formatted(L.T("tutorial.done"), 40, Display, BrandColors.Red, dpi);
                dc.DrawText(done, new Point(content.Left, content.Top - 4));
                FormattedText detail = Formatted(window.CelebrationText, 14, Ui, Color.FromRgb(48, 56, 80), dpi);
                detail.MaxTextWidth = content.Width;
                // Kept at 1 or more so it stays positive even when the heading fills the content
                // area.
                detail.MaxTextHeight = Math.Max(1, content.Height - done.Height);
                detail.Trimming = TextTrimming.WordEllipsis;
                dc.DrawText(detail, new Point(content.Left, content.Top + done.Height - 2));
            }
            else
            {
                FormattedText title = Formatted(step.Title, 18, UiBold, Color.FromRgb(20, 24, 48), dpi);
                title.MaxTextWidth = content.Width;
                dc.DrawText(title, content.TopLeft);
                // While text is still typing, a block cursor is appended to the visible part.
                string body = window.ShownText(out bool typing);
                FormattedText copy = Formatted(body + (typing ? "▌" : ""), 13.3, Ui, Color.FromRgb(48, 56, 80), dpi);
                copy.MaxTextWidth = content.Width;
                copy.MaxTextHeight = Math.Max(1, content.Height - title.Height - 4);
                copy.Trimming = TextTrimming.WordEllipsis;
                dc.DrawText(copy, new Point(content.Left, content.Top + title.Height + 4));
            }
            // These two pops undo the transform and the opacity pushed above, in reverse order.
            dc.Pop();
            dc.Pop();
        }

        (EmoteKind kind, double progress) = window.CurrentEmote;
        if (kind != EmoteKind.None)
        {
            // Only Hop is copied into the pose, so the emote anchor follows hop and tilt but no
            // other pose fields.
            Matrix toDevice = SpaceDog.BodyTransform(dog, t, window.DogTilt, new DogPose { Hop = pose.Hop });
            Point dogHead = toDevice.Transform(SpaceDog.EmoteAnchor);
            // The emote is kept at least 10 px inside the dog's right edge and no higher than y
            // 38.
            Emote.Draw(dc, kind, new Point(Math.Min(dogHead.X, dog.Right - 10), Math.Max(38, dogHead.Y)), progress, window.ReducedMotion, dpi);
        }
        if (window.PointTo is { } side) DrawPointer(dc, side, t, w, h);
    }

    private static void DrawParticles(DrawingContext dc, TutorialWindow window, bool smoke)
    {
        foreach (TutorialWindow.Particle particle in window.Particles)
        {
            if (particle.Smoke != smoke) continue;
            Point screen = window.FromScreen(particle.Position);
            // ratio runs from 0 at birth to 1 at end of life and drives size, colour and alpha.
            double ratio = particle.Age / particle.Life;
            if (smoke)
            {
                double radius = particle.Size * (1 + ratio * 2.2) * window.ContentScale;
                // Smoke fades in over the first sixth of its life and then fades out. At ratio .1
                // the alpha is 70 × 0.9 × 0.6, which truncates to 37. The radius grows to 3.2
                // times the particle's size.
                var puff = new RadialGradientBrush(Color.FromArgb((byte)(70 * (1 - ratio) * Math.Min(1, ratio * 6)), 196, 204, 228),
                    Color.FromArgb(0, 150, 160, 190));
                puff.Freeze();
                dc.DrawEllipse(puff, null, screen, radius, radius);
            }
            else if (particle.Ring)
            {
                // Rings widen to 4.5 times their size and are squashed to 45% height. The pen
                // thins from 3.8 to 0.6.
                double radius = particle.Size * (1 + ratio * 3.5) * window.ContentScale;
                var pen = new Pen(SpaceDog.Solid(Color.FromArgb((byte)(220 * (1 - ratio)), 255, 196, 90)), 3.2 * (1 - ratio) + .6);
                pen.Freeze();
                dc.DrawEllipse(null, pen, screen, radius, radius * .45);
            }
            else
            {
                // Flames step from yellow to orange to red at ratios .35 and .7. Alpha falls as
                // 1-ratio², and the radius shrinks to half.
                Color hot = ratio < .35 ? Color.FromRgb(255, 240, 160) : ratio < .7 ? Color.FromRgb(255, 160, 50) : Color.FromRgb(230, 70, 30);
                hot.A = (byte)(255 * (1 - ratio * ratio));
                double radius = particle.Size * (1 - ratio * .5) * window.ContentScale;
                dc.DrawEllipse(SpaceDog.Solid(hot), null, screen, radius, radius);
            }
        }
    }

    private static void DrawPointer(DrawingContext dc, PointerSide side, double t, double w, double h)
    {
        // A small red wedge at the screen edge that nudges toward the pointee.
        double nudge = Math.Sin(t * 6) * 3;
        Point[] points = side switch
        {
            PointerSide.Left => [new Point(4 - nudge, h / 2), new Point(16 - nudge, h / 2 - 12), new Point(16 - nudge, h / 2 + 12)],
            PointerSide.Right => [new Point(w - 4 + nudge, h / 2), new Point(w - 4 - 12 + nudge, h / 2 - 12), new Point(w - 4 - 12 + nudge, h / 2 + 12)],
            PointerSide.Top => [new Point(w / 2, 4 - nudge), new Point(w / 2 - 12, 16 - nudge), new Point(w / 2 + 12, 16 - nudge)],
            _ => [new Point(w / 2, h - 4 + nudge), new Point(w / 2 - 12, h - 4 - 12 + nudge), new Point(w / 2 + 12, h - 4 - 12 + nudge)],
        };
        var pointer = new StreamGeometry();
        using (StreamGeometryContext g = pointer.Open())
        {
            g.BeginFigure(points[0], true, true);
            g.LineTo(points[1], true, false);
            g.LineTo(points[2], true, false);
        }
        dc.DrawGeometry(SpaceDog.Solid(BrandColors.Red), null, pointer);
    }

    /// <summary>
    /// Shared text factory that uses the current localization culture and brushes from
    /// SpaceDog.Solid.
    /// </summary>
    private static FormattedText Formatted(string text, double size, Typeface typeface, Color color, double dpi)
        => new(text, L.Culture, FlowDirection.LeftToRight, typeface, size, SpaceDog.Solid(color), dpi);

    /// <summary>
    /// Height that fits every step's copy and every finale at the given width, never below
    /// <paramref name="height"/> and capped at 520.
    /// </summary>
    internal static double FitHeight(double width, double height, IEnumerable<TutorialStep> steps, IEnumerable<string> finales)
    {
        // width-198 matches the drawn column: the text starts at 160 (dog rect 6+150+4), there are
        // 14 px on the right, and 24 px of insets. Text is measured at 1 pixel per dip, with the
        // typing cursor appended so the text still fits while the cursor shows.
        double column = Math.Max(100, width - 198), best = height;
        foreach (TutorialStep step in steps)
        {
            FormattedText title = Formatted(step.Title, 18, UiBold, Colors.Black, 1);
            title.MaxTextWidth = column;
            FormattedText body = Formatted(step.Text + "▌", 13.3, Ui, Colors.Black, 1);
            body.MaxTextWidth = column;
            // 116 is a fixed allowance for the header, the bubble insets and the space below the
            // panel.
            best = Math.Max(best, title.Height + 4 + body.Height + 116);
        }
        FormattedText done = Formatted(L.T("tutorial.done"), 40, Display, Colors.Black, 1);
        foreach (string finale in finales)
        {
            FormattedText line = Formatted(finale, 14, Ui, Colors.Black, 1);
            line.MaxTextWidth = column;
            best = Math.Max(best, done.Height + line.Height + 72);
        }
        // The result is rounded up and capped at 520. If every text already fits, the given height
        // is returned unchanged.
        return Math.Min(520, Math.Ceiling(best));
    }

    private static void Text(DrawingContext dc, string text, double size, Typeface typeface, Color color, Point at, double maxWidth, double dpi)
    {
        FormattedText formatted = Formatted(text, size, typeface, color, dpi);
        // double.MaxValue means no limit, so MaxTextWidth is left unset.
        if (maxWidth < double.MaxValue) formatted.MaxTextWidth = maxWidth;
        dc.DrawText(formatted, at);
    }
}
