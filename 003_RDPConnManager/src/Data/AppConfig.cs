using System.Text.Json;
using System.Text.Json.Serialization;
using RDPConnManager.Data.Api;

namespace RDPConnManager.Data;

/// <summary>
/// Config lokalnej instalacji: gdzie trzymać connections.db i czy na starcie
/// pytać o tryb.
/// Zapis konfigu: najpierw pełny odczyt z dysku (MergeFromDisk),
/// potem nałożenie własnych zmian, potem atomowy zapis (Save). Tak własne
/// ustawienia (layout: szer. panelu, podział R/T, kolumny, widoki) przeżywają
/// wyjście i start. Stan zastany przy starcie zapamiętuje TakeSnapshot; rekordy
/// usunięte w pamięci (logout) nie wracają z dysku (tombstone).
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// An empty RDPCONNMANAGER_CONFIG_DIR is ignored, so only a non-empty value overrides the
    /// AppData folder. The value is read once per process, because the property is static and
    /// initialised a single time.
    /// </summary>
    public static string ConfigDirectory { get; } =
        Environment.GetEnvironmentVariable("RDPCONNMANAGER_CONFIG_DIR")
            is { Length: > 0 } dirOverride
                ? dirOverride
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RDPConnManager");

    private static string ConfigPath => Path.Combine(ConfigDirectory, "config.json");
    /// <summary>
    /// Enums are written as names rather than numbers, so DatabaseType and Theme stay readable in
    /// config.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public DatabaseType DatabaseType { get; set; }
    public string SqlitePath { get; set; } = Path.Combine(ConfigDirectory, "connections.db");

    /// <summary>Bazowy URL serwera RDPConnManager (host:port), do trybu Api.</summary>
    public string ApiUrl { get; set; } = "https://";

    /// <summary>Pominąć pytanie o tryb na starcie?</summary>
    public bool SkipStartupDialog { get; set; }

    /// <summary>Samouczek przy pierwszym uruchomieniu (po jednorazowym zaliczeniu nie wraca; wymusza przyciskiem „Samouczek”).</summary>
    public bool TutorialEnabled { get; set; } = true;

    /// <summary>Język interfejsu – kod wersji językowej (np. "pl-PL", "en-US").</summary>
    public string Language { get; set; }

    /// <summary>Styl akcentu okien/listy: blue/accent (systemowy), darkblue/violet/pink/green/orange/yellow.</summary>
    public string AccentStyle { get; set; }

    /// <summary>Menu skrajne: classic = stary układ sesyjny, ribbon = wstążka + panel range/technik/folder.</summary>
    public string UiStyle { get; set; } = "classic";

    /// <summary>Drzewo list: avatary online.</summary>
    public bool PresenceAvatars { get; set; } = true;

    /// <summary>Moment ostatnio obejrzanej informacji zwrotnej.</summary>
    public string? FeedbackSeenAt { get; set; }

    /// <summary>Hasła główne zapamiętane per host dla auto-logowania.</summary>
    public Dictionary<string, string> RememberedMasterPasswords { get; set; } = new();

    /// <summary>Ostatnio użyty login per host (do trybu serwerowego).</summary>
    public Dictionary<string, string> LastLogins { get; set; } = new();

    /// <summary>Klucz tożsamości Entra (OID) per host – zmiana konta Entra = nowy profil, hasła głównego nie ma.</summary>
    public Dictionary<string, string> EntraIdentityKeys { get; set; } = new();

    /// <summary>Login konta Entra per host (ostatnie konto Entra jest wybierane automatycznie w nowej sesji).</summary>
    public Dictionary<string, string> EntraAccounts { get; set; } = new();

    /// <summary>Profile wylogowane świadomie – wymuszają ekran logowania.</summary>
    public List<string> SignedOutProfiles { get; set; } = new();

    // Nadpisywane przy KAŻDYM zapisie (Save) i odczycie (Load) – snapshot stanu z dysku.
    // Wpis obecny w snapshocie, a usunięty w pamięci (logout), merge usuwa też z dysku.
    private Dictionary<string, string> _savedPasswords = new();
    /// <summary>
    /// These maps hold the state last read from or written to disk. Merge uses them to tell a key
    /// deleted in memory apart from a key added on disk by another process.
    /// </summary>
    private Dictionary<string, string> _savedLogins = new();
    private Dictionary<string, string> _savedEntraKeys = new();
    private Dictionary<string, string> _savedEntraAccounts = new();
    private Dictionary<string, string> _savedSignedOut = new();

    // ——— layout lokalny (przeżywa niezależnie od trybu) ———

    /// <summary>Szerokość lewego panelu (drzewo+pasek akcji) w px; pasek przeciągany – zapisywane przy puszczeniu.</summary>
    public int LeftPanelWidth { get; set; } = 420;

    /// <summary>Udział wysokości drzewa w podziale R/T (0–1); rozsuwa ulubione i recent osobno.</summary>
    public double LeftSplitRatio { get; set; } = 0.55;

    /// <summary>Stan widoku (sort/kolumny/wybrany kafelek) per host.</summary>
    public Dictionary<string, ViewState> ViewStates { get; set; } = new();

    /// <summary>Ulubione per profil (host|login wg trybu) → lista NodeId w kolejności przypinania.</summary>
    public Dictionary<string, List<string>> Favorites { get; set; } = new();

    /// <summary>Grupy ulubionych per profil.</summary>
    public Dictionary<string, List<FavoriteGroup>> FavoriteGroups { get; set; } = new();

    /// <summary>Stan synchronizacji ulubionych per profil.</summary>
    public Dictionary<string, FavoritesSyncInfo> FavoritesSync { get; set; } = new();

    /// <summary>
    /// A missing key or a stored null value is replaced by a new instance, which is stored under
    /// that key before it is returned.
    /// </summary>
    public FavoritesSyncInfo FavoritesSyncFor(string profileKey) =>
        FavoritesSync.TryGetValue(profileKey, out var f) && f is not null ? f : FavoritesSync[profileKey] = new FavoritesSyncInfo();

    /// <summary>
    /// Unlike FavoriteGroupsFor, a key that is present with a null value is returned as null.
    /// </summary>
    public List<string> FavoritesFor(string profileKey) =>
        Favorites.TryGetValue(profileKey, out var l) ? l : Favorites[profileKey] = new List<string>();

    /// <summary>Grupy ulubionych profilu (pusta lista zakładana, gdy brak).</summary>
    public List<FavoriteGroup> FavoriteGroupsFor(string profileKey)
    {
        if (!FavoriteGroups.TryGetValue(profileKey, out var l) || l is null)
            return FavoriteGroups[profileKey] = new List<FavoriteGroup>();
        return l;
    }

    /// <summary>Ostatnio otwierane hosty per profil (recent, max 15, nowe na górze).</summary>
    public Dictionary<string, List<string>> Recent { get; set; } = new();

    /// <summary>Dashboardy per profil: profilKey → JSON DashboardState.</summary>
    public Dictionary<string, string> Dashboards { get; set; } = new();

    public List<string> RecentFor(string profileKey) =>
        Recent.TryGetValue(profileKey, out var l) ? l : Recent[profileKey] = new List<string>();

    /// <summary>Przesuwa id na wierzch recent profilu, max 15 pozycji.</summary>
    public void TouchRecent(string profileKey, string nodeId)
    {
        // Removing the id before inserting it keeps the list free of duplicates. For example,
        // touching "b" in [a,b,c] gives [b,a,c].
        var list = RecentFor(profileKey);
        list.Remove(nodeId);
        list.Insert(0, nodeId);
        // The list is capped at 15 entries, and the oldest entries at the end are dropped.
        if (list.Count > 15) list.RemoveRange(15, list.Count - 15);
    }

    /// <summary>Czy profil jest wylogowany celowo (jawnie → ekran logowania).</summary>
    public bool IsSignedOut(string profileKey) =>
        SignedOutProfiles.Contains(profileKey, StringComparer.OrdinalIgnoreCase);

    /// <summary>Oznacza profil jako świadomie wylogowany (true) albo przywraca (false).</summary>
    public void SetSignedOut(string profileKey, bool signedOut)
    {
        // Matching ignores case, so "Host|User" and "host|user" count as the same profile.
        // Removing every match first keeps at most one entry.
        SignedOutProfiles.RemoveAll(p => string.Equals(p, profileKey, StringComparison.OrdinalIgnoreCase));
        if (signedOut) SignedOutProfiles.Add(profileKey);
    }

    // ——— okno i widoki ———

    public int[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; }
    /// <summary>Okno RDPConnManager zawsze na wierzchu (AlwaysOnTop).</summary>
    public bool AlwaysOnTop { get; set; }

    /// <summary>Panel kontaktów zadokowany w głównym oknie (domyślnie osobne okno).</summary>
    public bool ContactsDocked { get; set; }
    public int DetailTab { get; set; }
    /// <summary>Jasny lub ciemny motyw okna RDPConnManager.</summary>
    public AppTheme Theme { get; set; }
    /// <summary>Nagrywać wszystkie sesje.</summary>
    public bool RecordAllSessions { get; set; }
    public bool AutoInventory { get; set; }
    /// <summary>Gęstość drzewa (domyślnie "normal").</summary>
    public string TreeDensity { get; set; } = "normal";
    public bool CheckReachability { get; set; } = true;
    public int AutoInventoryDays { get; set; } = 7;

    /// <summary>Pytać o notatkę serwisową po dłuższych seansach?</summary>
    public bool AskWorkNote { get; set; } = true;
    /// <summary>Próg czasu seansu [min] powyżej którego pytamy o notatkę (domyślnie 2).</summary>
    public int AskWorkNoteMinMinutes { get; set; } = 2;

    // ——— zewnętrzne viewery (uzupełnienie natywnego RDP) ———

    /// <summary>Ścieżka do klienta VNC.</summary>
    public string? VncViewerPath { get; set; }
    public string? AnyDeskPath { get; set; }
    public string? TeamViewerPath { get; set; }

    public const string ProvisioningFileName = "RDPConnManager.server.json";

    /// <summary>
    /// Jeśli adres API nie jest jeszcze ustawiony, a obok RDPConnManager.exe jest RDPConnManager.server.json
    /// z adresem https → ustaw Api na adres serwera.
    /// </summary>
    public bool ApplyProvisioning()
    {
        if (!string.IsNullOrWhiteSpace(ApiUrl) && ApiUrl.Trim() != "https://")
            return false;

        var exeDir = Path.GetDirectoryName(Environment.ProcessPath);
        // ProcessPath can be null, in which case there is no folder to search.
        if (exeDir is null)
            return false;

        var path = Path.Combine(exeDir, ProvisioningFileName);
        try
        {
            if (!File.Exists(path))
                return false;

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("apiUrl", out var el))
                return false;
            var raw = el.GetString();
            // Only an absolute https URL is accepted. A missing, non-string or malformed value is
            // ignored.
            if (raw is null
                || !Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
                return false;

            ApiUrl = uri.GetLeftPart(UriPartial.Authority);
            DatabaseType = DatabaseType.Api;
            SkipStartupDialog = true;
            // Save merges with the file already on disk, so this write keeps entries stored by
            // other processes.
            Save();
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // InvalidOperationException also covers an apiUrl that is not a JSON string, since
            // GetString throws on other kinds.
            return false;
        }
    }

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var loaded = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), JsonOptions);
                if (loaded is not null)
                {
                    // The snapshot must match the file as it was read, otherwise the first Save
                    // could not detect deletions.
                    loaded.TakeSnapshot();
                    return loaded;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // uszkodzony config → defaulty
        }

        // A missing, unreadable or "null" file falls back to defaults. This fresh config has an
        // empty snapshot.
        return new AppConfig();
    }

    private static readonly object SaveGate = new();

    /// <summary>
    /// Merge-save: odczyt z dysku (wpisy spoza tego obiektu nie są gubione) + własne
    /// zmiany (per klucz) + atomowy zapis przez plik tymczasowy per proces, z blokadą
    /// w obrębie procesu. Przy konflikcie per klucz wygrywa zmiana z pamięci.
    /// </summary>
    public void Save()
    {
        // The lock only serialises saves within this process. Other processes are handled by the
        // merge and by the per-process temp file name.
        lock (SaveGate)
        {
            Directory.CreateDirectory(ConfigDirectory);
            // The disk merge has to happen before serialising, so that the file written includes
            // keys added by others.
            MergeFromDisk();
            var json = JsonSerializer.Serialize(this, JsonOptions);
            // The process id keeps two processes from writing the same temp file at the same time.
            var tmp = $"{ConfigPath}.{Environment.ProcessId}.tmp";
            // There are at most five attempts, waiting 50, 100, 150 and 200 ms between them. The
            // fifth failure propagates to the caller.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    File.WriteAllText(tmp, json);
                    // Readers see either the old file or the new one, never a partly written file.
                    File.Move(tmp, ConfigPath, overwrite: true); // atomowa podmiana
                    break;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 4)
                {
                    Thread.Sleep(50 * (attempt + 1)); // backoff
                }
            }
            // After a successful write, the snapshot becomes the new baseline for deletions.
            TakeSnapshot();
        }
    }

    /// <summary>Zapamiętuje, co oddał dysk w chwili załadowania (żeby merge nie odgrywał starych stanów).</summary>
    private void TakeSnapshot()
    {
        _savedPasswords = new(RememberedMasterPasswords);
        _savedLogins = new(LastLogins);
        _savedEntraKeys = new(EntraIdentityKeys);
        _savedEntraAccounts = new(EntraAccounts);
        // Profile names are stored as keys with empty values so that the list can go through the
        // same Merge as the dictionaries. Distinct ignores case, because otherwise ToDictionary
        // would throw on duplicates.
        _savedSignedOut = SignedOutProfiles.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(p => p, _ => "");
    }

    /// <summary>Wczytuje aktualny plik i nakłada własne zmiany (nadpisanie per klucz, nowe dołączone).
    /// Wpis usunięty w pamięci od ostatniego snapshotu nie wraca z dysku.</summary>
    private void MergeFromDisk()
    {
        AppConfig? disk;
        try
        {
            disk = File.Exists(ConfigPath) ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), JsonOptions) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            disk = null;
        }
        // With no readable file there is nothing to merge, and memory is written as it stands.
        if (disk is null) return;

        RememberedMasterPasswords = Merge(disk.RememberedMasterPasswords, _savedPasswords, RememberedMasterPasswords);
        LastLogins = Merge(disk.LastLogins, _savedLogins, LastLogins);
        EntraIdentityKeys = Merge(disk.EntraIdentityKeys, _savedEntraKeys, EntraIdentityKeys);
        EntraAccounts = Merge(disk.EntraAccounts, _savedEntraAccounts, EntraAccounts);
        // This map is the in-memory list, not a snapshot. Like the snapshot, it is deduplicated
        // case-insensitively.
        var savedSignedOutMap = SignedOutProfiles.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(p => p, _ => "");
        SignedOutProfiles = Merge(disk.SignedOutProfiles.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(p => p, _ => ""),
            _savedSignedOut, savedSignedOutMap).Keys.ToList();
    }

    /// <summary>Wynik = dysk + własne wpisy; klucze usunięte od otwarcia (saved, już nieobecne w
    /// pamięci) NIE wracają.</summary>
    internal static Dictionary<string, string> Merge(Dictionary<string, string> disk,
        Dictionary<string, string> saved, Dictionary<string, string> current)
    {
        // A null disk map is treated as empty.
        var result = new Dictionary<string, string>(disk ?? new());
        foreach (var key in saved.Keys) // przejrzane przy otwarciu, potem Remove → tombstone
            if (!current.ContainsKey(key)) result.Remove(key);
        foreach (var (k, v) in current)
            if (!saved.TryGetValue(k, out var orig) || orig != v) result[k] = v;
        return result;
    }

    /// <summary>
    /// Every type other than Api and SqlServer, including the default value, uses SQLite.
    /// </summary>
    public IConnectionStore CreateStore() => DatabaseType switch
    {
        DatabaseType.Api => new ApiConnectionStore(ApiUrl),
        DatabaseType.SqlServer => throw new InvalidOperationException(L.T("core.store.sqlServerUnsupported")),
        _ => new SqliteConnectionStore(SqlitePath)
    };
}
