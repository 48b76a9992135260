using System.Xml.Linq;
using Microsoft.Win32;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// The tree's own actions opened through the feature registry: shadowing the session of the
/// selected connection, applying its settings to the neighbours, and importing connections from
/// other managers' files.
/// </summary>
public static class TreeActions
{
    /// <summary>Opens the shadow window for the selected connection, with its resolved login.</summary>
    public static void Shadow(FeatureContext ctx)
    {
        if (ctx.Node is not { IsFolder: false, Host: { Length: > 0 } target } node) return;
        var main = ctx.Host;
        var credentials = main.Tree.ResolveCredentials(node);
        var encrypted = credentials.PasswordEnc;
        if (string.IsNullOrEmpty(encrypted) && main.Tree.CredentialFor(node) is { } shared)
            encrypted = main.CredentialSecretEnc(shared);
        string? password;
        try { password = main.Db.Crypto.DecryptOrNull(encrypted); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            Dialogs.Error(ctx.Owner, L.T("remote.session.cannotDecrypt"), node.Name);
            return;
        }
        new ShadowWindow(node.Name, target, credentials.Username, credentials.Domain, password) { Owner = ctx.Owner }.Show();
    }

    /// <summary>
    /// Copies the selected connection's settings to the other connections of its folder
    /// (argument "folder") or of its whole client ("client") that the user may edit, after asking.
    /// </summary>
    public static void ApplySettingsToSiblings(FeatureContext ctx)
    {
        var host = ctx.Host;
        if (ctx.Node is not { IsFolder: false } source) return;
        var targets = Siblings(host.Tree, source, ctx.Argument == "client").Where(host.Access.CanEdit).ToList();
        var title = L.T("main.tree.applySettings");
        if (targets.Count == 0)
        {
            Dialogs.Info(ctx.Owner, L.T("main.apply.none"), title);
            return;
        }
        if (!Dialogs.Ask(ctx.Owner, L.F("main.apply.question", ("name", source.Name), ("count", targets.Count)), title))
            return;
        var saved = targets.Count(target =>
        {
            target.Settings = CopySettings(source.Settings, target.Settings);
            return host.SaveNode(target);
        });
        host.ReloadFromStore();
        host.SetStatus(L.F("main.apply.done", ("count", saved)));
    }

    /// <summary>The connections beside <paramref name="node"/>: in its folder, or anywhere
    /// under its client.</summary>
    internal static IEnumerable<ConnectionNode> Siblings(NodeTree tree, ConnectionNode node, bool wholeClient)
    {
        var scope = wholeClient && tree.ClientOf(node) is { } client
            ? tree.DescendantsAndSelf(client)
            : tree.Children(tree.EffectiveParentId(node));
        return scope.Where(n => !n.IsFolder && n.Id != node.Id);
    }

    /// <summary>The source's settings, keeping what belongs to the target itself: its icon,
    /// its credential and its own MAC address.</summary>
    internal static RdpSettings CopySettings(RdpSettings source, RdpSettings target)
    {
        var copy = RdpSettings.FromJson(source.ToJson());
        copy.Icon = target.Icon;
        copy.IconColor = target.IconColor;
        copy.CredentialId = target.CredentialId;
        copy.MacAddress = target.MacAddress;
        return copy;
    }

    /// <summary>
    /// Imports connections from mRemoteNG (argument "mremoteng"), RDCMan ("rdcman") or .rdp files
    /// ("rdp") into the selected folder, or the root.
    /// </summary>
    public static void Import(FeatureContext ctx)
    {
        var host = ctx.Host;
        var kind = ctx.Argument ?? "rdp";
        var dialog = new OpenFileDialog
        {
            Title = L.T("main.menu.import"),
            Multiselect = kind == "rdp",
            Filter = kind switch
            {
                "mremoteng" => "mRemoteNG (*.xml)|*.xml",
                "rdcman" => "RDCMan (*.rdg)|*.rdg",
                _ => "Remote Desktop (*.rdp)|*.rdp",
            },
        };
        if (dialog.ShowDialog(ctx.Owner) != true) return;
        var parent = ctx.Node is { } selected ? selected.IsFolder ? selected.Id : host.Tree.EffectiveParentId(selected) : null;
        if (!host.Access.CanCreateIn(parent))
        {
            Dialogs.Warning(ctx.Owner, L.T("main.import.noAccess"), L.T("main.menu.import"));
            return;
        }
        List<ConnectionNode> nodes;
        try
        {
            nodes = kind switch
            {
                "mremoteng" => ParseMremoteng(XDocument.Load(dialog.FileName), parent),
                "rdcman" => ParseRdcman(XDocument.Load(dialog.FileName), parent),
                _ => dialog.FileNames.Select(f => ParseRdp(Path.GetFileNameWithoutExtension(f), File.ReadAllText(f), parent))
                    .OfType<ConnectionNode>().ToList(),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            Dialogs.Error(ctx.Owner, L.T("main.import.failed"), ex);
            return;
        }
        var saved = nodes.Count(host.SaveNode);
        host.ReloadFromStore();
        host.SetStatus(L.F("main.import.done", ("count", saved)));
    }

    /// <summary>The connections and folders of an mRemoteNG file, folders first.</summary>
    internal static List<ConnectionNode> ParseMremoteng(XDocument doc, string? parentId)
    {
        var result = new List<ConnectionNode>();
        void Walk(XElement element, string? parent)
        {
            foreach (var item in element.Elements().Where(e => e.Name.LocalName == "Node"))
            {
                var name = (string?)item.Attribute("Name") ?? "";
                if ((string?)item.Attribute("Type") == "Container")
                {
                    var folder = new ConnectionNode { Kind = NodeKind.Folder, Name = name, ParentId = parent };
                    result.Add(folder);
                    Walk(item, folder.Id);
                    continue;
                }
                var protocol = ((string?)item.Attribute("Protocol"))?.ToUpperInvariant() switch
                {
                    "SSH1" or "SSH2" => ConnectionProtocol.Ssh,
                    "VNC" => ConnectionProtocol.Vnc,
                    "TELNET" => ConnectionProtocol.Telnet,
                    "HTTP" or "HTTPS" => ConnectionProtocol.Web,
                    _ => ConnectionProtocol.Rdp,
                };
                var node = new ConnectionNode
                {
                    Kind = NodeKind.Connection, Name = name, ParentId = parent,
                    Host = (string?)item.Attribute("Hostname"),
                    Username = NullIfEmpty((string?)item.Attribute("Username")),
                    Domain = NullIfEmpty((string?)item.Attribute("Domain")),
                    Port = int.TryParse((string?)item.Attribute("Port"), out var port) && port > 0 ? port : 3389,
                };
                node.Settings.Protocol = protocol;
                node.SyncJson();
                result.Add(node);
            }
        }
        if (doc.Root is { } root) Walk(root, parentId);
        return result;
    }

    /// <summary>The groups and servers of an RDCMan file; both the current layout (names under
    /// properties) and the older one (names directly on the element) are read.</summary>
    internal static List<ConnectionNode> ParseRdcman(XDocument doc, string? parentId)
    {
        var result = new List<ConnectionNode>();
        static string? Value(XElement e, string name) =>
            NullIfEmpty((string?)e.Element("properties")?.Element(name) ?? (string?)e.Element(name));
        void Walk(XElement element, string? parent)
        {
            foreach (var item in element.Elements())
            {
                switch (item.Name.LocalName)
                {
                    case "file":
                        Walk(item, parent);
                        break;
                    case "group":
                        var folder = new ConnectionNode { Kind = NodeKind.Folder, Name = Value(item, "name") ?? "?", ParentId = parent };
                        result.Add(folder);
                        Walk(item, folder.Id);
                        break;
                    case "server" when Value(item, "name") is { } server:
                        var node = new ConnectionNode
                        {
                            Kind = NodeKind.Connection, Name = Value(item, "displayName") ?? server, ParentId = parent, Host = server,
                        };
                        node.Settings.Protocol = ConnectionProtocol.Rdp;
                        node.SyncJson();
                        result.Add(node);
                        break;
                }
            }
        }
        if (doc.Root is { } root) Walk(root, parentId);
        return result;
    }

    /// <summary>One connection from the text of an .rdp file ("full address:s:host[:port]",
    /// "username:s:[DOMAIN\]user"); null when it names no address.</summary>
    internal static ConnectionNode? ParseRdp(string name, string text, string? parentId)
    {
        var values = text.Split('\n')
            .Select(line => line.Trim().Split(':', 3))
            .Where(p => p.Length == 3)
            .GroupBy(p => p[0].Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First()[2].Trim());
        if (!values.TryGetValue("full address", out var address) || address.Length == 0) return null;
        var node = new ConnectionNode { Kind = NodeKind.Connection, Name = name, ParentId = parentId, Host = address };
        var colon = address.LastIndexOf(':');
        if (colon > 0 && !address.EndsWith(']') && int.TryParse(address[(colon + 1)..], out var port))
        {
            node.Host = address[..colon];
            node.Port = port;
        }
        if (values.TryGetValue("username", out var user) && user.Length > 0)
        {
            var slash = user.IndexOf('\\');
            node.Domain = slash > 0 ? user[..slash] : null;
            node.Username = slash > 0 ? user[(slash + 1)..] : user;
        }
        node.Settings.Protocol = ConnectionProtocol.Rdp;
        node.SyncJson();
        return node;
    }

    private static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
