namespace SqlManager;

/// <summary>Opcje hosta modułu SQL: tryb osadzony, dostępne funkcje, zapis profili i historii, wygląd.</summary>
public sealed class SqlensOptions
{
    public bool Embedded { get; set; }
    public bool AllowGitHubSync { get; set; } = true;
    public bool AllowObjectVersions { get; set; } = true;
    public bool AllowAutoUpdate { get; set; } = true;
    /// <summary>Zapisane profile połączeń (Menedżer połączeń); bez nich tylko połączenia zlecone przez hosta.</summary>
    public bool PersistProfiles { get; set; } = true;
    public bool PersistHistory { get; set; } = true;
    public SqlensLook Look { get; set; }
    /// <summary>Wywoływane dla każdego okna pomocniczego przed pokazaniem (np. styl hosta).</summary>
    public Action<Window>? PrepareWindow { get; set; }

    /// <summary>Opcje kontrolki osadzonej: bez zapisanych profili, aktualizacji, GitHuba i wersji obiektów.</summary>
    public static SqlensOptions ForEmbedding(Action<Window>? prepareWindow) => new()
    {
        Embedded = true,
        AllowGitHubSync = false,
        AllowObjectVersions = false,
        AllowAutoUpdate = false,
        PersistProfiles = false,
        PrepareWindow = prepareWindow,
    };
}
