using System.IO;
using System.Text.Json;

namespace SqlManager;

/// <summary>Lista zapisanych połączeń w pliku connections.json w folderze danych programu.</summary>
public static class ConnectionStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>Folder danych programu (%APPDATA%\SQLens): połączenia, ustawienia, historia.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.Name);

    private static string FilePath => Path.Combine(Folder, "connections.json");

    public static bool Exists => File.Exists(FilePath);

    public static List<ConnectionProfile> Load()
    {
        try
        {
            return Exists ? JsonSerializer.Deserialize<List<ConnectionProfile>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Zapis przez plik tymczasowy, aby przerwany zapis nie zniszczył listy.</summary>
    public static void Save(IEnumerable<ConnectionProfile> profiles)
    {
        Directory.CreateDirectory(Folder);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(profiles.ToList(), JsonOpts));
        File.Move(tmp, FilePath, true);
    }
}
