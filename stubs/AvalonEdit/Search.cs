// Stand-in for AvalonEdit (not served): find in the editor (Ctrl+F, Enter/F3 next, Shift+F3 back, Esc closes).
namespace ICSharpCode.AvalonEdit.Search;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

public sealed class SearchPanel
{
    private readonly TextEditor _editor;
    private readonly TextBox _find = new() { MinWidth = 180, Margin = new Thickness(4) };
    private readonly Popup _popup;

    private SearchPanel(TextEditor editor)
    {
        _editor = editor;
        _popup = new Popup
        {
            Child = new Border { Child = _find, Background = SystemColors.ControlBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) },
            PlacementTarget = editor, Placement = PlacementMode.Relative, StaysOpen = true,
        };
        editor.SizeChanged += (_, _) => _popup.HorizontalOffset = Math.Max(0, editor.ActualWidth - 220);
        editor.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { Open(); e.Handled = true; }
            else if (e.Key == Key.F3 && _find.Text.Length > 0) { FindNext(Keyboard.Modifiers == ModifierKeys.Shift); e.Handled = true; }
        };
        _find.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { FindNext(Keyboard.Modifiers == ModifierKeys.Shift); e.Handled = true; }
            else if (e.Key == Key.Escape) { _popup.IsOpen = false; _editor.TextArea.Focus(); e.Handled = true; }
        };
    }

    public static SearchPanel Install(TextEditor editor) => new(editor);

    public string SearchPattern { get => _find.Text; set => _find.Text = value; }

    public void Open()
    {
        if (_editor.SelectionLength > 0 && !_editor.SelectedText.Contains('\n')) _find.Text = _editor.SelectedText;
        _popup.IsOpen = true;
        _find.Focus();
        _find.SelectAll();
    }

    /// <summary>Selects the next (or previous) match after the selection, wrapping at the end.</summary>
    public bool FindNext(bool backward = false)
    {
        var text = _editor.Text;
        var pattern = _find.Text;
        if (pattern.Length == 0) return false;
        // Search is plain text that ignores case. The AvalonEdit panel also has match-case,
        // whole-word and regex options, which this stub lacks.
        int index = backward
            ? (_editor.SelectionStart > 0 ? text.LastIndexOf(pattern, _editor.SelectionStart - 1, StringComparison.CurrentCultureIgnoreCase) : -1)
            : text.IndexOf(pattern, _editor.SelectionStart + _editor.SelectionLength, StringComparison.CurrentCultureIgnoreCase);
        if (index < 0)
            index = backward ? text.LastIndexOf(pattern, StringComparison.CurrentCultureIgnoreCase) : text.IndexOf(pattern, StringComparison.CurrentCultureIgnoreCase);
        if (index < 0) return false;
        _editor.Select(index, pattern.Length);
        _editor.TextArea.Caret.BringCaretToView();
        return true;
    }
}
