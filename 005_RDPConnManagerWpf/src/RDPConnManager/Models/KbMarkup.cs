using System.Text;
using System.Text.RegularExpressions;

namespace RDPConnManager.Models;

/// <summary>A run of article text; Url is set for links.</summary>
public sealed record KbInline(KbInlineKind Kind, string Text, string? Url = null);

/// <summary>
/// A block of an article: Level is the heading level or the number of an ordered item; Code holds a
/// code block's text; ImageId and Alt describe an image stored with the article.
/// </summary>
public sealed record KbBlock(KbBlockKind Kind, IReadOnlyList<KbInline> Inlines, int Level = 0,
    string? Code = null, string? ImageId = null, string? Alt = null);

/// <summary>
/// The knowledge-base markup, as the editor's toolbar writes it: <c>## heading</c>, <c>- item</c>,
/// <c>1. item</c>, <c>&gt; callout</c>, fenced code, <c>---</c>, <c>**bold**</c>, <c>*italic*</c>,
/// <c>`code`</c>, <c>[text](url)</c> and <c>![alt](kb:id)</c> for images. No raw HTML.
/// </summary>
public static partial class KbMarkup
{
    public const string ImageScheme = "kb:";

    public static string ImageTag(string imageId, string alt) =>
        $"![{alt.Replace("]", "")}]({ImageScheme}{imageId})";

    /// <summary>Only web and mail links open; anything else (file:, javascript:, …) is null.</summary>
    public static string? SafeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto)
            ? uri.AbsoluteUri : null;
    }

    public static IReadOnlyList<KbBlock> Parse(string? body)
    {
        var blocks = new List<KbBlock>();
        var lines = (body ?? "").Replace("\r\n", "\n").Split('\n');
        var paragraph = new StringBuilder();
        void Flush()
        {
            if (paragraph.Length == 0) return;
            blocks.Add(new KbBlock(KbBlockKind.Paragraph, Inlines(paragraph.ToString())));
            paragraph.Clear();
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("```"))
            {
                Flush();
                var code = new List<string>();
                // An unclosed fence runs to the end of the article.
                while (++i < lines.Length && !lines[i].TrimStart().StartsWith("```")) code.Add(lines[i].TrimEnd('\r'));
                blocks.Add(new KbBlock(KbBlockKind.Code, [], Code: string.Join("\n", code)));
                continue;
            }
            if (trimmed.Length == 0) { Flush(); continue; }
            if (HeadingRx().Match(trimmed) is { Success: true } h)
            {
                Flush();
                blocks.Add(new KbBlock(KbBlockKind.Heading, Inlines(h.Groups[2].Value), h.Groups[1].Length));
            }
            else if (trimmed is "---" or "***" or "___")
            {
                Flush();
                blocks.Add(new KbBlock(KbBlockKind.Rule, []));
            }
            else if (ImageRx().Match(trimmed) is { Success: true } img)
            {
                Flush();
                blocks.Add(new KbBlock(KbBlockKind.Image, [], ImageId: img.Groups[2].Value, Alt: img.Groups[1].Value));
            }
            else if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
            {
                Flush();
                blocks.Add(new KbBlock(KbBlockKind.Bullet, Inlines(trimmed[2..])));
            }
            else if (OrderedRx().Match(trimmed) is { Success: true } o)
            {
                Flush();
                blocks.Add(new KbBlock(KbBlockKind.Numbered, Inlines(o.Groups[2].Value), int.Parse(o.Groups[1].Value)));
            }
            else if (trimmed.StartsWith('>'))
            {
                Flush();
                blocks.Add(new KbBlock(KbBlockKind.Quote, Inlines(trimmed[1..].TrimStart())));
            }
            else
            {
                // Lines of one paragraph are joined with a space.
                if (paragraph.Length > 0) paragraph.Append(' ');
                paragraph.Append(trimmed);
            }
        }
        Flush();
        return blocks;
    }

    /// <summary>Splits a line into plain, bold, italic, code and link runs; unmatched markers stay as text.</summary>
    public static IReadOnlyList<KbInline> Inlines(string text)
    {
        var result = new List<KbInline>();
        var last = 0;
        foreach (Match m in InlineRx().Matches(text))
        {
            if (m.Index > last) result.Add(new KbInline(KbInlineKind.Text, text[last..m.Index]));
            if (m.Groups["code"].Success) result.Add(new KbInline(KbInlineKind.Code, m.Groups["code"].Value));
            else if (m.Groups["bold"].Success) result.Add(new KbInline(KbInlineKind.Bold, m.Groups["bold"].Value));
            else if (m.Groups["italic"].Success) result.Add(new KbInline(KbInlineKind.Italic, m.Groups["italic"].Value));
            else result.Add(new KbInline(KbInlineKind.Link, m.Groups["text"].Value, m.Groups["url"].Value));
            last = m.Index + m.Length;
        }
        if (last < text.Length) result.Add(new KbInline(KbInlineKind.Text, text[last..]));
        return result;
    }

    [GeneratedRegex(@"^(#{1,3})\s+(.*)$")] private static partial Regex HeadingRx();
    [GeneratedRegex(@"^(\d+)\.\s+(.*)$")] private static partial Regex OrderedRx();
    [GeneratedRegex(@"^!\[([^\]]*)\]\(kb:([^)\s]+)\)$")] private static partial Regex ImageRx();
    [GeneratedRegex(@"`(?<code>[^`]+)`|\*\*(?<bold>.+?)\*\*|\*(?<italic>[^*]+)\*|\[(?<text>[^\]]+)\]\((?<url>[^)\s]+)\)")]
    private static partial Regex InlineRx();
}
