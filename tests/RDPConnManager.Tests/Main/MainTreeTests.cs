using System.Xml.Linq;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.ClientCard;
using RDPConnManager.Wpf.ViewModels.Common;
using RDPConnManager.Wpf.ViewModels.Main;

namespace RDPConnManager.Tests;

public class MainTreeTests
{
    static ConnectionNode Node(NodeKind kind, string name, string? parent = null, int sort = 0) =>
        new() { Kind = kind, Name = name, ParentId = parent, SortOrder = sort };

    [Fact]
    public void TreeOrderPutsFoldersFirstThenSortOrderThenName()
    {
        var tree = new NodeTree();
        var nodes = new[]
        {
            Node(NodeKind.Connection, "b", sort: 1), Node(NodeKind.Connection, "a", sort: 1),
            Node(NodeKind.Connection, "z", sort: -5), Node(NodeKind.Folder, "y", sort: 9),
        };
        // Folders come first even with a higher SortOrder; the rest order by SortOrder, negative
        // first, then by name ignoring case.
        var order = nodes.OrderBy(tree.SortKey, StringComparer.CurrentCultureIgnoreCase).Select(n => n.Name);
        Assert.Equal(new[] { "y", "z", "a", "b" }, order);
    }

    [Fact]
    public void ApplySettingsReachesTheFolderOrTheWholeClientAndKeepsOwnIcons()
    {
        var tree = new NodeTree();
        var client = Node(NodeKind.Client, "client");
        var folder = Node(NodeKind.Folder, "site", client.Id);
        var source = Node(NodeKind.Connection, "a", folder.Id);
        var beside = Node(NodeKind.Connection, "b", folder.Id);
        var elsewhere = Node(NodeKind.Connection, "c", client.Id);
        tree.Load([client, folder, source, beside, elsewhere]);
        // Siblings never include the source; with the flag they reach every connection under the
        // client, not just the folder.
        Assert.Equal(new[] { "b" }, TreeActions.Siblings(tree, source, false).Select(n => n.Name));
        Assert.Equal(new[] { "b", "c" }, TreeActions.Siblings(tree, source, true).Select(n => n.Name).Order());

        // The copy takes the source's values but keeps the target's own icon and credential.
        var copied = TreeActions.CopySettings(new RdpSettings { Width = 640, Icon = "src" }, new RdpSettings { Icon = "own", CredentialId = "cred" });
        Assert.Equal((640, "own", "cred"), (copied.Width, copied.Icon, copied.CredentialId));
    }

    [Fact]
    public void RdpFilesGiveHostPortAndLogin()
    {
        // Host and port come from "full address", domain and user from splitting username at the
        // backslash; the given parent id is kept.
        var node = TreeActions.ParseRdp("srv", "screen mode id:i:2\r\nfull address:s:srv.example.local:3390\r\nusername:s:CORP\\anna\r\n", "f1")!;
        Assert.Equal(("srv.example.local", 3390, "CORP", "anna", "f1"), (node.Host, node.Port, node.Domain, node.Username, node.ParentId));
        // A bracketed IPv6 address stays whole instead of being split at a colon.
        Assert.Equal("[fe80::1]", TreeActions.ParseRdp("v6", "full address:s:[fe80::1]", null)!.Host);
        // Without "full address" there is nothing to connect to, so no node.
        Assert.Null(TreeActions.ParseRdp("empty", "username:s:anna", null));
    }

    [Fact]
    public void ManagerFilesKeepTheirFoldersAndProtocols()
    {
        var mrng = TreeActions.ParseMremoteng(XDocument.Parse("""
            <Connections><Node Name="Site" Type="Container">
              <Node Name="ssh box" Type="Connection" Protocol="SSH2" Hostname="10.0.0.5" Port="22" Username="root" />
            </Node></Connections>
            """), null);
        // The container becomes a folder listed before its child, which points to it as parent;
        // SSH2 maps to Ssh.
        Assert.Equal(2, mrng.Count);
        Assert.Equal((mrng[0].Id, ConnectionProtocol.Ssh, 22), (mrng[1].ParentId, mrng[1].Settings.Protocol, mrng[1].Port));

        var rdg = TreeActions.ParseRdcman(XDocument.Parse("""
            <RDCMan><file><group><properties><name>Prod</name></properties>
              <server><properties><name>app01</name><displayName>App</displayName></properties></server>
              <server><name>db01</name></server>
            </group></file></RDCMan>
            """), "root");
        // A display name wins over the server name, a server with only a bare name element still
        // imports, and the group hangs under the given root.
        Assert.Equal(new[] { "Prod", "App", "db01" }, rdg.Select(n => n.Name));
        Assert.Equal(("root", rdg[0].Id, "app01"), (rdg[0].ParentId, rdg[1].ParentId, rdg[1].Host));
    }

    [Fact]
    public void TreeFilterLooksAtNameHostLoginAndNotes()
    {
        var node = new ConnectionNode { Name = "Kasa", Host = "srv01.corp", Username = "anna", Notes = "backup nightly" };
        // An empty filter matches every node; other filters match ignoring case as a substring of
        // name, host, login or notes.
        Assert.True(MainViewModel.NodeMatchesFilter(node, ""));
        Assert.All(new[] { "kasa", "SRV01", "Ann", "nightly" }, f => Assert.True(MainViewModel.NodeMatchesFilter(node, f)));
        Assert.False(MainViewModel.NodeMatchesFilter(node, "printer"));
        // A node without host or notes matches only by name.
        Assert.False(MainViewModel.NodeMatchesFilter(new ConnectionNode { Name = "bare" }, "srv"));
    }

    [Fact]
    public void CardLimitsAreClampedAndEmptyMeansNone()
    {
        // Password age is clamped to 0..3650 days and the backup warning to at most 2160 hours;
        // empty or non-numeric text gives null, meaning no limit.
        Assert.Equal(3650, ClientCardViewModel.ParsePasswordMaxAge(" 99999 "));
        Assert.Equal(0, ClientCardViewModel.ParsePasswordMaxAge("-5"));
        Assert.Null(ClientCardViewModel.ParsePasswordMaxAge("soon"));
        Assert.Null(ClientCardViewModel.ParseBackupWarnHours(""));
        Assert.Equal(2160, ClientCardViewModel.ParseBackupWarnHours("5000"));
        Assert.Equal("", ClientCardViewModel.BackupWarnHoursText(null));
        // A conflict on a deleted record has no author or time to show.
        Assert.Equal("", ClientCardViewModel.WhoWhen(new ConcurrencyException("gone", null, null, deleted: true)));
    }

    [Fact]
    public void PaletteOffersServerAndAdminCommandsOnlyWhereTheyApply()
    {
        List<object?> Offered(bool api, bool shared, bool admin) =>
            CommandPaletteViewModel.Available(api, shared, admin).Select(c => c.Parameter).ToList();
        // Without the server API, server-backed and admin entries are hidden while local reports
        // stay.
        var local = Offered(false, false, false);
        Assert.Contains("reports.work", local);
        Assert.DoesNotContain("help.messages", local);
        Assert.DoesNotContain("admin.positions", local);
        // Access grants: a plain user asks for them, an admin manages them; never both entries.
        Assert.Single(Offered(true, true, false), p => Equals(p, "admin.access-grants"));
        Assert.Single(Offered(true, true, true), p => Equals(p, "admin.access-grants"));
        // Positions depend on shared mode, not on the API flag.
        Assert.DoesNotContain("admin.positions", Offered(true, false, true));
        Assert.Contains("admin.positions", Offered(false, true, true));
    }
}
