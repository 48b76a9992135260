using RDPConnManager.Models;

namespace RDPConnManager.Tests.Knowledge;

/// <summary>The knowledge base's article markup: what the toolbar writes, read into blocks and inlines, and which links open.</summary>
public class KbMarkupTests
{
    [Fact]
    public void KnowledgeMarkupParsesTheToolbarSyntaxIntoBlocksAndInlines()
    {
        // Adjacent lines join into one paragraph with a space, and a blank line ends it. "##"
        // gives a level 2 heading and "3." a numbered item of level 3.
        var blocks = KbMarkup.Parse("## Setup\nFirst line\nsecond **bold** and *it* with `code` [docs](https://example.org/a)\n\n- one\n3. three\n> note\n---\n```\nx = 1\n```\n"
                                    + KbMarkup.ImageTag("img-7", "screen"));

        Assert.Equal([KbBlockKind.Heading, KbBlockKind.Paragraph, KbBlockKind.Bullet, KbBlockKind.Numbered,
                      KbBlockKind.Quote, KbBlockKind.Rule, KbBlockKind.Code, KbBlockKind.Image], blocks.Select(b => b.Kind));
        Assert.Equal(2, blocks[0].Level);
        Assert.Equal(3, blocks[3].Level);
        Assert.Equal("x = 1", blocks[6].Code);
        Assert.Equal(("img-7", "screen"), (blocks[7].ImageId, blocks[7].Alt));
        var inlines = blocks[1].Inlines;
        Assert.Equal("First line second ", inlines[0].Text);
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Bold, Text: "bold" });
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Italic, Text: "it" });
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Code, Text: "code" });
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Link, Text: "docs", Url: "https://example.org/a" });
    }

    [Fact]
    public void KnowledgeLinksOpenOnlyForWebAndMail()
    {
        // The URL is trimmed and returned in normalized form, which adds the trailing slash.
        Assert.Equal("https://example.org/", KbMarkup.SafeUrl(" https://example.org "));
        Assert.NotNull(KbMarkup.SafeUrl("mailto:it@example.org"));
        // Script, file and relative links give null and are never opened.
        foreach (var bad in new[] { null, "", "javascript:alert(1)", "file:///c:/windows", "relative/path" })
            Assert.Null(KbMarkup.SafeUrl(bad));
        // An unclosed marker stays plain text.
        Assert.Equal([KbInlineKind.Text], KbMarkup.Inlines("2 * 3 = 6").Select(i => i.Kind));
    }
}
