using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RDPConnManager.Link.Stations;

/// <summary>
/// AES-GCM sealing of one direction of a station session. The nonce is the message counter, so
/// messages must be opened in the order they were sealed; a dropped, reordered or forged message
/// fails the tag check.
/// </summary>
public sealed class StationCipher(byte[] key) : IDisposable
{
    private const int TagSize = 16;
    private readonly AesGcm _gcm = new(key, TagSize);
    private long _counter;

    public byte[] Seal(ReadOnlySpan<byte> plain)
    {
        var sealedMessage = new byte[plain.Length + TagSize];
        lock (_gcm)
            _gcm.Encrypt(Nonce(_counter++), plain, sealedMessage.AsSpan(0, plain.Length), sealedMessage.AsSpan(plain.Length));
        return sealedMessage;
    }

    /// <exception cref="CryptographicException">The message is damaged, forged or out of order.</exception>
    public byte[] Open(ReadOnlySpan<byte> message)
    {
        if (message.Length < TagSize) throw new CryptographicException(L.T("core.api.relayFrameDamaged"));
        var plain = new byte[message.Length - TagSize];
        lock (_gcm)
            _gcm.Decrypt(Nonce(_counter++), message[..plain.Length], message[plain.Length..], plain);
        return plain;
    }

    private static byte[] Nonce(long counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    public void Dispose() => _gcm.Dispose();
}
