// Stand-in for AvalonEdit (not served): the editing surface (a transparent text box over the text view) and its caret.
namespace ICSharpCode.AvalonEdit.Editing;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

/// <summary>
/// Takes the keyboard and mouse through a WPF text box whose own text is transparent, and keeps
/// that text box and the <see cref="TextDocument"/> equal in both directions.
/// </summary>
public sealed class TextArea : Border
{
    private TextDocument? _document;
    private bool _syncing;

    internal TextArea(TextEditorOptions options)
    {
        Options = options;
        Box = new TextBox
        {
            AcceptsReturn = true, AcceptsTab = true, Foreground = Brushes.Transparent, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        TextView = new TextView(Box, options);
        Child = TextView;
        Caret = new Caret(this);
        Focusable = true;
        Box.TextChanged += (_, _) => FromBox();
        Box.PreviewTextInput += (_, e) => TextEntering?.Invoke(this, e);
        Box.AddHandler(TextInputEvent, new TextCompositionEventHandler((_, e) => TextEntered?.Invoke(this, e)), true);
        Box.PreviewKeyDown += Box_PreviewKeyDown;
        Document = new TextDocument();
    }

    internal TextBox Box { get; }
    internal TextEditorOptions Options { get; }
    public TextView TextView { get; }
    public Caret Caret { get; }

    public event TextCompositionEventHandler? TextEntering;
    public event TextCompositionEventHandler? TextEntered;
    internal event EventHandler? DocumentChanged;

    public TextDocument Document
    {
        get => _document!;
        set
        {
            if (_document == value) return;
            if (_document != null)
            {
                _document.Changed -= Document_Changed;
                _document.UpdateStarted -= Document_UpdateStarted;
                _document.UpdateFinished -= Document_UpdateFinished;
            }
            // A null document throws here, while AvalonEdit's text area accepts null.
            _document = value;
            _document.Changed += Document_Changed;
            _document.UpdateStarted += Document_UpdateStarted;
            _document.UpdateFinished += Document_UpdateFinished;
            _syncing = true;
            try { Box.Text = value.Text; } finally { _syncing = false; }
            TextView.Document = value;
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public Brush SelectionBrush { get => Box.SelectionBrush; set => Box.SelectionBrush = value; }
    public Brush? SelectionForeground { get => Box.SelectionTextBrush; set => Box.SelectionTextBrush = value; }
    /// <summary>
    /// Only stored: nothing here reads these two, so unlike AvalonEdit no selection border or
    /// rounded corners are drawn.
    /// </summary>
    public Pen? SelectionBorder { get; set; }
    public double SelectionCornerRadius { get; set; }

    public void ClearSelection() => Box.Select(Box.CaretIndex, 0);

    public Selection Selection
    {
        get => Selection.Create(this, Box.SelectionStart, Box.SelectionStart + Box.SelectionLength);
        set => Box.Select(value.StartOffset, value.Length);
    }

    private void Document_UpdateStarted(object? sender, EventArgs e) => Box.BeginChange();
    private void Document_UpdateFinished(object? sender, EventArgs e) => Box.EndChange();

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) Box.Focus();
    }

    // The user typed: the difference between box and document goes into the document.
    private void FromBox()
    {
        if (_syncing || _document == null) return;
        string old = _document.Text, now = Box.Text;
        int prefix = 0, max = Math.Min(old.Length, now.Length);
        while (prefix < max && old[prefix] == now[prefix]) prefix++;
        int suffix = 0;
        while (suffix < max - prefix && old[old.Length - 1 - suffix] == now[now.Length - 1 - suffix]) suffix++;
        _syncing = true;
        try { _document.Replace(prefix, old.Length - prefix - suffix, now.Substring(prefix, now.Length - prefix - suffix)); }
        finally { _syncing = false; }
        TextView.Redraw();
    }

    // The code changed the document: the same edit goes into the box, keeping its undo and the caret.
    private void Document_Changed(object? sender, DocumentChangeEventArgs e)
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            if (e.RemovalLength == Box.Text.Length && e.Offset == 0) { Box.Text = e.InsertedText; Box.CaretIndex = 0; }
            else
            {
                int selStart = e.GetNewOffset(Box.SelectionStart), selEnd = e.GetNewOffset(Box.SelectionStart + Box.SelectionLength, AnchorMovementType.AfterInsertion);
                Box.Select(e.Offset, e.RemovalLength);
                Box.SelectedText = e.InsertedText;
                Box.Select(selStart, Math.Max(0, selEnd - selStart));
            }
        }
        finally { _syncing = false; }
        TextView.Redraw();
    }

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab || Keyboard.Modifiers != ModifierKeys.None || Box.IsReadOnly) return;
        Box.SelectedText = Options.IndentationString;
        Box.Select(Box.SelectionStart + Box.SelectionLength, 0);
        e.Handled = true;
    }
}

/// <summary>The caret of a text area: offset, line and column, kept by the text box.</summary>
public sealed class Caret
{
    private readonly TextArea _area;
    private int _last = -1;

    internal Caret(TextArea area)
    {
        _area = area;
        area.Box.SelectionChanged += (_, _) =>
        {
            if (_last == area.Box.CaretIndex) return;
            _last = area.Box.CaretIndex;
            PositionChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? PositionChanged;

    public int Offset { get => _area.Box.CaretIndex; set => _area.Box.CaretIndex = Math.Clamp(value, 0, _area.Box.Text.Length); }
    public TextLocation Location => _area.Document.GetLocation(Math.Min(Offset, _area.Document.TextLength));
    public int Line => Location.Line;
    public int Column => Location.Column;
    public Brush CaretBrush { get => _area.Box.CaretBrush; set => _area.Box.CaretBrush = value; }

    public void BringCaretToView()
    {
        var box = _area.Box;
        int line = box.GetLineIndexFromCharacterIndex(box.CaretIndex);
        if (line >= 0 && (line < box.GetFirstVisibleLineIndex() || line > box.GetLastVisibleLineIndex())) box.ScrollToLine(line);
    }
}

/// <summary>A selected range of a text area.</summary>
public sealed class Selection
{
    private Selection(int start, int end) { StartOffset = Math.Min(start, end); EndOffset = Math.Max(start, end); }
    public int StartOffset { get; }
    public int EndOffset { get; }
    public int Length => EndOffset - StartOffset;
    public bool IsEmpty => Length == 0;
    /// <summary>
    /// The text area argument is ignored, so null is accepted here, while AvalonEdit throws for a
    /// null area.
    /// </summary>
    public static Selection Create(TextArea textArea, int startOffset, int endOffset) => new(startOffset, endOffset);
}
