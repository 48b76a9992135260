/*
 * Tests the screen-share pieces, both on their own and over a loopback relay. ShareHandshake pairs
 * an owner and a viewer that hold the same data key and share code. The hello exchange gives each
 * side a ShareCipher that seals outgoing messages and opens incoming ones. ShareHeader, ShareFrame
 * and SharePayload are the wire formats those messages carry. ShareConnection is driven against an
 * HttpListener that plays the relay's WebSocket end, with the URL coming from a signed-in store
 * built by ChannelTests. ShareRules covers share-code normalization and which message types each
 * role may send.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using RDPConnManager.Data.Api;
using RDPConnManager.Data.Share;

namespace RDPConnManager.Tests;

public class ShareTests
{
    /// <summary>
    /// One random data key, held by both sides of every handshake here. Tests that need a mismatch
    /// vary the share code instead.
    /// </summary>
    private static readonly byte[] DataKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>The owner/viewer hello exchange as the two share sessions run it; returns both ciphers.</summary>
    private static (ShareCipher Owner, ShareCipher Viewer) Handshake(ShareHandshake owner, ShareHandshake viewer, ushort peer)
    {
        // The owner checks the viewer's hello for this peer and role first. The key it returns
        // goes into the owner's reply, so the two hellos have to run in this order.
        var viewerKey = owner.VerifyHello(viewer.ViewerHello(peer), peer, ShareHandshake.RoleViewer);
        var ownerKey = viewer.VerifyHello(owner.OwnerHello(peer, viewerKey), peer, ShareHandshake.RoleOwner);
        // The flag marks the owner side, so each side's cipher seals and opens in opposite
        // directions.
        return (owner.CreateCipher(viewerKey, true), viewer.CreateCipher(ownerKey, false));
    }

    [Fact]
    public void HandshakeAgreesOnKeysAndSealedFramesArriveOnceInOrder()
    {
        // Both sides use the same code. A hello from a different code is refused, as a later test
        // shows.
        using var ownerSide = new ShareHandshake(DataKey, "ABCDEFGHJKMN");
        using var viewerSide = new ShareHandshake(DataKey, "ABCDEFGHJKMN");
        var (owner, viewer) = Handshake(ownerSide, viewerSide, 3);
        // Both sides derive the same short authentication string, two groups of three digits.
        Assert.Equal(owner.Sas, viewer.Sas);
        Assert.Matches("^[0-9]{3} [0-9]{3}$", owner.Sas);

        var frame = new ShareFrame(7, 1234, 1920, 1080, true,
            [new ShareTile(0, 0, 64, 64, ShareTile.Jpeg, [1, 2, 3]), new ShareTile(64, 0, 64, 32, ShareTile.Png, [])]);
        // The first sealed message carries sequence 1. The header stays readable, so the relay can
        // route and rewrite it.
        var message = owner.Seal(ShareMessageType.Frame, 3, frame.Serialize());
        var header = ShareHeader.Read(message);
        Assert.Equal((ShareMessageType.Frame, (ushort)3, 1UL), (header.Type, header.Peer, header.Seq));

        // The relay rewrites the peer field; that must not break the seal.
        ShareHeader.SetPeer(message, 0);
        // Open takes the header and the sealed bytes after ShareHeader.Size separately.
        var parsed = ShareFrame.Parse(viewer.Open(ShareHeader.Read(message), message.AsSpan(ShareHeader.Size)));
        Assert.Equal((7u, 1234L, 1920, 1080, true, 2), (parsed.Number, parsed.CapturedMs, parsed.Width, parsed.Height, parsed.Key, parsed.Tiles.Count));
        // Tile data and geometry survive the round trip, including a PNG tile with no data.
        Assert.Equal(new byte[] { 1, 2, 3 }, parsed.Tiles[0].Data);
        Assert.Equal((64, 0, 64, 32, ShareTile.Png), (parsed.Tiles[1].X, parsed.Tiles[1].Y, parsed.Tiles[1].Width, parsed.Tiles[1].Height, parsed.Tiles[1].Codec));

        // Replay, a plain message, tampering, and the owner's own direction key are all refused.
        Assert.ThrowsAny<CryptographicException>(() => viewer.Open(ShareHeader.Read(message), message.AsSpan(ShareHeader.Size)));
        // A plain message has no seal, so the cipher refuses it like tampered input.
        var plain = ShareMessage.Plain(ShareMessageType.Chat, 3, ShareMessage.Text("hi"));
        Assert.ThrowsAny<CryptographicException>(() => viewer.Open(ShareHeader.Read(plain), plain.AsSpan(ShareHeader.Size)));
        var next = owner.Seal(ShareMessageType.Cursor, 3, SharePayload.Cursor(10, -5, true));
        // Flipping one bit in the last byte must break authentication.
        next[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => viewer.Open(ShareHeader.Read(next), next.AsSpan(ShareHeader.Size)));
        var input = viewer.Seal(ShareMessageType.Mouse, 3, SharePayload.Mouse(1, 10, 20, 1, 40000));
        Assert.ThrowsAny<CryptographicException>(() => viewer.Open(ShareHeader.Read(input), input.AsSpan(ShareHeader.Size)));
        // The owner opens the viewer's mouse message. The wheel value 40000 comes back as 32767,
        // the largest signed 16-bit value.
        Assert.Equal(((byte)1, 10, 20, (byte)1, 32767), SharePayload.ReadMouse(owner.Open(ShareHeader.Read(input), input.AsSpan(ShareHeader.Size))));
    }

    [Fact]
    public async Task ConnectionDeliversRelayedMessagesAndReportsTheRelaysClose()
    {
        // The share relay's side: a loopback WebSocket endpoint.
        var port = NetworkRelayTests.FreePort();
        // A listener on /api/ under a free loopback port stands in for the relay server.
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://localhost:{port}/api/");
        relay.Start();
        // The accept loop starts before the client connects, so the WebSocket upgrade is taken as
        // soon as it arrives.
        var accepted = Task.Run(async () => (await (await relay.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);

        var (store, fake) = ChannelTests.SignedIn($"http://localhost:{port}");
        // owner: false prepares a viewer URL. The MAC check below binds that URL to this code and
        // role.
        var uri = store.PrepareShare("ABCDEFGHJKMN", owner: false);
        var connection = await ShareConnection.ConnectAsync(uri, CancellationToken.None);
        var socket = await accepted.WaitAsync(TimeSpan.FromSeconds(10));
        // The relay admits the viewer only with a MAC bound to this code and role.
        fake.VerifyChannelUrl(uri, (key, sid, _, ts, n) => RelayChannel.Mac(key, sid, "share:ABCDEFGHJKMN:viewer", ts, n), "code");
        // Recomputing the MAC with the owner role fails, so a viewer URL cannot pass as the
        // owner's.
        Assert.Throws<CryptographicException>(() => fake.VerifyChannelUrl(uri, (key, sid, _, ts, n) => RelayChannel.Mac(key, sid, "share:ABCDEFGHJKMN:owner", ts, n), "code"));
        var received = new TaskCompletionSource<(ShareHeader, byte[])>();
        var closed = new TaskCompletionSource<string?>();
        // Handlers are attached before Start. TrySetResult keeps only the first delivery of each.
        connection.Received += (header, body) => received.TrySetResult((header, body));
        connection.Closed += reason => closed.TrySetResult(reason);
        connection.Start();

        await connection.SendAsync(ShareMessage.Plain(ShareMessageType.Hello, 0, [1, 2]));
        var buffer = new byte[64];
        // The plain hello reaches the relay as the header plus its two payload bytes.
        Assert.Equal(ShareHeader.Size + 2, (await socket.ReceiveAsync(buffer, CancellationToken.None)).Count);

        await socket.SendAsync(ShareMessage.Plain(ShareMessageType.Joined, 7, ShareMessage.Text("ewa")), WebSocketMessageType.Binary, true, CancellationToken.None);
        var (joined, body) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Received hands over the header and the payload after it as separate values.
        Assert.Equal((ShareMessageType.Joined, (ushort)7, "ewa"), (joined.Type, joined.Peer, System.Text.Encoding.UTF8.GetString(body)));

        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "owner left", CancellationToken.None);
        // The close reason the relay sends is passed through to Closed.
        Assert.Equal("owner left", await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // BytesSent counts only the hello, the header plus two bytes.
        Assert.Equal(ShareHeader.Size + 2, connection.BytesSent);
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task ConnectionKeepsWhatTheRelaySendsBeforeTheCallerSubscribed()
    {
        var port = NetworkRelayTests.FreePort();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://localhost:{port}/api/");
        relay.Start();
        var accepted = Task.Run(async () => (await (await relay.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
        var (store, _) = ChannelTests.SignedIn($"http://localhost:{port}");
        var connection = await ShareConnection.ConnectAsync(store.PrepareShare("ABCDEFGHJKMN", owner: false), CancellationToken.None);

        // The relay speaks and closes at once, well before the caller subscribes.
        var socket = await accepted.WaitAsync(TimeSpan.FromSeconds(10));
        await socket.SendAsync(ShareMessage.Plain(ShareMessageType.Joined, 7, ShareMessage.Text("ewa")), WebSocketMessageType.Binary, true, CancellationToken.None);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "owner left", CancellationToken.None);
        // The delay lets both the message and the close reach the client before any handler
        // exists.
        await Task.Delay(500);

        var received = new List<ShareMessageType>();
        var closed = new TaskCompletionSource<string?>();
        connection.Received += (header, _) => received.Add(header.Type);
        connection.Closed += reason => closed.TrySetResult(reason);
        connection.Start();
        Assert.Equal("owner left", await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The message that arrived before anyone subscribed is still delivered after Start, ahead
        // of the close.
        Assert.Equal([ShareMessageType.Joined], received);
        await connection.DisposeAsync();
    }

    [Fact]
    public void HelloFromAnotherShareOrInTheOtherRoleIsRefused()
    {
        using var owner = new ShareHandshake(DataKey, "ABCDEFGHJKMN");
        using var otherShare = new ShareHandshake(DataKey, "ZZZZZZZZZZZZ");
        using var viewer = new ShareHandshake(DataKey, "ABCDEFGHJKMN");

        // A hello built under another share code fails verification, even though the data key is
        // the same.
        Assert.ThrowsAny<CryptographicException>(() => owner.VerifyHello(otherShare.ViewerHello(3), 3, ShareHandshake.RoleViewer));
        // A viewer hello can't pass as the owner's.
        Assert.ThrowsAny<CryptographicException>(() => viewer.VerifyHello(owner.ViewerHello(3), 3, ShareHandshake.RoleOwner));
    }

    [Fact]
    public void FrameParseRejectsMalformedPayloads()
    {
        // The tile at 90,90 with size 10 ends exactly on the edge of the 100 by 100 frame, so it
        // is accepted.
        var good = new ShareFrame(1, 0, 100, 100, false, [new ShareTile(90, 90, 10, 10, ShareTile.Jpeg, [9])]).Serialize();
        Assert.Single(ShareFrame.Parse(good).Tiles);

        // Cutting the buffer to 18 bytes, adding a trailing byte or dropping the last one are all
        // refused, so the length has to fit exactly.
        Assert.Throws<InvalidDataException>(() => ShareFrame.Parse(good[..18]));
        Assert.Throws<InvalidDataException>(() => ShareFrame.Parse([.. good, 0]));
        Assert.Throws<InvalidDataException>(() => ShareFrame.Parse(good[..^1]));
        // Moving the tile one pixel right makes it end at 101, past the frame width.
        var outside = new ShareFrame(1, 0, 100, 100, false, [new ShareTile(91, 90, 10, 10, ShareTile.Jpeg, [9])]).Serialize();
        Assert.Throws<InvalidDataException>(() => ShareFrame.Parse(outside));
        var badKeyFlag = (byte[])good.Clone();
        // Byte 16 is set to 2, which is neither a false nor a true key flag.
        badKeyFlag[16] = 2;
        Assert.Throws<InvalidDataException>(() => ShareFrame.Parse(badKeyFlag));
        // Eleven bytes are too few for a header.
        Assert.Throws<InvalidDataException>(() => ShareHeader.Read(new byte[11]));
    }

    [Fact]
    public void ShareCodesNormalizeAndRolesAreSeparated()
    {
        var code = ShareRules.NewCode();
        // A formatted code, lowercased, normalizes back to the raw code, so dashes and case don't
        // matter.
        Assert.Equal(code, ShareRules.Normalize(ShareRules.Format(code).ToLowerInvariant()));
        // A code containing 0 is refused, and so is one a character short.
        Assert.Null(ShareRules.Normalize("ABCD-EFGH-JKM0"));
        Assert.Null(ShareRules.Normalize("ABCD-EFGH-JKM"));
        // A viewer may not send frames, and an owner may not send mouse input.
        Assert.False(ShareRules.ViewerMay(ShareMessageType.Frame));
        Assert.False(ShareRules.OwnerMay(ShareMessageType.Mouse));
    }
}
