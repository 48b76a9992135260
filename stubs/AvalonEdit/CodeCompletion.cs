// Stand-in for AvalonEdit (not served): the completion popup shown at the caret.
namespace ICSharpCode.AvalonEdit.CodeCompletion;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

public interface ICompletionData
{
    ImageSource? Image { get; }
    string Text { get; }
    object Content { get; }
    object? Description { get; }
    double Priority { get; }
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

/// <summary>
/// A borderless window without activation under the caret; the text area keeps the focus, and
/// the window follows the typed text between <see cref="StartOffset"/> and <see cref="EndOffset"/>.
/// </summary>
public class CompletionWindowBase : Window
{
    protected CompletionWindowBase(TextArea textArea)
    {
        TextArea = textArea;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 300;
        Owner = GetWindow(textArea);
        StartOffset = EndOffset = textArea.Caret.Offset;
        textArea.PreviewKeyDown += TextArea_PreviewKeyDown;
        textArea.Document.Changed += Document_Changed;
        textArea.Caret.PositionChanged += Caret_PositionChanged;
        textArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
    }

    public TextArea TextArea { get; }
    public int StartOffset { get; set; }
    public int EndOffset { get; set; }

    protected virtual void OnKey(KeyEventArgs e) { }
    protected virtual void OnCaretMoved() { }

    public new void Show()
    {
        var box = TextArea.TextView;
        var rect = box.RectAt(StartOffset);
        if (PresentationSource.FromVisual(box) is { CompositionTarget: { } target })
        {
            var p = target.TransformFromDevice.Transform(box.PointToScreen(rect.IsEmpty ? new Point() : rect.BottomLeft));
            Left = p.X;
            Top = p.Y;
        }
        base.Show();
    }

    protected override void OnClosed(EventArgs e)
    {
        TextArea.PreviewKeyDown -= TextArea_PreviewKeyDown;
        TextArea.Document.Changed -= Document_Changed;
        TextArea.Caret.PositionChanged -= Caret_PositionChanged;
        TextArea.LostKeyboardFocus -= TextArea_LostKeyboardFocus;
        base.OnClosed(e);
    }

    private void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!e.Handled && IsVisible) OnKey(e);
    }

    private void Document_Changed(object? sender, DocumentChangeEventArgs e)
    {
        if (e.Offset >= StartOffset && e.Offset <= EndOffset) EndOffset += e.InsertionLength - e.RemovalLength;
        else StartOffset = e.GetNewOffset(StartOffset);
    }

    private void Caret_PositionChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(OnCaretMoved);

    private void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!IsKeyboardFocusWithin) Dispatcher.BeginInvoke(() => { if (IsLoaded && !TextArea.IsKeyboardFocusWithin && !IsKeyboardFocusWithin) Close(); });
    }
}

public class CompletionWindow : CompletionWindowBase
{
    public CompletionWindow(TextArea textArea) : base(textArea)
    {
        Width = 175;
        Content = CompletionList;
        CompletionList.InsertionRequested += (_, e) => { CompletionList.Complete(TextArea, StartOffset, EndOffset, e); Close(); };
    }

    public CompletionList CompletionList { get; } = new();
    public bool CloseWhenCaretAtBeginning { get; set; }

    protected override void OnKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); e.Handled = true; break;
            case Key.Enter or Key.Tab: CompletionList.RequestInsertion(e); e.Handled = true; break;
            case Key.Down: CompletionList.Move(1); e.Handled = true; break;
            case Key.Up: CompletionList.Move(-1); e.Handled = true; break;
            case Key.PageDown: CompletionList.Move(8); e.Handled = true; break;
            case Key.PageUp: CompletionList.Move(-8); e.Handled = true; break;
        }
    }

    protected override void OnCaretMoved()
    {
        if (!IsLoaded) return;
        int caret = TextArea.Caret.Offset;
        if (caret < StartOffset || caret > EndOffset || CloseWhenCaretAtBeginning && caret == StartOffset) { Close(); return; }
        CompletionList.SelectItem(TextArea.Document.GetText(StartOffset, caret - StartOffset));
    }
}

/// <summary>The items of a completion window: filtered or matched against the typed text.</summary>
public class CompletionList : ContentControl
{
    private readonly ListBox _list = new() { MaxHeight = 280 };

    public CompletionList()
    {
        var template = new DataTemplate();
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ICompletionData.Content)));
        template.VisualTree = presenter;
        _list.ItemTemplate = template;
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(ICompletionData.Description))));
        _list.ItemContainerStyle = style;
        _list.ItemsSource = CompletionData;
        _list.MouseDoubleClick += (_, e) => RequestInsertion(e);
        Content = _list;
    }

    public ObservableCollection<ICompletionData> CompletionData { get; } = [];
    public bool IsFiltering { get; set; }
    public ListBox ListBox => _list;
    public event EventHandler<EventArgs>? InsertionRequested;

    public ICompletionData? SelectedItem
    {
        get => _list.SelectedItem as ICompletionData;
        set { _list.SelectedItem = value; if (value != null) _list.ScrollIntoView(value); }
    }

    /// <summary>Filters by the typed text (when filtering) and selects the best match.</summary>
    public void SelectItem(string text)
    {
        var matching = CompletionData.Where(d => d.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(d => d.Priority).ToList();
        if (IsFiltering) _list.ItemsSource = text.Length == 0 ? CompletionData : matching;
        SelectedItem = text.Length == 0 ? CompletionData.FirstOrDefault()
            : matching.FirstOrDefault(d => d.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase)) ?? (IsFiltering ? matching.FirstOrDefault() : null);
    }

    public void RequestInsertion(EventArgs e) => InsertionRequested?.Invoke(this, e);

    internal void Move(int by)
    {
        if (_list.Items.Count == 0) return;
        _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + by, 0, _list.Items.Count - 1);
        _list.ScrollIntoView(_list.SelectedItem);
    }

    internal void Complete(TextArea area, int start, int end, EventArgs e)
    {
        if (SelectedItem is not { } item) return;
        end = Math.Max(end, area.Caret.Offset);
        item.Complete(area, new TextSegment { StartOffset = start, Length = Math.Max(0, Math.Min(end, area.Document.TextLength) - start) }, e);
    }
}
