using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Tests.Access;

namespace RDPConnManager.Tests.RemoteTools;

/// <summary>Who may open and change a connection in the remote tools and wake a host, over the access an account loads from the store.</summary>
public sealed class RemoteToolsAccessTests : AccessTreeTest
{
    [Fact]
    public void RemoteToolsRefuseInOrderAndSpareAdminsTheClientsRules()
    {
        var (ewa, tree) = SignIn("ewa");
        // A null result allows the action; otherwise the result is the localized reason.
        string? Open(ConnectionNode node, bool admin = false) => RemoteToolsAccess.CannotOpen(node, ewa.HasAccess(node), tree.ClientOf(node)?.Client, admin);
        string? Change(ConnectionNode node, bool admin = false) => RemoteToolsAccess.CannotChange(node, ewa.HasAccess(node), tree.ClientOf(node)?.Client, admin);

        Assert.Null(Open(_srv));
        // Opening is allowed here, but changing needs a recording unless the user is an admin.
        Assert.Equal(L.T("core.remoteTools.recordingRequired"), Change(_srv));
        Assert.Null(Change(_srv, admin: true));
        Assert.Equal(L.T("core.remoteTools.brokerOnly"), Open(_moved));
        // Admins skip the client's rules.
        Assert.Null(Open(_moved, admin: true));
        Assert.Equal(L.F("core.remoteTools.noAccess", ("name", "Far")), Open(_far));
        // A connection with no host cannot be opened.
        Assert.Equal(L.F("core.remoteTools.noHost", ("name", "Blank")), Open(new ConnectionNode { Kind = NodeKind.Connection, Name = "Blank", ParentId = _site.Id }));
        var ssh = new ConnectionNode { Kind = NodeKind.Connection, Name = "Box", Host = "box" };
        ssh.Settings.Protocol = ConnectionProtocol.Ssh;
        // Only RDP connections apply.
        Assert.Equal(L.T("core.remoteTools.rdpOnly"), RemoteToolsAccess.NotApplicable(ssh));

        var agent = new TunnelDefinition { Type = TunnelType.Agent };
        // Connection access is checked before the tunnel type, and the tunnel type before the MAC.
        Assert.Equal(L.T("core.remoteTools.noConnectionAccess"), RemoteToolsAccess.CannotWake(false, agent, "00:11:22:33:44:55"));
        Assert.Equal(L.T("core.remoteTools.wolNeedsAgent"), RemoteToolsAccess.CannotWake(true, new TunnelDefinition { Type = TunnelType.WireGuard }, "00:11:22:33:44:55"));
        // Five octets are refused as a MAC.
        Assert.Equal(L.T("core.remoteTools.noMac"), RemoteToolsAccess.CannotWake(true, agent, "00:11:22:33:44"));
        // Dashes are accepted as separators.
        Assert.Null(RemoteToolsAccess.CannotWake(true, agent, "00-11-22-33-44-55"));
    }
}
