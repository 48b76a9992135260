namespace RDPConnManager.Models;

/// <summary>Tag parsing shared by the UI filter and the request validation.</summary>
public static class KbTags
{
    public static IReadOnlyList<string> Split(string? tags)
    {
        if (string.IsNullOrWhiteSpace(tags))
        {
            return [];
        }

        // Commas, semicolons and newlines all separate tags. Duplicates are matched case
        // insensitively in the current culture, and the first spelling is kept. Only the first 30
        // distinct tags survive.
        return tags.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimStart('#').Trim())
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(30)
            .ToList();
    }

    public static string? Join(IEnumerable<string> tags)
    {
        var value = string.Join(", ", tags);
        // An empty result maps to null, so a tag list with no entries is stored as null.
        return value.Length == 0 ? null : value;
    }
}

/// <summary>The articles that apply to a node: its client plus everything scoped on the ancestor path.</summary>
public static class KbScope
{
    public static List<KbArticle> For(IEnumerable<KbArticle> articles, NodeTree tree, ConnectionNode node)
    {
        // A node outside any client yields no articles.
        var client = node.IsClient ? node : tree.ClientOf(node);

        if (client is null)
        {
            return [];
        }

        // The client itself sees all of its articles, including those pinned to branches and hosts
        // below it.
        if (node.Id == client.Id)
        {
            return articles.Where(a => a.ClientId == client.Id).ToList();
        }

        // Below the client, only articles that are client wide or pinned to this node or one of
        // its ancestors apply. Ordinal comparison follows exact node id matching.
        var path = tree.Ancestors(node).Select(n => n.Id).Append(node.Id).ToHashSet(StringComparer.Ordinal);
        return articles.Where(a => a.ClientId == client.Id
            && (a.NodeId is null || a.NodeId == client.Id || path.Contains(a.NodeId))).ToList();
    }

    /// <summary>Articles pinned below this client or branch, never counted on the client itself.</summary>
    public static int SpecificCount(IEnumerable<KbArticle> articles, NodeTree tree, ConnectionNode node) =>
        node.IsClient ? 0 : For(articles, tree, node).Count(a => a.NodeId is not null && a.NodeId != a.ClientId);
}
