using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Controls;

/// <summary>
/// Text whose emoji render in colour while the whole thing stays selectable and
/// copyable as one stream of plain text. The text is rebuilt into the document on
/// every change, so the selection always covers any mix of emoji and prose.
///
/// A <see cref="TextBlock"/> cannot select across parts that are separate inline
/// containers, which is why this derives from <see cref="RichTextBox"/>. The
/// document carries no margin, padding or border, so word wrap stays at the
/// control's width rather than being squeezed out by insets.
/// </summary>
public sealed class SelectableEmojiText : RichTextBox
{
    /// <summary>
    /// A second, unhosted text block kept for one purpose: sizing. It holds the
    /// same inlines as the document and is measured to find the width the widest
    /// line needs.
    /// </summary>
    private readonly TextBlock _ruler = new() { TextWrapping = TextWrapping.Wrap };

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(SelectableEmojiText),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                static (d, _) => ((SelectableEmojiText)d).Rebuild()));

    /// <summary>
    /// The line spacing applied on top of the text size, in device-independent
    /// units. Left unset the lines take the font's natural line height.
    /// Set it to give lines breathing room at a larger size.
    /// </summary>
    public static readonly DependencyProperty LineHeightProperty =
        DependencyProperty.Register(
            nameof(LineHeight), typeof(double), typeof(SelectableEmojiText),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                static (d, _) => ((SelectableEmojiText)d).ApplyLineHeight()));

    public SelectableEmojiText()
    {
        // Read-only with the caret hidden lets the text be selected and copied but never edited or
        // shown as an input box.
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        // With the document enabled, the embedded emoji controls take part in layout and hit
        // testing rather than being greyed out.
        IsDocumentEnabled = true;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        Cursor = Cursors.IBeam;
        FocusVisualStyle = null;
        HorizontalAlignment = HorizontalAlignment.Left;
        // Both scroll bars are off so the control grows to its content instead of scrolling inside
        // a fixed box.
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Document = new FlowDocument { PagePadding = new Thickness(0) };

        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Copy,
            (_, e) =>
            {
                CopySelection();
                // Marking the command handled keeps the built-in RichTextBox copy from also
                // running and overwriting the plain text with XAML that drops the emoji.
                e.Handled = true;
            },
            (_, e) =>
            {
                // An empty selection disables Copy, so a keystroke with nothing highlighted never
                // reaches the clipboard.
                e.CanExecute = !Selection.IsEmpty;
                e.Handled = true;
            }));

        // Losing focus drops the highlight, so only one message shows a selection at a time.
        LostKeyboardFocus += (_, _) => Selection.Select(Document.ContentStart, Document.ContentStart);
    }

    /// <summary>The source text: plain words and emoji. Setting it rebuilds the
    /// document, so the caller never works with the inline tree directly.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>The value of <see cref="LineHeightProperty"/>, in device-independent
    /// units. It is applied to both the document and the ruler, so measurement and
    /// display agree.</summary>
    public double LineHeight
    {
        get => (double)GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    /// <summary>
    /// The highlighted text: the inline Unicode that <see cref="Text"/> carries, in
    /// the order it is shown, with every colour-emoji stand-in back as the character
    /// it draws and a break element as <see cref="Environment.NewLine"/>. Null when
    /// nothing is highlighted.
    /// </summary>
    /// <remarks>
    /// Reading <see cref="RichTextBox.Selection"/> rather than the document keeps the
    /// answer to what the user is actually pointing at.
    /// </remarks>
    public string? SelectedPlainText =>
        Selection.IsEmpty ? null : TextOf(Selection.Start, Selection.End);

    private void Rebuild()
    {
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        Build(paragraph.Inlines, Text, this);

        // The old paragraph is swapped out whole, so any selection in it is lost on every text
        // change.
        Document.Blocks.Clear();
        Document.Blocks.Add(paragraph);
        // The ruler is rebuilt from the same text so its measured width matches the inlines the
        // document shows.
        _ruler.Inlines.Clear();
        Build(_ruler.Inlines, Text, this);
        // Line height is reapplied after the rebuild so the new content and the ruler both carry
        // the current value.
        ApplyLineHeight();
    }

    private void ApplyLineHeight()
    {
        Document.LineHeight = LineHeight;
        _ruler.LineHeight = LineHeight;
    }

    /// <summary>
    /// Drives the emoji's pixel size from this control's font size instead of a
    /// fixed constant, so the glyph keeps its size relative to the text. Both
    /// dimensions follow the same source so the sprite stays square at any size.
    /// </summary>
    private static readonly IValueConverter EmojiSize = new ScaleBy(1.3);

    private sealed class ScaleBy(double factor) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is double size ? Math.Round(size * factor) : 18d;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    private static void Build(InlineCollection inlines, string? text, FrameworkElement sizeSource)
    {
        foreach (var segment in EmojiCatalog.Segments(text))
        {
            if (!segment.IsEmoji)
            {
                inlines.Add(new Run(segment.Text));
                continue;
            }

            // Sized a touch above the surrounding text so the two read as one line
            // with a noticeable emoji, not two letters in different fonts.
            var emoji = new ColorEmoji { Emoji = segment.Text, Margin = new Thickness(1, 0, 1, 0) };
            // Binding to the control's FontSize rather than copying it means a later font size
            // change resizes every emoji without a rebuild.
            var size = new Binding(nameof(FontSize)) { Source = sizeSource, Converter = EmojiSize };
            emoji.SetBinding(WidthProperty, size);
            emoji.SetBinding(HeightProperty, size);
            inlines.Add(new InlineUIContainer(emoji) { BaselineAlignment = BaselineAlignment.Center });
        }
    }

    /// <summary>
    /// Sizes the control to the width its widest line needs. The ruler is measured
    /// first to find that natural width, the document's page width is set to it, and
    /// the document is then measured against it. The reported width is clamped to
    /// what's offered, so a constrained parent still wins.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // The ruler takes the control's font settings so it lays out as the document does.
        _ruler.FontFamily = FontFamily;
        _ruler.FontSize = FontSize;
        _ruler.FontWeight = FontWeight;
        _ruler.FontStyle = FontStyle;
        _ruler.FontStretch = FontStretch;
        _ruler.FlowDirection = FlowDirection;
        _ruler.Language = Language;
        TextOptions.SetTextFormattingMode(_ruler, TextOptions.GetTextFormattingMode(this));

        // Any page padding is cleared first so the document wraps where the ruler does.
        if (Document.PagePadding != default) Document.PagePadding = default;

        var padding = Document.PagePadding;
        // The extra unit absorbs rounding between the ruler's layout and the document's, so the
        // widest line does not wrap one word early in the document.
        var gutter = padding.Left + padding.Right + 1;

        // The widest line plus the gutter is the width asked for, never more than offered.
        var offer = double.IsInfinity(constraint.Width)
            ? double.PositiveInfinity
            : Math.Max(0, constraint.Width - gutter);
        _ruler.Measure(new Size(offer, double.PositiveInfinity));
        // Clamping to the constraint lets a narrower parent force wrapping; with an infinite
        // constraint the ruler's width plus the gutter is used as is.
        var natural = Math.Min(constraint.Width,
            Math.Ceiling(_ruler.DesiredSize.Width) + gutter);

        // Page width is pinned to the measured natural width so the document wraps exactly where
        // the ruler did; left free, a flow document would take the full offered width.
        Document.PageWidth = natural;
        var measured = base.MeasureOverride(new Size(natural, constraint.Height));

        return new Size(natural, measured.Height);
    }

    #region Input

    /// <summary>
    /// Writes the selection as plain text, so a colour emoji picks up as itself
    /// rather than as the empty space of an inline container. The built-in copy
    /// of a RichTextBox keeps the XAML yet drops anything embedded in it, which
    /// here is exactly the emoji and would leave the rest of the word behind.
    /// </summary>
    private void CopySelection()
    {
        var text = SelectedPlainText;
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); }
        catch (ExternalException)
        {
            // The clipboard belongs to another process right then; a message that
            // fails to copy is not worth surfacing over.
        }
    }

    /// <summary>
    /// Walks the one range and writes it back as it would read: runs as their
    /// characters, colour emoji as the character each one draws, line breaks as
    /// new lines. Runs are taken whole rather than character by character, so
    /// a long message costs one call per run instead of one per character.
    /// </summary>
    private static string TextOf(TextPointer start, TextPointer? end)
    {
        var text = new StringBuilder();

        // The null check and the comparison with the end both bound the walk, so a range that ends
        // early or a pointer that runs off the document stops the loop.
        for (var position = start; position != null && position.CompareTo(end) < 0;)
        {
            switch (position.GetPointerContext(LogicalDirection.Forward))
            {
                case TextPointerContext.Text:
                {
                    var run = position.GetTextInRun(LogicalDirection.Forward);
                    // The offset to the end can fall short of the run when the selection ends
                    // mid-run, so only that many characters are taken; a negative offset takes
                    // none.
                    var remaining = position.GetOffsetToPosition(end!);
                    text.Append(remaining < run.Length ? run[..Math.Max(0, remaining)] : run);
                    position = position.GetPositionAtOffset(
                        Math.Min(run.Length, Math.Max(remaining, 0)), LogicalDirection.Forward);
                    // Falling back to the end keeps the walk finite if no position is found.
                    position ??= end;
                    continue;
                }

                // The stand-in is what shapes the text, but the character it stands
                // for is the one that belongs in a copy.
                case TextPointerContext.EmbeddedElement when position.GetAdjacentElement(LogicalDirection.Forward)
                    is ColorEmoji { Emoji: { } emoji }:
                    text.Append(emoji);
                    break;

                case TextPointerContext.ElementStart when position.GetAdjacentElement(LogicalDirection.Forward)
                    is LineBreak:
                    text.Append(Environment.NewLine);
                    break;
            }

            // Text cases continue past this step because they have already advanced by the run's
            // length; every other context moves one symbol or element boundary at a time.
            position = position.GetNextContextPosition(LogicalDirection.Forward);
        }

        return text.ToString();
    }
    #endregion
}
