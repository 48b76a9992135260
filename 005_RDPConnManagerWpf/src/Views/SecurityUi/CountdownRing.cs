/*
 * Draws a countdown ring entirely in OnRender, with no child elements. A grey track circle sits
 * behind an arc whose length is the fraction of Period left in SecondsLeft, and the whole seconds
 * are drawn in the centre. Each brush comes from a theme resource with a fixed fallback. At five
 * seconds or fewer, the arc and the number both switch to the danger colour.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.SecurityUi;

/// <summary>
/// Remaining-time arc shrinking around the ring as the code expires, with the
/// seconds left written in the middle.
/// </summary>
public sealed class CountdownRing : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change to either value trigger a redraw. The defaults are 0 seconds
    /// left and a 30-second period.
    /// </summary>
    public static readonly DependencyProperty SecondsLeftProperty = DependencyProperty.Register(nameof(SecondsLeft), typeof(double), typeof(CountdownRing), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PeriodProperty = DependencyProperty.Register(nameof(Period), typeof(int), typeof(CountdownRing), new FrameworkPropertyMetadata(30, FrameworkPropertyMetadataOptions.AffectsRender));

    public double SecondsLeft { get => (double)GetValue(SecondsLeftProperty); set => SetValue(SecondsLeftProperty, value); }
    public int Period { get => (int)GetValue(PeriodProperty); set => SetValue(PeriodProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        // Nothing is drawn if the size is not finite or is smaller than 8.
        if (double.IsNaN(size) || double.IsInfinity(size) || size < 8) return;

        // The stroke is a ninth of the size, but at least 2. Taking the stroke off the radius
        // keeps the pen's full width inside the element: size 36 gives a stroke of 4 and a radius
        // of 16.
        double stroke = Math.Max(2, size / 9);
        double radius = (size - stroke) / 2;
        if (radius < 1) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // NaN or negative seconds count as 0, so the arc disappears and the number shows 0.
        double left = double.IsNaN(SecondsLeft) ? 0 : Math.Max(0, SecondsLeft);

        Brush track = (TryFindResource("Rcm.Stroke.Default") as Brush)
            ?? (TryFindResource("ControlStrongStrokeColorDisabledBrush") as Brush)
            ?? Brushes.LightGray;
        dc.DrawEllipse(null, new Pen(track, stroke), center, radius, radius);

        Brush arc = left > 5
            ? (TryFindResource("Rcm.Indicator") as Brush)
              ?? (TryFindResource("AccentFillColorDefaultBrush") as Brush)
              ?? Brushes.SteelBlue
            : (TryFindResource("Rcm.Danger") as Brush) ?? Brushes.Firebrick;
        Brush text = left > 5
            ? (TryFindResource("TextFillColorPrimaryBrush") as Brush) ?? Brushes.Black
            : arc;

        // Proportion left, not proportion elapsed: the arc is what's left
        // plausible to type in, so it should be the thing that's filled.
        double fraction = Math.Clamp(left / Math.Max(1, Period), 0, 1);
        var pen = new Pen(arc, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A fraction of 0.999 or more is drawn as a full ellipse, because an arc whose end point
        // equals its start point draws nothing.
        if (fraction >= 0.999)
            dc.DrawEllipse(null, pen, center, radius, radius);
        else if (fraction > 0)
        {
            // The angle is converted to radians with a minimum of 1 degree. For example, 15 of 30
            // seconds gives a fraction of 0.5, a sweep of 180 degrees, which is pi.
            double sweep = Math.Max(1, 360 * fraction) * Math.PI / 180;
            // The arc starts at the top of the circle. Sin and cos measured from there place the
            // end point clockwise.
            var start = new Point(center.X, center.Y - radius);
            var end = new Point(center.X + radius * Math.Sin(sweep), center.Y - radius * Math.Cos(sweep));
            var figure = new StreamGeometry();
            using (StreamGeometryContext ctx = figure.Open())
            {
                ctx.BeginFigure(start, false, false);
                // The large-arc flag is set once the sweep passes pi, for example at 20 of 30
                // seconds, which is 240 degrees. Without it, the short way round would be drawn.
                ctx.ArcTo(end, new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false);
            }
            // Freezing makes the geometry immutable, so it can be reused for rendering without
            // change tracking.
            figure.Freeze();
            dc.DrawGeometry(null, pen, figure);
        }

        // Rounding up means 0.2 seconds left still shows 1, and only exactly 0 shows 0. The digits
        // use the invariant culture, and the font size is about a third of the ring's size, at
        // least 6.
        var glyph = new FormattedText(((int)Math.Ceiling(left)).ToString(System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(TryFindResource("Rcm.Font.Text") as FontFamily ?? new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            Math.Max(6, size / 3.2),
            text,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Subtracting half the text's width and height centres the number on the ring.
        dc.DrawText(glyph, new Point(center.X - glyph.Width / 2, center.Y - glyph.Height / 2));
    }
}
