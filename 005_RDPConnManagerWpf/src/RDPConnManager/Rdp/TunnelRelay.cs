/*
 * Listens on an OS-chosen loopback port and, for each local connection that
 * LoopbackPeer.IsSameSession accepts, opens a WebSocket to a URI that the API store prepares from
 * the current lease id, then pumps bytes both ways with the send and receive byte arrays it
 * returns. A static registry keyed by node and optional channel port shares one relay per target,
 * and For reuses a live one and updates its lease. The constructor starts the accept loop and the
 * idle watcher in the background. Dispose removes the relay from the registry, cancels the shared
 * token and stops the listener, which ends both loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Rdp;

// Per-target loopback relay for a member-dialed tunnel. Each accepted
// connection is wrapped in a fresh e2e-encrypted relay channel to the Station;
// the lease is renewed on demand, and the relay tears down after a 10-minute
// idle grace.
internal sealed partial class TunnelRelay : IDisposable
{
    // Test/override hook that resolves the access code.
    public static Func<string, string, Task<string>>? OtpProvider { get; set; }

    /// <summary>
    /// Shared by all instances; every read or write locks on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, TunnelRelay> Active = new();

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly ApiConnectionStore _api;
    private readonly string _nodeId;
    private readonly int? _channelPort;
    /// <summary>
    /// Not readonly, because For replaces it when a relay is reused and ConnectAsync reads it again
    /// on each attempt.
    /// </summary>
    private string _leaseId;
    /// <summary>
    /// In-flight connection count, changed with Interlocked from handler tasks and read by the idle
    /// watcher.
    /// </summary>
    private int _connections;
    private DateTime _lastActivity = DateTime.UtcNow;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private TunnelRelay(ApiConnectionStore api, string nodeId, string leaseId, int? channelPort)
    {
        _api = api;
        _nodeId = nodeId;
        _channelPort = channelPort;
        _leaseId = leaseId;
        // Start must come before Port is read, since the OS assigns the port only when the
        // listener binds.
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
        _ = Task.Run(IdleWatchAsync);
    }

    // One relay per (node, channel port) target.
    public static TunnelRelay For(ApiConnectionStore api, string nodeId, string leaseId, int? channelPort = null)
    {
        var key = KeyOf(nodeId, channelPort);
        lock (Active)
        {
            // Reuse needs a relay that is not stopped and uses the same store instance; otherwise
            // a new relay overwrites the entry.
            if (Active.TryGetValue(key, out var existing) && !existing._stop.IsCancellationRequested && existing._api == api)
            {
                existing._leaseId = leaseId;
                return existing;
            }
            var relay = new TunnelRelay(api, nodeId, leaseId, channelPort);
            Active[key] = relay;
            return relay;
        }
    }

    /// <summary>
    /// For example, node "n1" with port 3389 gives "n1:3389", and with no port gives "n1".
    /// </summary>
    private static string KeyOf(string nodeId, int? channelPort) =>
        channelPort.HasValue ? $"{nodeId}:{channelPort}" : nodeId;

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }

            // Connections that fail the same-session check are closed at once and never reach the
            // tunnel.
            if (client.Client.RemoteEndPoint is not IPEndPoint peer || !LoopbackPeer.IsSameSession(peer, Port))
            {
                client.Dispose();
                continue;
            }
            // Each connection runs on its own task, so the loop goes straight back to accepting.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        // Counting the connection before the connect keeps the idle watcher from disposing the
        // relay during setup.
        Interlocked.Increment(ref _connections);
        _lastActivity = DateTime.UtcNow;
        try
        {
            client.NoDelay = true;
            var (socket, send, receive) = await ConnectAsync();   // retries once after renewing the lease
            using (socket)
                await RelayChannel.PumpAsync(socket, client.GetStream(), send, receive, _stop.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or SocketException
            or OperationCanceledException or InvalidOperationException or CryptographicException
            or InvalidDataException or TimeoutException) { /* channel/connection over; relay stays for future connects */ }
        finally
        {
            // Disposing here and refreshing the timestamp restart the idle grace from the end of
            // the last connection.
            client.Dispose();
            Interlocked.Decrement(ref _connections);
            _lastActivity = DateTime.UtcNow;
        }
    }

    private async Task<(ClientWebSocket socket, byte[] send, byte[] receive)> ConnectAsync()
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // PrepareRelay is called on every attempt, so the retry uses whatever lease id
            // RenewLeaseAsync leaves behind.
            var (uri, send, receive) = _api.PrepareRelay(_leaseId);
            ClientWebSocket socket = new();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20); // NAT keep-alive across 60–120 s drops
            socket.Options.SetRequestHeader("X-Rcm-Client", Versions.CurrentText);
            try
            {
                // The linked source cancels the connect when the relay stops or after 20 seconds;
                // the catch-all then disposes the socket and rethrows.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                await socket.ConnectAsync(uri, timeout.Token);
                return (socket, send, receive);
            }
            catch (WebSocketException) when (attempt == 0)
            {
                socket.Dispose();
                await RenewLeaseAsync();
            }
            catch { socket.Dispose(); throw; }
        }
        throw new InvalidOperationException(L.T("core.relay.failed"));
    }

    private async Task IdleWatchAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMinutes(1), _stop.Token); }
            catch (OperationCanceledException) { break; }
            // Because the check runs once a minute, a relay idle since 12:00 closes at the first
            // check after 12:10, up to about 11 minutes later.
            if (Volatile.Read(ref _connections) == 0 && DateTime.UtcNow - _lastActivity > TimeSpan.FromMinutes(10))
                Dispose();
        }
    }

    public static void CloseAll()
    {
        // The snapshot is needed because each Dispose removes itself from Active; Dispose takes
        // the same lock again, which is allowed on the same thread.
        lock (Active) { foreach (var relay in Active.Values.ToList()) relay.Dispose(); }
    }

    public void Dispose()
    {
        lock (Active)
        {
            var key = KeyOf(_nodeId, _channelPort);
            // ReferenceEquals keeps an old relay from removing a newer one stored under the same
            // key.
            if (Active.TryGetValue(key, out var r) && ReferenceEquals(r, this)) Active.Remove(key);
        }
        // A second Dispose only does the registry cleanup and returns here.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
    }
}
