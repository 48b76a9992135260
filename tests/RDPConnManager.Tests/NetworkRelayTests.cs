using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Link.ClientNet;
using RDPConnManager.Models;
using RDPConnManager.Network;

namespace RDPConnManager.Tests;

/// <summary>
/// The whole attach: the manager reaches the service through the program's pipe client, and the
/// service's link carries packets over a relay WebSocket played by the test.
/// </summary>
public class NetworkRelayTests
{
    [Fact]
    public async Task PacketsCrossTheRelayBetweenInterfaceAndClient()
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var port = FreePort();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://localhost:{port}/");
        relay.Start();
        // Each direction has its own key: the relay seals toward the technician with down and
        // opens from the technician with up.
        byte[] up = RandomNumberGenerator.GetBytes(32), down = RandomNumberGenerator.GetBytes(32);
        var api = new FakeClientNetApi
        {
            NetTicket = new NetTicket { Url = $"ws://localhost:{port}/", Up = Convert.ToBase64String(up), Down = Convert.ToBase64String(down) }
        };
        // The test's relay sends one batch down first, then waits for one sealed frame coming up.
        var relayed = Task.Run(async () =>
        {
            var socket = (await (await relay.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            using var sealer = new NetChannel.Sealer(down);
            var writer = new PacketBatchWriter();
            writer.TryAdd(Packets.Ip("10.0.5.7", "100.127.0.2"));
            await NetChannel.SendAsync(socket, sealer, writer.Written.Span, stop.Token);
            using var opener = new NetChannel.Opener(up);
            var plain = new byte[NetChannel.MaxFrame];
            // The raw buffer is larger than the plain one, leaving room for what sealing adds to a
            // frame.
            var length = await NetChannel.ReceiveAsync(socket, opener, new byte[NetChannel.MaxFrame + 1024], plain, stop.Token);
            return plain[..length];
        });

        var platform = new FakePlatform();
        using var service = new NetService(platform, _ => { });
        // A unique pipe name keeps tests that run in parallel off each other's server.
        var pipe = "rcm-net-" + Guid.NewGuid().ToString("N");
        // The loop ends when the stop token is cancelled.
        _ = Serve(pipe, service, stop.Token);
        // A short poll interval lets the manager see the link come up quickly.
        using var manager = new ClientNetManager(api, new NetPipeClient(pipe)) { PollInterval = TimeSpan.FromMilliseconds(100) };

        var entry = await manager.ConnectAsync("node1", ClientNetModes.Mapped, null, cancel: stop.Token);
        Assert.Equal("up", entry.LocalState);
        // The batch the relay sent down arrives on the interface.
        Assert.True(platform.Interface.Written.TryTake(out var delivered, 5000));
        Assert.Equal(Packets.Ip("10.0.5.7", "100.127.0.2"), delivered);

        // The 28-byte packet read from the interface is what the relay should receive up.
        platform.Interface.Incoming.Add(Packets.Ip("100.127.0.2", "10.0.5.9", 8));
        var batch = await relayed.WaitAsync(stop.Token);
        var sent = new List<byte[]>();
        Assert.True(PacketBatch.Decode(batch, packet => sent.Add(packet.ToArray())));
        Assert.Equal([Packets.Ip("100.127.0.2", "10.0.5.9", 8)], sent);

        await manager.DisconnectAsync(entry.Server.Id);
        Assert.True(platform.Interface.Disposed);
        // The detach reaches the API under the attachment id the fake API handed out.
        Assert.Equal(["att1"], api.Detached);
    }

    [Fact]
    public async Task AnAbsentServiceIsReportedAsMissing()
    {
        // A short connect timeout makes the absent server fail fast.
        var client = new NetPipeClient("rcm-net-" + Guid.NewGuid().ToString("N")) { ConnectTimeoutMs = 100 };
        // Hello reports an absent service as null, while SendAsync throws.
        Assert.Null(await client.HelloAsync());
        await Assert.ThrowsAsync<TimeoutException>(() => client.SendAsync(new NetPipeRequest { Op = "detach" }));
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is released for the caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The service host's pipe loop without its Windows ACL: one request per connection.</summary>
    private static async Task Serve(string name, NetService service, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // Any number of server instances may exist, so a new one can listen while the previous
            // request is still being handled.
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(stop);
            // Each connection is handled on its own task so the loop can return to waiting.
            _ = Task.Run(async () =>
            {
                await using (pipe)
                {
                    var request = JsonSerializer.Deserialize<NetPipeRequest>((await NetPipe.ReadLineAsync(pipe, stop))!, NetPipe.Json)!;
                    // Every request is attributed to the same account SID, the one
                    // NetworkServiceTests calls Alice.
                    await NetPipe.WriteLineAsync(pipe, await service.HandleAsync(request, "S-1-5-21-1-2-3-1001"), stop);
                }
            });
        }
    }
}
