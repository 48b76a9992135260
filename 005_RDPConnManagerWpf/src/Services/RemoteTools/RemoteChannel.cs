using System.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Views.SecurityUi;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Local port for a remote tool, whether direct or through a store tunnel.
/// The calling feature works the same way in both cases.
/// </summary>
public sealed class RemoteChannel : IAsyncDisposable, IDisposable
{
    private readonly LoopbackForwarder? _forwarder;

    private RemoteChannel(int localPort, int targetPort, string? tunnelName, LoopbackForwarder? forwarder)
    {
        Port = localPort;
        TargetPort = targetPort;
        TunnelName = tunnelName;
        _forwarder = forwarder;
    }

    public string Host => "127.0.0.1";
    /// <summary>The port to connect to (local for a tunnel).</summary>
    public int Port { get; }
    /// <summary>The port on the target.</summary>
    public int TargetPort { get; }
    public string? TunnelName { get; }
    public bool ViaTunnel => TunnelName != null;

    public string Description => ViaTunnel
        ? L.F("remote.channel.viaTunnel", ("name", TunnelName!))
        : L.T("remote.channel.direct");

    /// <summary>
    /// The tunnel covering this node - its own first, then up the chain. Without an API or without
    /// any tunnels there is none.
    /// </summary>
    public static TunnelStatus? TunnelOf(IMainHost host, ConnectionNode node)
    {
        if (host.Api == null || host.Tunnels.Count == 0) return null;
        // The node's own tunnel is checked before its ancestors, so the nearest tunnel wins.
        foreach (var candidate in new[] { node }.Concat(host.Tree.Ancestors(node)))
        {
            var coverage = host.Tunnels.FirstOrDefault(t => t.Tunnel.NodeId == candidate.Id);
            if (coverage != null) return coverage;
        }
        return null;
    }

    /// <summary>
    /// Opens the agent's port on the node's host: through its tunnel if one covers it,
    /// otherwise directly. A ticket tunnel that is not yet up asks for the connection code first.
    /// </summary>
    /// <exception cref="OperationCanceledException">Cancelled in the connection code dialog or while waiting.</exception>
    public static async Task<RemoteChannel> OpenAsync(IMainHost host, ConnectionNode node, int port,
        CancellationToken cancel, System.Windows.Window? owner = null)
    {
        // Checked before any tunnel is requested, so a disallowed port never reaches the server.
        if (!RemoteChannelPorts.IsAllowed(port))
            throw new ArgumentException(L.F("remote.channel.portNotAllowed", ("port", port)));
        if (string.IsNullOrWhiteSpace(node.Host))
            throw new InvalidOperationException(L.F("remote.channel.noHost", ("name", node.Name)));

        var coverage = TunnelOf(host, node);
        if (coverage != null && host.Api is { } api)
        {
            var tunnel = coverage.Tunnel;
            string? otp = null; // only known now (a listening tunnel needs none)
            // A listening or connected ticket tunnel is already open and needs no new code.
            if (tunnel.OtpMode == OtpMode.Prompt && coverage.State is not TunnelState.Up)
            {
                otp = OtpCodeWindow.Ask(owner ?? WindowOwnership.ActiveWindow(host.Owner, null), api, tunnel, node.Id);
                if (otp == null) throw new OperationCanceledException(L.T("remote.channel.otpCancelled"));
            }
            // WaitForLease blocks with Thread.Sleep, so it runs on a pool thread to keep the
            // caller responsive.
            var lease = await Task.Run(() => WaitForLease(api, node.Id, tunnel, otp, port, cancel), cancel);
            // The relay serves the local port; no LoopbackForwarder is created, so Dispose does
            // nothing for tunnelled channels.
            return new RemoteChannel(TunnelRelay.For(api, node.Id, lease.LeaseId, port).Port, port, tunnel.Name, null);
        }

        // The direct path owns its forwarder, which is released by Dispose.
        var forwarder = new LoopbackForwarder(TargetHost(node), port);
        return new RemoteChannel(forwarder.Port, port, null, forwarder);
    }

    /// <summary>The host without any port/path/scheme - a tunnel is always host:port.</summary>
    internal static string TargetHost(ConnectionNode node)
    {
        var raw = node.Host.Trim();
        // HTTPS hosts may be full URLs; a scheme is added when it is missing so that Uri can
        // extract the host.
        if (node.Settings.Protocol == ConnectionProtocol.Web
            && Uri.TryCreate(raw.Contains("://") ? raw : "https://" + raw, UriKind.Absolute, out var uri))
            return uri.Host;
        var colon = raw.LastIndexOf(':');
        // The port is stripped only when there is a single colon followed by a number: "srv:3389"
        // becomes "srv", while an IPv6 address such as "fe80::1" stays whole.
        return colon > 0 && raw.IndexOf(':') == colon && int.TryParse(raw[(colon + 1)..], out _)
            ? raw[..colon] : raw;
    }

    private static TunnelLease WaitForLease(ApiConnectionStore api, string nodeId, TunnelDefinition tunnel,
        string? otp, int port, CancellationToken cancel)
    {
        var lease = api.OpenTunnel(nodeId, otp, port);
        // A lease whose port differs from the requested one is rejected rather than connecting to
        // the wrong service.
        if (lease.TargetPort != port)
            throw new InvalidOperationException(L.T("remote.channel.serverTooOld"));

        // The connect timeout is clamped to 5 to 300 seconds plus 30 seconds of margin; a value of
        // 0 gives a 35-second wait.
        var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(tunnel.ConnectTimeoutSeconds, 5, 300) + 30);
        // Pending and Listening both mean the lease is not settled yet; the status is polled every
        // 1.5 seconds.
        while (lease.State is TunnelState.Pending or TunnelState.Connecting)
        {
            cancel.ThrowIfCancellationRequested();
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException(L.F("remote.channel.timeout", ("name", tunnel.Name)));
            Thread.Sleep(1500);
            lease = api.GetTunnelStatus(lease.LeaseId);
        }
        // A state other than Failed ends the wait and is returned as the lease.
        if (lease.State == TunnelState.Failed)
            throw new InvalidOperationException(lease.Message ?? L.F("remote.channel.failed", ("name", tunnel.Name)));
        return lease;
    }

    public void Dispose() => _forwarder?.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
