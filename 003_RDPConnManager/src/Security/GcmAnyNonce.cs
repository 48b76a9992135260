/*
 * Decrypts AES-GCM by hand, building everything from single-block AES-ECB calls. H is AES of the
 * zero block, and J0 comes from the nonce. The expected tag is AES(J0) XOR GHASH over the
 * associated data and the ciphertext, and it is checked before any plaintext is made. Counter mode
 * then runs from J0 + 1. GHash, Multiply, WriteBits and Increment32 supply the field math and the
 * counter steps.
 */
using RDPConnManager.Localization;
using System.Security.Cryptography;

namespace RDPConnManager.Security;

/// <summary>
/// Odszyfrowanie AES-GCM z nonce dowolnej długości (NIST SP 800-38D) — <see cref="AesGcm"/> przyjmuje tylko 12 bajtów.
/// Przy 12 bajtach licznik początkowy to nonce z sufiksem 0x00000001, przy innej długości — GHASH z nonce.
/// </summary>
public static class GcmAnyNonce
{
    public static byte[] Decrypt(byte[] key, byte[] nonce, byte[] cipherText, byte[] tag, byte[] associatedData)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var hashKey = EncryptBlock(aes, new byte[16]);

        byte[] initialCounter;
        if (nonce.Length == 12)
        {
            initialCounter = new byte[16];
            nonce.CopyTo(initialCounter, 0);
            initialCounter[15] = 1;
        }
        else
        {
            // GHash is given an empty associated part, so its length block carries zero, then the
            // bit length of the nonce.
            initialCounter = GHash(hashKey, Array.Empty<byte>(), nonce);
        }

        // The tag uses J0 itself, which is why the keystream later starts one step past it.
        var expectedTag = EncryptBlock(aes, initialCounter);
        var hash = GHash(hashKey, associatedData, cipherText);
        for (var i = 0; i < 16; i++) expectedTag[i] ^= hash[i];

        // A tag may be cut to 12..16 bytes (SP 800-38D); its bytes are compared with the start of
        // the computed tag, and a shorter tag never matches.
        if (tag.Length < 12 || !CryptographicOperations.FixedTimeEquals(expectedTag.AsSpan(0, tag.Length), tag))
            throw new CryptographicException(L.T("core.crypto.badTag"));

        // Nothing is decrypted until the tag check above has passed.
        var plain = new byte[cipherText.Length];
        var counter = (byte[])initialCounter.Clone();
        for (var offset = 0; offset < cipherText.Length; offset += 16)
        {
            // Incrementing before the first block makes the first keystream block AES(J0 + 1).
            Increment32(counter);
            var keyStream = EncryptBlock(aes, counter);
            // A last short block uses only the leading bytes of its keystream block.
            var count = Math.Min(16, cipherText.Length - offset);
            for (var i = 0; i < count; i++)
                plain[offset + i] = (byte)(cipherText[offset + i] ^ keyStream[i]);
        }
        return plain;
    }

    private static byte[] EncryptBlock(Aes aes, byte[] block) => aes.EncryptEcb(block, PaddingMode.None);

    /// <summary>Zwiększa ostatnie 32 bity licznika (big-endian).</summary>
    private static void Increment32(byte[] counter)
    {
        for (var i = 15; i >= 12; i--)
        {
            // The carry moves left but stops at byte 12. So 00 00 00 FF becomes 00 00 01 00, and
            // FF FF FF FF wraps to zero without touching the nonce bytes.
            if (++counter[i] != 0) break;
        }
    }

    private static byte[] GHash(byte[] hashKey, byte[] associatedData, byte[] cipherText)
    {
        var state = new byte[16];

        void Absorb(byte[] data)
        {
            for (var offset = 0; offset < data.Length; offset += 16)
            {
                var count = Math.Min(16, data.Length - offset);
                // For a short final block only count bytes are XORed, which is the same as
                // zero-padding it to 16.
                for (var i = 0; i < count; i++) state[i] ^= data[offset + i];
                state = Multiply(state, hashKey);
            }
        }

        Absorb(associatedData);
        Absorb(cipherText);

        var lengths = new byte[16];
        // The length block holds two 64-bit big-endian bit counts. For example, 20 bytes of
        // associated data is written as 160.
        WriteBits(lengths, 0, (ulong)associatedData.Length * 8);
        WriteBits(lengths, 8, (ulong)cipherText.Length * 8);
        for (var i = 0; i < 16; i++) state[i] ^= lengths[i];
        return Multiply(state, hashKey);
    }

    private static void WriteBits(byte[] target, int offset, ulong value)
    {
        for (var i = 7; i >= 0; i--)
        {
            target[offset + i] = (byte)value;
            value >>= 8;
        }
    }

    /// <summary>Mnożenie w GF(2^128) według specyfikacji GCM.</summary>
    private static byte[] Multiply(byte[] x, byte[] y)
    {
        var result = new byte[16];
        var v = (byte[])y.Clone();
        for (var bit = 0; bit < 128; bit++)
        {
            // Bits of x are read with the most significant bit first in each byte, which is GCM's
            // bit order; % binds tighter than >>, so the mask is 0x80 >> (bit % 8).
            if ((x[bit / 8] & 0x80 >> bit % 8) != 0)
            {
                for (var i = 0; i < 16; i++) result[i] ^= v[i];
            }

            var lowBit = (v[15] & 1) != 0;
            for (var i = 15; i > 0; i--) v[i] = (byte)(v[i] >> 1 | v[i - 1] << 7);
            v[0] >>= 1;
            // V is shifted right by one bit. When the bit shifted out was 1, it is reduced by R,
            // whose first byte is 0xE1.
            if (lowBit) v[0] ^= 0xE1;
        }
        return result;
    }
}
