// Stand-in for AvalonEdit (not served): the editor control with its options and line numbers.
namespace ICSharpCode.AvalonEdit;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

public readonly record struct TextViewPosition(TextLocation Location)
{
    public int Line => Location.Line;
    public int Column => Location.Column;
}

public sealed class TextEditorOptions
{
    public int IndentationSize { get; set; } = 4;
    public bool ConvertTabsToSpaces { get; set; }
    public string IndentationString => ConvertTabsToSpaces ? new string(' ', IndentationSize) : "\t";
    public bool HighlightCurrentLine { get; set; }
    public bool EnableHyperlinks { get; set; } = true;
    public bool EnableEmailHyperlinks { get; set; } = true;
}

/// <summary>A SQL text editor: line numbers beside a <see cref="TextArea"/> over a <see cref="TextDocument"/>.</summary>
public class TextEditor : ContentControl
{
    private readonly LineNumberMargin _lineNumbers;
    private IHighlightingDefinition? _highlighting;

    public TextEditor()
    {
        TextArea = new TextArea(Options);
        _lineNumbers = new LineNumberMargin(TextArea) { Visibility = Visibility.Collapsed };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(TextArea, 1);
        grid.Children.Add(_lineNumbers);
        grid.Children.Add(TextArea);
        var border = new Border { Child = grid };
        border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(BorderBrush)) { Source = this });
        border.SetBinding(Border.BorderThicknessProperty, new Binding(nameof(BorderThickness)) { Source = this });
        border.SetBinding(Border.PaddingProperty, new Binding(nameof(Padding)) { Source = this });
        Content = border;
        FontFamily = new FontFamily("Consolas, Courier New");
        FontSize = 13;
        Focusable = true;
        TextArea.Box.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        TextArea.DocumentChanged += (_, _) => { Hook(); TextChanged?.Invoke(this, EventArgs.Empty); };
        Hook();
    }

    private void Hook()
    {
        Document.Changed -= Document_Changed;
        Document.Changed += Document_Changed;
    }

    private void Document_Changed(object? sender, DocumentChangeEventArgs e) => _lineNumbers.InvalidateVisual();

    public event EventHandler? TextChanged;

    public TextArea TextArea { get; }
    public TextEditorOptions Options { get; } = new();
    public TextDocument Document { get => TextArea.Document; set => TextArea.Document = value; }
    public string Text { get => Document.Text; set { Document.Text = value ?? ""; CaretOffset = 0; } }

    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => _highlighting;
        set { _highlighting = value; TextArea.TextView.Highlighting = value; TextArea.TextView.Redraw(); }
    }

    public bool ShowLineNumbers
    {
        get => _lineNumbers.Visibility == Visibility.Visible;
        set => _lineNumbers.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public Brush LineNumbersForeground { get => _lineNumbers.Foreground; set { _lineNumbers.Foreground = value; _lineNumbers.InvalidateVisual(); } }

    public bool WordWrap
    {
        get => TextArea.Box.TextWrapping == TextWrapping.Wrap;
        set => TextArea.Box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    public bool IsReadOnly { get => TextArea.Box.IsReadOnly; set => TextArea.Box.IsReadOnly = value; }
    public int CaretOffset { get => TextArea.Caret.Offset; set => TextArea.Caret.Offset = value; }
    public int SelectionStart { get => TextArea.Box.SelectionStart; set => TextArea.Box.SelectionStart = value; }
    public int SelectionLength { get => TextArea.Box.SelectionLength; set => TextArea.Box.SelectionLength = value; }
    public string SelectedText { get => TextArea.Box.SelectedText; set => TextArea.Box.SelectedText = value; }
    public double VerticalOffset => TextArea.Box.VerticalOffset;
    public double HorizontalOffset => TextArea.Box.HorizontalOffset;

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => TextArea.Box.HorizontalScrollBarVisibility;
        set => TextArea.Box.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => TextArea.Box.VerticalScrollBarVisibility;
        set => TextArea.Box.VerticalScrollBarVisibility = value;
    }

    public void Select(int start, int length) => TextArea.Box.Select(start, length);
    public void SelectAll() => TextArea.Box.SelectAll();
    public void Copy() => TextArea.Box.Copy();
    public void Cut() => TextArea.Box.Cut();
    public void Paste() => TextArea.Box.Paste();
    public void Undo() => TextArea.Box.Undo();
    public void Redo() => TextArea.Box.Redo();
    public void ScrollToHome() => TextArea.Box.ScrollToHome();
    public void ScrollToEnd() => TextArea.Box.ScrollToEnd();
    public void ScrollToVerticalOffset(double offset) => TextArea.Box.ScrollToVerticalOffset(offset);
    public void ScrollToHorizontalOffset(double offset) => TextArea.Box.ScrollToHorizontalOffset(offset);

    public void ScrollToLine(int line)
    {
        var offset = Document.GetLineByNumber(line).Offset;
        int index = TextArea.Box.GetLineIndexFromCharacterIndex(offset);
        if (index >= 0) TextArea.Box.ScrollToLine(index);
    }

    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) TextArea.Box.Focus();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Property changes can arrive while the base constructor runs, before the text area exists.
        if (TextArea is null) return;
        if (e.Property == FontSizeProperty || e.Property == FontFamilyProperty || e.Property == ForegroundProperty)
        {
            TextArea.TextView.Redraw();
            _lineNumbers?.InvalidateVisual();
        }
        if (e.Property == ForegroundProperty && TextArea.Caret.CaretBrush == null) TextArea.Caret.CaretBrush = Foreground;
    }
}

/// <summary>Line numbers, drawn level with the lines that the text box shows.</summary>
internal sealed class LineNumberMargin : FrameworkElement
{
    private readonly TextArea _area;

    public LineNumberMargin(TextArea area)
    {
        _area = area;
        area.Box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => InvalidateVisual()));
        area.Box.TextChanged += (_, _) => InvalidateMeasure();
    }

    public Brush Foreground { get; set; } = Brushes.Gray;

    private FormattedText Format(string text)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
               new Typeface(_area.Box.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
               _area.Box.FontSize, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override Size MeasureOverride(Size availableSize)
        => new(Format(new string('9', Math.Max(2, _area.Document.LineCount.ToString(CultureInfo.InvariantCulture).Length))).Width + 12, 0);

    protected override void OnRender(DrawingContext dc)
    {
        var view = _area.TextView;
        if (!view.VisualLinesValid) return;
        foreach (var line in view.VisibleLines())
        {
            var rect = view.RectAt(line.Offset);
            if (rect.IsEmpty) continue;
            var text = Format(line.LineNumber.ToString(CultureInfo.InvariantCulture));
            var top = view.TranslatePoint(new Point(0, rect.Top), this).Y;
            dc.DrawText(text, new Point(ActualWidth - text.Width - 8, top));
        }
    }
}
