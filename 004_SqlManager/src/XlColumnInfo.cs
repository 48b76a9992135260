using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>
/// Połączenie XL'owej dokumentacji kolumn z wynikiem: dekodowanie wartości wyliczeniowych,
/// podpowiedzi w nagłówkach kolumn. Dane ładowane leniwie — do czasu aż
/// XML jest gotów, wszystko wygląda jak przed jego wprowadzeniem.
/// </summary>
public static class XlColumnInfo
{
    /// <summary>prefiks tabeli → jej nazwa(-y) w indeksie (bywa kilka tabel z jednym prefiksem)</summary>
    private static Dictionary<string, List<string>>? _tablesByPrefix;
    private static Task? _loading;
    /// <summary>wersja „świata" — podbijana przy zmianie bazy/projektu; wyniki starszego ładowania
    /// nie zanieczyszczają świeżo wyzerowanych mapek</summary>
    private static int _generation;

    public static Task EnsureLoadedAsync()
    {
        // Once the prefix map is set, or when no documentation exists, nothing loads and callers
        // get a completed task.
        if (_tablesByPrefix is not null || !XlDocumentation.IsAvailable) return Task.CompletedTask;
        // Concurrent callers share one pending load; the field is cleared when loading finishes or
        // on Reset.
        return _loading ??= LoadAsync();
    }

    public static void Reset()
    {
        // Bumping the generation makes any load still in flight discard its result instead of
        // filling the cleared maps.
        _generation++;
        _tablesByPrefix = null;
        _loading = null;                // żeby przy nowym projekcie dało się załadować od nowa
        Docs.Clear();
        ValueCache.Clear();
    }

    private static async Task LoadAsync()
    {
        // Captured before the await so a Reset during loading can be detected afterwards.
        var generation = _generation;
        Dictionary<string, List<string>> byPrefix;
        try
        {
            // Entries with an empty prefix are dropped; entries sharing a prefix are grouped, so
            // one prefix can map to several tables.
            byPrefix = (await XlDocumentation.GetIndexAsync()).Where(e => e.Prefix.Length > 0)
                .GroupBy(e => e.Prefix, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(e => e.Name).ToList(), StringComparer.OrdinalIgnoreCase);
        }
        catch { byPrefix = new(); }     // błąd dokumentacji — po prostu brak podpowiedzi
        // A stale load also leaves _loading alone, since Reset already cleared it.
        if (generation != _generation) return;   // zdążyło się Reset-nąć — nie nadpisuj
        _tablesByPrefix = byPrefix;
        _loading = null;
    }

    public static XlColumnDoc? Find(string column)
    {
        if (string.IsNullOrEmpty(column)) return null;
        if (Docs.TryGetValue(column, out var hit)) return hit;
        var byPrefix = _tablesByPrefix;
        // Before loading completes, lookups return null and start the load in the background;
        // nothing is cached yet, so a later call can still succeed.
        if (byPrefix is null) { _ = EnsureLoadedAsync(); return null; }
        XlColumnDoc? doc = null;
        var us = column.IndexOf('_');
        // The prefix is the text before the first underscore; a column starting with '_' or
        // without one is never documented.
        if (us > 0 && byPrefix.TryGetValue(column[..us], out var tables))
            foreach (var t in tables)
            {
                var tab = XlDocumentation.GetTableDoc(t);
                // The first table whose documentation has the column wins.
                if (tab is not null && tab.Columns.TryGetValue(column, out doc)) break;
            }
        Docs[column] = doc;   // nulle też — kolumny spoza dokumentacji nie będą wyszukiwane za każdym razem
        return doc;
    }

    // jedna kolumna, jedna mapka; parsowanie każdej linii przy każdym wierszu wyniku
    // byłoby pracą na darmo
    private static readonly ConcurrentDictionary<string, XlColumnDoc?> Docs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the column doc object, so Reset must clear it together with Docs.
    /// </summary>
    private static readonly ConcurrentDictionary<XlColumnDoc, IReadOnlyDictionary<long, string>?> ValueCache = new();
    // „1 - Zwykły" / „  3 –  Opłacony"; kilka w jednej linii: „1–V(Block); 2–D(Draft)"
    private static readonly Regex ValueLine = new(@"^\s*(?<v>-?\d{1,10})\s*(?:-|–|=|:)\s*(?<t>\S.*?)\s*$", RegexOptions.Compiled);

    /// <summary>Mapa kod → tekst, jeśli opis kolumny zawiera co najmniej dwie linie „n - etykieta".</summary>
    public static IReadOnlyDictionary<long, string>? Values(XlColumnDoc doc) =>
        ValueCache.GetOrAdd(doc, static d =>
        {
            var map = new Dictionary<long, string>();
            foreach (var line in d.FullText.Split('\n'))
                foreach (var part in line.Contains('·') || line.Contains(';') ? line.Split('·', ';') : [line])
                {
                    var m = ValueLine.Match(part.Trim('\r'));
                    // Digits are capped at 10, so a code always fits in a long; for a repeated
                    // code the first label is kept.
                    if (m.Success && long.TryParse(m.Groups["v"].Value, out var v)) map.TryAdd(v, m.Groups["t"].Value);
                }
            return map.Count >= 2 ? map : null;      // pojedyncza linia to nie słownik — to ta sama informacja co opis
        });

    /// <summary>Podpowiedź do nagłówka kolumny: nazwa, typ i opis.</summary>
    public static string? HeaderTip(string column)
    {
        var doc = Find(column);
        if (doc is null) return null;
        var txt = doc.FullText.Trim();
        if (txt.Length == 0) txt = doc.Group;
        if (txt.Length == 0) return null;
        // Keeps at most 1500 characters, then appends an ellipsis.
        if (txt.Length > 1500) txt = txt[..1500] + "…";
        return $"{column} ({doc.SqlType.ToLowerInvariant()}){Environment.NewLine}{txt}";
    }
}
