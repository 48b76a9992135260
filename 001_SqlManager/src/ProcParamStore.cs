/*
 * Keeps, per key, the last parameter values entered for a procedure, as one JSON file in
 * ConnectionStore.Folder. Get and Set both reread the whole file under one lock, so nothing is
 * cached between calls. Set stamps the entry with the current time, evicts the least recently
 * stamped entries above the cap, and rewrites the file.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SqlManager;

/// <summary>
/// Zapamiętuje wartości parametrów wykonanych procedur w pliku procparams.json (najwyżej 500 ostatnio używanych wpisów).
/// </summary>
internal static class ProcParamStore
{
    private const int MaxEntries = 500;
    /// <summary>
    /// One lock serializes every read-modify-write of the file within this process.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(ConnectionStore.Folder, "procparams.json");

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            // A missing file yields an empty map. So does an unreadable or malformed file, through
            // the catch, and the next Set then writes over it.
            if (!File.Exists(FilePath)) return new();
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { return new(); }
    }

    public static Dictionary<string, Saved> Get(string key)
    {
        lock (Lock)
        {
            // Returns null when the key was never saved. Otherwise it returns a new dictionary
            // whose parameter-name lookups ignore case, however the stored one was rebuilt.
            return Load().TryGetValue(key, out var e)
                ? new Dictionary<string, Saved>(e.Values, StringComparer.OrdinalIgnoreCase)
                : null;
        }
    }

    public static void Set(string key, Dictionary<string, Saved> values)
    {
        lock (Lock)
        {
            var all = Load();
            // Replaces any earlier entry for the key as a whole; Used is the time of this call.
            all[key] = new Entry { Used = DateTime.Now, Values = values };
            if (all.Count > MaxEntries)
            {
                // Removes exactly the surplus, ordered by oldest Used first. Example: with 501
                // entries after the insert, the single entry with the earliest Used time goes, and
                // the newly written entry normally survives.
                foreach (var k in all.OrderBy(kv => kv.Value.Used).Take(all.Count - MaxEntries).Select(kv => kv.Key).ToList())
                    all.Remove(k);
            }
            Directory.CreateDirectory(ConnectionStore.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, JsonOpts));
        }
    }

    /// <summary>Zapamiętana wartość parametru wraz z trybem jej podania.</summary>
    public sealed class Saved
    {
        public string Value { get; set; }
        public string Mode { get; set; } = "value";
        public bool Raw { get; set; }
    }

    public sealed class Entry
    {
        public DateTime Used { get; set; }
        public Dictionary<string, Saved> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
