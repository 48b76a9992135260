namespace RDPConnManager.Models;

/// <summary>One content-search result: a client item, attachment, history entry or article.</summary>
public sealed class ContentHit
{
    /// <summary>"item", "attachment", "history" or "kb".</summary>
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>The field the snippet comes from; for an article, its tags.</summary>
    public string Field { get; set; } = "";
    public string Snippet { get; set; } = "";
    public string? At { get; set; }
}

/// <summary>
/// Text matching for content search: case- and Polish-accent-insensitive, every word of the
/// query must occur somewhere.
/// </summary>
public static class ContentSearch
{
    /// <summary>Shorter phrases are not searched.</summary>
    public const int MinLength = 2;
    public const int MaxLength = 100;

    /// <summary>The query with whitespace collapsed, or null when it is too short to search.</summary>
    public static string? Normalize(string? query)
    {
        var text = string.Join(' ', (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length < MinLength) return null;
        return text.Length > MaxLength ? text[..MaxLength].TrimEnd() : text;
    }

    /// <summary>True when every word of <paramref name="query"/> occurs in <paramref name="text"/>.</summary>
    public static bool ContainsAll(string? text, string query)
    {
        var folded = PolishText.Fold(text ?? "");
        var words = Words(query);
        return words.Length > 0 && words.All(w => folded.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>
    /// Up to <paramref name="width"/> characters of <paramref name="text"/> around the first
    /// occurrence of <paramref name="query"/> on one line, with "…" where it was cut; null when
    /// the query does not occur.
    /// </summary>
    public static string? Snippet(string? text, string query, int width)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(query)) return null;
        // Folding keeps the length, so an index in the folded text is an index in the original.
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var at = PolishText.Fold(line).IndexOf(PolishText.Fold(query.Trim()), StringComparison.Ordinal);
        if (at < 0) return null;
        if (line.Length <= width) return line;
        var start = Math.Clamp(at - (width - query.Trim().Length) / 2, 0, line.Length - width);
        var snippet = line.Substring(start, width).Trim();
        return (start > 0 ? "…" : "") + snippet + (start + width < line.Length ? "…" : "");
    }

    internal static string[] Words(string query)
        => PolishText.Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>Knowledge-base ranking: which articles match a query and in what order.</summary>
public static class KbSearch
{
    public static bool Matches(KbArticle article, string query)
        => ContentSearch.ContainsAll(article.Title + " " + article.Tags + " " + article.Body, query);

    /// <summary>Lower is better: the whole phrase in the title, all words in the title, in the tags, else in the body.</summary>
    public static int Score(KbArticle article, string query)
    {
        var title = PolishText.Fold(article.Title);
        if (title.Contains(PolishText.Fold(query.Trim()), StringComparison.Ordinal)) return 0;
        if (ContentSearch.ContainsAll(article.Title, query)) return 1;
        if (ContentSearch.ContainsAll(article.Tags, query)) return 2;
        return 3;
    }

    /// <summary>The best <paramref name="limit"/> matching articles as hits, newest first within a score.</summary>
    public static List<ContentHit> Search(IEnumerable<KbArticle> articles, string query, int limit)
        => articles.Where(a => Matches(a, query))
            .OrderBy(a => Score(a, query))
            .ThenByDescending(a => a.UpdatedAt, StringComparer.Ordinal)
            .Take(Math.Max(1, limit))
            .Select(a => new ContentHit
            {
                Kind = "kb",
                Id = a.Id,
                ClientId = a.ClientId,
                EntityType = "kb",
                EntityId = a.NodeId,
                Title = a.Title,
                Field = a.Tags ?? "",
                Snippet = ContentSearch.Snippet(a.Body, query, 90)
                    ?? ContentSearch.Snippet(a.Body, ContentSearch.Words(query).FirstOrDefault() ?? query, 90) ?? "",
                At = a.UpdatedAt,
            })
            .ToList();
}
