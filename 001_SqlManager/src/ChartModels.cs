using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using Colors = System.Windows.Media.Colors;
using FormattedText = System.Windows.Media.FormattedText;
using Matrix = System.Windows.Media.Matrix;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace SqlManager;

/// <summary>Options the chart is built from.</summary>
internal sealed class ChartOptions
{
    public ChartKind Kind { get; set; } = ChartKind.Column;
    public string? Category { get; set; }
    public List<string> Values { get; set; } = new();
    public Agg Agg { get; set; } = Agg.Count;
    public bool SortByValue { get; set; }
    public DateGroup Group { get; set; } = DateGroup.Month;
    public bool Limit { get; set; }
    public int LimitN { get; set; } = 15;
    public bool Rest { get; set; } = true;
}

/// <summary>Fully-computed chart input.</summary>
internal sealed class ChartData
{
    public ChartKind Kind;
    public string Title = "", Subtitle = "";
    /// <summary>
    /// When this is set, the remaining fields don't need to hold any series to draw.
    /// </summary>
    public string? Empty;                // non-null when there's nothing to draw
    /// <summary>True when the X axis is a date axis.</summary>
    public bool TimeAxis;
    public DateGroup Group;
    public readonly List<string> Labels = [];
    public readonly List<bool> IsRest = [];
    /// <summary>
    /// These ticks line up one-to-one with Labels when TimeAxis is true.
    /// </summary>
    public readonly List<long> Times = [];   // ticks, only in TimeAxis mode
    public readonly List<SeriesData> Series = [];
    public readonly List<string> Notes = [];
}

internal sealed class SeriesData
{
    public string Name = "";
    public int Slot;                     // palette slot
    /// <summary>
    /// The array is index-aligned with Labels, so a null leaves a gap at that category rather than
    /// a zero.
    /// </summary>
    public double?[] Values = [];        // null = nothing there
    public int Decimals;                 // decimals for this series' values
    public string Format(double v) => Fmt.Value(v, Decimals);
}

/// <summary>Number formats, with Polish grouping and unit words.</summary>
internal static class Fmt
{
    /// <summary>True when a value is (within float rounding) a whole number — checked
    /// with a small epsilon since values are computed as doubles.</summary>
    public static bool IsInteger(double v)
        => Math.Abs(v - Math.Round(v)) < 1e-9 * Math.Max(1, Math.Abs(v));

    /// <summary>A value grouped with this series' decimals.</summary>
    public static string Value(double v, int decimals) => v.ToString("N" + decimals, ChartWindow.Pl);

    /// <summary>tys./mln/mld for axis ticks — "1 245 678" on a tick is noise, "1,25 mln" is a size.</summary>
    public static string Compact(double v)
    {
        var a = Math.Abs(v);
        if (a >= 1e9) return (v / 1e9).ToString("0.##", ChartWindow.Pl) + " mld";
        if (a >= 1e6) return (v / 1e6).ToString("0.##", ChartWindow.Pl) + " mln";
        // The range from 10 000 upward uses thousands with one decimal. Below that, plain grouped
        // digits are shorter, so 9 999 stays as it is.
        if (a >= 1e4) return (v / 1e3).ToString("0.#", ChartWindow.Pl) + " tys.";
        return v.ToString("#,##0.#", ChartWindow.Pl);
    }

    /// <summary>A value with up to three decimals, no float dust: an integral one bare
    /// (240, not 240,0), one of 100 or more with two decimals, with grouping.</summary>
    public static string Value(double v)
    {
        // Rounding before N0 stops a value like 239.9999999999 from printing as 240 through a
        // different path than 240.0.
        if (IsInteger(v)) return Math.Round(v).ToString("N0", ChartWindow.Pl);
        return Math.Abs(v) >= 100 ? v.ToString("N2", ChartWindow.Pl)
            : v.ToString("#,##0.###", ChartWindow.Pl);
    }

    /// <summary>An axis tick, with exactly as many decimals as the tick spacing needs and no more.</summary>
    public static string Tick(double v, double step)
    {
        // Decimals follow the step's magnitude, capped at six: step 0.25 gives ceil(0.60) = 1,
        // step 0.05 gives 2. The tiny epsilon keeps an exact power such as 0.1 at one decimal.
        var d = step >= 1 ? 0 : Math.Min(6, (int)Math.Ceiling(-Math.Log10(step) - 1e-9));
        // A tick that should be zero but carries float residue, such as 1e-17, is snapped to 0 so
        // it doesn't print as "-0".
        if (Math.Abs(v) < step * 1e-6) v = 0;
        return v.ToString("N" + d, ChartWindow.Pl);
    }

    /// <summary>Axis bounds plus a step that lands on a readable number (1/2/5 × 10ⁿ),
    /// rounded and extended in one go.</summary>
    public static (double Lo, double Hi, double Step) NiceScale(double min, double max,
        int targetTicks, bool integer = false)
    {
        // A flat range has no span to divide, so it is widened to reach zero. All zeros become
        // 0..1, a positive value v becomes 0..v and a negative one becomes v..0.
        if (min == max)
        {
            if (min == 0) { max = 1; }
            else if (min > 0) min = 0; else max = 0;
        }
        targetTicks = Math.Max(2, targetTicks);
        // Example: 0..87 with 5 ticks gives raw 17.4 and magnitude 10, so norm is 1.74 and the
        // step is 20. The axis then runs 0..100.
        var raw = (max - min) / targetTicks;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var norm = raw / magnitude;
        var step = (norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 5 ? 5 : 10) * magnitude;
        if (integer && step < 1) step = 1;   // counts never get fractional ticks
        // The epsilon keeps a bound that already sits on a step from being pushed out a whole
        // extra step by float error.
        var lo = Math.Floor(min / step + 1e-9) * step;
        var hi = Math.Ceiling(max / step - 1e-9) * step;
        // This guarantees at least one step of span even when rounding collapses the bounds.
        if (hi <= lo) hi = lo + step;
        return (lo, hi, step);
    }
}

/// <summary>Category colours, both themes, frozen.</summary>
internal static class ChartPalette
{
    static readonly string[] Light =
        ["#2A78D6", "#EB6834", "#1BAF7A", "#EDA100", "#E87BA4", "#008300", "#4A3AA7", "#E34948"];
    static readonly string[] Dark =
        ["#3987E5", "#D95926", "#199E70", "#C98500", "#D55181", "#008300", "#9085E9", "#E66767"];
    static readonly Dictionary<string, SolidColorBrush> Cache = [];

    public static SolidColorBrush Series(int slot)
    {
        var p = ThemeManager.IsDark ? Dark : Light;
        // The double modulo keeps negative slots in range: slot -1 maps to index 7 and slot 9 to
        // index 1.
        return Hex(p[(slot % 8 + 8) % 8]);   // slots wrap round the eight colours
    }
    public static SolidColorBrush Other => Hex(ThemeManager.IsDark ? "#6B7280" : "#A3A9B3");

    public static SolidColorBrush Hex(string hex)
    {
        // Brushes are cached per hex string, so both themes' colours stay reused once created. The
        // cache is an unlocked Dictionary, so it should only be touched from one thread.
        if (Cache.TryGetValue(hex, out var b)) return b;
        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush can't be changed, so a shared cached instance can't be altered by one
        // chart and show up in another.
        b.Freeze();
        return Cache[hex] = b;
    }
}

/// <summary>What the pointer is over: category band, crosshair line, per-series dot,
/// pie slice, and the rows to list.</summary>
internal sealed class HoverInfo
{
    public string Header = "";
    public List<HoverRow> Rows { get; } = new();
    public Rect? Band;                                    // plot-local category area
    public double? CrossX;                                // plot-local crosshair
    public Rect CrossPlot;
    public readonly List<(Point At, Brush Brush)> Dots = new();
    public Geometry? Segment;                            // pie slice
}

/// <summary>One hover row: colour, value, series name.</summary>
internal sealed record HoverRow(Brush Brush, string Value, string Name, bool Bar);

/// <summary>Overlay above <see cref="ChartView"/> that draws the hover state.</summary>
internal sealed class HoverView : FrameworkElement
{
    ChartView chart;
    public HoverView(ChartView chart) => this.chart = chart;

    HoverInfo? _info;
    public HoverInfo? Info
    {
        get => _info;
        // Every assignment redraws the overlay, including setting null, which clears the hover
        // marks.
        set { _info = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_info is null) return;
        var text = (Brush)chart.Res("TextBrush");
        var surface = (Brush)chart.Res("SurfaceBrush");
        // The hovered category gets a faint fill in the text colour.
        if (_info.Band is { } b)
        {
            // The resource brush is likely shared or frozen, so it is cloned before its opacity is
            // set.
            var fill = text.Clone();
            fill.Opacity = 0.07;
            dc.DrawRoundedRectangle(fill, null, b, 4, 4);
        }
        if (_info.CrossX is { } cx)
        {
            var pen = new Pen((Brush)chart.Res("MutedBrush"), 1) { DashStyle = null };
            pen.Brush = pen.Brush.Clone();
            pen.Brush.Opacity = 0.7;
            // Snapping to a whole pixel plus half places the 1-px line on a pixel centre, so it
            // renders crisp instead of smeared across two columns.
            var x = Math.Round(cx) + 0.5;
            dc.DrawLine(pen, new Point(x, _info.CrossPlot.Top), new Point(x, _info.CrossPlot.Bottom));
        }
        foreach (var (at, brush) in _info.Dots)
            dc.DrawEllipse(brush, new Pen(surface, 2), at, 5, 5);
        // The hovered slice is washed with a translucent surface fill and outlined in the text colour.
        if (_info.Segment is { } seg)
        {
            var fill = surface.Clone();
            fill.Opacity = 0.30;
            dc.DrawGeometry(fill, new Pen(text, 1.5), seg);
        }
    }
}
