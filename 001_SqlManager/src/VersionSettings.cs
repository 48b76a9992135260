using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SqlManager;

/// <summary>
/// Ustawienia historii wersji obiektów.
/// </summary>
public sealed class VersionSettings
{
    // Stary domyślny katalog (przed zmianą na %LocalAppData%). Jeśli istnieje
    // i zawiera podfoldery, używamy go dalej, żeby użytkownik nie stracił
    // istniejącej historii. W przeciwnym razie używamy LocalAppData.
    public static string LegacyFolder =>
        Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
            "SQLens", "Wersje obiektów");

    /// <summary>
    /// This is recomputed, with disk access, on every read, so the result can change between calls.
    /// </summary>
    public static string DefaultFolder
    {
        get
        {
            // Any exception from the existence check or the enumeration, such as denied access, is
            // swallowed, and the LocalAppData path is returned.
            try
            {
                // The legacy folder wins only if it holds at least one subfolder. If it is empty
                // or holds only files, the LocalAppData path is used instead.
                if (Directory.Exists(LegacyFolder) &&
                    Directory.EnumerateDirectories(LegacyFolder).Any())
                {
                    return LegacyFolder;
                }
            }
            catch
            {
                // Odczyt FS upadł — fallback na LocalAppData.
            }

            return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "SqlManager", "Wersje obiektów");
        }
    }

    /// <summary>
    /// The default is picked once, when the object is built. A value set later replaces it.
    /// </summary>
    public string Folder { get; set; } = DefaultFolder;
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Czy historia wersji ma korzystać z repozytorium Git.
    /// </summary>
    public bool UseGit { get; set; } = false;

    /// <summary>
    /// Personal Access Token GitHub. Null gdy użytkownik nie jest zalogowany na GitHub.
    /// </summary>
    public string? GitHubToken { get; set; }

    /// <summary>Nazwa użytkownika GitHub.</summary>
    public string? GitHubLogin { get; set; }

    /// <summary>
    /// Mapowanie klucza na powiązane repozytorium GitHub. Klucze porównywane
    /// bez rozróżniania wielkości liter (OrdinalIgnoreCase).
    /// </summary>
    public Dictionary<string, GitHubRepoLink> GitHubRepos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
