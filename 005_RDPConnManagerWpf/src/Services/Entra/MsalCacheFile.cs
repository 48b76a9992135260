/*
 * Keeps an MSAL token cache in a file encrypted with DPAPI for the current Windows user plus a
 * fixed entropy. Bind hooks the cache so every access first loads the file and, when MSAL reports
 * a change, writes the whole cache back. One static lock serializes these reads and writes across
 * all bound caches.
 */
using Microsoft.Identity.Client;
using System.IO;
using System.Security.Cryptography;

namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>
/// Pamięć tokenów MSAL odczytywana i zapisywana w pliku, szyfrowanym DPAPI dla bieżącego użytkownika.
/// </summary>
internal static class MsalCacheFile
{
    private static readonly object Lock = new();
    /// <summary>
    /// The same entropy must be used to protect and unprotect, or existing files become unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "RDPConnManager.MSAL"u8.ToArray();

    public static void Bind(ITokenCache cache, string path)
    {
        cache.SetBeforeAccess(args =>
        {
            lock (Lock)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // An unreadable, foreign-user or corrupt file is silently skipped, leaving
                        // the cache empty so a new sign-in is needed.
                        args.TokenCache.DeserializeMsalV3(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
                    }
                }
                catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or MsalClientException)
                {
                }
            }
        });

        cache.SetAfterAccess(args =>
        {
            // Unchanged caches are not rewritten.
            if (!args.HasStateChanged)
            {
                return;
            }

            lock (Lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // The directory is created first; the file is overwritten in full each time.
                    File.WriteAllBytes(path, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), Entropy, DataProtectionScope.CurrentUser));
                }
                catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Write("Entra (pamięć MSAL)", ex);
                }
            }
        });
    }
}
