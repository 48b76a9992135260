using System.IO;
using System.Text;
using System.Text.Json;

namespace SqlManager;

/// <summary>Dziennik zmian, trwały w JSONL albo trzymany tylko w pamięci sesji.</summary>
public static class AuditLog
{
    private static readonly object Lock = new();
    /// <summary>Ścieżka dziennika na dysku.</summary>
    public static string FilePath => Path.Combine(ConnectionStore.Folder, "dziennik-zmian.jsonl");

    public static event Action? Changed;

    /// <summary>Zapisywać na dysk (JSONL) czy trzymać tylko w pamięci sesji.</summary>
    private static bool Persist => SqlensHost.Options.PersistHistory;

    private static readonly List<HistoryEntry> Memory = [];

    public static void Append(HistoryEntry entry)
    {
        // Filled only when null, so a caller's own value, even an empty string, is kept.
        entry.User ??= $"{Environment.UserDomainName}\\{Environment.UserName} ({Environment.MachineName})";
        if (!Persist)
        {
            lock (Lock) Memory.Add(entry);   // tryb bez historii na dysku — ten sam Load(scope), bez pliku
            Changed?.Invoke();
            return;
        }
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(ConnectionStore.Folder);
                // The default serializer writes one unindented line and escapes newlines inside
                // strings, so every entry stays on exactly one line, as Load expects.
                File.AppendAllText(FilePath, JsonSerializer.Serialize(entry) + "\n", Encoding.UTF8);
            }
            // Raised only after a successful write. A handler exception lands in the catch below
            // and is swallowed too.
            Changed?.Invoke();
        }
        catch { /* dziennik nie może położyć aplikacji */ }
    }

    /// <summary>Odczyt dziennika, najnowsze wpisy na początku. W trybie bez zapisu na dysk zwraca wpisy sesji,
    /// dla których HistoryEntry.InScope(scope) jest spełnione.</summary>
    public static List<HistoryEntry> Load(object? scope = null)
    {
        var all = new List<HistoryEntry>();
        lock (Lock)
        {
            if (!Persist)
                return Memory.Reverse<HistoryEntry>().Where(e => e.InScope(scope)).ToList();
            if (!File.Exists(FilePath)) return all;
            foreach (var line in File.ReadLines(FilePath, Encoding.UTF8))
            {
                // Skips blank lines, such as one left by a trailing newline.
                if (line.Length == 0) continue;
                try { var e = JsonSerializer.Deserialize<HistoryEntry>(line); if (e != null) all.Add(e); }
                catch { /* uszkodzona linia — pomijamy, nie psujemy całego dziennika */ }
            }
        }
        // The file is appended oldest first, so it is reversed to put the newest first.
        all.Reverse();
        return all;
    }
}
