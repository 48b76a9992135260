// ReportChart.cs — custom WPF chart element.
//
// A read-only, DataContext-driven chart that renders a ReportResult in one of
// these chart types (Spec.Type):
//
//   "bar"   | Horizontal bars, one row per category (X column). Up to 4
//           | series, colour-coded with a legend row. Numeric axis labels are
//           | shortened via Short().
//   "line"  | One polyline per series across the category ticks, with point
//           | markers when there are at most 40 points.
//   "area"  | Same as "line", with the region between the line and zero
//           | filled translucently.
//   other   | Vertical grouped bars.
//
// Pure code-behind, no third-party chart/plotting library.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// Custom chart element. Read-only; bound to `Result` (the ReportResult DTO—
/// `Columns` of {Name,Type} with `Rows` as object[] per row) and `Spec` (the
/// chart descriptor).
/// </summary>
public sealed class ReportChart : FrameworkElement
{
    public static readonly DependencyProperty ResultProperty =
        DependencyProperty.Register(nameof(Result), typeof(RDPConnManager.Models.ReportResult), typeof(ReportChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SpecProperty =
        DependencyProperty.Register(nameof(Spec), typeof(RDPConnManager.Models.ReportChartSpec), typeof(ReportChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public RDPConnManager.Models.ReportResult? Result
    {
        get => (RDPConnManager.Models.ReportResult?)GetValue(ResultProperty);
        set => SetValue(ResultProperty, value);
    }

    public RDPConnManager.Models.ReportChartSpec? Spec
    {
        get => (RDPConnManager.Models.ReportChartSpec?)GetValue(SpecProperty);
        set => SetValue(SpecProperty, value);
    }

    /// <summary>Fixed series palette for the light theme.</summary>
    private static readonly System.Windows.Media.Color[] Light = new[]
    {
        Hex("#2A78D6"), Hex("#EB6834"), Hex("#1BAF7A"), Hex("#EDA100"),
    };

    /// <summary>Same palette, slightly muted for dark backgrounds.</summary>
    private static readonly System.Windows.Media.Color[] Dark = new[]
    {
        Hex("#3987E5"), Hex("#D95926"), Hex("#199E70"), Hex("#C98500"),
    };

    /// <summary>UI culture used for label and value display.</summary>
    private static CultureInfo Fmt => L.Culture;

    private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private readonly ToolTip _tip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };
    private int _hover = -1;
    /// <summary>Set by OnRender each frame — the plot rect in logical units,
    /// used by OnMouseMove to hit-test the current category.</summary>
    private Rect _plot;

    public ReportChart()
    {
        ToolTip = _tip;
        // Zero delays make the tooltip follow category changes right away.
        ToolTipService.SetInitialShowDelay(this, 0);
        ToolTipService.SetBetweenShowDelay(this, 0);
        // The handler is unsubscribed on Unload so the static ThemeService event does not keep an
        // unloaded chart alive. It is re-added on Load because a control can be loaded again.
        Unloaded += (_, _) => ThemeService.Changed -= InvalidateVisual;
        Loaded += (_, _) => ThemeService.Changed += InvalidateVisual;
    }

    /// <summary>Parses Result+Spec into the category labels and per-series
    /// numeric value arrays the renderers share. Returns null when there's
    /// nothing to draw (no rows, no spec, or no usable Y column).
    ///
    /// Null or non-convertible cells become null — such a cell draws no
    /// bar/point for that category and is left out of min/max scaling.</summary>
    private (List<string> labels, List<(string name, double?[] values)> series)? Data()
    {
        if (Result?.Rows is not { Count: > 0 } || Spec is not { } spec)
            return null;
        var x = Result.Columns.FindIndex(c => c.Name == spec.X);
        // An unmatched spec.X silently uses column 0 as categories.
        if (x < 0) x = 0; // fall back to the first column.

        // Y columns: up to 4 of spec.Y, excluding the X column.
        var yIdx = spec.Y.Select(y => Result.Columns.FindIndex(c => c.Name == y))
                        .Where(i => i >= 0 && i != x).Take(4).ToList();
        // Only when none of spec.Y matches is a single numeric column picked automatically.
        if (yIdx.Count == 0) // fall back to the first numeric column
            yIdx = Result.Columns.Select((c, i) => (c, i))
                         .Where(t => t.i != x && t.c.Type is "int" or "real")
                         .Select(t => t.i).Take(1).ToList();
        if (yIdx.Count == 0) return null;

        // Only the first 200 rows are read, so later rows never become categories and never count
        // toward the axis range.
        var rows = Result.Rows.Take(200).ToList();
        var labels = rows.Select(row => Convert.ToString(row[x], Fmt) ?? "").ToList();
        var series = yIdx.Select(i => (Result.Columns[i].Name,
            rows.Select(row => ToDouble(row[i]))
                .ToArray())).ToList();
        return (labels, series);
    }

    /// <summary>Converts a cell to a double, or null when it is not numeric.</summary>
    private static double? ToDouble(object? o)
    {
        if (o is not IConvertible v) return null;
        try { return v.ToDouble(CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>Brush resource lookup with a hardcoded fallback for when the
    /// key is missing.</summary>
    private System.Windows.Media.Brush Res(string key, System.Windows.Media.Brush fallback) =>
        TryFindResource(key) as System.Windows.Media.Brush ?? fallback;

    /// <summary>Clears the previous frame, then branches on Spec.Type to the
    /// renderers (see the file header for which type draws what).</summary>
    protected override void OnRender(DrawingContext dc)
    {
        var size = new Size(ActualWidth, ActualHeight); // logical DIPs.
        // A transparent fill over the whole element makes the empty areas hit-testable, so mouse
        // moves reach OnMouseMove.
        dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(size));
        // Below 80×60 DIPs there is no room for the plot, so only the transparent background is
        // drawn.
        if (Data() is not { } data || size.Width < 80 || size.Height < 60) return;
        var (cats, series) = data;
        var text = Res("TextFillColorSecondaryBrush", System.Windows.Media.Brushes.Gray);
        var ink = Res("TextFillColorPrimaryBrush", System.Windows.Media.Brushes.Black);
        var grid = Res("Rcm.Stroke.Subtle", System.Windows.Media.Brushes.LightGray);
        // New brushes are created each frame from the current theme, so a theme change repaints
        // with the right palette.
        var prim = (ThemeService.IsDark ? Dark : Light).Select(
            c => (System.Windows.Media.Brush)new System.Windows.Media.SolidColorBrush(c)).ToArray();

        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        System.Windows.Media.Typeface typeface = new(new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        System.Windows.Media.FormattedText Txt(string s, System.Windows.Media.Brush brush, double sizePt = 11) =>
            new(s, Fmt, System.Windows.FlowDirection.LeftToRight, typeface, sizePt, brush, dpi);
        var all = series.SelectMany(s => s.values).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // Both min and max are clamped to include zero so bars and area fills always grow from a
        // visible zero line. With no values at all, the range falls back to 0..1.
        var max = all.Count == 0 ? 1 : Math.Max(all.Max(), 0);
        (var step, top, bottom) = Nice(all.Count == 0 ? 0 : Math.Min(all.Min(), 0), max);

        // "bar" puts categories on the vertical axis so long names fit
        // horizontally. With more than one series a legend row is drawn above
        // the plot.
        bool horizontal = Spec!.Type == "bar";
        int legendH = series.Count > 1 ? 24 : 0;
        if (series.Count > 1)
        {
            double x = 0;
            for (int s = 0; s < series.Count; s++)
            {
                dc.DrawRoundedRectangle(prim[s], null, new Rect(x, 5, 10, 10), 2, 2);
                var label = Txt(series[s].name, ink, 12);
                dc.DrawText(label, new Point(x + 16, 2));
                x += 16 + label.Width + 18;
            }
        }

        if (horizontal)
        {
            // Category label column: as wide as the longest label, capped at
            // 35% of the control width.
            double labelW = Math.Min(size.Width * 0.35, cats.Select(c => Txt(c, text, 11).Width).DefaultIfEmpty(0).Max() + 12);
            _plot = new Rect(labelW, legendH + 4, Math.Max(10, size.Width - labelW - 50), Math.Max(10, size.Height - legendH - 26));
            double band = _plot.Height / cats.Count;
            // Half a step is added to the loop bound so accumulated floating-point error cannot
            // drop the top gridline.
            for (double v = bottom; v <= top + step / 2; v += step)
            {
                double px = _plot.Left + (v - bottom) / (top - bottom) * _plot.Width;
                dc.DrawLine(new System.Windows.Media.Pen(grid, 1), new Point(px, _plot.Top), new Point(px, _plot.Bottom));
                var l = Txt(Short(v), text, 10);
                dc.DrawText(l, new Point(px - l.Width / 2, _plot.Bottom + 4));
            }
            double baseline = _plot.Left + (0 - bottom) / (top - bottom) * _plot.Width;
            for (int c = 0; c < cats.Count; c++)
            {
                var l = Txt(cats[c], c == _hover ? ink : text, 11);
                l.MaxTextWidth = labelW - 10; l.MaxLineCount = 1; l.Trimming = System.Windows.TextTrimming.CharacterEllipsis;
                // Category labels are skipped once rows are shorter than 12 DIPs, since the text
                // would overlap.
                if (band >= 12) dc.DrawText(l, new Point(0, _plot.Top + c * band + band / 2 - l.Height / 2));
                // Bar thickness divides the band among series with 2-DIP gaps, kept between 2 and
                // 22 DIPs. For example, a 40-DIP band with 2 series gives (34/2)-2 = 15.
                var barH = Math.Clamp((band - 6) / series.Count - 2, 2, 22);
                var groupH = series.Count * (barH + 2) - 2;
                for (int s = 0; s < series.Count; s++)
                {
                    if (series[s].values[c] is not { } v) continue; // see Data(): null cell -> no bar.
                    double px = _plot.Left + (v - bottom) / (top - bottom) * _plot.Width;
                    double py = _plot.Top + c * band + (band - groupH) / 2 + s * (barH + 2);
                    // Bars extend from the zero baseline in either direction and are kept at least
                    // 1 DIP long so zero values stay visible.
                    var rect = new Rect(Math.Min(baseline, px), py, Math.Max(1, Math.Abs(px - baseline)), barH);
                    dc.DrawRoundedRectangle(prim[s], null, rect, Math.Min(4, barH / 2), Math.Min(4, barH / 2));
                }
            }
            return;
        }

        // The axis-label gutter is sized from the wider of the top and bottom labels, since these
        // are the extremes of the scale.
        double left = new[] { top, bottom }.Select(v => Txt(Short(v), text, 10).Width).Max() + 8;
        _plot = new Rect(left, legendH + 8, Math.Max(10, size.Width - left - 4), Math.Max(10, size.Height - legendH - 34));

        // All series share a single vertical scale.
        for (double v = bottom; v <= top + step / 2; v += step)
        {
            double py = Y(v);
            // The grid line at value zero, within a tolerance of step/1000 for floating-point
            // drift, uses the stronger stroke.
            dc.DrawLine(new System.Windows.Media.Pen(Math.Abs(v) < step / 1000 ? Res("Rcm.Stroke.Strong", System.Windows.Media.Brushes.Gray) : grid, 1), new Point(_plot.Left, py), new Point(_plot.Right, py));
            var l = Txt(Short(v), text, 10);
            dc.DrawText(l, new Point(left - 6 - l.Width, py - l.Height / 2));
        }
        width = _plot.Width / cats.Count;
        // Shows every Nth category label, with N chosen so the widest label plus 8 DIPs of padding
        // fits. For example, a 90-DIP widest label in a 30-DIP column gives a stride of 4.
        int stride = Math.Max(1, (int)Math.Ceiling(cats.Select(c => Txt(c, text, 10).Width + 8).DefaultIfEmpty(1).Max() / width));
        for (int c = 0; c < cats.Count; c += stride)
        {
            var l = Txt(cats[c], c == _hover ? ink : text, 10);
            // A kept label may use the width of the skipped columns next to it, with at least 20
            // DIPs.
            l.MaxTextWidth = Math.Max(20, width * stride - 4); l.MaxLineCount = 1; l.Trimming = System.Windows.TextTrimming.CharacterEllipsis;
            dc.DrawText(l, new Point(_plot.Left + c * width + width / 2 - Math.Min(l.Width, l.MaxTextWidth) / 2, _plot.Bottom + 6));
        }
        if (_hover >= 0 && _hover < cats.Count)
            dc.DrawRectangle(Res("Rcm.Fill.Hover", System.Windows.Media.Brushes.Transparent), null, new Rect(_plot.Left + _hover * width, _plot.Top, width, _plot.Height));
        if (Spec.Type is "line" or "area")
        {
            // Draw later series first so the first series ends up on top.
            for (int draw = series.Count - 1; draw >= 0; draw--)
            {
                var points = series[draw].values.Select((v, c) => v is { } n ? (Point?)new Point(_plot.Left + c * width + width / 2, Y(n)) : null).Where(p => p is not null).Select(p => p!.Value).ToList();
                if (points.Count == 0) continue;
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(points[0], Spec.Type == "area", false);
                    context.PolyLineTo(points.Skip(1).ToList(), true, true);
                }
                if (Spec.Type == "area")
                {
                    var fill = new StreamGeometry();
                    using (var context = fill.Open())
                    {
                        // The fill polygon starts and ends on the zero line, directly below the
                        // first and last points, so the area closes against zero rather than the
                        // axis bottom.
                        context.BeginFigure(new Point(points[0].X, Y(0)), true, true);
                        context.PolyLineTo(points.Concat([new Point(points[^1].X, Y(0))]).ToList(), true, true);
                    }
                    // The shared palette brush is cloned before the opacity change so the line and
                    // markers keep full opacity.
                    var brush = prim[draw].Clone();
                    brush.Opacity = .18;
                    dc.DrawGeometry(brush, null, fill);
                }
                dc.DrawGeometry(null, new System.Windows.Media.Pen(prim[draw], 2) { LineJoin = PenLineJoin.Round }, geometry);
                // Markers are drawn on every point only when there are 40 or fewer points.
                // Otherwise only the hovered index gets a marker. The index counts non-null
                // points, so after null cells it can drift from the category index.
                if (points.Count <= 40 || _hover >= 0) foreach (var (p, c) in points.Select((p, c) => (p, c)))
                    if (points.Count <= 40 || c == _hover) dc.DrawEllipse(prim[draw], new System.Windows.Media.Pen(Res("Rcm.Surface.Card", System.Windows.Media.Brushes.White), 2), p, 4, 4);
            }
            return;
        }
        // The bar group takes 72% of the category width, capped at 28 DIPs per bar plus 2-DIP
        // gaps.
        double groupW = Math.Min(width * .72, 28 * series.Count + 2 * (series.Count - 1));
        double barW = Math.Max(1, (groupW - 2 * (series.Count - 1)) / series.Count);
        for (int c = 0; c < cats.Count; c++)
        {
            double groupX = _plot.Left + c * width + (width - groupW) / 2;
            for (int s = 0; s < series.Count; s++)
            {
                if (series[s].values[c] is not { } v) continue; // see Data(): null cell -> no bar.
                double y = Y(v), zero = Y(0);
                var rect = new Rect(groupX + s * (barW + 2), Math.Min(y, zero), barW, Math.Max(1, Math.Abs(zero - y)));
                double r = Math.Min(4, barW / 2);
                dc.DrawRoundedRectangle(prim[s], null, rect, r, r);
            }
        }
    }

    /// <summary>Maps a value to a vertical coordinate in the current plot
    /// rect; bottom/top/width are set by OnRender for the current frame.</summary>
    private double Y(double v) => _plot.Bottom - (v - bottom) / (top - bottom) * _plot.Height;
    /// <summary>
    /// These are instance fields written by OnRender through Nice() and the category width. Y() and
    /// OnMouseMove read whatever the latest frame left here, so they are only meaningful after at
    /// least one render.
    /// </summary>
    private double bottom, top, width;

    /// <summary>Nice round-number axis step+bounds (about four intervals) for
    /// an arbitrary [min,max] range. <paramref name="min"/> may be negative.</summary>
    private static (double step, double top, double bottom) Nice(double min, double max)
    {
        // A tiny minimum span keeps an all-zero range from producing a zero step.
        var raw = Math.Max(max - min, 1e-9) / 4;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // Picks the smallest step from the 1/2/2.5/5/10 ladder that covers a quarter of the span.
        // For example, min 0 and max 730 give raw 182.5 and magnitude 100, so the step is 200, top
        // is 800 and bottom is 0.
        var step = new double[] { 1, 2, 2.5, 5, 10 }.Select(m => m * magnitude).First(s => s >= raw);
        var top = Math.Ceiling(max / step) * step;
        var bottom = Math.Floor(min / step) * step;
        // If max and min fall on the same multiple of the step, this keeps top - bottom non-zero
        // so Y() and the horizontal mapping never divide by zero.
        if (top <= bottom) top = bottom + step;
        return (step, top, bottom);
    }

    /// <summary>Shorthand for axis labels (millions/thousands); exact values
    /// still show in the hover tooltip (OnMouseMove).</summary>
    private static string Short(double v)
    {
        if (Math.Abs(v) >= 1_000_000) return L.F("ui.chart.millions", ("value", (v / 1_000_000).ToString("0.#", Fmt)));
        if (Math.Abs(v) >= 10_000) return L.F("ui.chart.thousands", ("value", (v / 1_000).ToString("0.#", Fmt)));
        return v.ToString(Math.Abs(v) < 10 && v != Math.Round(v) ? "0.##" : "0", Fmt);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Data() is not { } data || _plot.Width <= 0) return;
        var (cats, series) = data;
        var p = e.GetPosition(this);
        bool horizontal = Spec?.Type == "bar"; // see OnRender.
        // This must use the same band/width formula as OnRender, or hovering would highlight a
        // different category from the one under the cursor.
        int i = horizontal
            ? (int)Math.Floor((p.Y - _plot.Top) / (_plot.Height / cats.Count))
            : (int)Math.Floor((p.X - _plot.Left) / (_plot.Width / cats.Count));
        // Positions past the right or bottom plot edge are rejected explicitly. Positions above or
        // left of the plot already give a negative index.
        if (i < 0 || i >= cats.Count || (horizontal ? p.Y > _plot.Bottom : p.X > _plot.Right)) i = -1;
        // Repainting and rebuilding the tooltip happen only when the hovered category changes, not
        // on every mouse move.
        if (i == _hover) return;
        _hover = i;
        InvalidateVisual();
        if (i < 0) { _tip.IsOpen = false; return; }
        // All series of the hovered category at once, with exact values.
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = cats[i], FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var colors = ThemeService.IsDark ? Dark : Light;
        for (int s = 0; s < series.Count; s++)
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            row.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = new System.Windows.Media.SolidColorBrush(colors[s]), Margin = new Thickness(0, 0, 6, 0) });
            var value = series[s].values[i];
            // Whole numbers show without decimals and others with two. A null cell shows as a
            // dash.
            row.Children.Add(new TextBlock { Text = series[s].name + ": " + (value is { } n ? n.ToString(n == Math.Round(n) ? "N0" : "N2", Fmt) : "—") });
            panel.Children.Add(row);
        }
        _tip.Content = panel;
        _tip.IsOpen = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Clearing the hover index ensures the next entry re-opens the tooltip even if it lands on
        // the same category.
        _hover = -1; _tip.IsOpen = false; InvalidateVisual();
    }
}
