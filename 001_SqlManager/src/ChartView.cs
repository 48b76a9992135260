/*
 * Draws a chart from a ChartData straight into the element's DrawingContext, with no charting
 * library. The chart is vertical bars, horizontal bars, a line or time series, or a donut, picked
 * by Kind. OnRender stacks the title and subtitle from the top and the notes from the bottom, then
 * adds an optional legend. It passes the remaining rectangle to one Draw* method, which lays out
 * its own scale, gridlines, marks and labels. Each Draw* method leaves its plot geometry in _plot,
 * _band, _pos, _valueToPx, _segments and _donutTotal. HitTest reads those fields, so hover answers
 * always describe the most recent render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SqlManager;

/// <summary>
/// Custom-rendered chart (DrawingVisual) — no third-party charting dependency. All
/// drawing is skia-style: crisp hairlines on a whole-pixel grid, value axis + ticks,
/// theme palette colours (light/dark switch), measured text placement, rounded bars.
/// </summary>
internal sealed class ChartView : FrameworkElement
{
    /// <summary>
    /// Pad is the outer margin and also the legend row height; BarMax caps one bar's thickness in
    /// pixels; Gap is the space between the bars of one category.
    /// </summary>
    private const double Pad = 18, BarMax = 24, Gap = 2;
    private ChartData? _data;
    /// <summary>
    /// The setter does not compare against the old value, so assigning the same instance still
    /// forces a full redraw.
    /// </summary>
    public ChartData? Data { get => _data; set { _data = value; InvalidateVisual(); } }

    /// <summary>
    /// A comma-separated family list makes WPF fall back to the second family when the first is not
    /// installed.
    /// </summary>
    static readonly Typeface Regular = new("Segoe UI Variable Text, Segoe UI");
    static readonly Typeface Semi = new(new FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>Geometry of the current plot, kept for the hover hit-test.</summary>
    Rect _plot;
    /// <summary>
    /// Pixel size of one category slot: width for vertical bars and lines, height for horizontal
    /// bars, or the spacing between points on a time axis.
    /// </summary>
    double _band;
    /// <summary>
    /// Centre coordinate of each category in the last render (x for vertical bars and lines, y for
    /// horizontal bars); Nearest's binary search assumes it ascends.
    /// </summary>
    double[] _pos = Array.Empty<double>();
    /// <summary>
    /// Value-to-pixel mapping of the last render, kept so HitTest can place hover dots on the line.
    /// </summary>
    Func<double, double>? _valueToPx;
    /// <summary>
    /// Donut slice geometry paired with its category index, in drawing order, for hit-testing.
    /// </summary>
    readonly List<(Geometry Seg, int Index)> _segments = new();
    /// <summary>
    /// Sum of the positive donut values, which hover percentages are divided by.
    /// </summary>
    double _donutTotal;

    /// <summary>
    /// Passed to NiceScale so that integer-only data gets whole-number steps; an empty series list
    /// also counts as all-integer.
    /// </summary>
    bool AllInteger => _data is not null && _data.Series.All(s => s.Decimals == 0);

    /// <summary>
    /// Looks the brush up on every call so theme switches take effect on the next render; a missing
    /// or non-brush resource becomes gray, so drawing code never gets null.
    /// </summary>
    public Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
    /// <summary>
    /// Layout depends entirely on ActualWidth and ActualHeight, so every size change triggers a
    /// redraw.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) { base.OnRenderSizeChanged(sizeInfo); InvalidateVisual(); }

    /// <summary>
    /// Text is measured with the current DPI so glyph metrics match the device pixels.
    /// </summary>
    double Dip => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    /// <summary>
    /// With maxWidth above zero, text is cut to one line with an ellipsis; the floor of 8 px still
    /// leaves room for the ellipsis on very narrow widths.
    /// </summary>
    FormattedText Text(string s, double size, Brush brush, bool semi = false, double maxWidth = 0)
    {
        var t = new FormattedText(s, ChartWindow.Pl, FlowDirection.LeftToRight,
            semi ? Semi : Regular, size, brush, Dip);
        if (maxWidth > 0) { t.MaxTextWidth = Math.Max(8, maxWidth); t.MaxLineCount = 1; t.Trimming = TextTrimming.CharacterEllipsis; }
        return t;
    }

    /// <summary>1 px pen that lands on whole or half device pixels (skia-style crisp lines).</summary>
    static Pen Hairline(Brush b) { var p = new Pen(b, 1) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat }; p.Freeze(); return p; }
    /// <summary>
    /// Moves a coordinate to the nearest half pixel so a 1 px line covers exactly one device pixel:
    /// 10.2 becomes round(9.7)+0.5 = 10.5, and 10.7 becomes round(10.2)+0.5 = 10.5.
    /// </summary>
    static double Snap(double v) => Math.Round(v - 0.5) + 0.5;

    /// <summary>
    /// Resets the hit-test state before anything is drawn. An early return therefore leaves HitTest
    /// returning null instead of answering from a stale layout.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        _segments.Clear();
        _pos = Array.Empty<double>();
        _valueToPx = null;
        dc.DrawRectangle(Res("SurfaceBrush"), null, new Rect(0, 0, w, h));
        // Below 120 px in either direction only the background is painted.
        if (_data is null || w < 120 || h < 120) return;

        var textBrush = Res("TextBrush");
        var subtle = Res("SubtleBrush");
        // y is the running top edge; each header element advances it by its measured height.
        double y = 14;
        var title = Text(_data.Title, 15, textBrush, semi: true, maxWidth: w - Pad * 2);
        dc.DrawText(title, new Point(Pad, y)); y += title.Height + 1;
        var sub = Text(_data.Subtitle, 12, subtle, maxWidth: w - Pad * 2);
        dc.DrawText(sub, new Point(Pad, y)); y += sub.Height + 10;

        // Notes are stacked upward from near the bottom edge; walking the list backwards keeps the
        // first note highest. With h = 400 the cursor starts at 388, and a 15 px note moves it to
        // 371.
        double bottom = h - Pad + 6;
        for (int n = _data.Notes.Count - 1; n >= 0; n--)
        {
            var note = Text("ⓘ  " + _data.Notes[n], 11.5, subtle, maxWidth: w - Pad * 2);
            bottom -= note.Height + 2;
            dc.DrawText(note, new Point(Pad, bottom));
        }
        // An extra 8 px separates the plot from the notes block.
        if (_data.Notes.Count > 0) bottom -= 8;

        // An empty-state message replaces the legend and plot and is centred in the space between
        // the header and the notes.
        if (_data.Empty is not null)
        {
            var msg = Text(_data.Empty, 14, subtle);
            dc.DrawText(msg, new Point((w - msg.Width) / 2, y + (bottom - y - msg.Height) / 2));
            return;
        }

        // legend
        if (_data.Series.Count >= 2 && _data.Kind != ChartKind.Donut)
        {
            // x is the running cursor within a legend row; each row is Pad (18 px) tall.
            double x = Pad, rowH = Pad;
            var legendText = Res("SecondaryTextBrush");
            foreach (var s in _data.Series)
            {
                var t = Text(s.Name, 12, legendText, maxWidth: 220);
                double cell = 20 + t.Width + Pad;
                // Wraps to a new row when the cell would overflow, unless the cell already starts
                // the row, so an over-wide entry is still placed.
                if (x + cell > w - Pad && x > Pad) { x = Pad; y += rowH; }
                var sw = ChartPalette.Series(s.Slot);
                if (_data.Kind == ChartKind.Line)
                    dc.DrawRoundedRectangle(sw, null, new Rect(x, y + rowH / 2 - 1.5, 14, 3), 1.5, 1.5); // line preview
                else
                    dc.DrawRoundedRectangle(sw, null, new Rect(x + 2, y + rowH / 2 - 5, 10, 10), 2, 2);  // bar/donut swatch
                dc.DrawText(t, new Point(x + 20, y + (rowH - t.Height) / 2));
                x += cell;
            }
            y += rowH + 8;
        }

        // The plot area is clamped to at least 10×10 so later divisions by its size stay finite.
        var area = new Rect(Pad, y, Math.Max(10, w - Pad * 2), Math.Max(10, bottom - y));
        // Any kind other than BarH, Line or Donut falls through to vertical bars.
        switch (_data.Kind)
        {
            case ChartKind.BarH: DrawBarsH(dc, area); break;
            case ChartKind.Line: DrawLine(dc, area); break;
            case ChartKind.Donut: DrawDonut(dc, area); break;
            default: DrawBars(dc, area); break;
        }
    }

    /// <summary>Value range across all series (optionally extended to include 0).</summary>
    (double Lo, double Hi) Domain(bool includeZero)
    {
        // Nulls are skipped; when every value is null or there are none, the range defaults to
        // 0..1. With values 5..20 and includeZero, the result is (0, 20).
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (var s in _data!.Series)
            foreach (var v in s.Values)
                if (v is { } d) { if (d < lo) lo = d; if (d > hi) hi = d; }
        if (double.IsInfinity(lo)) { lo = 0; hi = 1; }
        if (includeZero) { lo = Math.Min(0, lo); hi = Math.Max(0, hi); }
        return (lo, hi);
    }

    /// <summary>Vertical bars — categories × series. Value axis on the left.</summary>
    void DrawBars(DrawingContext dc, Rect area)
    {
        var d = _data!;
        int n = d.Labels.Count, k = d.Series.Count;
        var subtle = Res("SubtleBrush");
        var labelBrush = Res("SecondaryTextBrush");
        // Value labels are only tried when there are at most 24 bars in total.
        bool values = n * k <= 24;
        var (dlo, dhi) = Domain(includeZero: true);
        double vht = values && dhi > 0 ? 16 : 4, labelH = 20;
        double top = area.Top + vht;
        double bot = area.Bottom - labelH - (values && dlo < 0 ? 16 : 0);
        // Asks for roughly one tick per 55 px of plot height, never fewer than 2; a 330 px plot
        // asks for 6.
        var (lo, hi, step) = Fmt.NiceScale(dlo, dhi, (int)Math.Max(2, (bot - top) / 55), AllInteger);

        var ticks = TickValues(lo, hi, step);
        var tickText = ticks.Select(t => Text(Fmt.Tick(t, step), 11, subtle)).ToList();
        // The plot starts just right of the widest tick label plus a 10 px gap.
        double plotLeft = area.Left + tickText.Max(t => t.Width) + 10;
        _plot = new Rect(plotLeft, top, Math.Max(10, area.Right - plotLeft), Math.Max(10, bot - top));
        // Linear map with lo at the plot bottom and hi at the top: with lo = 0, hi = 100, height
        // 200 and bottom 300, the value 25 maps to 250.
        double Px(double v) => _plot.Bottom - (v - lo) / (hi - lo) * _plot.Height;
        _valueToPx = Px;
        DrawValueGrid(dc, ticks, tickText, Px, horizontal: false);

        _band = _plot.Width / n;
        // A group is at most 72% of the band and at most k bars at BarMax. With band 100 and k =
        // 3: group = 72, bw = (72-4)/3 ≈ 22.7, group recomputed = 72. With band 200, bw reaches
        // the 24 px cap and group = 76.
        double group = Math.Min(_band * 0.72, k * BarMax + (k - 1) * Gap);
        double bw = Math.Max(1, Math.Min(BarMax, (group - (k - 1) * Gap) / k));
        group = k * bw + (k - 1) * Gap;
        // Pixel of value 0; every bar spans from here to its value, so negative bars hang below
        // it.
        double zero = Px(0);
        _pos = new double[n];

        var rects = new List<Rect>();
        // All bar boxes of a column are collected before any of its labels, so a label is rejected
        // when it covers any bar in that category, including bars drawn after it.
        var dataRects = new List<Rect>(); // bar boxes only — a column's labels never block each other
        for (int i = 0; i < n; i++)
        {
            double center = _plot.Left + (i + 0.5) * _band;
            _pos[i] = center;
            dataRects.Clear();
            for (int j = 0; j < k; j++)
                if (d.Series[j].Values[i] is { } bv)
                    dataRects.Add(new Rect(center - group / 2 + j * (bw + Gap), Math.Min(Px(bv), zero), bw, Math.Abs(Px(bv) - zero)));
            for (int j = 0; j < k; j++)
            {
                if (d.Series[j].Values[i] is not { } v) continue;
                double bx = center - group / 2 + j * (bw + Gap);
                // Categories flagged IsRest are drawn in the shared Other colour instead of the
                // series colour.
                var pal = d.IsRest[i] ? ChartPalette.Other : ChartPalette.Series(d.Series[j].Slot);
                // The rounded end is the free end: top for positive values, bottom for negative
                // ones.
                dc.DrawGeometry(pal, null, BarGeometry(new Rect(bx, Math.Min(Px(v), zero), bw, Math.Abs(Px(v) - zero)),
                    v >= 0 ? Side.Top : Side.Bottom));

                if (values)
                {
                    // l0..l1 is this category's band inset by 2 px on each side; a label must fit
                    // inside it.
                    double l0 = _plot.Left + i * _band + 2, l1 = l0 + _band - 4;
                    FormattedText? pick = null;
                    Rect box = default;
                    // Tries the full formatted value, then the compact form. Each is tried centred
                    // on the bar, then left-aligned, then right-aligned. The first placement is
                    // taken that fits the band, overlaps the bar horizontally and clears this
                    // column's bars and every label placed so far; if none qualifies the bar stays
                    // unlabelled.
                    foreach (string cand in new[] { d.Series[j].Format(v), Fmt.Compact(v) })
                    {
                        var t = Text(cand, 11, labelBrush);
                        double[] xs = { bx + bw / 2 - t.Width / 2, bx, bx + bw - t.Width }; // center → left → right fallback
                        foreach (double xv in xs)
                        {
                            double xx = Math.Clamp(xv, l0, Math.Max(l0, l1 - t.Width));
                            // The box sits 1 px above a positive bar's top or 1 px below a
                            // negative bar's end.
                            box = new Rect(xx, v >= 0 ? Px(v) - t.Height - 1 : Px(v) + 1, t.Width, t.Height);
                            if (t.Width <= l1 - l0 && xx <= bx + bw && xx + t.Width >= bx &&
                                !dataRects.Any(r => r.IntersectsWith(box)) && !rects.Any(r => r.IntersectsWith(box)))
                            { pick = t; break; }
                        }
                        if (pick is not null) break;
                    }
                    if (pick is not null) { dc.DrawText(pick, box.TopLeft); rects.Add(box); }
                }
            }
        }

        // The zero baseline is drawn after the bars so it stays visible over their ends.
        DrawBaseline(dc, new Point(_plot.Left, Snap(zero)), new Point(_plot.Right, Snap(zero)));

        // category labels on a stride so they can't overlap
        double labelW = Math.Min(130, Math.Max(_band - 8, 40));
        var labels = d.Labels.Select(l => Text(l, 11.5, Res("MutedBrush"), maxWidth: labelW)).ToList();
        double worst = labels.Max(t => t.Width) + 6;
        // Only every stride-th label is drawn; the widest label decides the stride. With worst =
        // 90 and band = 40, stride = ceil(2.25) = 3.
        int stride = Math.Max(1, (int)Math.Ceiling(worst / _band));
        for (int i = 0; i < n; i += stride)
        {
            var t = labels[i];
            double x = Math.Clamp(_pos[i] - t.Width / 2, area.Left, area.Right - t.Width);
            // Labels sit under the plot, shifted down by the 16 px reserved for negative-value
            // labels when that space exists.
            dc.DrawText(t, new Point(x, bot + (values && dlo < 0 ? 16 : 0) + 4));
        }
    }

    /// <summary>Horizontal bars — categories down the side, value axis along the bottom.
    /// Labels go in their own left *column* and value labels only survive once the band
    /// is tall enough, so 60 rows stay legible instead of five colliding.</summary>
    void DrawBarsH(DrawingContext dc, Rect area)
    {
        var d = _data!;
        int n = d.Labels.Count, k = d.Series.Count;
        var subtle = Res("SubtleBrush");
        var labelBrush = Res("SecondaryTextBrush");
        var (dlo, dhi) = Domain(includeZero: true);
        // Category text is truncated to the smaller of 200 px and 32% of the area width.
        var catText = d.Labels.Select(l => Text(l, 11.5, Res("MutedBrush"), maxWidth: Math.Min(200, area.Width * 0.32))).ToList();
        double catW = catText.Max(t => t.Width) + 12;
        double bottomPad = 20;
        double bot = area.Bottom - bottomPad;
        // The band height is the plot height shared evenly among all categories.
        double band = (bot - area.Top) / n;
        // Value labels need a band of at least 14 px and at most 60 bars in total; the long cast
        // keeps n*k from overflowing.
        bool values = band >= 14 && !((long)n * k > 60);
        // labW is the widest label of a positive value and labN the widest of a negative one, each
        // plus 6 px. They are reserved on the right and left so labels past bar ends stay inside
        // the control.
        double labW = 0, labN = 0;
        if (values)
            foreach (var s in d.Series)
                foreach (var v in s.Values)
                    if (v is { } dv) { var t = Text(s.Format(dv), 11, labelBrush).Width + 6; if (dv >= 0) labW = Math.Max(labW, t); else labN = Math.Max(labN, t); }
        double plotLeft = area.Left + catW + (dlo < 0 ? labN : 0);
        double plotRight = area.Right - (dhi > 0 ? labW : 0) - 6;
        // range *after* the reserved widths, so the scale covers what it is drawn over
        var (lo, hi, step) = Fmt.NiceScale(dlo, dhi, (int)Math.Max(2, (plotRight - plotLeft) / 95), AllInteger);
        _plot = new Rect(plotLeft, area.Top, Math.Max(10, plotRight - plotLeft), Math.Max(10, bot - area.Top));
        double Px(double v) => _plot.Left + (v - lo) / (hi - lo) * _plot.Width;
        _valueToPx = Px;

        var ticks = TickValues(lo, hi, step);
        var tickText = ticks.Select(t => Text(Fmt.Tick(t, step), 11, subtle)).ToList();
        DrawValueGrid(dc, ticks, tickText, Px, horizontal: true);

        _band = band;
        double group = Math.Min(_band * 0.72, k * BarMax + (k - 1) * Gap);
        double bw = Math.Max(1, Math.Min(BarMax, (group - (k - 1) * Gap) / k));
        group = k * bw + (k - 1) * Gap;
        double zero = Px(0);
        _pos = new double[n];

        // Category labels are thinned to one every 15 px: a 6 px band gives stride ceil(2.5) = 3.
        int stride = Math.Max(1, (int)Math.Ceiling(15 / _band));  // labels need ~15 px each
        for (int i = 0; i < n; i++)
        {
            double cy = _plot.Top + (i + 0.5) * _band;
            _pos[i] = cy;
            if (i % stride == 0)
                dc.DrawText(catText[i], new Point(area.Left + catW - 12 - catText[i].Width, cy - catText[i].Height / 2));

            for (int j = 0; j < k; j++)
            {
                if (d.Series[j].Values[i] is not { } v) continue;
                double by = cy - group / 2 + j * (bw + 2);
                var pal = d.IsRest[i] ? ChartPalette.Other : ChartPalette.Series(d.Series[j].Slot);
                dc.DrawGeometry(pal, null, BarGeometry(new Rect(Math.Min(Px(v), zero), by, Math.Abs(Px(v) - zero), bw),
                    v >= 0 ? Side.Right : Side.Left));
                // A value label is only drawn beside bars at least 9 px thick.
                if (values && bw >= 9)
                {
                    var t = Text(d.Series[j].Format(v), 11, labelBrush);
                    dc.DrawText(t, new Point(v >= 0 ? Px(v) + 4 : Px(v) - 4 - t.Width, by + bw / 2 - t.Height / 2));
                }
            }
        }
        // Vertical baseline at value 0, drawn after the bars.
        DrawBaseline(dc, new Point(Snap(zero), _plot.Top), new Point(Snap(zero), _plot.Bottom));
    }

    /// <summary>Line / time series.</summary>
    void DrawLine(DrawingContext dc, Rect area)
    {
        var d = _data!;
        int n = d.Labels.Count, k = d.Series.Count;
        var subtle = Res("SubtleBrush");
        var labelBrush = Res("SecondaryTextBrush");
        var gap = Res("SurfaceBrush");
        var (dlo, dhi) = Domain(includeZero: false);
        if (dlo >= 0 && dlo <= dhi * 0.5) dlo = 0; // counts live on a 0 baseline
        if (dhi <= 0 && dhi >= dlo * 0.5) dhi = 0;

        // End labels are only drawn with at most four series. A single series shows its last value
        // in semibold, and several series show their names.
        bool labelled = k <= 4;
        var endText = new FormattedText[k];
        double endW = 0;
        if (labelled)
            for (int j = 0; j < k; j++)
            {
                int li = LastIndex(d.Series[j].Values);
                if (li < 0) continue;
                string txt = k == 1 ? d.Series[j].Format(d.Series[j].Values[li]!.Value) : d.Series[j].Name;
                endText[j] = Text(txt, 11.5, labelBrush, semi: k == 1, maxWidth: 120);
                // endW is the right-hand space reserved for end labels (widest plus 12 px); the
                // plot keeps at least 8 px free even without labels.
                endW = Math.Max(endW, endText[j].Width + 12);
            }

        double bottom = area.Bottom - 20;
        // Asks for roughly one tick per 55 px; the plot starts 6 px below the area top so the top
        // tick label is not clipped.
        var (lo, hi, step) = Fmt.NiceScale(dlo, dhi, (int)Math.Max(2, (bottom - area.Top - 6) / 55), AllInteger);
        var ticks = TickValues(lo, hi, step);
        var tickText = ticks.Select(t => Text(Fmt.Tick(t, step), 11, subtle)).ToList();
        double plotLeft = area.Left + tickText.Max(t => t.Width) + 10;
        _plot = new Rect(plotLeft, area.Top + 6, Math.Max(10, area.Right - plotLeft - Math.Max(endW, 8)),
            Math.Max(10, bottom - area.Top - 6));
        double Px(double v) => _plot.Bottom - (v - lo) / (hi - lo) * _plot.Height;
        _valueToPx = Px;
        DrawValueGrid(dc, ticks, tickText, Px, horizontal: false);

        _pos = new double[n];
        // On a time axis, x is proportional to each Times value within the span from the first
        // entry to the last; when the two are equal, every point is centred.
        if (d.TimeAxis)
        {
            long t0 = d.Times[0], t1 = d.Times[^1];
            for (int i = 0; i < n; i++)
                _pos[i] = t1 == t0 ? _plot.Left + _plot.Width / 2
                    : _plot.Left + (double)(d.Times[i] - t0) / (t1 - t0) * _plot.Width;
            // _band is the spacing between neighbouring points (n-1 gaps), or the whole width for
            // a single point.
            _band = n > 1 ? _plot.Width / (n - 1) : _plot.Width;
            DrawTimeAxis(dc, t0, t1, bottom + 4);
        }
        else
        {
            // Without a time axis, points sit at the centres of equal slots, and labels are
            // thinned the same way as in vertical bars.
            _band = _plot.Width / n;
            for (int i = 0; i < n; i++) _pos[i] = _plot.Left + (i + 0.5) * _band;
            var cat = d.Labels.Select(l => Text(l, 11.5, Res("MutedBrush"), maxWidth: 130)).ToList();
            double worst = cat.Max(t => t.Width) + 12;
            int stride = Math.Max(1, (int)Math.Ceiling(worst / _band));
            for (int i = 0; i < n; i += stride)
            {
                var t = cat[i];
                dc.DrawText(t, new Point(Math.Clamp(_pos[i] - t.Width / 2, area.Left, Math.Max(area.Left, area.Right - t.Width)), bottom + 4));
            }
        }

        // zero line when the domain straddles it (net change)
        if (lo < 0 && hi > 0)
            DrawBaseline(dc, new Point(_plot.Left, Snap(Px(0))), new Point(_plot.Right, Snap(Px(0))));
        else
            DrawBaseline(dc, new Point(_plot.Left, Snap(_plot.Bottom)), new Point(_plot.Right, Snap(_plot.Bottom)));

        // Every point gets a marker when there are at most 40 categories.
        bool pointsAll = n <= 40;
        var labels = new List<Rect>();
        for (int j = 0; j < k; j++)
        {
            var vals = d.Series[j].Values;
            var pal = ChartPalette.Series(d.Series[j].Slot);
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                bool figure = false;
                for (int i = 0; i < n; i++)
                {
                    // A null value ends the current figure, so the next value starts a new one and
                    // missing data shows as a break in the line.
                    if (vals[i] is not { } v) { figure = false; continue; }
                    var p = new Point(_pos[i], Px(v));
                    if (!figure) { ctx.BeginFigure(p, false, false); figure = true; }
                    else ctx.LineTo(p, true, true);
                }
            }
            geo.Freeze();

            // The translucent area fill is only drawn for a single series on a time axis with no
            // nulls. It is a closed figure that runs along the data and back along the baseline.
            if (k == 1 && d.TimeAxis && vals.All(v => v.HasValue)) // soft area under a single trend
            {
                double baseY = lo < 0 && hi > 0 ? Px(0) : _plot.Bottom;
                var area2 = new StreamGeometry();
                using (var ctx = area2.Open())
                {
                    ctx.BeginFigure(new Point(_pos[0], baseY), true, true);
                    for (int i = 0; i < n; i++) ctx.LineTo(new Point(_pos[i], Px(vals[i]!.Value)), false, false);
                    ctx.LineTo(new Point(_pos[n - 1], baseY), false, false);
                }
                area2.Freeze();
                // The palette brush is cloned before its opacity changes, so the colour used
                // elsewhere stays opaque.
                var fill = pal.Clone();
                fill.Opacity = 0.10;
                dc.DrawGeometry(fill, null, area2);
            }

            var stroke = new Pen(pal, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            stroke.Freeze();
            dc.DrawGeometry(null, stroke, geo);

            // points: every one for a clean daily/weekly series; otherwise gap endpoints + the final value
            var ring = new Pen(gap, 2);
            int last = LastIndex(vals);
            for (int i = 0; i < n; i++)
            {
                if (vals[i] is not { } v) continue;
                // A point with no neighbour on either side would form a one-point figure with no
                // visible segment, so it always gets a marker.
                bool gapped = (i == 0 || vals[i - 1] is null) && (i == n - 1 || vals[i + 1] is null);
                if (!(pointsAll || gapped || i == last)) continue;
                dc.DrawEllipse(pal, ring, new Point(_pos[i], Px(v)), 4, 4);
            }

            // An end label sits 8 px right of the last point; it is skipped when it would overlap
            // the end label of an earlier series.
            if (labelled && last >= 0)
            {
                var t = endText[j]!;
                var pos = new Point(_pos[last] + 8, Px(vals[last]!.Value) - t.Height / 2);
                var box = new Rect(pos, new Size(t.Width, t.Height));
                if (!labels.Any(b => b.IntersectsWith(box))) { dc.DrawText(t, pos); labels.Add(box); }
            }
        }
    }

    /// <summary>
    /// Returns the index of the last non-null value, or -1 when all values are null or the array is
    /// empty.
    /// </summary>
    static int LastIndex(double?[] vals)
    {
        for (int i = vals.Length - 1; i >= 0; i--) if (vals[i] is not null) return i;
        return -1;
    }

    /// <summary>Date axis with a bucket size picked from the data's span (daily/weekly/monthly).</summary>
    void DrawTimeAxis(DrawingContext dc, long t0, long t1, double y)
    {
        // t0 and t1 are read as DateTime tick counts.
        var first = new DateTime(t0);
        var last = new DateTime(t1);
        // Aims for about one label per 85 px, never fewer than 2.
        int target = Math.Max(2, (int)(_plot.Width / 85));
        double totalDays = Math.Max(1, (last - first).TotalDays);

        // step in calendar terms — months and years are not 31/366 days of equal weight
        var steps = new (string Unit, int N)[] { ("d", 1), ("d", 2), ("d", 7), ("d", 14), ("m", 1), ("m", 2), ("m", 3), ("m", 6),
            ("y", 1), ("y", 2), ("y", 5), ("y", 10), ("y", 20), ("y", 50), ("y", 100) };
        var (unit, count) = steps[^1];
        foreach (var st in steps)
        {
            double days = st.Unit == "d" ? st.N : st.Unit == "m" ? st.N * 30.44 : st.N * 365.25;
            if (totalDays / days <= target) { (unit, count) = st; break; }
        }
        // Month grouping rules out day steps, and year grouping forces yearly steps unless a year
        // step was already chosen.
        if (_data!.Group == DateGroup.Month && unit == "d") (unit, count) = ("m", 1);
        if (_data.Group == DateGroup.Year && unit != "y") (unit, count) = ("y", 1);

        // Weekly steps start on Monday: (DayOfWeek + 6) % 7 is 6 for Sunday and 2 for Wednesday.
        // Month steps snap down to a multiple of count: with count 3, month 8 becomes month 7.
        var cur = unit switch // snap the first tick down to the step grid
        {
            "d" when count is 7 or 14 => first.Date.AddDays(-(((int)first.DayOfWeek + 6) % 7)),
            "d" => first.Date,
            "m" => new DateTime(first.Year, (first.Month - 1) / count * count + 1, 1),
            _ => new DateTime(first.Year / count * count, 1, 1),
        };
        // Short day-based spans show day and month only, longer day spans add the year, month
        // steps show month and year, and year steps show only the year.
        string fmt = unit switch { "d" when totalDays <= 300 => "dd.MM", "d" or "m" => unit == "m" ? "MMM yyyy" : "dd.MM.yyyy", _ => "yyyy" };

        var col = Res("MutedBrush");
        var hair = Hairline(Res("GridLineBrush"));
        double lastEnd = double.NegativeInfinity;
        // The guard caps the walk at 2000 ticks.
        for (int guard = 0; cur <= last && guard < 2000; guard++)
        {
            // Snapped ticks that fall before the first data time are skipped rather than drawn
            // left of the plot.
            if (cur >= first)
            {
                double x = _plot.Left + (double)(cur.Ticks - t0) / Math.Max(1, t1 - t0) * _plot.Width;
                var t = Text(cur.ToString(fmt, ChartWindow.Pl), 11.5, col);
                // The label may hang up to 20 px left of the plot and is kept inside the control's
                // right padding.
                double tx = Math.Clamp(x - t.Width / 2, _plot.Left - 20, Math.Max(_plot.Left - 20, ActualWidth - Pad - t.Width));
                // A tick whose label would come within 8 px of the previous label is dropped
                // entirely, tick mark included.
                if (tx > lastEnd + 8)
                {
                    dc.DrawLine(hair, new Point(Snap(x), _plot.Bottom), new Point(Snap(x), _plot.Bottom + 4));
                    dc.DrawText(t, new Point(tx, y));
                    lastEnd = tx + t.Width;
                }
            }
            cur = unit switch { "d" => cur.AddDays(count), "m" => cur.AddMonths(count), _ => cur.AddYears(count) };
        }
    }

    /// <summary>Donut — one category per slice plus a legend column.</summary>
    void DrawDonut(DrawingContext dc, Rect area)
    {
        var d = _data!;
        // A donut only uses the first series.
        var vals = d.Series[0].Values;
        var subtle = Res("SubtleBrush");
        var ring = Res("SurfaceBrush");
        var body = Res("SecondaryTextBrush");
        var number = Res("TextBrush");
        // Null, zero and negative values get no slice, no legend row and no share of the total.
        double total = vals.Where(v => v is > 0).Sum(v => v!.Value);
        _donutTotal = total;

        var rows = new List<(int I, FormattedText Name, FormattedText Val)>();
        for (int i = 0; i < vals.Length; i++)
        {
            if (vals[i] is not { } v || v <= 0) continue;
            rows.Add((i, Text(d.Labels[i], 12.5, body, maxWidth: 220),
                Text($"{d.Series[0].Format(v)}  ·  {(v / total).ToString("P1", ChartWindow.Pl)}", 12.5, number, semi: true)));
        }

        double sideW = rows.Max(r => Math.Max(r.Name.Width, r.Val.Width)) + 22;
        // The legend goes beside the donut only if the donut still gets at least 200 px of width;
        // otherwise it goes below, with 38 px of height reserved per row.
        bool side = area.Width - sideW - 40 >= 200;
        var donutArea = side
            ? new Rect(area.Left, area.Top, area.Width - sideW - 40, area.Height)
            : new Rect(area.Left, area.Top, area.Width, Math.Max(0, area.Height - rows.Count * 38 - 10));

        // The outer radius is half the shorter side minus 6 px, clamped to 30..190; the hole is
        // 62% of it.
        double r1 = Math.Max(30, Math.Min(Math.Min(donutArea.Width, donutArea.Height) / 2 - 6, 190));
        double r0 = r1 * 0.62;
        var center = new Point(donutArea.Left + donutArea.Width / 2,
            donutArea.Top + Math.Min(donutArea.Height, r1 * 2 + 12) / 2);
        // _plot becomes the donut's bounding square.
        _plot = new Rect(center.X - r1, center.Y - r1, r1 * 2, r1 * 2);

        // Screen y grows downward, so -90° points to 12 o'clock and increasing angles run
        // clockwise.
        double a0 = -90; // start at 12 o'clock
        var gapPen = new Pen(ring, 2);
        foreach (var (i, _, _) in rows)
        {
            double sweep = vals[i]!.Value / total * 360;
            var pal = d.IsRest[i] ? ChartPalette.Other : ChartPalette.Series(i);
            var seg = Segment(center, r1, r0, a0, sweep);
            // Slice outlines in the surface colour make the gaps between slices; a single slice
            // gets no outline, so the full ring shows no seam.
            dc.DrawGeometry(pal, rows.Count > 1 ? gapPen : null, seg);
            _segments.Add((seg, i));
            a0 += sweep;
        }

        // hub
        var totalText = Text(d.Series[0].Format(total), Math.Clamp(r0 / 4, 12, 22), number, semi: true, maxWidth: r0 * 1.7);
        var label = Text("razem", 11.5, subtle);
        dc.DrawText(totalText, new Point(center.X - totalText.Width / 2, center.Y - (totalText.Height + label.Height) / 2));
        dc.DrawText(label, new Point(center.X - label.Width / 2, center.Y - (totalText.Height + label.Height) / 2 + totalText.Height));

        // legend
        double lx = side ? donutArea.Right + 20 : area.Left + 10;
        // The side legend is centred vertically on the donut at 40 px per row.
        double ly = side ? center.Y - rows.Count * 40 / 2 : donutArea.Bottom + 10;
        foreach (var (i, t, vtxt) in rows)
        {
            var pal = d.IsRest[i] ? ChartPalette.Other : ChartPalette.Series(i);
            dc.DrawRoundedRectangle(pal, null, new Rect(lx, ly + 4, 10, 10), 2, 2);
            dc.DrawText(t, new Point(lx + Pad, ly));
            dc.DrawText(vtxt, new Point(lx + Pad, ly + t.Height));
            ly += 40;
        }
    }

    /// <summary>Annular-sector geometry (r0 = 0 → a pie wedge).</summary>
    static Geometry Segment(Point c, double r, double inner, double startDeg, double sweepDeg)
    {
        // Converts a polar angle in degrees to a screen point; with y downward, positive angles
        // run clockwise.
        Point P(double rad, double deg) => new(c.X + rad * Math.Cos(deg * Math.PI / 180),
                                               c.Y + rad * Math.Sin(deg * Math.PI / 180));
        // An arc whose start and end points coincide draws nothing, so a near-full sweep becomes
        // the outer circle minus the inner one.
        if (sweepDeg >= 359.99)
        {
            var ring = new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(c, r, r), new EllipseGeometry(c, inner, inner));
            ring.Freeze();
            return ring;
        }
        double end = startDeg + sweepDeg;
        // The large-arc flag picks the long way round for sweeps over 180°. The outer arc runs
        // clockwise, and the inner arc runs back counterclockwise to close the band.
        bool large = sweepDeg > 180;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(P(r, startDeg), isFilled: true, isClosed: true);
            ctx.ArcTo(P(r, end), new Size(r, r), 0, large, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(P(inner, end), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(P(inner, startDeg), new Size(inner, inner), 0, large, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Steps from lo by step until a value passes hi; the tiny tolerance keeps hi itself despite
    /// accumulated rounding, and at most 201 values are produced.
    /// </summary>
    static List<double> TickValues(double lo, double hi, double step)
    {
        var list = new List<double>();
        for (int i = 0; i <= 200; i++)
        {
            double t = lo + i * step;
            if (t > hi + step * 1e-6) break;
            // Values within a billionth of a step of zero become exactly 0, so the label never
            // reads -0.
            list.Add(Math.Abs(t) < step * 1e-9 ? 0 : t); // no -0.0 label
        }
        return list;
    }

    /// <summary>Gridlines that run *through* the plot with tick labels at its edge.</summary>
    void DrawValueGrid(DrawingContext dc, List<double> ticks, List<FormattedText> texts, Func<double, double> map, bool horizontal)
    {
        // When horizontal is true, gridlines are vertical and labels sit centred below the plot,
        // clamped inside the control. Otherwise gridlines are horizontal and labels are
        // right-aligned 8 px left of the plot.
        var pen = Hairline(Res("GridLineBrush"));
        for (int i = 0; i < ticks.Count; i++)
        {
            double p = Snap(map(ticks[i]));
            var t = texts[i];
            if (horizontal)
            {
                dc.DrawLine(pen, new Point(p, _plot.Top), new Point(p, _plot.Bottom));
                dc.DrawText(t, new Point(Math.Clamp(p - t.Width / 2, Pad, ActualWidth - Pad - t.Width), _plot.Bottom + 4));
            }
            else
            {
                dc.DrawLine(pen, new Point(_plot.Left, p), new Point(_plot.Right, p));
                dc.DrawText(t, new Point(_plot.Left - 8 - t.Width, p - t.Height / 2));
            }
        }
    }

    void DrawBaseline(DrawingContext dc, Point a, Point b)
    {
        // The resource brush is cloned before its opacity is set to 0.8, so the shared brush is
        // unchanged; callers snap the endpoints themselves.
        var c = Res("IconMutedBrush").Clone();
        c.Opacity = 0.8;
        dc.DrawLine(new Pen(c, 1), a, b);
    }

    /// <summary>Bar with rounded — never square — free ends.</summary>
    static Geometry BarGeometry(Rect r, Side end)
    {
        // The corner radius is at most 4 px and at most half the thinner side, so the two arcs
        // never cross.
        double rad = Math.Min(4, Math.Min(r.Width, r.Height) / 2);
        // Bars thinner than half a pixel in either direction are drawn as plain rectangles with no
        // rounding.
        if (r.Width < 0.5 || r.Height < 0.5) return new RectangleGeometry(r);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            var rr = new Size(rad, rad);
            switch (end)
            {
                // Starts at the bottom-left corner, rises to the first arc, crosses the top, and
                // descends; the closed figure returns along the square bottom edge.
                case Side.Top:  // round the top two corners
                    ctx.BeginFigure(new Point(r.Left, r.Bottom), true, true);
                    ctx.LineTo(new Point(r.Left, r.Top + rad), false, false);
                    ctx.ArcTo(new Point(r.Left + rad, r.Top), rr, 0, false, SweepDirection.Clockwise, false, false);
                    ctx.LineTo(new Point(r.Right - rad, r.Top), false, false);
                    ctx.ArcTo(new Point(r.Right, r.Top + rad), rr, 0, false, SweepDirection.Clockwise, false, false);
                    ctx.LineTo(new Point(r.Right, r.Bottom), false, false);
                    break;
                case Side.Bottom: // round the bottom two corners
                    ctx.BeginFigure(new Point(r.Left, r.Top), true, true);
                    ctx.LineTo(new Point(r.Right, r.Top), false, false);
                    ctx.LineTo(new Point(r.Right, r.Bottom - rad), false, false);
                    ctx.ArcTo(new Point(r.Right - rad, r.Bottom), rr, 0, false, SweepDirection.Clockwise, false, false);
                    ctx.LineTo(new Point(r.Left + rad, r.Bottom), false, false);
                    ctx.ArcTo(new Point(r.Left, r.Bottom - rad), rr, 0, false, SweepDirection.Clockwise, false, false);
                    break;
                case Side.Right: // round the right two corners
                    ctx.BeginFigure(new Point(r.Left, r.Top), true, true);
                    ctx.LineTo(new Point(r.Right - rad, r.Top), false, false);
                    ctx.ArcTo(new Point(r.Right, r.Top + rad), rr, 0, false, SweepDirection.Clockwise, false, false);
                    ctx.LineTo(new Point(r.Right, r.Bottom - rad), false, false);
                    ctx.ArcTo(new Point(r.Right - rad, r.Bottom), rr, 0, false, SweepDirection.Clockwise, false, false);
                    ctx.LineTo(new Point(r.Left, r.Bottom), false, false);
                    break;
                default: // round the left two corners (negative horizontal bar)
                    ctx.BeginFigure(new Point(r.Right, r.Top), true, true);
                    ctx.LineTo(new Point(r.Right, r.Bottom), false, false);
                    ctx.LineTo(new Point(r.Left + rad, r.Bottom), false, false);
                    ctx.ArcTo(new Point(r.Left, r.Bottom - rad), rr, 0, false, SweepDirection.Clockwise, false, false);
                    ctx.LineTo(new Point(r.Left, r.Top + rad), false, false);
                    ctx.ArcTo(new Point(r.Left + rad, r.Top), rr, 0, false, SweepDirection.Clockwise, false, false);
                    break;
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Names the free end of a bar, the end that gets rounded corners.
    /// </summary>
    enum Side { Top, Bottom, Left, Right }

    // ---- hover hit-testing ---------------------------------------

    /// <summary>What to show for a point, or null when the cursor isn't over the plot.</summary>
    public HoverInfo? HitTest(Point p)
    {
        var d = _data;
        // Returns null without data, in the empty state, or with no categories.
        if (d is null || d.Empty is not null || d.Labels.Count == 0) return null;

        if (d.Kind == ChartKind.Donut)
        {
            // Returns the first slice, in drawing order, whose fill contains the point; the
            // pointer in the hole or outside the ring matches nothing.
            foreach (var (seg, i) in _segments)
            {
                if (!seg.FillContains(p)) continue;
                double val = d.Series[0].Values[i]!.Value;
                return new HoverInfo { Header = d.Labels[i], Segment = seg,
                    Rows = { new(d.IsRest[i] ? ChartPalette.Other : ChartPalette.Series(i), $"{d.Series[0].Format(val)}  ({(val / _donutTotal).ToString("P1", ChartWindow.Pl)})", d.Series[0].Name, true) } };
            }
            return null;
        }

        // An empty _pos means nothing has been plotted yet.
        if (_pos.Length == 0) return null;
        bool h = d.Kind == ChartKind.BarH;
        // Vertical bars and lines accept points up to 10 px outside the plot. Horizontal bars
        // allow only 2 px vertically but the full control width, so hovering a category label in
        // the left column still hits that row.
        var bounds = _plot; bounds.Inflate(h ? 0 : 10, h ? 2 : 10);
        if (h) { bounds.X = 0; bounds.Width = ActualWidth; } // pointer just needs to be on that category's row
        if (!bounds.Contains(p)) return null;

        int idx;
        if (d.Kind == ChartKind.Line)
        {
            idx = Nearest(_pos, p.X);
        }
        else
        {
            // The slot index is the offset from the plot edge divided by the band; offsets inside
            // the inflated margin can fall outside 0..n-1 and return null.
            idx = (int)Math.Floor(((h ? p.Y - _plot.Top : p.X - _plot.Left)) / _band);
            if (idx < 0 || idx >= _pos.Length) return null;
        }

        var info = new HoverInfo { Header = d.Labels[idx] };
        foreach (var s in d.Series)
        {
            // Line charts ignore IsRest and always use the series colour.
            var col = d.IsRest[idx] && d.Kind != ChartKind.Line ? ChartPalette.Other : ChartPalette.Series(s.Slot);
            var v = s.Values[idx];
            // A null value still gets a row, showing fixed placeholder text instead of a number.
            info.Rows.Add(new(col, v is { } num ? s.Format(num) : "brak (NULL)", s.Name, d.Kind != ChartKind.Line));
            if (d.Kind == ChartKind.Line && v is { } lv && _valueToPx is { } px)
                info.Dots.Add((new Point(_pos[idx], px(lv)), col));
        }
        // Line charts get a crosshair x within the plot; bar charts get the category's band,
        // padded 4 px beyond the plot.
        if (d.Kind == ChartKind.Line) { info.CrossX = _pos[idx]; info.CrossPlot = _plot; }
        else if (h) info.Band = new Rect(_plot.Left - 4, _plot.Top + idx * _band, _plot.Width + 8, _band);
        else info.Band = new Rect(_plot.Left + idx * _band, _plot.Top - 4, _band, _plot.Height + 8);
        return info;
    }

    /// <summary>
    /// BinarySearch returns the complement of the insertion index on a miss. The nearer neighbour
    /// wins and ties go left: for [10, 30, 50] and x = 25, the insertion index is 1, 25-10 = 15
    /// against 30-25 = 5, so index 1.
    /// </summary>
    static int Nearest(double[] xs, double x)
    {
        int i = Array.BinarySearch(xs, x);
        if (i >= 0) return i;
        i = ~i;
        if (i <= 0) return 0;
        if (i >= xs.Length) return xs.Length - 1;
        return x - xs[i - 1] <= xs[i] - x ? i - 1 : i;
    }
}
