// Stand-in for AvalonEdit (not served): the text view that paints highlighted text under the editing surface.
namespace ICSharpCode.AvalonEdit.Rendering;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;

public enum KnownLayer { Background, Selection, Text, Caret }

public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>The document lines shown on screen.</summary>
public sealed class VisualLine(DocumentLine first, DocumentLine last)
{
    public DocumentLine FirstDocumentLine { get; } = first;
    public DocumentLine LastDocumentLine { get; } = last;
}

/// <summary>
/// Paints the document: current line, background renderers and highlighted text, beneath the
/// transparent text box (its child) that takes the input, the caret and the selection.
/// </summary>
public sealed class TextView : Decorator
{
    private readonly DispatcherTimer _hover;
    private Point _hoverPoint;
    private bool _hovering;
    private TextDocument? _document;
    private (ITextSourceVersion Version, IHighlightingDefinition? Definition, List<(int Start, int Length, HighlightingColor Color)> Ranges)? _cache;

    internal TextView(TextBox box, TextEditorOptions options)
    {
        Box = box;
        Options = options;
        Child = box;
        ClipToBounds = true;
        // A fixed 400 ms delay and a fixed 4-pixel move radius; AvalonEdit takes the hover time
        // and area from the system settings.
        _hover = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _hover.Tick += (_, _) =>
        {
            _hover.Stop();
            _hovering = true;
            MouseHover?.Invoke(this, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
        };
        box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => Redraw()));
        box.SelectionChanged += (_, _) => { if (CurrentLineBackground != null || CurrentLineBorder != null) Redraw(); };
    }

    internal TextBox Box { get; }
    internal IHighlightingDefinition? Highlighting { get; set; }
    internal TextEditorOptions Options { get; }

    public TextDocument? Document
    {
        get => _document;
        internal set
        {
            if (_document == value) return;
            _document = value;
            _cache = null;
            DocumentChanged?.Invoke(this, EventArgs.Empty);
            Redraw();
        }
    }

    public event EventHandler? DocumentChanged;
    public event MouseEventHandler? MouseHover;
    public event MouseEventHandler? MouseHoverStopped;

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new ObservableCollection<IBackgroundRenderer>();
    public Brush? CurrentLineBackground { get; set; }
    public Pen? CurrentLineBorder { get; set; }
    public Vector ScrollOffset => new(Box.HorizontalOffset, Box.VerticalOffset);

    public bool VisualLinesValid => Document != null && IsLoaded && Box.GetFirstVisibleLineIndex() >= 0;

    public ReadOnlyCollection<VisualLine> VisualLines
    {
        get
        {
            var lines = new List<VisualLine>();
            if (VisualLinesValid)
                foreach (var l in VisibleLines()) lines.Add(new VisualLine(l, l));
            return lines.AsReadOnly();
        }
    }

    public void Redraw() => InvalidateVisual();
    /// <summary>
    /// Repaints the whole view for any layer, where AvalonEdit invalidates only the named layer.
    /// </summary>
    public void InvalidateLayer(KnownLayer layer) => InvalidateVisual();

    /// <summary>The text position under a point given in document coordinates (view point plus scroll offset).</summary>
    public TextViewPosition? GetPositionFloor(Point visualPosition)
    {
        if (Document == null) return null;
        var p = visualPosition - ScrollOffset;
        int index = Box.GetCharacterIndexFromPoint(p, true);
        if (index < 0) return null;
        return new TextViewPosition(Document.GetLocation(Math.Min(index, Document.TextLength)));
    }

    /// <summary>The box of one character offset in view coordinates.</summary>
    internal Rect RectAt(int offset) => Box.GetRectFromCharacterIndex(Math.Clamp(offset, 0, Box.Text.Length));

    internal IEnumerable<DocumentLine> VisibleLines()
    {
        if (Document == null) yield break;
        int first = Box.GetFirstVisibleLineIndex(), last = Box.GetLastVisibleLineIndex();
        if (first < 0) yield break;
        int start = Box.GetCharacterIndexFromLineIndex(first);
        int end = Box.GetCharacterIndexFromLineIndex(Math.Max(first, last)) + Box.GetLineLength(Math.Max(first, last));
        if (start < 0 || end < 0) yield break;
        var line = Document.GetLineByOffset(Math.Min(start, Document.TextLength));
        for (; line != null && line.Offset <= Math.Min(end, Document.TextLength); line = line.NextLine)
            yield return line;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        if (_hovering && (p - _hoverPoint).Length < 4) return;
        StopHover(e);
        _hoverPoint = p;
        _hover.Start();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        StopHover(e);
    }

    private void StopHover(MouseEventArgs e)
    {
        _hover.Stop();
        if (!_hovering) return;
        _hovering = false;
        MouseHoverStopped?.Invoke(this, e);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (!VisualLinesValid) return;
        if (Options.HighlightCurrentLine && (CurrentLineBackground != null || CurrentLineBorder != null))
        {
            var caret = RectAt(Box.CaretIndex);
            if (!caret.IsEmpty) dc.DrawRectangle(CurrentLineBackground, CurrentLineBorder, new Rect(0, caret.Top, RenderSize.Width, caret.Height));
        }
        // Renderers on the Text and Caret layers are never drawn here, while AvalonEdit draws them
        // in those layers.
        foreach (var layer in new[] { KnownLayer.Background, KnownLayer.Selection })
            foreach (var r in BackgroundRenderers.Where(r => r.Layer == layer).ToList()) r.Draw(this, dc);
        DrawText(dc);
    }

    private void DrawText(DrawingContext dc)
    {
        var doc = Document!;
        var ranges = Ranges(doc);
        var typeface = new Typeface(Box.FontFamily, Box.FontStyle, Box.FontWeight, Box.FontStretch);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var fallback = TextElementForeground();
        int r = 0;
        foreach (var line in VisibleLines())
        {
            while (r < ranges.Count && ranges[r].Start + ranges[r].Length <= line.Offset) r++;
            int i = line.Offset;
            while (i < line.EndOffset)
            {
                if (char.IsWhiteSpace(doc.GetCharAt(i))) { i++; continue; }
                while (r < ranges.Count && ranges[r].Start + ranges[r].Length <= i) r++;
                var color = r < ranges.Count && ranges[r].Start <= i ? ranges[r].Color : null;
                int stop = color != null ? Math.Min(line.EndOffset, ranges[r].Start + ranges[r].Length)
                                         : Math.Min(line.EndOffset, r < ranges.Count ? ranges[r].Start : int.MaxValue);
                int j = i;
                while (j < stop && !char.IsWhiteSpace(doc.GetCharAt(j))) j++;
                var at = RectAt(i);
                var brush = color?.Foreground?.GetBrush(null) ?? fallback;
                // Only a color's foreground and font style are applied; its font weight and
                // background, which AvalonEdit draws, are ignored.
                var face = color?.FontStyle is { } style ? new Typeface(typeface.FontFamily, style, typeface.Weight, typeface.Stretch) : typeface;
                dc.DrawText(new FormattedText(doc.GetText(i, j - i), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    face, Box.FontSize, brush, dpi), at.TopLeft);
                i = j;
            }
        }
    }

    private Brush TextElementForeground()
        => (Brush?)GetValue(System.Windows.Documents.TextElement.ForegroundProperty) ?? Brushes.Black;

    private List<(int Start, int Length, HighlightingColor Color)> Ranges(TextDocument doc)
    {
        if (Highlighting is not HighlightingDefinition def) return [];
        if (_cache is { } c && c.Version.BelongsToSameDocumentAs(doc.Version) && c.Version.CompareAge(doc.Version) == 0 && c.Definition == def) return c.Ranges;
        var ranges = def.Highlight(doc.Text);
        _cache = (doc.Version, def, ranges);
        return ranges;
    }
}

/// <summary>Rectangles that cover a segment, in view coordinates.</summary>
public static class BackgroundGeometryBuilder
{
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment)
    {
        var doc = textView.Document;
        if (doc == null) yield break;
        int start = Math.Clamp(segment.Offset, 0, doc.TextLength), end = Math.Clamp(segment.EndOffset, start, doc.TextLength);
        for (var line = doc.GetLineByOffset(start); line != null && line.Offset <= end; line = line.NextLine)
        {
            int a = Math.Max(start, line.Offset), b = Math.Min(end, line.EndOffset);
            var first = textView.RectAt(a);
            var last = textView.RectAt(b);
            if (first.IsEmpty || last.IsEmpty) continue;
            yield return new Rect(first.Left, first.Top, Math.Max(0, (last.Top > first.Top ? textView.RenderSize.Width : last.Left) - first.Left), first.Height);
        }
    }
}
