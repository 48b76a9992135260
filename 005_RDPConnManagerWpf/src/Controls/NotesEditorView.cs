/*
 * Shows a connection node's notes in a monospaced text box below a header row that has a history
 * link button. Show loads the node's text, with line endings converted to CRLF, and sets the
 * read-only, enabled and header state. ApplyToNode later writes the edited text back to the node
 * only if it really differs. The Changed, LeftEditor and HistoryRequested events report typing,
 * focus loss and history clicks to the owner.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Controls;

// Notizen eines Verbindungs-Knotens: editierbarer Text oder reiner Lesemodus.
// Den Kopf-Text bestimmt der Aufrufer.
public sealed class NotesEditorView : DockPanel {
    readonly TextBlock _header;
    readonly TextBox _box;
    /// <summary>
    /// True only while Show assigns the text, so that the TextChanged it triggers does not raise
    /// Changed.
    /// </summary>
    bool _loading;
    public ConnectionNode? Node { get; private set; }
    public bool IsEditing => _box.IsKeyboardFocusWithin;
    public event EventHandler? Changed;
    public event EventHandler? LeftEditor;
    public event EventHandler? HistoryRequested;
    public NotesEditorView() {
        _box = new TextBox {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        _box.SetResourceReference(Control.FontFamilyProperty, "Rcm.MonoFont");
        _header = new TextBlock {
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        _header.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        // Verlauf-Knopf in der Kopfleiste.
        Button hist = new() { Content = L.T("ui.notes.history"), Margin = new Thickness(8, 0, 2, 0) };
        hist.SetResourceReference(StyleProperty, "Rcm.LinkButton");
        // A click while no node is shown raises nothing.
        hist.Click += (_, _) => { if (Node != null) HistoryRequested?.Invoke(this, EventArgs.Empty); };
        DockPanel head = new() { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(hist, Dock.Right);
        head.Children.Add(hist);
        // The header is added after the right-docked button, so as the last child it fills the
        // remaining width and trims with an ellipsis.
        head.Children.Add(_header);
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);
        // As the last child, the text box fills all space below the header row.
        Children.Add(_box);
        _box.TextChanged += (_, _) => { if (!_loading) Changed?.Invoke(this, EventArgs.Empty); };
        _box.LostKeyboardFocus += (_, _) => LeftEditor?.Invoke(this, EventArgs.Empty);
    }
    public void Show(ConnectionNode? node, string header, bool editable) {
        Node = node;
        _loading = true;
        // Both a null node and null notes give an empty box.
        _box.Text = (node?.Notes ?? "").ReplaceLineEndings("\r\n");
        _loading = false;
        _box.IsReadOnly = !editable;
        // With no node the box is disabled, not just read-only.
        _box.IsEnabled = node != null;
        _header.Text = node != null && !editable ? L.F("ui.notes.readOnly", ("header", header)) : header;
    }
    // true = der Knotentext hat sich geaendert.
    public bool ApplyToNode() {
        if (Node == null || _box.IsReadOnly) return false;
        // Blank or whitespace-only text is stored as null.
        string? t = string.IsNullOrWhiteSpace(_box.Text) ? null : _box.Text;
        // The text is compared with both the CRLF form and the stored form, so a line-ending-only
        // difference counts as unchanged; stored "a\nb" shown as "a\r\nb" returns false.
        if (t == Node.Notes?.ReplaceLineEndings("\r\n") || t == Node.Notes) return false;
        Node.Notes = t;
        return true;
    }
    public void FocusEditor() => _box.Focus();
}
