using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Tunnels;

public static partial class TunnelUi
{
    /// <summary>The tunnel of the node or of its nearest ancestor that has one; null when none does.</summary>
    public static TunnelDefinition? TunnelFor(IMainHost host, ConnectionNode node)
    {
        foreach (var candidate in new[] { node }.Concat(host.Tree.Ancestors(node)))
        {
            if (host.Tunnels.FirstOrDefault(t => t.Tunnel.NodeId == candidate.Id) is { } status)
                return status.Tunnel;
        }
        return null;
    }

    /// <summary>The tunnel's last known state in the main window; Down when it is not listed.</summary>
    public static TunnelState StateOf(IMainHost host, TunnelDefinition tunnel) =>
        host.Tunnels.FirstOrDefault(t => t.Tunnel.Id == tunnel.Id)?.State ?? TunnelState.Down;
}
