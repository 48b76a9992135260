namespace RDPConnManager.Models;

/// <summary>Read and write rights for knowledge articles. Rights on the client, or on the node an article is pinned to under it, grant access.</summary>
public static class KbAccess
{
    /// <summary>
    /// Rights on the client are enough. Otherwise rights on the pinned node grant access only while
    /// that node still sits under the article's client, so an article whose node has moved to
    /// another client is hidden.
    /// </summary>
    public static bool CanRead(AccessPolicy access, NodeTree tree, KbArticle article)
    {
        var client = tree.Get(article.ClientId);

        if (client is not { IsClient: true })
        {
            return false;
        }

        if (access.HasAccess(client))
        {
            return true;
        }

        if (article.NodeId is not null)
        {
            var pin = tree.Get(article.NodeId);

            if (pin is not null && access.HasAccess(pin))
            {
                return tree.ClientOf(pin)?.Id == client.Id;
            }
        }

        return false;
    }

    /// <summary>
    /// Same rule as CanRead, applied to edit rights and to the target scope, so it also covers
    /// moving an article to a new node.
    /// </summary>
    public static bool CanEdit(AccessPolicy access, NodeTree tree, string clientId, string? nodeId)
    {
        var client = tree.Get(clientId);

        if (client is not { IsClient: true })
        {
            return false;
        }

        if (access.CanEdit(client))
        {
            return true;
        }

        if (nodeId is not null)
        {
            var pin = tree.Get(nodeId);

            if (pin is not null && access.CanEdit(pin))
            {
                return tree.ClientOf(pin)?.Id == client.Id;
            }
        }

        return false;
    }

    /// <summary>The scope node, if given, has to be the client itself or live under it.</summary>
    public static bool ValidScope(NodeTree tree, string clientId, string? nodeId)
    {
        if (nodeId is null || nodeId == clientId)
        {
            return true;
        }

        var node = tree.Get(nodeId);
        // A node id that does not exist in the tree is rejected.
        return node is not null && tree.ClientOf(node)?.Id == clientId;
    }
}
