/*
 * Turns a list of knowledge-base blocks into a WPF FlowDocument. Build walks the blocks in order
 * and keeps the current list open across consecutive list items of the same kind. Paragraph and
 * Inline convert inline runs, and links become clickable only when KbMarkup.SafeUrl accepts them.
 * Image blocks are added at once with an empty Image, and LoadAsync fills that image in later
 * through the supplied loader. Colours and fonts come from dynamic resource references, so the
 * document follows theme changes without being rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Knowledge;

/// <summary>
/// Kb-Block-AST → FlowDocument (parallel zu ChatMarkdown, aber eigene Blockarten).
/// KEINE Rohhtml, nur sichere Links. Theme-Ressourcen `Rcm.*` wie in den
/// Chat-Dokumenten.
/// </summary>
public static class KbDocument
{
    /// <summary>
    /// loadImage maps an image id to raw bytes, or to null when there are none, and openLink
    /// receives only URLs that passed SafeUrl.
    /// </summary>
    public static FlowDocument Build(
        IReadOnlyList<KbBlock> blocks,
        Func<string, Task<byte[]?>> loadImage,
        Action<string> openLink)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontSize = 14,
            TextAlignment = TextAlignment.Left,
        };
        document.SetResourceReference(FlowDocument.FontFamilyProperty, "ContentControlThemeFontFamily");
        document.SetResourceReference(FlowDocument.ForegroundProperty, "TextFillColorPrimaryBrush");

        // Holds the list that is still open and its kind, so that consecutive Bullet or Numbered
        // blocks share one List element.
        List? list = null;
        var listKind = KbBlockKind.Paragraph;

        foreach (var block in blocks)
        {
            if (block.Kind is KbBlockKind.Bullet or KbBlockKind.Numbered)
            {
                // A new List starts after any non-list block or when the kind switches, for
                // example from Bullet to Numbered.
                if (list is null || listKind != block.Kind)
                {
                    // For numbered lists only the first block of a run sets the start number:
                    // Level 3 starts at 3, and Level 0 or below is clamped to 1. Later items in
                    // the same run ignore their Level.
                    list = new List
                    {
                        MarkerStyle = block.Kind == KbBlockKind.Numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness(0, 0, 0, 8),
                        StartIndex = block.Kind == KbBlockKind.Numbered ? Math.Max(1, block.Level) : 1,
                    };
                    listKind = block.Kind;
                    document.Blocks.Add(list);
                }
                list.ListItems.Add(new ListItem(Paragraph(block.Inlines, openLink, new Thickness(0, 0, 0, 2))));
                continue;
            }

            // Any non-list block closes the open list, so a list item after it starts a new List.
            list = null;
            switch (block.Kind)
            {
                case KbBlockKind.Heading:
                    // Level 1 gets a 12 top margin and 22pt text, level 2 gets 8 and 18pt, and any
                    // other level gets 8 and 15pt.
                    var heading = Paragraph(block.Inlines, openLink, new Thickness(0, block.Level == 1 ? 12 : 8, 0, 6));
                    heading.FontSize = block.Level switch { 1 => 22, 2 => 18, _ => 15 };
                    heading.FontWeight = FontWeights.SemiBold;
                    document.Blocks.Add(heading);
                    break;
                case KbBlockKind.Quote:
                    // Quote blocks become a callout with a left bar using the Rcm.Warning brush on
                    // the sunken surface background.
                    var callout = Paragraph(block.Inlines, openLink, new Thickness(0, 0, 0, 10));
                    callout.Padding = new Thickness(12, 6, 8, 6);
                    callout.BorderThickness = new Thickness(3, 0, 0, 0);
                    callout.SetResourceReference(Block.BorderBrushProperty, "Rcm.Warning");
                    callout.SetResourceReference(TextElement.BackgroundProperty, "Rcm.Surface.Sunken");
                    document.Blocks.Add(callout);
                    break;
                case KbBlockKind.Code:
                    // Code blocks keep their text as a single Run without inline parsing, and a
                    // null Code yields an empty paragraph.
                    var code = new Paragraph(new Run(block.Code ?? ""))
                    {
                        Margin = new Thickness(0, 0, 0, 10),
                        Padding = new Thickness(10, 8, 10, 8),
                        FontSize = 13,
                    };
                    code.SetResourceReference(TextElement.FontFamilyProperty, "Rcm.MonoFont");
                    code.SetResourceReference(TextElement.BackgroundProperty, "Rcm.Surface.Sunken");
                    document.Blocks.Add(code);
                    break;
                case KbBlockKind.Rule:
                    // A Border cannot sit directly in a FlowDocument, so the 1px rule is wrapped
                    // in a BlockUIContainer.
                    var rule = new Border { Height = 1, Margin = new Thickness(0, 6, 0, 6) };
                    rule.SetResourceReference(Border.BackgroundProperty, "Rcm.Stroke.Default");
                    document.Blocks.Add(new BlockUIContainer(rule));
                    break;
                case KbBlockKind.Image:
                    document.Blocks.Add(ImageBlock(block, loadImage));
                    break;
                default:
                    document.Blocks.Add(Paragraph(block.Inlines, openLink, new Thickness(0, 0, 0, 10)));
                    break;
            }
        }
        return document;
    }

    /// <summary>
    /// Builds a paragraph with the given margin from the converted inlines, which are appended in
    /// their original order.
    /// </summary>
    static Paragraph Paragraph(IReadOnlyList<KbInline> inlines, Action<string> openLink, Thickness margin)
    {
        var p = new Paragraph { Margin = margin };
        foreach (var inline in inlines)
            p.Inlines.Add(Inline(inline, openLink));
        return p;
    }

    static Inline Inline(KbInline inline, Action<string> openLink)
    {
        switch (inline.Kind)
        {
            case KbInlineKind.Bold:
                return new Bold(new Run(inline.Text));
            case KbInlineKind.Italic:
                return new Italic(new Run(inline.Text));
            case KbInlineKind.Code:
                var code = new Run(inline.Text);
                code.SetResourceReference(TextElement.FontFamilyProperty, "Rcm.MonoFont");
                code.SetResourceReference(TextElement.BackgroundProperty, "Rcm.Surface.Sunken");
                return code;
            case KbInlineKind.Link:
                // An unaccepted URL falls through to the plain Run below, so the text stays
                // visible but nothing opens.
                var url = KbMarkup.SafeUrl(inline.Url);
                if (url is not null)
                {
                    var link = new Hyperlink(new Run(inline.Text))
                    {
                        ToolTip = url,
                        Cursor = System.Windows.Input.Cursors.Hand,
                    };
                    // The handler captures the checked url, not the raw inline.Url.
                    link.Click += (_, _) => openLink(url);
                    return link;
                }
                break;
        }
        // Plain text, a rejected link and any unhandled inline kind all end up here as an
        // unformatted Run.
        return new Run(inline.Text);
    }

    static Block ImageBlock(KbBlock block, Func<string, Task<byte[]?>> loadImage)
    {
        // DownOnly with MaxHeight 640 shrinks large images to fit but never enlarges small ones.
        var image = new System.Windows.Controls.Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            MaxHeight = 640,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        var caption = new TextBlock
        {
            Text = block.Alt ?? "",
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(image);
        // The caption is only shown when Alt has visible text. LoadAsync may still write a
        // missing-image message into it, but that message then stays hidden.
        if (!string.IsNullOrWhiteSpace(block.Alt))
            panel.Children.Add(caption);

        // The task is not awaited, so Build returns immediately and the image appears whenever the
        // loader finishes. A null ImageId is passed on as an empty string.
        _ = LoadAsync(image, caption, block.ImageId ?? "", loadImage);
        return new BlockUIContainer(panel);
    }

    static async Task LoadAsync(System.Windows.Controls.Image image, TextBlock caption, string imageId, Func<string, Task<byte[]?>> loadImage)
    {
        // Any failure other than OutOfMemoryException is swallowed and leaves the image empty, so
        // one bad image cannot break the document.
        try
        {
            var bytes = await loadImage(imageId);
            var decoded = bytes is null ? null : ChatImages.Decode(bytes);
            // When the bytes are null or cannot be decoded, the caption is replaced by a localized
            // message that carries the old caption text as "name".
            if (decoded is not null)
                image.Source = decoded;
            else
                caption.Text = L.F("knowledge.window.imageMissing", ("name", caption.Text));
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }
}
