/*
 * Turns a numeric weather code into a localized label through Describe or into a drawing through
 * Draw. Draw reduces the code to one of seven drawing kinds and fits a square into the target box.
 * It then paints an orb, a cloud or both, plus rain streaks, snow dots, fog bars or a bolt; Orb
 * and Cloud take absolute positions derived from that square.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// Condition icons for the weather card, drawn with vector geometry — no emoji and
/// no icon font.
/// </summary>
public static class WeatherArt
{
    private enum Kind { Clear, Partly, Cloud, Fog, Rain, Snow, Storm }

    /// <summary>
    /// Each listed code maps to a localization key through L.T; any other code, negative ones
    /// included, yields a plain dash instead.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        0 => L.T("reports.dashboard.weather.code.clear"),
        1 => L.T("reports.dashboard.weather.code.mainlyClear"),
        2 => L.T("reports.dashboard.weather.code.partlyCloudy"),
        3 => L.T("reports.dashboard.weather.code.overcast"),
        45 or 48 => L.T("reports.dashboard.weather.code.fog"),
        51 or 53 or 55 => L.T("reports.dashboard.weather.code.drizzle"),
        56 or 57 => L.T("reports.dashboard.weather.code.freezingDrizzle"),
        61 => L.T("reports.dashboard.weather.code.lightRain"),
        63 => L.T("reports.dashboard.weather.code.rain"),
        65 => L.T("reports.dashboard.weather.code.heavyRain"),
        66 or 67 => L.T("reports.dashboard.weather.code.freezingRain"),
        71 => L.T("reports.dashboard.weather.code.lightSnow"),
        73 => L.T("reports.dashboard.weather.code.snow"),
        75 => L.T("reports.dashboard.weather.code.heavySnow"),
        77 => L.T("reports.dashboard.weather.code.snowGrains"),
        80 or 81 => L.T("reports.dashboard.weather.code.rainShowers"),
        82 => L.T("reports.dashboard.weather.code.violentShowers"),
        85 or 86 => L.T("reports.dashboard.weather.code.snowShowers"),
        95 => L.T("reports.dashboard.weather.code.thunderstorm"),
        96 or 99 => L.T("reports.dashboard.weather.code.thunderstormHail"),
        _ => "—",
    };

    /// <summary>
    /// Coarser than Describe: unlisted codes fall to Cloud, except anything 95 or above, which the
    /// open-ended range sends to Storm; for example 53 gives Rain and 90 gives Cloud.
    /// </summary>
    private static Kind KindOf(int code) => code switch
    {
        0 => Kind.Clear,
        1 or 2 => Kind.Partly,
        3 => Kind.Cloud,
        45 or 48 => Kind.Fog,
        >= 51 and <= 67 or >= 80 and <= 82 => Kind.Rain, // drizzle, rain and showers
        >= 71 and <= 77 or 85 or 86 => Kind.Snow,
        >= 95 => Kind.Storm,
        _ => Kind.Cloud,
    };

    // Clouds follow the theme so they stay readable on both surfaces; the sun, the
    // moon, the rain and the bolt keep their own hue in both.
    private static readonly Color Sun = Color.FromRgb(250, 190, 40);
    private static readonly Color Moon = Color.FromRgb(214, 220, 235);
    private static readonly Color Rain = Color.FromRgb(70, 150, 240);
    private static readonly Color Bolt = Color.FromRgb(250, 204, 21);

    /// <summary>
    /// Read on each Draw call, so a theme switch takes effect the next time the icon renders.
    /// </summary>
    private static Color CloudColor => ThemeService.IsDark
        ? Color.FromRgb(200, 204, 214)
        : Color.FromRgb(160, 170, 186);

    /// <summary>Draws the icon for <paramref name="code"/>; <paramref name="day"/> false swaps the sun for a moon.</summary>
    public static void Draw(DrawingContext dc, int code, bool day, Rect box)
    {
        var kind = KindOf(code);
        // s is the side of the largest square centred in box; a 40×30 box gives s = 30, x0 = X + 5
        // and y0 = Y, so the icon never stretches.
        var s = Math.Min(box.Width, box.Height);
        var x0 = box.X + (box.Width - s) / 2;
        var y0 = box.Y + (box.Height - s) / 2;
        // P maps fractions of that square to absolute points, e.g. P(0.5, 0.5) is the centre.
        Point P(double px, double py) => new(x0 + s * px, y0 + s * py);

        var cloud = CloudColor;
        Pen Line(Color c, double w) => new(DashColors.Brush(c), w)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };

        switch (kind)
        {
            case Kind.Clear:
                Orb(dc, day, x0 + s * 0.18, y0 + s * 0.18, s * 0.64);
                break;

            case Kind.Partly:
                Orb(dc, day, x0 + s * 0.06, y0 + s * 0.04, s * 0.56);
                Cloud(dc, x0 + s * 0.22, y0 + s * 0.36, s * 0.74, cloud);
                break;

            case Kind.Fog:
                Cloud(dc, x0 + s * 0.12, y0 + s * 0.12, s * 0.76, cloud);
                // Two fog bars under the cloud, the lower one shorter (0.26–0.74 against 0.14–0.86
                // of the width).
                var fog = Line(cloud, s * 0.06);
                dc.DrawLine(fog, new Point(x0 + s * 0.14, y0 + s * 0.76), new Point(x0 + s * 0.86, y0 + s * 0.76));
                dc.DrawLine(fog, new Point(x0 + s * 0.26, y0 + s * 0.90), new Point(x0 + s * 0.74, y0 + s * 0.90));
                break;

            case Kind.Cloud:
            case Kind.Rain:
            case Kind.Snow:
            case Kind.Storm:
                // These four kinds share the large cloud; plain Cloud draws nothing more.
                Cloud(dc, x0 + s * 0.10, y0 + s * 0.06, s * 0.8, cloud);
                if (kind == Kind.Rain)
                {
                    var drop = Line(Rain, s * 0.065);
                    for (var i = 0; i < 3; i++)
                    {
                        // Streaks sit at 0.32, 0.49 and 0.66 of the width and slant left by 0.05
                        // as they fall from 0.68 to 0.86.
                        var dx = x0 + s * (0.32 + i * 0.17);
                        dc.DrawLine(drop, new Point(dx, y0 + s * 0.68), new Point(dx - s * 0.05, y0 + s * 0.86));
                    }
                }
                else if (kind == Kind.Snow)
                {
                    // Flakes use white on the dark theme and a blue tint on the light one; heights
                    // alternate 0.75, 0.85, 0.75 so they look scattered.
                    var flake = DashColors.Brush(ThemeService.IsDark ? Colors.White : Color.FromRgb(120, 170, 230));
                    for (var i = 0; i < 3; i++)
                        dc.DrawEllipse(flake, null, new Point(x0 + s * (0.32 + i * 0.17), y0 + s * (i % 2 == 0 ? 0.75 : 0.85)), s * 0.05, s * 0.05);
                }
                else if (kind == Kind.Storm)
                {
                    var bolt = new StreamGeometry();
                    using (var g = bolt.Open())
                    {
                        // One closed, filled figure of seven points; it is painted with a brush
                        // and no pen, so only the fill shows.
                        g.BeginFigure(P(0.52, 0.60), true, true);
                        g.PolyLineTo([P(0.38, 0.80), P(0.50, 0.80), P(0.42, 0.98), P(0.66, 0.72), P(0.54, 0.72), P(0.62, 0.60)], true, false);
                    }
                    dc.DrawGeometry(DashColors.Brush(Bolt), null, bolt);
                }
                break;
        }
    }

    /// <summary>The sun — disc with eight rays, or a crescent moon at night.</summary>
    private static void Orb(DrawingContext dc, bool day, double x, double y, double d)
    {
        if (!day)
        {
            // The crescent is the disc minus a slightly smaller circle shifted right by 0.34d and
            // up by 0.14d, which leaves a thin arc on the left.
            var crescent = new CombinedGeometry(GeometryCombineMode.Exclude,
                new EllipseGeometry(new Rect(x, y, d, d)),
                new EllipseGeometry(new Rect(x + d * 0.34, y - d * 0.14, d * 0.9, d * 0.9)));
            dc.DrawGeometry(DashColors.Brush(Moon), null, crescent);
            return;
        }
        var c = new Point(x + d / 2, y + d / 2);
        // Eight rays at 45° steps run from 0.36d to 0.50d from the centre, so they stand clear of
        // the disc of radius 0.25d drawn after them.
        var ray = new Pen(DashColors.Brush(Sun), d * 0.08) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        for (var i = 0; i < 8; i++)
        {
            var a = i * Math.PI / 4;
            dc.DrawLine(ray,
                new Point(c.X + Math.Cos(a) * d * 0.36, c.Y + Math.Sin(a) * d * 0.36),
                new Point(c.X + Math.Cos(a) * d * 0.50, c.Y + Math.Sin(a) * d * 0.50));
        }
        dc.DrawEllipse(DashColors.Brush(Sun), null, c, d * 0.25, d * 0.25);
    }

    /// <summary>A cloud built from the standard three-bump-plus-base silhouette.</summary>
    private static void Cloud(DrawingContext dc, double x, double y, double w, Color color)
    {
        // Nonzero filling makes the overlapping shapes read as one solid silhouette painted in a
        // single DrawGeometry call.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        group.Children.Add(new EllipseGeometry(new Rect(x, y + w * 0.28, w * 0.42, w * 0.38))); // left
        group.Children.Add(new EllipseGeometry(new Rect(x + w * 0.20, y + w * 0.08, w * 0.50, w * 0.50))); // top
        group.Children.Add(new EllipseGeometry(new Rect(x + w * 0.50, y + w * 0.24, w * 0.44, w * 0.42))); // right
        // The base ends at y + 0.66w, the same line as the bottoms of the left and right bumps,
        // giving a flat underside; the whole shape spans 0.94w across.
        group.Children.Add(new RectangleGeometry(new Rect(x + w * 0.20, y + w * 0.40, w * 0.56, w * 0.26))); // base
        dc.DrawGeometry(DashColors.Brush(color), null, group);
    }
}
