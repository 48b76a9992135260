namespace RDPConnManager.Models;

/// <summary>
/// The loaded <see cref="ConnectionNode"/> set plus the structural queries over it (ancestors, descendants, paths,
/// gateway resolution).
/// </summary>
public sealed class NodeTree
{
    /// <summary>
    /// Keyed by node id; a later node with the same id replaces the earlier one, both here and in
    /// Set.
    /// </summary>
    readonly Dictionary<string, ConnectionNode> _nodes = new();

    public IReadOnlyDictionary<string, ConnectionNode> Nodes => _nodes;

    /// <summary>
    /// Replaces the whole set. Nodes whose parent is absent from this batch are treated as roots by
    /// EffectiveParentId.
    /// </summary>
    public void Load(IEnumerable<ConnectionNode> nodes)
    {
        _nodes.Clear();
        foreach (var node in nodes)
            _nodes[node.Id] = node;
    }

    public void Set(ConnectionNode node) => _nodes[node.Id] = node;

    public void Remove(string id) => _nodes.Remove(id);

    public ConnectionNode? Get(string? id) => id != null && _nodes.TryGetValue(id, out var node) ? node : null;

    /// <summary>
    /// The node's parent id, or null when that parent is missing. A dangling
    /// parent must behave as a root — otherwise <see cref="Ancestors"/> and <see cref="DescendantsAndSelf"/>
    /// return nothing and the node loses every gateway/credential it should inherit.
    /// </summary>
    public string? EffectiveParentId(ConnectionNode node)
        => node.ParentId != null && _nodes.ContainsKey(node.ParentId) ? node.ParentId : null;

    /// <summary>
    /// A null parentId yields the roots, including nodes whose stored parent is missing. Each call
    /// scans every node, so one call costs O(n).
    /// </summary>
    public IEnumerable<ConnectionNode> Children(string? parentId)
        => _nodes.Values.Where(n => EffectiveParentId(n) == parentId);

    /// <summary>
    /// Nearest parent first. The visited set, seeded with the node itself, ends the walk at the
    /// first repeated id, so a parent cycle in stored data cannot loop forever.
    /// </summary>
    public IEnumerable<ConnectionNode> Ancestors(ConnectionNode node)
    {
        var visited = new HashSet<string> { node.Id };
        var current = Get(EffectiveParentId(node));
        while (current != null && visited.Add(current.Id))
        {
            yield return current;
            current = Get(EffectiveParentId(current));
        }
    }

    /// <summary>
    /// Iterative depth-first walk. The visited set keeps a cyclic or duplicated link from adding a
    /// node twice or looping. The node itself always comes first in the result.
    /// </summary>
    public List<ConnectionNode> DescendantsAndSelf(ConnectionNode node)
    {
        var result = new List<ConnectionNode>();
        var stack = new Stack<ConnectionNode>();
        stack.Push(node);
        var visited = new HashSet<string>();
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!visited.Add(current.Id))
                continue;
            result.Add(current);
            foreach (var child in Children(current.Id))
                stack.Push(child);
        }
        return result;
    }

    /// <summary>True when <paramref name="possibleAncestor"/> lies on the node's parent chain (or is the node itself).</summary>
    public bool IsDescendantOf(ConnectionNode node, ConnectionNode possibleAncestor)
        => node.Id == possibleAncestor.Id || Ancestors(node).Any(a => a.Id == possibleAncestor.Id);

    /// <summary>The sibling order of the tree as one text: folders first, then the stored sort
    /// order, then the name.</summary>
    public string SortKey(ConnectionNode node) =>
        $"{(node.IsFolder ? 0 : 1)}{(long)node.SortOrder - int.MinValue:D10}{node.Name}";

    /// <summary>Breadcrumb path, e.g. "Production / Site / WEBSERVER1".</summary>
    public string PathOf(ConnectionNode node) => string.Join(" / ", Ancestors(node).Reverse().Select(a => a.Name).Append(node.Name));

    /// <summary>
    /// Gateway a connection should use: its own when defined, otherwise the nearest defining
    /// ancestor (inheritance), otherwise none.
    /// </summary>
    public (RdpSettings? Gateway, string? From) ResolveGateway(ConnectionNode node)
    {
        // A node's own gateway wins even on a folder. The null From tells callers the gateway was
        // not inherited.
        if (node.Settings.HasGateway)
            return (node.Settings, null);
        // Folders never inherit a gateway; they only supply one to their descendants.
        if (node.IsFolder || !node.Settings.GatewayInherit)
            return (null, null);
        // Takes the nearest ancestor with a usable gateway (usage not None and a host set). From
        // carries that ancestor's name.
        foreach (var ancestor in Ancestors(node))
            if (ancestor.Settings.HasGateway)
                return (ancestor.Settings, ancestor.Name);
        return (null, null);
    }

    /// <summary>
    /// Keyed by credential id; a duplicate id keeps the last one given.
    /// </summary>
    readonly Dictionary<string, SharedCredential> _credentials = new();

    /// <summary>
    /// Replaces the credential map wholesale. A null or empty collection is valid and means "no
    /// vaulted credentials".
    /// </summary>
    public void SetCredentials(IEnumerable<SharedCredential>? credentials)
    {
        _credentials.Clear();
        foreach (var credential in credentials ?? [])
            _credentials[credential.Id] = credential;
    }
    public IReadOnlyCollection<SharedCredential> Credentials => _credentials.Values;

    public void SetCredential(SharedCredential credential) => _credentials[credential.Id] = credential;

    public void RemoveCredential(string id) => _credentials.Remove(id);

    public SharedCredential? GetCredential(string? id) => id != null && _credentials.TryGetValue(id, out var c) ? c : null;

    /// <summary>The client a node is linked to: the node itself or its nearest ancestor client.</summary>
    public ConnectionNode? ClientOf(ConnectionNode node)
        => node.IsClient ? node : Ancestors(node).FirstOrDefault(a => a.IsClient);

    /// <summary>
    /// A non-global credential is usable only under the client it belongs to. A node with no client
    /// ancestor has a null client id, which matches only a credential whose ClientId is also null.
    /// </summary>
    public bool CredentialAllowedFor(SharedCredential credential, ConnectionNode node)
        => credential.IsGlobal || ClientOf(node)?.Id == credential.ClientId;

    /// <summary>The vaulted credential the node points at, null when unset or not usable here.</summary>
    public SharedCredential? CredentialFor(ConnectionNode node)
    {
        if (node.IsFolder)
            return null;
        var credential = GetCredential(node.Settings.CredentialId);
        return credential != null && CredentialAllowedFor(credential, node) ? credential : null;
    }

    /// <summary>Connections that point at the credential — blocks deleting one that's still in use.</summary>
    public List<ConnectionNode> ConnectionsUsing(string credentialId)
        => _nodes.Values.Where(n => !n.IsFolder && n.Settings.CredentialId == credentialId).ToList();

    /// <summary>Credentials a node may pick: global ones plus its client's own.</summary>
    public List<SharedCredential> CredentialsFor(ConnectionNode node)
    {
        // Null when the node sits under no client; then only global credentials, or ones with a
        // null ClientId, pass the filter.
        var clientId = ClientOf(node)?.Id;
        // Client-specific credentials sort before global ones, because false orders before true;
        // names then sort case-insensitively.
        return _credentials.Values
            .Where(c => c.IsGlobal || c.ClientId == clientId)
            .OrderBy(c => c.IsGlobal).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Username/password a node resolves to. The rule: connection value → nearest non-empty
    /// ancestor value → empty. One rule for every entry point so launch never diverges from
    /// what the editor shows.
    /// </summary>
    public ResolvedCredentials ResolveCredentials(ConnectionNode node)
    {
        // A vaulted credential the node points at is authoritative.
        if (!node.IsFolder && !string.IsNullOrEmpty(node.Settings.CredentialId))
        {
            // A set id whose credential is missing or belongs to another client resolves to empty
            // values marked unavailable. It does not fall back to inline or inherited values.
            var shared = CredentialFor(node);
            return shared != null
                ? new ResolvedCredentials(shared.Username, shared.Domain, shared.PasswordEnc, null, shared.Name)
                : new ResolvedCredentials(null, null, null, null, L.T("core.nodeTree.unavailable"));
        }
        // Folders represent themselves only: inheriting would fill a folder the user can't save with
        // a value nothing ever uses.
        if (node.IsFolder || !node.InheritCredentials)
            return new ResolvedCredentials(node.Username, node.Domain, node.PasswordEnc, null, null);

        // The nearest ancestor with a non-blank username supplies username, domain and password
        // together; the values are never mixed across levels.
        foreach (var ancestor in Ancestors(node))
            if (!string.IsNullOrWhiteSpace(ancestor.Username))
                return new ResolvedCredentials(ancestor.Username, ancestor.Domain, ancestor.PasswordEnc, ancestor.Name, null);

        // Nothing to inherit, so the node's own values are used, even when they are empty.
        return new ResolvedCredentials(node.Username, node.Domain, node.PasswordEnc, null, null);
    }
}
