/*
 * Records each executed SQL text with timing, row counts and status. With persistence on, entries
 * are appended as one JSON object per line to history.jsonl; with it off, they go to an in-memory
 * list. One lock guards the list, the file and the cached line count _count, which lets Append
 * trim the file only after it has grown 500 lines past the limit. Load returns newest first while
 * Rewrite takes oldest first, so callers reverse before rewriting. Changed is raised after the
 * lock is released.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlManager;

/// <summary>Pojedynczy wpis historii wykonań.</summary>
public sealed class HistoryEntry
{
    public DateTime Time { get; set; }
    public string Profile { get; set; }
    public string Server { get; set; }
    public string Database { get; set; }
    public string Sql { get; set; } = "";
    public long DurationMs { get; set; }
    public long Rows { get; set; }
    public int Results { get; set; }
    public bool Error { get; set; }
    public bool Cancelled { get; set; }

    public string Kind { get; set; }

    public string User { get; set; }

    public List<string> Backups { get; set; }

    /// <summary>Zakres, w którym wpis jest widoczny (null = widoczny w każdym zakresie).</summary>
    [JsonIgnore]
    public object Scope { get; set; }

    /// <summary>
    /// A null scope on either side matches everything; otherwise both must be the same object
    /// reference.
    /// </summary>
    internal bool InScope(object scope) => scope == null || Scope == null || Scope == scope;

    [JsonIgnore] public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss");
    [JsonIgnore] public string DurationText
    {
        get
        {
            var ts = TimeSpan.FromMilliseconds(DurationMs);
            // At one hour or more the format becomes h:mm:ss. For example, 83 456 ms shows as
            // 1:23.456 and 3 725 000 ms shows as 1:02:05.
            return ts.ToString(DurationMs >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss\.fff");
        }
    }

    /// <summary>
    /// Cancelled takes precedence over Error when both are set.
    /// </summary>
    [JsonIgnore] public string Status => Cancelled ? "Anulowano" : Error ? "Błąd" : "OK";

    private static readonly System.Text.RegularExpressions.Regex Spaces =
        new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Skrócony podgląd do listy.</summary>
    [JsonIgnore] public string Preview
    {
        get
        {
            // Collapses every whitespace run, newlines included, into one space so multi-line SQL
            // fits a single list row, then cuts at 300 characters.
            var s = Spaces.Replace(Sql, " ").Trim();
            return s.Length <= 300 ? s : s[..300] + "…";
        }
    }
}

/// <summary>
/// Historia wykonań. Plik: <c>history.jsonl</c> w folderze połączeń (JSON Lines, najstarsze pierwsze),
/// a przy wyłączonym zapisie — lista w pamięci. Zapis dopisywaniem — nie przepisuje historii przy każdym wykonaniu.
/// </summary>
public static class QueryHistory
{
    public const int MaxEntries = 5000;

    /// <summary>Limit pojedynczego zapytania w historii — dłuższy wpis się obcina, nie pomija.</summary>
    private const int MaxSqlLength = 200_000;

    private static readonly object Lock = new();
    private static readonly List<HistoryEntry> Memory = new(); // Persist wyłączone
    private static int? _count; // liczba linii w pliku (null = jeszcze nie policzona)
    private static string FilePath => Path.Combine(ConnectionStore.Folder, "history.jsonl");
    /// <summary>
    /// Read on every call, so switching the option changes the store used by the next Append, Load,
    /// Remove or Clear.
    /// </summary>
    private static bool Persist => SqlensHost.Options.PersistHistory;

    public static event Action Changed;

    public static void Append(HistoryEntry entry)
    {
        // Blank SQL is dropped before anything is stored or Changed is raised.
        if (string.IsNullOrWhiteSpace(entry.Sql)) return;
        // Oversized SQL is truncated rather than skipped, and a marker comment line is appended.
        // The caller's entry object itself is modified.
        if (entry.Sql.Length > MaxSqlLength)
            entry.Sql = entry.Sql[..MaxSqlLength] + Environment.NewLine + "-- (przycięto)";
        if (!Persist)
        {
            lock (Lock)
            {
                Memory.Add(entry);
                // The list is kept oldest first, so the surplus is cut from the front.
                if (Memory.Count > MaxEntries) Memory.RemoveRange(0, Memory.Count - MaxEntries);
            }
            Changed?.Invoke();
            return;
        }
        // Any I/O or serialization failure is swallowed; in that case Changed is not raised.
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(ConnectionStore.Folder);
                File.AppendAllText(FilePath, JsonSerializer.Serialize(entry) + "\n", System.Text.Encoding.UTF8);
                // Po przekroczeniu MaxEntries + 500 linii plik jest przycinany do MaxEntries najnowszych wpisów.
                _count = (_count ?? CountLines()) + 1;
                // _count is counted from the file once, then incremented per append. Past 5 500
                // lines, LoadUnlocked gives newest first, Take keeps the newest 5 000, and Reverse
                // restores oldest-first order for Rewrite, which also resets _count.
                if (_count > MaxEntries + 500) Rewrite(LoadUnlocked().Take(MaxEntries).Reverse());
            }
            Changed?.Invoke();
        }
        catch { /* historia nie może zepsuć okna SQL */ }
    }

    public static List<HistoryEntry> Load(object scope = null)
    {
        // File entries never carry a Scope because it is not serialized, so they always pass
        // InScope. The in-memory branch filters by scope and reverses to newest first.
        lock (Lock)
            return Persist
                ? LoadUnlocked()
                : Memory.Where(e => e.InScope(scope)).Reverse().ToList();
    }

    private static List<HistoryEntry> LoadUnlocked()
    {
        if (!Persist) return Memory.Reverse<HistoryEntry>().ToList();
        var list = new List<HistoryEntry>();
        if (!File.Exists(FilePath)) return list;
        // Lines are read lazily. Empty and undeserializable lines are skipped, so one damaged line
        // does not lose the rest.
        foreach (var line in File.ReadLines(FilePath, System.Text.Encoding.UTF8))
        {
            if (line.Length == 0) continue;
            try
            {
                var e = JsonSerializer.Deserialize<HistoryEntry>(line);
                if (e != null) list.Add(e);
            }
            catch { /* pomiń uszkodzoną linię */ }
        }
        // The file is oldest first; reversing gives callers newest first.
        list.Reverse();
        return list;
    }

    /// <summary>Usuwa wskazane wpisy (po Time+Sql) z historii.</summary>
    public static void Remove(IEnumerable<HistoryEntry> entries)
    {
        // Entries match by the (Time, Sql) pair, not by reference, because file-backed entries are
        // new objects on every load. Two entries with the same Time and SQL are removed together.
        var set = entries.Select(e => (e.Time, e.Sql)).ToHashSet();
        lock (Lock)
        {
            if (!Persist)
                Memory.RemoveAll(e => set.Contains((e.Time, e.Sql)));
            else
                Rewrite(LoadUnlocked().Where(e => !set.Contains((e.Time, e.Sql))).Reverse());
        }
        Changed?.Invoke();
    }

    public static void Clear(object scope = null)
    {
        lock (Lock)
        {
            if (!Persist)
                Memory.RemoveAll(e => e.InScope(scope));
            else if (File.Exists(FilePath))
                File.Delete(FilePath);
            // After a clear the file has no lines, so the next Append does not need to recount.
            _count = 0;
        }
        Changed?.Invoke();
    }

    // Wymaga zamka.
    private static void Rewrite(IEnumerable<HistoryEntry> oldestFirst)
    {
        var path = FilePath;
        var tmp = path + ".tmp";
        var sb = new System.Text.StringBuilder();
        int n = 0;
        // Serializes every entry, one per line, in the order given, which must be oldest first to
        // keep the file's convention.
        foreach (var e in oldestFirst) { sb.Append(JsonSerializer.Serialize(e)).Append('\n'); n++; }
        File.WriteAllText(tmp, sb.ToString(), System.Text.Encoding.UTF8);
        // The full new content goes to a .tmp file first. The target is replaced only once that
        // write has finished, so an interrupted write leaves the old history.jsonl in place.
        File.Move(tmp, path, true);
        _count = n;
    }

    private static int CountLines()
    {
        if (!File.Exists(FilePath)) return 0;
        int n = 0;
        // Counts every line, including the empty ones that LoadUnlocked skips.
        foreach (var _ in File.ReadLines(FilePath)) n++;
        return n;
    }
}
