using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using RDPConnManager.Data.Api;

namespace RDPConnManager.Tests;

public class ChannelTests
{
    /// <summary>Two connected loopback TCP streams.</summary>
    internal static (Stream A, Stream B) StreamPair()
    {
        // Port 0 lets the system choose a free port. Stopping the listener after the single accept
        // leaves the accepted connection open.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var a = new TcpClient();
        a.Connect((IPEndPoint)listener.LocalEndpoint);
        var b = listener.AcceptTcpClient();
        listener.Stop();
        return (a.GetStream(), b.GetStream());
    }

    internal static (WebSocket Client, WebSocket Server) SocketPair()
    {
        var (a, b) = StreamPair();
        // Only the second socket takes the server role. A zero keep-alive interval sends no pings,
        // so the streams carry only the test's frames.
        return (WebSocket.CreateFromStream(a, false, null, TimeSpan.Zero), WebSocket.CreateFromStream(b, true, null, TimeSpan.Zero));
    }

    private static async Task<byte[]> ReceiveFrame(WebSocket socket)
    {
        // Reads one message with a single receive into a buffer larger than the frames these tests
        // send.
        var buffer = new byte[70_000];
        var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
        return buffer[..r.Count];
    }

    /// <summary>An API store signed in to a fresh fake server as its admin account.</summary>
    internal static (ApiConnectionStore Store, FakeApiServer Server) SignedIn(string url = "https://rcm.example.test")
    {
        var server = new FakeApiServer();
        var store = new ApiConnectionStore(url, server);
        store.Login(FakeApiServer.Account, FakeApiServer.Password);
        return (store, server);
    }

    [Fact]
    public async Task RelayPumpSealsTcpBytesBothWaysAndStopsOnATamperedFrame()
    {
        var (store, fake) = SignedIn();
        var (uri, sendKey, receiveKey) = store.PrepareRelay("lease-1");
        Assert.Equal(("wss", "/api/tunnel/relay"), (uri.Scheme, uri.AbsolutePath));
        // The relay recomputes the MAC and the keys from the session key alone.
        var fields = fake.VerifyChannelUrl(uri, RelayChannel.Mac, "lease");
        var (upload, download) = RelayChannel.Keys(fake.SessionKeyOf(fields["sid"]), "lease-1", fields["n"]);
        Assert.Equal(upload, sendKey);
        Assert.Equal(download, receiveKey);
        var (client, server) = SocketPair();
        var (local, app) = StreamPair();
        var pump = RelayChannel.PumpAsync(client, local, upload, download, CancellationToken.None);

        // The relay (test side) opens what the app sent with the upload key and counter nonce 0.
        await app.WriteAsync(Encoding.UTF8.GetBytes("SSH-2.0-client"));
        var frame = await ReceiveFrame(server);
        // A sealed frame is the plaintext plus a TagSize tag.
        var plain = new byte[frame.Length - NetChannel.TagSize];
        using (var opener = new NetChannel.Opener(upload)) opener.Open(frame, plain);
        Assert.Equal("SSH-2.0-client", Encoding.UTF8.GetString(plain));
        // Each direction has its own key, so the download key cannot open an upload frame.
        using (var wrongKey = new NetChannel.Opener(download))
            Assert.ThrowsAny<CryptographicException>(() => wrongKey.Open(frame, new byte[frame.Length])); 

        using var sealer = new NetChannel.Sealer(download);
        await server.SendAsync(sealer.Seal("SSH-2.0-server"u8), WebSocketMessageType.Binary, true, CancellationToken.None);
        var back = new byte[64];
        var n = await app.ReadAsync(back);
        Assert.Equal("SSH-2.0-server", Encoding.UTF8.GetString(back, 0, n));

        // Flipping one bit must fail authentication. The pump then stops and closes the local
        // stream, so the app reads end of stream (0) and never the forged bytes.
        var forged = sealer.Seal("rm -rf /"u8);
        forged[0] ^= 1;
        await server.SendAsync(forged, WebSocketMessageType.Binary, true, CancellationToken.None);
        await pump.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, await app.ReadAsync(back).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task NetChannelBatchesOpenOnlyInOrderUnderTheirDirectionKey()
    {
        var (store, fake) = SignedIn();
        var (uri, upload, download) = store.PrepareNetRelay("att-1");
        var fields = fake.VerifyChannelUrl(uri, NetChannel.Mac, "att");
        // Net and relay channels use different MACs, so a URL made for one fails the other's
        // check.
        Assert.Throws<CryptographicException>(() => fake.VerifyChannelUrl(uri, RelayChannel.Mac, "att"));
        var keys = NetChannel.Keys(fake.SessionKeyOf(fields["sid"]), "att-1", fields["n"]);
        Assert.Equal(keys.Upload, upload);
        Assert.Equal(keys.Download, download);
        // The same inputs also give different keys for the two channel kinds.
        Assert.NotEqual(RelayChannel.Keys(fake.SessionKeyOf(fields["sid"]), "att-1", fields["n"]).Upload, upload);
        var (client, server) = SocketPair();
        using var sealer = new NetChannel.Sealer(upload);
        using var opener = new NetChannel.Opener(upload);
        var frame = new byte[NetChannel.MaxFrame];
        var plain = new byte[NetChannel.MaxBatch];

        await NetChannel.SendAsync(client, sealer, new byte[] { 0x45, 1, 2 }, CancellationToken.None);
        // ReceiveAsync returns the plaintext length.
        Assert.Equal(3, await NetChannel.ReceiveAsync(server, opener, frame, plain, CancellationToken.None));
        Assert.Equal(new byte[] { 0x45, 1, 2 }, plain[..3]);

        // A replayed first batch no longer matches the opener's counter.
        using var replay = new NetChannel.Sealer(upload);
        await NetChannel.SendAsync(client, replay, new byte[] { 0x45, 1, 2 }, CancellationToken.None);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => NetChannel.ReceiveAsync(server, opener, frame, plain, CancellationToken.None));
        // A short frame under the wrong direction key is also rejected.
        Assert.ThrowsAny<CryptographicException>(() => new NetChannel.Opener(download).Open(new byte[8], plain));

        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // After the peer closes its output, ReceiveAsync returns -1 rather than throwing.
        Assert.Equal(-1, await NetChannel.ReceiveAsync(server, opener, frame, plain, CancellationToken.None));
    }
}
