/*
 * Relays TCP traffic from a loopback listener to one fixed host and port. The constructor starts
 * listening on a system-chosen port and launches an accept loop, and each accepted client runs on
 * its own task that connects to the target and pumps bytes both ways. The shared cancellation
 * source ends the loop, aborts pending connects and is passed to each relay; Dispose cancels it
 * and stops the listener.
 */
using System.Net;
using System.Net.Sockets;
using RDPConnManager.Link;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Podnosi nasłuch na losowym porcie i za każdym połączeniem otwiera połączenie
/// do <c>host:port</c>. Klient łączy się do <c>127.0.0.1:Port</c>.
/// </summary>
internal sealed class LoopbackForwarder : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Port 0 lets the system pick a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();

    public LoopbackForwarder(string host, int port)
    {
        _host = host;
        _port = port;
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Failures after cancellation end the loop; other socket errors only skip this accept.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                using var target = new TcpClient { NoDelay = true };
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // The connect gives up after 15 seconds or on Dispose, whichever comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                await target.ConnectAsync(_host, _port, timeout.Token);
                await LinkRelay.PumpAsync(client.GetStream(), target.GetStream(), _stop.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        // A repeated Dispose returns here and does nothing more.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
    }
}
