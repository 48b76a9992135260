/*
 * Holds one 32-byte data key and encrypts strings with AES-GCM as "v1:" plus base64 of nonce, tag
 * and ciphertext. The data key itself is kept in a KeyEnvelope: a key derived by PBKDF2-SHA256
 * from the password and salt encrypts the base64 text of the data key in that same v1 format.
 * CreateNew makes a key and its envelope, TryUnlock and VerifyKek open an envelope, and Wrap makes
 * a new envelope for a password change. ExportKey and FromKey move the raw key out and in as
 * copies.
 */
using RDPConnManager.Localization;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Security;

/// <summary>
/// Koperta klucza: wyprowadzony hasłem klucz opakowania w niej opakowuje jedyny klucz danych —
/// zmiana hasła przepakowuje klucz i nie rusza wszystkich zaszyfrowanych haseł.
/// </summary>
public sealed record KeyEnvelope(string Salt, int Iterations, string WrappedKey);

public sealed class CryptoService
{
    public const int DefaultIterations = 210_000;
    private const string Prefix = "v1:";

    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] _key;

    private CryptoService(byte[] key) => _key = key;

    /// <summary>Nowa baza: losowy klucz danych owinięty hasłem.</summary>
    public static CryptoService CreateNew(string password, out KeyEnvelope envelope)
    {
        // 32 random bytes form an AES-256 key, and the envelope is built at once so the caller can
        // store it next to the data.
        var service = new CryptoService(RandomNumberGenerator.GetBytes(32));
        envelope = service.Wrap(password);
        return service;
    }

    /// <summary>Do otwarcia bazy — null, gdy hasło nie pasuje.</summary>
    public static CryptoService? TryUnlock(string password, KeyEnvelope envelope)
    {
        try
        {
            var kek = DeriveKey(password, Convert.FromBase64String(envelope.Salt), envelope.Iterations);
            // The derived key acts as a temporary service, so the wrapped key goes through the
            // normal v1 Decrypt. A wrong password fails the GCM tag check and throws
            // CryptographicException, which the catch below turns into null.
            var key = Convert.FromBase64String(new CryptoService(kek).Decrypt(envelope.WrappedKey));
            // A value that decrypts but is not exactly 32 bytes is not taken as a key.
            return key.Length == 32 ? new CryptoService(key) : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    /// <summary>Surowy klucz danych — żeby zapisać go do pliku już rozpakowany.</summary>
    public byte[] ExportKey() => (byte[])_key.Clone();

    /// <summary>Wraca do bazy rozpakowany wcześniej klucz danych.</summary>
    public static CryptoService FromKey(byte[] key)
    {
        if (key.Length != 32) throw new CryptographicException(L.T("core.crypto.badKey"));
        return new CryptoService((byte[])key.Clone());
    }

    /// <summary>Klucz opakowania wyprowadzony hasłem z koperty, do zapamiętania zamiast hasła.</summary>
    public static byte[] DeriveKek(string password, KeyEnvelope envelope)
        => DeriveKey(password, Convert.FromBase64String(envelope.Salt), envelope.Iterations);

    /// <summary>Czy zapamiętany klucz opakowania otwiera daną kopertę.</summary>
    public static bool VerifyKek(byte[] kek, KeyEnvelope envelope)
    {
        try
        {
            var key = Convert.FromBase64String(new CryptoService(kek).Decrypt(envelope.WrappedKey));
            // ZeroMemory clears the bytes but leaves the array length, so the length check on the
            // next line still works.
            CryptographicOperations.ZeroMemory(key);
            return key.Length == 32;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return false; }
    }

    /// <summary>Nowa koperta z tym samym kluczem danych — zmiana hasła.</summary>
    public KeyEnvelope Wrap(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // Every new envelope gets a fresh 16-byte salt and DefaultIterations, whatever iteration
        // count the old envelope had.
        var kek = DeriveKey(password, salt, DefaultIterations);
        return new KeyEnvelope(Convert.ToBase64String(salt), DefaultIterations, new CryptoService(kek).Encrypt(Convert.ToBase64String(_key)));
    }

    /// <summary>Szyfruje; wynik: v1:base64(nonce[12] | tag[16] | c[n]).</summary>
    public string Encrypt(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        // For a 5-byte plaintext the blob is 12 + 5 + 16 = 33 bytes: nonce at 0–11, tag at 12–27,
        // ciphertext from 28.
        var blob = new byte[NonceSize + plain.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        // The arguments are nonce, plaintext, the ciphertext area after the tag, then the tag
        // area.
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return Prefix + Convert.ToBase64String(blob);
    }

    public string Decrypt(string cipherText)
    {
        if (!cipherText.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException(L.T("core.crypto.unknownFormat"));

        byte[] blob;
        try { blob = Convert.FromBase64String(cipherText[Prefix.Length..]); }
        catch (FormatException ex) { throw new CryptographicException(L.T("core.crypto.damaged"), ex); }

        // 28 bytes is the minimum; exactly 28 is an empty plaintext and decrypts to "".
        if (blob.Length < NonceSize + TagSize) throw new CryptographicException(L.T("core.crypto.damaged"));

        var plain = new byte[blob.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        // If the tag does not match, AesGcm throws CryptographicException, so a wrong key or
        // changed text never yields a result.
        aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Null or empty maps to null in both directions, so empty values are never stored as
    /// ciphertext.
    /// </summary>
    public string? EncryptOrNull(string plainText) => string.IsNullOrEmpty(plainText) ? null : Encrypt(plainText);
    public string? DecryptOrNull(string cipherText) => string.IsNullOrEmpty(cipherText) ? null : Decrypt(cipherText);

    private static byte[] DeriveKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
}
