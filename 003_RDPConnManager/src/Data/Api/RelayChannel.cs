using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Data.Api;

/// <summary>
/// The TCP-over-manager channel: two TCP clients swap cleartext through the manager instead of receiving a
/// tunnel address. The manager forwards blindly; the leg is sealed with AEAD under the session key.
/// </summary>
public static class RelayChannel
{
    /// <summary>
    /// Plaintext read per frame; the receive buffer allows 1 KiB extra beyond one sealed chunk.
    /// </summary>
    private const int Chunk = 16 * 1024;
    private const int TagSize = 16;

    public static string Mac(byte[] sessionKey, string sid, string leaseId, long timestamp, string nonce) =>
        B64Url(HMACSHA256.HashData(sessionKey,
            Encoding.UTF8.GetBytes("RCM-RELAY|" + sid + "|" + leaseId + "|" + timestamp + "|" + nonce)));

    /// <summary>Two direction keys rather than one key with split nonce space: both TCP clients send counter 0,
    /// reusing a GCM nonce under one key leaks the XOR of their plaintexts.</summary>
    public static (byte[] Upload, byte[] Download) Keys(byte[] sessionKey, string leaseId, string nonce)
    {
        var seed = HMACSHA256.HashData(sessionKey, Encoding.UTF8.GetBytes("RCM-RELAY-KEY|" + leaseId + "|" + nonce));
        return (HMACSHA256.HashData(seed, "up"u8), HMACSHA256.HashData(seed, "down"u8));
    }

    /// <summary>
    /// 18 random bytes encode to exactly 24 base64 characters, so no padding is trimmed.
    /// </summary>
    public static string NewNonce() => B64Url(RandomNumberGenerator.GetBytes(18));

    /// <summary>Unpadded URL-safe base64 - every value the handshake carries is printed and aligned by hand.</summary>
    public static string B64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static byte[] Nonce(long counter)
    {
        var nonce = new byte[12];
        // First four bytes stay zero; counter occupies the last eight.
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    /// <summary>Blocks until either side ends; the caller cancels to release the other.</summary>
    public static async Task PumpAsync(WebSocket socket, Stream stream, byte[] sendKey, byte[] receiveKey, CancellationToken cancel)
    {
        // Linked token lets either pump stop the other without cancelling the caller's token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        var outgoing = Task.Run(async () =>
        {
            using var gcm = new AesGcm(sendKey, TagSize);
            var buffer = new byte[Chunk];
            long counter = 0;
            int read;
            // A read of 0 means the TCP side reached end of stream, ending the outgoing pump.
            while ((read = await stream.ReadAsync(buffer, stop.Token)) > 0)
            {
                var frame = new byte[read + TagSize];
                gcm.Encrypt(Nonce(counter++), buffer.AsSpan(0, read), frame.AsSpan(0, read), frame.AsSpan(read, TagSize));
                await socket.SendAsync(frame, WebSocketMessageType.Binary, true, stop.Token);
            }
        }, stop.Token);

        var incoming = Task.Run(async () =>
        {
            using var gcm = new AesGcm(receiveKey, TagSize);
            // Headroom over Chunk + TagSize accepts a peer with a slightly larger chunk; anything
            // bigger is rejected below.
            var buffer = new byte[Chunk + 1024 + TagSize];
            long counter = 0;
            while (true)
            {
                var length = 0;
                WebSocketReceiveResult r;
                do
                {
                    if (length == buffer.Length) throw new InvalidDataException(L.T("core.api.relayFrameTooLarge"));
                    r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), stop.Token);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    length += r.Count;
                } while (!r.EndOfMessage);
                // Guards the slice below; without it length - TagSize goes negative.
                if (length < TagSize) throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
                var plain = new byte[length - TagSize];
                // A failed tag throws CryptographicException, ending the pump instead of writing
                // forged data.
                gcm.Decrypt(Nonce(counter++), buffer.AsSpan(0, length - TagSize), buffer.AsSpan(length - TagSize, TagSize), plain);
                await stream.WriteAsync(plain, stop.Token);
            }
        }, stop.Token);

        try
        {
            // Returns on the first pump to finish, whether by end of stream, close, or exception.
            await Task.WhenAny(outgoing, incoming);
        }
        finally
        {
            // Cancel first so the remaining pump unblocks before the socket is closed and the
            // stream disposed.
            await stop.CancelAsync();

            // Best effort: the peer may have already dropped the socket, and a stalled close must not hang here.
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception e) when (e is WebSocketException or TimeoutException or OperationCanceledException or ObjectDisposedException) { }

            await stream.DisposeAsync();
            // Awaits both pumps but swallows their faults and cancellations, so cleanup never
            // rethrows.
            await Task.WhenAll(outgoing, incoming).ContinueWith(_ => { });
        }
    }
}
