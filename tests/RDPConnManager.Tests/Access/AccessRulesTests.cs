using System.Text;
using RDPConnManager.Data;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Tests.Access;

/// <summary>Who may read and edit knowledge articles and use the remote tools, over the access an account loads from the store; and which attachments pass.</summary>
public sealed class AccessRulesTests : TempStoreTest
{
    private readonly IConnectionStore _store;
    private readonly ConnectionNode _acme = new() { Kind = NodeKind.Client, Name = "Acme", Client = new ClientInfo { RecordingRequired = true } };
    private readonly ConnectionNode _beta = new() { Kind = NodeKind.Client, Name = "Beta", Client = new ClientInfo { BrokerOnly = true } };
    private readonly ConnectionNode _site, _srv, _moved, _far;

    public AccessRulesTests()
    {
        _store = NewStore();
        _site = new() { Kind = NodeKind.Folder, Name = "Site", ParentId = _acme.Id };
        _srv = new() { Kind = NodeKind.Connection, Name = "SRV", Host = "srv", ParentId = _site.Id };
        _moved = new() { Kind = NodeKind.Connection, Name = "Moved", Host = "moved", ParentId = _beta.Id };
        _far = new() { Kind = NodeKind.Connection, Name = "Far", Host = "far", ParentId = _beta.Id };
        _store.UpsertMany([_acme, _beta, _site, _srv, _moved, _far]);
        foreach (var (login, role, nodes) in new[] { ("ewa", UserRole.Editor, new[] { _site.Id, _moved.Id }), ("ola", UserRole.User, new[] { _site.Id }) })
        {
            var user = new AppUser { Login = login, Role = role };
            _store.SaveUser(user);
            _store.SetUserNodes(user.Id, nodes);
        }
    }

    /// <summary>The access and tree of a signed-in account, loaded the way the main window loads them.</summary>
    private (AccessPolicy Access, NodeTree Tree) SignIn(string login)
    {
        var access = new DatabaseSession(_store, CryptoService.FromKey(new byte[32]), _store.FindUser(login)).LoadAccess();
        var tree = new NodeTree();
        tree.Load(_store.LoadAll());
        access.Recompute(tree);
        return (access, tree);
    }

    [Fact]
    public void ArticlesFollowTheClientOrAPinnedNodeThatStillSitsUnderIt()
    {
        var (ewa, tree) = SignIn("ewa");
        var pinned = new KbArticle { ClientId = _acme.Id, NodeId = _site.Id };
        var general = new KbArticle { ClientId = _acme.Id };
        var stale = new KbArticle { ClientId = _acme.Id, NodeId = _moved.Id };
        var notAClient = new KbArticle { ClientId = _site.Id, NodeId = _srv.Id };

        Assert.Equal([true, false, false, false], new[] { pinned, general, stale, notAClient }.Select(a => KbAccess.CanRead(ewa, tree, a)));
        Assert.Equal([true, false, false], new[] { _site.Id, null, _moved.Id }.Select(n => KbAccess.CanEdit(ewa, tree, _acme.Id, n)));

        var (ola, _) = SignIn("ola");
        Assert.False(KbAccess.CanEdit(ola, tree, _acme.Id, _site.Id));
        Assert.True(KbAccess.CanRead(AccessPolicy.Unrestricted, tree, general));
        Assert.True(KbAccess.CanEdit(AccessPolicy.Unrestricted, tree, _acme.Id, null));
    }

    [Fact]
    public void RemoteToolsRefuseInOrderAndSpareAdminsTheClientsRules()
    {
        var (ewa, tree) = SignIn("ewa");
        string? Open(ConnectionNode node, bool admin = false) => RemoteToolsAccess.CannotOpen(node, ewa.HasAccess(node), tree.ClientOf(node)?.Client, admin);
        string? Change(ConnectionNode node, bool admin = false) => RemoteToolsAccess.CannotChange(node, ewa.HasAccess(node), tree.ClientOf(node)?.Client, admin);

        Assert.Null(Open(_srv));
        Assert.Equal(L.T("core.remoteTools.recordingRequired"), Change(_srv));
        Assert.Null(Change(_srv, admin: true));
        Assert.Equal(L.T("core.remoteTools.brokerOnly"), Open(_moved));
        Assert.Null(Open(_moved, admin: true));
        Assert.Equal(L.F("core.remoteTools.noAccess", ("name", "Far")), Open(_far));
        Assert.Equal(L.F("core.remoteTools.noHost", ("name", "Blank")), Open(new ConnectionNode { Kind = NodeKind.Connection, Name = "Blank", ParentId = _site.Id }));
        var ssh = new ConnectionNode { Kind = NodeKind.Connection, Name = "Box", Host = "box" };
        ssh.Settings.Protocol = ConnectionProtocol.Ssh;
        Assert.Equal(L.T("core.remoteTools.rdpOnly"), RemoteToolsAccess.NotApplicable(ssh));

        var agent = new TunnelDefinition { Type = TunnelType.Agent };
        Assert.Equal(L.T("core.remoteTools.noConnectionAccess"), RemoteToolsAccess.CannotWake(false, agent, "00:11:22:33:44:55"));
        Assert.Equal(L.T("core.remoteTools.wolNeedsAgent"), RemoteToolsAccess.CannotWake(true, new TunnelDefinition { Type = TunnelType.WireGuard }, "00:11:22:33:44:55"));
        Assert.Equal(L.T("core.remoteTools.noMac"), RemoteToolsAccess.CannotWake(true, agent, "00:11:22:33:44"));
        Assert.Null(RemoteToolsAccess.CannotWake(true, agent, "00-11-22-33-44-55"));
    }

    [Fact]
    public void AttachmentsNeedAnAllowedExtensionAndContentThatBelongsToIt()
    {
        Assert.Equal([true, false, false, false], new[] { "Raport.PDF", "setup.exe", "noext", null }.Select(AttachmentPolicy.IsAllowed));

        Assert.True(AttachmentPolicy.ContentMatches("scan.pdf", "%PDF-1.7"u8));
        Assert.False(AttachmentPolicy.ContentMatches("scan.pdf", "PK\x03\x04"u8));
        Assert.True(AttachmentPolicy.ContentMatches("scan.TIFF", [0x4D, 0x4D, 0x00, 0x2A, 0x00]));
        Assert.False(AttachmentPolicy.ContentMatches("setup.exe", "MZ"u8));

        Assert.False(AttachmentPolicy.ContentMatches("notes.txt", "MZ"u8));
        Assert.True(AttachmentPolicy.ContentMatches("notes.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("ok")).ToArray()));
        Assert.False(AttachmentPolicy.ContentMatches("notes.txt", "a\0b"u8));
        Assert.True(AttachmentPolicy.ContentMatches("notes.log", Encoding.ASCII.GetBytes(new string('a', 8192) + "\0")));
    }
}
