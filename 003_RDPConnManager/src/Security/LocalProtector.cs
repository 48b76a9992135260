using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Security;

/// <summary>
/// Ochrona DPAPI (CurrentUser) — używana do zapamiętanego hasła w profilu lokalnym i do haseł zapisywanych w plikach .rdp.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LocalProtector
{
    /// <summary>
    /// This constant entropy is also the prefix of the "remember me" entropy, so both schemes share
    /// the same first bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RDPConnManager.local");

    public static string Protect(string plainText)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser));

    public static string? TryUnprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    /// <summary>
    /// Ochrona hasła z opcji „zapamiętaj mnie”: DPAPI CurrentUser z entropią uzupełnioną losową częścią z pliku klucza —
    /// bez tego pliku zapamiętanego hasła nie da się odszyfrować.
    /// </summary>
    public static string ProtectRemembered(string plainText)
        => RememberedPrefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), RememberedEntropy(true), DataProtectionScope.CurrentUser));

    public static string? TryUnprotectRemembered(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return null;

        // Starsze wpisy są zwykłym DPAPI — rozpoznanie po prefiksie.
        if (!protectedText.StartsWith(RememberedPrefix, StringComparison.Ordinal)) return TryUnprotect(protectedText);

        var entropy = RememberedEntropy(false);
        if (entropy == null) return null;

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText[RememberedPrefix.Length..]), entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    private const string RememberedPrefix = "v2:";

    private static byte[]? _installEntropy;

    /// <summary>Plik z losową częścią klucza opcji „zapamiętaj mnie”.</summary>
    public static string RememberKeyPath { get; set; } = Path.Combine(Data.AppConfig.ConfigDirectory, "remember.key");

    /// <summary>
    /// Entropia opcji „zapamiętaj mnie”: stała część z kodu i 32 losowe bajty z pliku klucza, tworzonego przy pierwszym zapisie.
    /// Bez pliku i bez <paramref name="create"/> — null.
    /// </summary>
    private static byte[]? RememberedEntropy(bool create)
    {
        byte[] Combine(byte[] secret)
        {
            var all = new byte[Entropy.Length + secret.Length];
            Entropy.CopyTo(all, 0);
            secret.CopyTo(all, Entropy.Length);
            return all;
        }

        var cached = _installEntropy;
        // The cache is trusted only while the key file still exists; if the file is deleted, the
        // next read returns null instead of the cached entropy.
        if (cached != null && File.Exists(RememberKeyPath)) return cached;

        try
        {
            byte[]? secret = null;
            if (File.Exists(RememberKeyPath))
            {
                var stored = File.ReadAllBytes(RememberKeyPath);
                // A file of any other length is treated as missing, and when create is set it gets
                // overwritten with a new secret.
                if (stored is { Length: 32 }) secret = stored;
            }

            if (secret == null)
            {
                if (!create) return null;
                Directory.CreateDirectory(Path.GetDirectoryName(RememberKeyPath)!);
                secret = RandomNumberGenerator.GetBytes(32);
                // FileMode.Create truncates the file, so any value protected with the earlier
                // secret can no longer be read.
                using var stream = new FileStream(RememberKeyPath, FileMode.Create, FileAccess.Write, FileShare.None);
                stream.Write(secret);
            }

            return _installEntropy = Combine(secret);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (!create) return null;
            // Bez dostępu do pliku klucza zostaje sama stała entropia.
            return Entropy;
        }
    }

    /// <summary>Hasło zaszyfrowane DPAPI (UTF-16, bez entropii) jako tekst szesnastkowy do pliku .rdp.</summary>
    public static string ProtectForRdpFile(string password)
        => Convert.ToHexString(ProtectedData.Protect(Encoding.Unicode.GetBytes(password), null, DataProtectionScope.CurrentUser));
}
