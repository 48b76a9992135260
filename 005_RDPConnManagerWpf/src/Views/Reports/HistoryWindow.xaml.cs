/*
 * Shows the version history of one entry, with a read-only FlowDocument preview that is rebuilt
 * from blocks the HistoryViewModel projects. The constructor builds the document, binds the view
 * model, subscribes to its PropertyChanged and renders once. After that, each change to the view
 * model's Preview property clears the document and renders it again. Each block kind maps to one
 * Add method that appends a styled paragraph, and AddLabel reads the current block count, so
 * blocks must be added in order. Restored simply passes the view model's value through.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// Version history of a single entry, with the selected version's fields
/// rendered into a read-only preview (diff-aware).
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>What the user pressed "Restore" on, if anything.</summary>
    public object? Restored => _vm.Restored;

    readonly HistoryViewModel _vm;

    /// <summary>
    /// The title, load and canRestore arguments go to the HistoryViewModel unchanged; this window
    /// only renders what the view model produces.
    /// </summary>
    public HistoryWindow(DatabaseSession db, string title,
                         Func<List<HistoryEntry>> load, Func<HistoryEntry, bool> canRestore)
    {
        // Preview is an element declared in XAML, so it exists only after InitializeComponent has
        // run.
        InitializeComponent();
        var doc = new FlowDocument
        {
            PagePadding   = new Thickness(0),
            FontSize      = 13,
            TextAlignment = TextAlignment.Left,
        };
        // SetResourceReference looks these resources up dynamically, so the font and colour follow
        // later resource changes instead of being fixed when the window is built.
        doc.SetResourceReference(FlowDocument.FontFamilyProperty, "Rcm.Font.Text");
        doc.SetResourceReference(FlowDocument.ForegroundProperty, "TextFillColorPrimaryBrush");
        Preview.Document = doc;

        _vm = ViewBinding.Bind(this,
                  new HistoryViewModel(db, title, load, canRestore));

        _vm.PropertyChanged += Vm_PropertyChanged;
        // This first render covers the state the view model had before any change event could
        // fire.
        RenderPreview();
    }

    /// <summary>The (label, value) rows of one version's snapshot — a thin
    /// static over the view-model's pure projection, kept so callers
    /// don't need to know the view model exists.</summary>
    public static List<(string Label, string Value)> Fields(HistoryEntry entry)
        => HistoryViewModel.Fields(entry);

    void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property change is ignored, so only a new Preview value causes a full rebuild.
        if (e.PropertyName == nameof(HistoryViewModel.Preview)) RenderPreview();
    }

    /// <summary>Renders the view-model's projected blocks into the
    /// selected version's snapshot pane as FlowDocument blocks —
    /// transformation lives in <see cref="HistoryViewModel"/>.</summary>
    void RenderPreview()
    {
        // Clearing first makes each render replace the whole document rather than append to it.
        Preview.Document.Blocks.Clear();
        foreach (var b in _vm.Preview)
        {
            // A kind with no case here adds nothing. Label, Line and Note blocks turn a null Text
            // into an empty string, while a Value block passes null on so AddValue can show it
            // differently.
            switch (b.Kind)
            {
                case HistoryViewModel.BlockKind.Label:
                    AddLabel(b.Text ?? "", b.Changed);
                    break;
                case HistoryViewModel.BlockKind.Value:
                    AddValue(b.Text);
                    break;
                case HistoryViewModel.BlockKind.Line:
                    AddLine(b.Line, b.Text ?? "");
                    break;
                case HistoryViewModel.BlockKind.Note:
                    AddNote(b.Text ?? "");
                    break;
            }
        }
        Preview.ScrollToHome();
    }

    void AddLabel(string label, bool changed)
    {
        // The top margin is 0 only for the very first block, so the document starts flush. For
        // example, the first label sees a count of 0 and gets 0, while a label after one label and
        // one value sees 2 and gets 12.
        var p = new Paragraph
        {
            Margin   = new Thickness(0, Preview.Document.Blocks.Count == 0 ? 0 : 12, 0, 4),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
        };
        p.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
        p.Inlines.Add(new Run(label));
        if (changed)
        {
            // The "changed" tag is appended to the same paragraph after two spaces, in normal
            // weight and the warning brush.
            var tag = new Run("  " + L.T("reports.history.changed"))
            {
                FontWeight = FontWeights.Normal,
            };
            tag.SetResourceReference(TextElement.ForegroundProperty, "Rcm.Warning");
            p.Inlines.Add(tag);
        }
        Preview.Document.Blocks.Add(p);
    }

    void AddValue(string? value)
    {
        // The horizontal padding of 8 matches AddLine, so plain values and diff lines line up.
        var p = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(8, 1, 8, 1) };
        p.SetResourceReference(TextElement.FontFamilyProperty, "Rcm.MonoFont");
        // A null value is drawn as a dimmed dash, whereas an empty string goes through AppendLines
        // and yields one empty Run.
        if (value is null)
        {
            var dash = new Run("—");
            dash.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorTertiaryBrush");
            p.Inlines.Add(dash);
        }
        else AppendLines(p, value);
        Preview.Document.Blocks.Add(p);
    }

    void AddLine(LineDiff.Kind kind, string line)
    {
        var p = new Paragraph { Margin = new Thickness(0), Padding = new Thickness(8, 1, 8, 1) };
        p.SetResourceReference(TextElement.FontFamilyProperty, "Rcm.MonoFont");

        // Each marker is two characters wide, so added, removed and unchanged lines stay aligned
        // in the mono font.
        var mark = new Run(kind switch
        {
            LineDiff.Kind.Added   => "+ ",
            LineDiff.Kind.Removed => "− ",
            _                     => "  ",
        }) { FontWeight = FontWeights.Bold };
        switch (kind)
        {
            case LineDiff.Kind.Added:
                p.SetResourceReference(TextElement.BackgroundProperty, "Rcm.Success.Subtle");
                mark.SetResourceReference(TextElement.ForegroundProperty, "Rcm.Success");
                break;
            case LineDiff.Kind.Removed:
                p.SetResourceReference(TextElement.BackgroundProperty, "Rcm.Danger.Subtle");
                mark.SetResourceReference(TextElement.ForegroundProperty, "Rcm.Danger");
                break;
            default:
                mark.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorTertiaryBrush");
                break;
        }
        p.Inlines.Add(mark);

        // An empty diff line is drawn as a single space rather than an empty Run.
        var text = new Run(line.Length == 0 ? " " : line);
        // Removed and unchanged text both take the secondary brush, while added text keeps the
        // document's primary foreground.
        if (kind == LineDiff.Kind.Removed)
            text.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
        else if (kind == LineDiff.Kind.Same)
            text.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
        p.Inlines.Add(text);

        Preview.Document.Blocks.Add(p);
    }

    void AddNote(string text)
    {
        var p = new Paragraph(new Run(text))
        {
            Margin    = new Thickness(0, 8, 0, 0),
            FontStyle = FontStyles.Italic,
        };
        p.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
        Preview.Document.Blocks.Add(p);
    }

    // Multi-line values become real line breaks inside one paragraph
    // rather than separate paragraphs.
    static void AppendLines(Paragraph paragraph, string text)
    {
        // The text is split only on '\n'. For example, "a\nb" becomes Run "a", LineBreak, Run "b",
        // and a value with no newline becomes a single Run.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(lines[i]));
        }
    }
}
