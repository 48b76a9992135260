/*
 * Keeps named workspaces as one JSON list in the connection store folder and builds their
 * list-card summaries. Load returns an empty list both when the file is missing and when reading
 * or parsing fails, and only the failure sets a flag. The next Save then copies the unreadable
 * file to a .bak before replacing it. Save and Load share one lock, and Find looks a workspace up
 * by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static SqlManager.SqlensView;

namespace SqlManager;

// Workspace: note, open tabs, saved connection names and pinned favourites.
// No credentials or results are stored in it.
public sealed class Workspace
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = WorkspaceStore.Palette[0];
    public string Note { get; set; }
    public int SelectedTab { get; set; }
    public List<TabState> Tabs { get; set; } = new();
    public List<string> Profiles { get; set; } = new();
    public List<string> Favorites { get; set; } = new();
    public DateTime Created { get; set; } = DateTime.Now;
    public string? ActiveProfile { get; set; }
    public DateTime? LastUsed { get; set; }

    // Short list-card line: tab, connection and favourite counts with Polish plurals.
    // Connections and favourites are only listed when there are any.
    public string Summary
    {
        get
        {
            var parts = new List<string> { Count(Tabs.Count, "zakładka", "zakładki", "zakładek") };
            if (Profiles.Count > 0) parts.Add(Count(Profiles.Count, "połączenie", "połączenia", "połączeń"));
            if (Favorites.Count > 0) parts.Add(Count(Favorites.Count, "ulubione", "ulubione", "ulubionych"));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Polish plural choice: 1 takes the first form; a last digit of 2–4 takes the second unless
    /// the last two digits are 12–14; everything else, including 0, takes the third. So 22 gives
    /// "22 zakładki", 12 gives "12 zakładek" and 5 gives "5 zakładek".
    /// </summary>
    internal static string Count(int n, string one, string few, string many) =>
        n + " " + (n == 1 ? one
            : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? few : many);
}

public static class WorkspaceStore
{
    public static readonly string[] Palette =
        { "#3B82F6", "#10B981", "#F59E0B", "#EF4444", "#8B5CF6", "#EC4899", "#14B8A6", "#64748B" };

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object FileLock = new();
    private static volatile bool _loadFailed;
    public static string FilePath => Path.Combine(ConnectionStore.Folder, "workspaces.json");

    public static List<Workspace> Load()
    {
        try
        {
            lock (FileLock)
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<List<Workspace>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { _loadFailed = true; }
        // A missing file is not flagged as a failure, so it never produces a .bak.
        return new();
    }

    public static void Save(IEnumerable<Workspace> list)
    {
        // Serialization runs outside the lock, and the list is sorted by name with case ignored,
        // so the file order does not depend on the caller's order.
        var json = JsonSerializer.Serialize(list.OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase).ToList(), Json);
        lock (FileLock)
        {
            Directory.CreateDirectory(ConnectionStore.Folder);
            var tmp = FilePath + ".tmp";
            // The temp file is written in full first, so a failed write leaves the existing file
            // untouched.
            File.WriteAllText(tmp, json);
            // A file that could not be read is kept aside before it is replaced.
            if (_loadFailed && File.Exists(FilePath))
            {
                File.Copy(FilePath, FilePath + ".bak", overwrite: true);
                _loadFailed = false;
            }
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    /// <summary>
    /// A null name returns null, and with duplicate names the first match in the list wins.
    /// </summary>
    public static Workspace? Find(List<Workspace> list, string? name) =>
        name == null ? null : list.FirstOrDefault(w => w.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
}
