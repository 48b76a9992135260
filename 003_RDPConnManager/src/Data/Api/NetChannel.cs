using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Data.Api;

/// <summary>
/// The TCP-over-manager channel: the operator's TCP client and a connector's local target, which may sit
/// behind different NATs, swap length-prefixed batches through the manager instead of receiving a tunnel
/// address. The manager forwards blindly; the leg is sealed with AEAD under the session key.
/// </summary>
public static class NetChannel
{
    /// <summary>
    /// AES-GCM tag length; every frame is its plaintext plus these 16 bytes.
    /// </summary>
    public const int TagSize = 16;

    /// <summary>A batch in a frame never exceeds this far above its plaintext.</summary>
    public const int MaxBatch = 64 * 1024;
    /// <summary>
    /// Receive buffers sized to MaxFrame hold the largest sealed batch; a message filling the
    /// buffer is rejected as too large.
    /// </summary>
    public const int MaxFrame = MaxBatch + TagSize;

    /// <summary>
    /// The timestamp and random nonce make each attach query distinct under the same session key.
    /// </summary>
    public static string Mac(byte[] sessionKey, string sid, string attachmentId, long timestamp, string nonce) =>
        RelayChannel.B64Url(HMACSHA256.HashData(sessionKey,
            Encoding.UTF8.GetBytes("RCM-NET|" + sid + "|" + attachmentId + "|" + timestamp + "|" + nonce)));

    /// <summary>Two direction keys rather than one key with split nonce space: every link is a different
    /// channel, so neither direction's nonce counter can ever reach the other's.</summary>
    public static (byte[] Upload, byte[] Download) Keys(byte[] sessionKey, string attachmentId, string nonce)
    {
        var seed = HMACSHA256.HashData(sessionKey, Encoding.UTF8.GetBytes("RCM-NET-KEY|" + attachmentId + "|" + nonce));
        // Distinct labels under one seed give independent upload and download keys, so both
        // counters may start at 0.
        return (HMACSHA256.HashData(seed, "up"u8), HMACSHA256.HashData(seed, "down"u8));
    }

    private static void Nonce(Span<byte> nonce, long counter)
    {
        nonce.Clear();                                    // first four bytes are constant, as on RelayChannel
        // Bytes 4..11 carry the counter big-endian, giving a 12-byte GCM nonce that never repeats
        // until the counter wraps.
        BinaryPrimitives.WriteInt64BigEndian(nonce[4..], counter);
    }

    public static Task SendAsync(WebSocket socket, Sealer sealer, ReadOnlySpan<byte> batch, CancellationToken cancel) =>
        socket.SendAsync(sealer.Seal(batch), WebSocketMessageType.Binary, true, cancel);

    /// <summary>Opens one batch; -1 means the peer closed the socket.</summary>
    public static async Task<int> ReceiveAsync(WebSocket socket, Opener opener, byte[] frame, byte[] plain, CancellationToken cancel)
    {
        var length = 0;
        WebSocketReceiveResult r;
        do
        {
            // Reached only when the buffer filled without EndOfMessage, so an oversized message
            // ends the tunnel instead of being truncated.
            if (length == frame.Length) throw new InvalidDataException(L.T("core.api.relayFrameTooLarge"));
            r = await socket.ReceiveAsync(new ArraySegment<byte>(frame, length, frame.Length - length), cancel);
            // Partial data already read is dropped on close.
            if (r.MessageType == WebSocketMessageType.Close) return -1;
            length += r.Count;
        } while (!r.EndOfMessage);
        // The opener's counter advances per frame, so frames must be opened in the order sent; a
        // lost or reordered frame fails authentication.
        return opener.Open(frame.AsSpan(0, length), plain);
    }

    public static string Query(byte[] sessionKey, string sid, string attachmentId, out string nonce)
    {
        nonce = RelayChannel.NewNonce();
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Every field after mac is covered by it; the server must recompute with the same
        // timestamp and nonce.
        return $"sid={Uri.EscapeDataString(sid)}&att={Uri.EscapeDataString(attachmentId)}&ts={timestamp}&n={nonce}&mac="
               + Mac(sessionKey, sid, attachmentId, timestamp, nonce);
    }

    /// <summary>Seals batches with increasing nonces. One instance must never seal from two tasks.</summary>
    public sealed class Sealer(byte[] key) : IDisposable
    {
        private readonly AesGcm _gcm = new(key, TagSize);
        private long _counter;

        public byte[] Seal(ReadOnlySpan<byte> plain)
        {
            Span<byte> nonce = stackalloc byte[12];
            // Post-increment: the first frame uses counter 0, matching the opener's first expected
            // value.
            Nonce(nonce, _counter++);
            var frame = new byte[plain.Length + TagSize];
            _gcm.Encrypt(nonce, plain, frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length, TagSize));
            return frame;
        }

        public void Dispose() => _gcm.Dispose();
    }

    /// <summary>Opens frames and throws when one fails to authenticate, which ends the tunnel rather than desyncing it.</summary>
    public sealed class Opener(byte[] key) : IDisposable
    {
        private readonly AesGcm _gcm = new(key, TagSize);
        private long _counter;

        /// <summary>Returns the plaintext length written at the start of <paramref name="plain"/>.</summary>
        public int Open(ReadOnlySpan<byte> frame, Span<byte> plain)
        {
            // Shorter than a tag cannot be a frame; throwing here keeps body from going negative.
            if (frame.Length < TagSize) throw new CryptographicException("frame");
            Span<byte> nonce = stackalloc byte[12];
            Nonce(nonce, _counter++);
            var body = frame.Length - TagSize;
            // plain must hold at least frame length minus 16 bytes, or slicing throws.
            _gcm.Decrypt(nonce, frame[..body], frame[body..], plain[..body]);
            return body;
        }

        public void Dispose() => _gcm.Dispose();
    }
}
