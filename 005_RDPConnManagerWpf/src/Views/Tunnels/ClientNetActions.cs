using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Link;
using RDPConnManager.Models;
using RDPConnManager.Network;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>
/// Everything the client network feature adds, behind one object: the shared
/// <see cref="ClientNetManager"/>, the service install/update prompts, the connect and
/// disconnect flows with their progress windows, and the tray.
/// </summary>
/// <remarks>
/// The manager is created once a catalog is open and it lives exactly as long as that catalog:
/// switching catalogs disposes the old one, and <see cref="CloseSession"/> disconnects
/// everything first.
/// </remarks>
internal static partial class ClientNetActions
{
    private static ClientNetManager? _manager;
    private static ApiConnectionStore? _api;
    private static ClientNetTray? _tray;

    /// <summary>Raised whenever the session's state changes.</summary>
    public static event Action? Changed;

    // ---- availability ----

    /// <summary>True when there is a server to talk to at all.</summary>
    public static bool Available(IMainHost host) => host.Api != null;

    /// <summary>True when this user may bring this client's network up here.</summary>
    public static bool CanAttach(IMainHost host) =>
        Available(host) && (host.IsAdmin || host.Db.User?.AllowClientNetwork == true);

    /// <summary>The session's manager, created on first use against the open catalog.</summary>
    public static ClientNetManager? For(IMainHost host)
    {
        ApiConnectionStore? api = host.Api;
        if (api == null)
        {
            return null;
        }
        // One manager serves one ApiConnectionStore; a different store instance means the catalog
        // changed.
        if (_manager != null && ReferenceEquals(_api, api))
        {
            return _manager;
        }

        // A different catalog (or none before) — the old tray and the old session go with it.
        _tray?.Dispose();
        _manager?.Dispose();
        _api = api;
        _manager = new ClientNetManager(new ApiClientNet(api), new NetPipeClient("RDPConnManager.Network"));
        _manager.Changed += () => Changed?.Invoke();
        System.Windows.Window owner = host.Owner!;
        // Closed may be raised off the UI thread, so the status update is marshalled onto the
        // owner's dispatcher.
        _manager.Closed += (entry, reason) => owner.Dispatcher.BeginInvoke(
            () => host.SetStatus(L.F("tunnels.clientNet.actions.closed", ("name", entry.Server.ClientName), ("reason", reason))));
        _tray = new ClientNetTray(_manager, host);
        return _manager;
    }

    /// <summary>The live session entry this node's tunnel is already attached as.</summary>
    public static ClientNetEntry? EntryFor(IMainHost host, ConnectionNode node)
    {
        // A manager from another catalog never answers for this one.
        if (_manager == null || !ReferenceEquals(_api, host.Api))
        {
            return null;
        }
        TunnelDefinition? tunnel = TunnelUi.TunnelFor(host, node);
        return tunnel == null ? null : _manager.Entries.FirstOrDefault(e => e.Server.TunnelId == tunnel.Id);
    }

    /// <summary>True when this node's tunnel can carry a client network from here.</summary>
    public static bool CanConnect(IMainHost host, ConnectionNode node)
    {
        if (!CanAttach(host))
        {
            return false;
        }
        TunnelDefinition? t = TunnelUi.TunnelFor(host, node);
        // Agent tunnels (TCP relays) are excluded, as are tunnels not run by the server or without routes.
        if (t == null || t.Type == TunnelType.Agent || t.Location != TunnelLocation.Server || string.IsNullOrWhiteSpace(t.Routes))
        {
            return false;
        }
        // Beyond the tunnel's own checks, the user must have access to the node the tunnel belongs
        // to.
        ConnectionNode? n = host.Tree.Get(t.NodeId);
        return n != null && host.Access.HasAccess(n);
    }

    /// <summary>
    /// The manager's hint for this host on the tunnel's network, for the client's connection
    /// dialog — null when there is none or it is just the real address itself.
    /// </summary>
    public static string? HintFor(string? tunnelId, string? addressMap, string host)
    {
        if (_manager == null || string.IsNullOrWhiteSpace(host))
        {
            return null;
        }
        // The lookup uses the real address, so a mapped host is translated back through the
        // address map first.
        string real = Networks.ToReal(host.Trim(), addressMap);
        string? hint = _manager.HintFor(tunnelId, real);
        // A hint equal to the real address adds nothing, so null is returned instead.
        return hint != real ? hint : null;
    }

    // ---- the service check ----

    /// <summary>
    /// Verifies the Windows service, offering to install or update it on the spot. A refusal
    /// returns false.
    /// </summary>
    private static async Task<bool> EnsureServiceAsync(Window owner, ClientNetManager manager)
    {
        try
        {
            // Throws when the service is outdated or missing; the two handlers below offer to fix
            // it.
            await manager.EnsureServiceAsync();
            return true;
        }
        catch (ClientNetServiceOutdatedException ex)
        {
            if (!Dialogs.Ask(owner, L.F("tunnels.clientNet.actions.updateQuestion",
                    ("message", ex.Message)),
                L.T("tunnels.clientNet.window.title"), false, DialogKind.Question))
            {
                return false;
            }
            return await InstallServiceAsync(owner, manager);
        }
        catch (ClientNetServiceMissingException)
        {
            if (!Dialogs.Ask(owner, L.T("tunnels.clientNet.actions.installQuestion"),
                L.T("tunnels.clientNet.window.title"), false, DialogKind.Question))
            {
                return false;
            }
            return await InstallServiceAsync(owner, manager);
        }
    }

    // ---- connect ----

    /// <summary>The Connect button's whole story: service → collision warning → OTP → connect → open the panel.</summary>
    public static async void Connect(IMainHost host, ConnectionNode node, string mode)
    {
        ClientNetManager? manager = For(host);
        ApiConnectionStore? api = host.Api;
        if (manager == null || api == null)
        {
            return;
        }
        TunnelDefinition? tunnel = TunnelUi.TunnelFor(host, node);
        if (tunnel == null)
        {
            return;
        }
        Window owner = host.Owner!;
        string name = host.Tree.Get(tunnel.NodeId)?.Name ?? tunnel.Name;

        try
        {
            if (!await EnsureServiceAsync(owner, manager))
            {
                return;
            }

            // When the client's original addresses are used, warn first about routes that
            // collide with this machine's own networks.
            if (mode == "original")
            {
                // Only the original mode is checked, because mapped ranges do not use the client's
                // own addresses.
                List<System.Net.IPNetwork> collisions = ClientNetManager.Collisions(
                    Networks.Parse(tunnel.Routes).Select(n => n.ToString()), ClientNetManager.LocalNetworks());
                if (collisions.Count > 0 && !Dialogs.Ask(owner,
                        L.F("tunnels.clientNet.actions.collision", ("networks", string.Join(", ", collisions))),
                        L.T("tunnels.clientNet.window.title"), true, DialogKind.Warning))
                {
                    return;
                }
            }

            string? otp = null;
            // A tunnel that is already running needs no OTP to carry the connection.
            if (tunnel.OtpMode == OtpMode.Prompt && TunnelUi.StateOf(host, tunnel) != TunnelState.Up)
            {
                otp = Views.SecurityUi.OtpCodeWindow.Ask(owner, api, tunnel, node.Id);
                if (otp == null)
                {
                    return;
                }
            }

            // The summary shown in the code and password prompts.
            string summary = L.F("tunnels.clientNet.actions.what", ("name", name));
            // Up to three connect attempts, so at most two code or password prompts; cancelling a
            // prompt ends the loop without an error.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                BusyWindow busy = BusyWindow.Open(owner,
                    L.F("tunnels.clientNet.actions.busyTitle", ("name", name)),
                    L.F("tunnels.clientNet.waitingTunnel", ("name", tunnel.Name)));
                try
                {
                    // Cancelling the busy window cancels its token, and the
                    // OperationCanceledException is swallowed by the outer handler.
                    ClientNetEntry entry = await manager.ConnectAsync(node.Id, mode, otp, new Progress<string>(busy.SetDetail), busy.Token);
                    // The busy window is closed before the status update and the panel open, so it
                    // does not linger over the opened panel.
                    if (!busy.IsClosed) busy.Close();
                    host.SetStatus(L.F("tunnels.clientNet.actions.connected",
                        ("name", entry.Server.ClientName),
                        ("ranges", string.Join(", ", entry.Server.Ranges.Select(r => r.Mapped != null
                            ? r.Real + " → " + r.Mapped
                            : r.Real)))));
                    // Tunnel states are reloaded, since the connect may have brought the tunnel
                    // itself up.
                    host.LoadTunnels();
                    Features.Open("vpn.clientnet", new FeatureContext(host, node));
                    break;
                }
                // The server asks for the client's code or password — prompt and try again.
                // On the last attempt the exception falls through to the handlers below.
                catch (ConnectCodeRequiredException) when (attempt < 2)
                {
                    if (!busy.IsClosed) busy.Close();
                    ConnectCodePromptWindow code = new(api, tunnel.NodeId, summary, 15)
                    {
                        Owner = Dialogs.Owner(owner)
                    };
                    if (code.ShowDialog() != true)
                    {
                        break;
                    }
                }
                catch (ClientPasswordRequiredException) when (attempt < 2)
                {
                    if (!busy.IsClosed) busy.Close();
                    ClientPasswordPromptWindow password = new(api, tunnel.NodeId, summary)
                    {
                        Owner = Dialogs.Owner(owner)
                    };
                    if (password.ShowDialog() != true) break;
                }
                finally
                {
                    // Each attempt opens a new busy window, so every path closes its own; the
                    // IsClosed checks make the repeated closes harmless.
                    if (!busy.IsClosed) busy.Close();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or TimeoutException)
        {
            // A server without these methods says "Unknown method" and nothing else; translate
            // the one case that has an actionable answer rather than showing the raw wire text.
            string reason = ApiErrors.IsUnknownMethod(ex)
                ? L.T("tunnels.clientNet.actions.needsServer")
                : ex.Message;
            Dialogs.Error(owner, L.F("tunnels.clientNet.actions.connectFailed", ("name", name)) + "\n\n" + reason,
                L.T("tunnels.clientNet.window.title"));
        }
    }

    /// <summary>Drops a session, waiting on the UI only as long as the service takes to say so.</summary>
    public static async void Disconnect(IMainHost host, ConnectionNode node)
    {
        ClientNetManager? manager = For(host);
        ClientNetEntry? entry = manager == null ? null : EntryFor(host, node);
        if (manager == null || entry == null)
        {
            return;
        }
        try
        {
            // Only the listed failure types are caught; any other exception escapes this async
            // void method.
            await manager.DisconnectAsync(entry.Server.Id);
            host.SetStatus(L.F("tunnels.clientNet.actions.disconnected", ("name", entry.Server.ClientName)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            Dialogs.Error(host.Owner, ex.Message, L.T("tunnels.clientNet.window.title"));
        }
    }

    /// <summary>Disconnects everything and closes the tray — called when the catalog goes away.</summary>
    public static void CloseSession()
    {
        ClientNetManager? manager = _manager;
        if (manager == null)
        {
            return;
        }
        // Gone from the start so a Changed that fires while it is winding down cannot feed
        // stale state to a tray that is about to close.
        _manager = null;
        _api = null;
        _tray?.Dispose();
        _tray = null;
        try
        {
            // Task.Run keeps the disconnect off the calling thread's context, so Wait cannot
            // deadlock on a UI continuation. The wait is capped at 10 seconds, and a failure from
            // the disconnect is ignored so teardown always continues.
            Task.Run(manager.DisconnectAllAsync).Wait(TimeSpan.FromSeconds(10));
        }
        catch (AggregateException)
        {
        }
        // Disposed even when the disconnect timed out or failed.
        manager.Dispose();
    }
}
