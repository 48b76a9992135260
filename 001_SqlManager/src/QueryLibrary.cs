/*
 * Manages a library of parameterized SQL. Built-in templates are built in code on first use; user
 * queries are persisted in library.json, together with the last parameter values per query and
 * usage counters for built-ins. All stored state is the cached _data object under one lock: Data
 * loads it lazily, each change is written back through Save, and Changed is raised outside the
 * lock. PrepareWithParameters is the execution path. It merges declared and detected parameters,
 * fills initial values, shows the dialog, stores the answers and turns them into DECLARE lines
 * placed above each GO batch that uses them.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;

namespace SqlManager;

/// <summary>
/// Biblioteka zapytań w stylu szablonów XL – wzorce z parametrami i ostatnio
/// używane.
///
/// Plik: library.json w folderze konfiguracji
///  * wbudowane szablony XL nie są w pliku – są w kodzie i zyskują nowe
///    wersje wraz z programem (identyfikatory „xl.*”);
///  * „Moje zapytania” są w pliku i można je edytować, grupować w foldery
///    i eksportować/importować do udostępniania.
/// </summary>
public static class QueryLibrary
{
    /// <summary>Korzeń drzewa szablonów wbudowanych.</summary>
    public const string BuiltInRoot = "Szablony XL";
    /// <summary>Korzeń drzewa „Moje zapytania”.</summary>
    public const string UserRoot = "Moje zapytania";

    /// <summary>
    /// One lock for _data, _builtIn and library.json; every public reader and writer of the library
    /// takes it.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Case-insensitive property names let differently cased or hand-edited files load. Enums are
    /// written as names, null properties are omitted, and relaxed escaping keeps Polish letters and
    /// quotes readable instead of writing them as escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Matches a whole line that holds only GO, with an optional repeat count, in any case,
    /// including its line break. Because the pattern is one capturing group, Regex.Split keeps each
    /// GO line as its own element, so parts alternate batch, GO line, batch. For example, A newline
    /// GO newline B splits into A plus newline, GO plus newline, and B.
    /// </summary>
    static readonly Regex GoSplit = new(@"(^[ \t]*GO[ \t]*(?:\d+[ \t]*)?\r?$\n?)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Exact patterns, parsed with the invariant culture. They accept ISO with or without dashes,
    /// compact digits, and day-first dotted forms with or without leading zeros.
    /// </summary>
    static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyyMMdd", "dd.MM.yyyy", "d.M.yyyy", "yyyy-M-d" };
    /// <summary>
    /// Patterns for date and time values. Date-only forms are included, so a plain date means
    /// midnight.
    /// </summary>
    static readonly string[] DateTimeFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy" };
    /// <summary>
    /// Spots text that defines a procedure, function or trigger. DetectParameters then detects
    /// nothing, since the @ names there are the module's own parameters or locals.
    /// </summary>
    static readonly Regex ModuleDefinition = new(@"\b(CREATE|ALTER)\s+(OR\s+ALTER\s+)?(PROC|PROCEDURE|FUNCTION|TRIGGER)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Any CDN reference, with spaces around the dot or a bracket allowed, switches the type
    /// guesses for detected date and timestamp names to the XL integer types.
    /// </summary>
    static readonly Regex CdnReference = new(@"\bCDN\s*\.\s*\[?\w", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Shape of library.json. LastValues maps a query Id to parameter name and last text value, for
    /// both user and built-in queries. BuiltInUsage holds counters for built-ins, whose definitions
    /// are never written to the file.
    /// </summary>
    sealed class LibraryData
    {
        public int Version { get; set; } = 1;
        public List<LibraryQuery> Queries { get; set; } = new();
        public Dictionary<string, Dictionary<string, string>> LastValues { get; set; } = new();
        public Dictionary<string, UsageInfo> BuiltInUsage { get; set; } = new();
    }
    /// <summary>
    /// Counters for one built-in; LastUsed stays null until the first MarkUsed.
    /// </summary>
    sealed class UsageInfo { public DateTime? LastUsed { get; set; } public int UseCount { get; set; } }
    /// <summary>
    /// Envelope written by Export. Import reads only its Queries array, so Format, Version and
    /// Exported are informational.
    /// </summary>
    sealed class ExportFile
    {
        public string Format { get; set; } = "SQLens.QueryLibrary";
        public int Version { get; set; } = 1;
        public DateTime Exported { get; set; } = DateTime.Now;
        public List<LibraryQuery> Queries { get; set; } = new();
    }

    /// <summary>
    /// Loaded once by Data and kept for the rest of the process. Changes made to the file outside
    /// this process are not seen, and the next Save replaces them.
    /// </summary>
    static LibraryData _data;
    /// <summary>
    /// Built-in templates, built once. Their LastUsed and UseCount are refreshed from BuiltInUsage
    /// on every BuiltIn read.
    /// </summary>
    static List<LibraryQuery> _builtIn;

    static string FilePath => Path.Combine(ConnectionStore.Folder, "library.json");

    public static event Action Changed;

    /// <summary>Wbudowane szablony XL z licznikami użycia ze stanu lokalnego; tworzone przy pierwszym użyciu.</summary>
    public static IReadOnlyList<LibraryQuery> BuiltIn
    {
        get
        {
            lock (Lock)
            {
                _builtIn ??= CreateBuiltIn();
                LibraryData f = Data();
                // The same shared instances are updated and returned on every read, so callers see
                // current counters but receive the templates themselves, not copies.
                foreach (LibraryQuery q in _builtIn)
                {
                    f.BuiltInUsage.TryGetValue(q.Id, out UsageInfo u);
                    q.LastUsed = u?.LastUsed;
                    q.UseCount = u?.UseCount ?? 0;
                }
                return _builtIn;
            }
        }
    }

    /// <summary>Moje zapytania – kopie niezależne od stanu biblioteki.</summary>
    public static List<LibraryQuery> LoadUser()
    {
        // Each query is cloned with its own Id kept, so callers can edit the results without
        // touching _data until they call SaveUser.
        lock (Lock)
            return Data().Queries.Select(q => q.Clone(false)).ToList();
    }

    /// <summary>
    /// Built-ins come first, then user queries; only the user part is cloned.
    /// </summary>
    public static List<LibraryQuery> All()
        => BuiltIn.Concat(LoadUser()).ToList();

    /// <summary>Foldery użytkownika (znormalizowane, bez powtórzeń, posortowane).</summary>
    public static List<string> UserFolders()
    {
        // Folders are compared and sorted with the current culture, ignoring case. Bilans and
        // bilans appear once, spelled as in the first stored query that uses them. Queries with no
        // folder add nothing.
        lock (Lock)
            return Data().Queries
                .Select(q => NormalizeFolder(q.Folder))
                .Where(f => f.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
    }

    // --- Moje zapytania ------------------------------------------------------

    public static void SaveUser(LibraryQuery query)
    {
        // The check relies on the BuiltIn flag. Data and Import both reset that flag to false for
        // stored entries, so only in-code templates carry it.
        if (query.BuiltIn)
            throw new InvalidOperationException("Szablonów wbudowanych nie można zmieniać – użyj „Kopiuj do moich”.");
        lock (Lock)
        {
            LibraryData d = Data();
            // Stores a copy, so later edits to the caller's object reach _data only through
            // another save.
            LibraryQuery copy = query.Clone(false);
            copy.Folder = NormalizeFolder(copy.Folder);
            copy.Modified = DateTime.Now;
            // Created is filled only when the incoming object has none, normally on the first
            // save; afterwards it travels with the copy.
            copy.Created ??= copy.Modified;
            // Matching is by Id. A known Id is replaced in place, keeping its position; an unknown
            // Id is appended.
            int i = d.Queries.FindIndex(q => q.Id == copy.Id);
            if (i >= 0) d.Queries[i] = copy; else d.Queries.Add(copy);
            Save(d);
        }
        Changed?.Invoke();
    }

    public static void DeleteUser(IEnumerable<string> ids)
    {
        // Ids are deduplicated. Removing a query also drops its last parameter values. A built-in
        // Id only loses its last values, since built-ins are not in Queries.
        HashSet<string> set = ids.ToHashSet();
        lock (Lock)
        {
            LibraryData d = Data();
            d.Queries.RemoveAll(q => set.Contains(q.Id));
            foreach (string id in set)
                d.LastValues.Remove(id);
            Save(d);
        }
        Changed?.Invoke();
    }

    /// <summary>Ostatnie uruchomienie i licznik użyć – po cichu, bez zgłaszania błędów.</summary>
    public static void MarkUsed(LibraryQuery query)
    {
        // All failures are swallowed, so usage tracking cannot stop a query from running. On
        // failure Changed is not raised.
        try
        {
            lock (Lock)
            {
                LibraryData d = Data();
                DateTime now = DateTime.Now;
                // Built-in counters live in BuiltInUsage. User counters live on the stored query
                // found by Id; an Id no longer stored is skipped there.
                if (query.BuiltIn)
                {
                    if (!d.BuiltInUsage.TryGetValue(query.Id, out UsageInfo u))
                        d.BuiltInUsage[query.Id] = u = new UsageInfo();
                    u.LastUsed = now; u.UseCount++;
                }
                else
                {
                    LibraryQuery q = d.Queries.FirstOrDefault(x => x.Id == query.Id);
                    if (q is not null) { q.LastUsed = now; q.UseCount++; }
                }
                // The passed object is bumped as well, since it may be a clone outside _data that
                // a list is showing. For built-ins it is the shared template, which BuiltIn also
                // resets from BuiltInUsage on the next read.
                query.LastUsed = now; query.UseCount++;
                Save(d);
            }
            Changed?.Invoke();
        }
        catch { }
    }

    /// <summary>
    /// Always returns a new case-insensitive dictionary, empty when nothing was stored, so callers
    /// may change it freely.
    /// </summary>
    public static Dictionary<string, string> GetLastValues(string queryId)
    {
        lock (Lock)
            return Data().LastValues.TryGetValue(queryId, out Dictionary<string, string> v)
                ? new Dictionary<string, string>(v, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Ostatnie wartości parametrów – także dla szablonów wbudowanych; bez zgłaszania błędów.</summary>
    public static void SetLastValues(string queryId, IReadOnlyDictionary<string, string> values)
    {
        try
        {
            lock (Lock)
            {
                LibraryData d = Data();
                // Replaces the whole value set for the query. It is copied with a case-insensitive
                // comparer, so later changes to the caller's dictionary are not stored.
                d.LastValues[queryId] = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
                Save(d);
            }
        }
        catch { }
    }

    // --- Eksport / import ----------------------------------------------------

    /// <summary>Eksportuje zapytania (bez szablonów wbudowanych) do pliku wymiany.</summary>
    public static void Export(string path, IEnumerable<LibraryQuery> queries)
    {
        // Built-ins are filtered out. Exported copies keep their Ids, which Import replaces only
        // on conflict.
        var file = new ExportFile { Queries = queries.Where(q => !q.BuiltIn).Select(q => q.Clone(false)).ToList() };
        File.WriteAllText(path, JsonSerializer.Serialize(file, Json), new UTF8Encoding(false));
    }

    /// <summary>Importuje zapytania z pliku wymiany: duplikaty są pomijane, identyfikatory w konflikcie dostają nowe.</summary>
    public static (int imported, int skipped) Import(string path)
    {
        // A byte order mark is honoured when reading, so files saved with or without one both
        // load.
        string text = File.ReadAllText(path, Encoding.UTF8);
        List<LibraryQuery> incoming;
        // Text starting with an opening bracket is taken as a bare array of queries. Anything else
        // must be an object with a Queries property. TryGetProperty is case-sensitive, hence the
        // second, lowercase lookup.
        if (text.TrimStart().StartsWith('['))
            incoming = JsonSerializer.Deserialize<List<LibraryQuery>>(text, Json);
        else
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            if (!(doc.RootElement.TryGetProperty("Queries", out JsonElement q) || doc.RootElement.TryGetProperty("queries", out q)))
                throw new InvalidDataException("Plik nie zawiera listy zapytań („Queries”).");
            incoming = JsonSerializer.Deserialize<List<LibraryQuery>>(q.GetRawText(), Json);
        }
        // A JSON null deserializes to null; the library is left unchanged.
        if (incoming is null) return (0, 0);
        int added = 0, skipped = 0;
        lock (Lock)
        {
            LibraryData d = Data();
            foreach (LibraryQuery q in incoming)
            {
                // Entries without SQL, or null entries, count as skipped.
                if (q is null || string.IsNullOrWhiteSpace(q.Sql)) { skipped++; continue; }
                q.BuiltIn = false;
                q.Name = string.IsNullOrWhiteSpace(q.Name) ? "Zaimportowane zapytanie" : q.Name.Trim();
                q.Folder = NormalizeFolder(q.Folder);
                q.Parameters ??= new();
                // A duplicate has the same name, SQL and normalized folder as a stored query,
                // compared case-sensitively after trimming. Queries added earlier in this loop are
                // already stored, so importing the same file twice adds nothing the second time,
                // and repeated entries inside one file are added once.
                if (d.Queries.Any(e => e.Name == q.Name && e.Sql == q.Sql && NormalizeFolder(e.Folder) == q.Folder)) { skipped++; continue; }
                // A new Id is assigned when the Id is missing, already stored (including queries
                // added earlier in this import), or equal to a built-in Id. Ids therefore stay
                // unique across both trees, and MarkUsed and LastValues cannot confuse a user
                // query with a template.
                if (string.IsNullOrWhiteSpace(q.Id) || d.Queries.Any(e => e.Id == q.Id) || BuiltInIds.Contains(q.Id))
                    q.Id = Guid.NewGuid().ToString("N");
                q.Created ??= DateTime.Now;
                d.Queries.Add(q);
                added++;
            }
            // Saves and notifies only when something was added, so an all-skipped import leaves
            // the file untouched.
            if (added > 0) Save(d);
        }
        if (added > 0) Changed?.Invoke();
        return (added, skipped);
    }

    /// <summary>
    /// Builds a new set on each access. It touches _builtIn without locking, and it is only called
    /// from Import while Lock is held.
    /// </summary>
    static HashSet<string> BuiltInIds
    {
        get
        {
            _builtIn ??= CreateBuiltIn();
            return _builtIn.Select(q => q.Id).ToHashSet();
        }
    }

    /// <summary><c>"  /Bilans / 2026/ "</c> → <c>"Bilans/2026"</c>.</summary>
    public static string NormalizeFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "";
        // Backslashes count as separators, and empty segments and surrounding spaces vanish. So
        // \Bilans\\2026 becomes Bilans/2026, and input made only of slashes becomes empty, which
        // means no folder.
        string[] parts = folder.Replace('\\', '/').Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return string.Join("/", parts);
    }

    // --- Plik ----------------------------------------------------------------

    static LibraryData Data()
    {
        // Callers must hold Lock. After the first call the same object is always returned, whether
        // the load succeeded or failed.
        if (_data is not null) return _data;
        try
        {
            // A missing file leaves _data null, which becomes a new empty library below.
            if (File.Exists(FilePath))
                _data = JsonSerializer.Deserialize<LibraryData>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
        }
        catch
        {
            // When reading or parsing fails, the broken file is first copied aside under a
            // timestamped name. Only then does the library start empty, so the next Save does not
            // destroy the only copy.
            try { File.Copy(FilePath, FilePath + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true); } catch { }
            _data = null;
        }
        // A file that contains only null, or lacks some collections, is completed here, so later
        // code can rely on every collection being non-null.
        _data ??= new LibraryData();
        _data.Queries ??= new();
        _data.LastValues ??= new();
        _data.BuiltInUsage ??= new();
        foreach (LibraryQuery q in _data.Queries)
        {
            // Every stored query counts as a user query, and BuiltIn is not serialized. Parameters
            // is made non-null for callers that iterate it.
            q.BuiltIn = false;
            q.Parameters ??= new();
        }
        return _data;
    }

    /// <summary>
    /// Callers hold Lock and pass _data. Writing to a .tmp file and then moving it over
    /// library.json means a failed write leaves the previous file intact.
    /// </summary>
    static void Save(LibraryData data)
    {
        Directory.CreateDirectory(ConnectionStore.Folder);
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json), new UTF8Encoding(false));
        File.Move(tmp, FilePath, true);
    }

    // --- Parametry zapytania -------------------------------------------------

    /// <summary>Jak <see cref="PrepareWithParameters(DependencyObject, LibraryQuery, string)"/> z przyciskiem „OK”.</summary>
    public static string PrepareWithParameters(DependencyObject owner, LibraryQuery q)
        => PrepareWithParameters(owner, q, "OK");

    /// <summary>
    /// Rozstrzyga parametry zapytania do wykonania: najpierw okno parametrów
    /// (ostatnio użyte wartości albo wartości domyślne), potem składanie bloku
    /// DECLARE (per partia GO) dołączanego do tekstu zapytania. Zwraca SQL albo
    /// null przy anulowaniu. Bez parametrów zwraca zapytanie bez zmian.
    /// </summary>
    public static string PrepareWithParameters(DependencyObject owner, LibraryQuery q, string okText)
    {
        // Declared parameters plus those detected in the SQL. With none, the query is marked used
        // and returned unchanged, without showing a dialog.
        List<QueryParameter> pars = EffectiveParameters(q);
        if (pars.Count == 0)
        {
            MarkUsed(q);
            return q.Sql;
        }

        Dictionary<string, string> last = GetLastValues(q.Id);
        Dictionary<string, string> initial = new(StringComparer.OrdinalIgnoreCase);
        foreach (QueryParameter p in pars)
            initial[p.Name] = last.TryGetValue(p.Name, out string v) && ValidateValue(p, v) is null ? v : ResolveDefault(p);

        // The dialog returns null on cancel; in that case nothing is stored and usage is not
        // counted.
        Dictionary<string, string> values = QueryParametersDialog.Show(owner, q.Name, pars, initial, okText);
        if (values is null) return null;  // anulowano

        // Values are stored and usage counted before the SQL is built. ApplyParameters, through
        // DeclareLine, can throw FormatException for a value that fails ValidateValue.
        SetLastValues(q.Id, values);
        MarkUsed(q);
        return ApplyParameters(q.Sql, pars, values, q.Name);
    }

    /// <summary>
    /// Zdefiniowane parametry zapytania (kopie) plus dodatkowe wykryte w SQL.
    /// Nic nie zapisuje do biblioteki.
    /// </summary>
    public static List<QueryParameter> EffectiveParameters(LibraryQuery q)
    {
        // Works on clones, so trimming names and appending detections never alter the stored
        // query. Parameters with blank names are dropped.
        var pars = q.Parameters.Where(p => !string.IsNullOrWhiteSpace(p.Name)).Select(p => p.Clone()).ToList();
        foreach (QueryParameter p in pars)
            p.Name = p.Name.Trim().TrimStart('@');  // nazwa bez małpy
        // A detected name that is already defined, ignoring case, is skipped, so definitions
        // always win over guesses. New detections follow their order of first use in the SQL.
        var taken = pars.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (QueryParameter d in DetectParameters(q.Sql))
            if (taken.Add(d.Name))
                pars.Add(d);
        return pars;
    }

    /// <summary>
    /// Zwraca SQL z blokiem DECLARE z wartościami. Partie oddzielone
    /// GO traktowane są niezależnie – każda partia dostaje DECLARE zmiennych,
    /// których używa (DECLARE musi stać nad użyciem).
    /// </summary>
    public static string ApplyParameters(string sql, IReadOnlyList<QueryParameter> pars, IReadOnlyDictionary<string, string> values, string title = null)
    {
        // No parameters means the SQL is returned exactly as passed.
        if (pars.Count == 0) return sql;
        string[] parts = GoSplit.Split(sql);
        // Without a GO line the text is one batch, and it gets a single block with the title on
        // top, even for parameters the SQL no longer references.
        if (parts.Length <= 1)
            return BuildDeclareBlock(pars, values, title) + Environment.NewLine + sql;

        var sb = new StringBuilder();
        bool first = true;
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            // Odd indexes hold the GO lines that GoSplit captured; they are copied unchanged.
            if (i % 2 == 1) { sb.Append(part); continue; }  // linia z GO
            // Each batch gets DECLARE lines only for parameters it actually references, since a
            // variable does not survive GO. For example, with parameters A and B, and SELECT @A,
            // then GO, then SELECT @A, @B: the first batch gets a titled block with A, and the
            // second gets a block with A and B. A batch using none gets no block.
            HashSet<string> used = UsedVariables(part);
            List<QueryParameter> here = pars.Where(p => used.Contains(p.Name)).ToList();
            if (here.Count > 0)
            {
                // Only the first block actually emitted carries the query title in its header.
                string decl = BuildDeclareBlock(here, values, first ? title : null);
                // Unless the batch already starts with a line break, one is added after the GO
                // line, so a blank line separates GO from the DECLARE block.
                if (!first && !part.StartsWith('\n') && !part.StartsWith('\r')) sb.Append(Environment.NewLine);
                sb.Append(decl).Append(Environment.NewLine);
                first = false;
            }
            sb.Append(part);
        }
        return sb.ToString();
    }

    public static string BuildDeclareBlock(IEnumerable<QueryParameter> pars, IReadOnlyDictionary<string, string> values, string title = null)
    {
        // Writes a comment header, then one DeclareLine per parameter in the given order. The
        // title is flattened to one line so that a line break in a query name cannot end the
        // comment and turn the rest into SQL.
        var sb = new StringBuilder("-- Parametry");
        if (!string.IsNullOrWhiteSpace(title)) sb.Append(" zapytania „").Append(OneLine(title)).Append('”');
        sb.Append(" (Biblioteka zapytań SQLens)").Append(Environment.NewLine);
        foreach (QueryParameter p in pars)
        {
            // A missing key leaves v null, which DeclareLine turns into NULL.
            values.TryGetValue(p.Name, out string v);
            sb.Append(DeclareLine(p, v)).Append(Environment.NewLine);
        }
        return sb.ToString();
    }

    /// <summary>Linia DECLARE dla jednego parametru (z komentarzem dla daty/TimeStampu XL); NULL dla braku wartości i dla pustej wartości typów innych niż tekst i lista.</summary>
    public static string DeclareLine(QueryParameter p, string value)
    {
        // Validates again, so an invalid value raises FormatException naming the variable instead
        // of producing broken SQL. A null value always passes.
        string err = ValidateValue(p, value);  // np. niepoprawna data – nie wklejaj błędu do SQL
        if (err is not null) throw new FormatException("@" + p.Name + ": " + err);
        string var = "@" + p.Name.TrimStart('@');
        var inv = CultureInfo.InvariantCulture;
        // Empty text means NULL for numeric, date and boolean types. Text keeps the empty string
        // as N''; a List with all-integer options checks for empty text itself below.
        bool isNull = value is null || (value.Length == 0 && p.Type != QueryParamType.Text && p.Type != QueryParamType.List);
        switch (p.Type)
        {
            case QueryParamType.Int:
                if (isNull) return $"DECLARE {var} int = NULL;";
                // Cannot fail here, because ValidateValue has accepted the trimmed text. For
                // example, 42 is declared as int, while 3000000000 is outside the int range and is
                // declared as bigint.
                long lv = long.Parse(value.Trim(), NumberStyles.AllowLeadingSign, inv);
                return $"DECLARE {var} {(lv >= int.MinValue && lv <= int.MaxValue ? "int" : "bigint")} = {lv.ToString(inv)};";
            case QueryParamType.Decimal:
                return isNull ? $"DECLARE {var} decimal(28,8) = NULL;"
                              : $"DECLARE {var} decimal(28,8) = {ParseDecimal(value).Value.ToString(inv)};";
            case QueryParamType.Date:
                return isNull ? $"DECLARE {var} date = NULL;"
                              : $"DECLARE {var} date = '{ParseDate(value).Value:yyyyMMdd}';";
            case QueryParamType.XlDate:
            {
                if (isNull) return $"DECLARE {var} int = NULL; -- data XL";
                DateTime d = ParseDate(value).Value;
                // An XL date is the whole number of days from XlTypes.DateBase. The trailing
                // comment repeats the calendar date, so the generated script stays readable.
                return $"DECLARE {var} int = {(d - XlTypes.DateBase).Days.ToString(inv)}; -- {d:yyyy-MM-dd} (data XL)";
            }
            case QueryParamType.XlTimestamp:
            {
                if (isNull) return $"DECLARE {var} int = NULL; -- TimeStamp XL";
                DateTime d = ParseDateTime(value).Value;
                // An XL timestamp is the number of seconds from XlTypes.TimestampBase, truncated
                // toward zero. ValidateValue has already kept it within 0 to int.MaxValue, so the
                // int declaration holds it.
                long ts = (long)(d - XlTypes.TimestampBase).TotalSeconds;
                return $"DECLARE {var} int = {ts.ToString(inv)}; -- {d:yyyy-MM-dd HH:mm:ss} (TimeStamp XL)";
            }
            case QueryParamType.Bool:
                // Only 1, or true in any case, gives 1; the other accepted values, 0 and false,
                // give 0.
                return isNull ? $"DECLARE {var} bit = NULL;" : $"DECLARE {var} bit = {(IsTrue(value) ? 1 : 0)};";
            case QueryParamType.List:
            {
                List<(string Value, string Label)> options = p.ParseOptions();
                // A list whose options are all integers is declared as a number rather than text.
                // For example, the options 2=należności; 1=zobowiązania with value 2 give an int
                // of 2 followed by a comment with the label należności.
                bool numeric = options.Count > 0 && options.All(o => long.TryParse(o.Value, NumberStyles.AllowLeadingSign, inv, out _));
                if (numeric)
                {
                    if (value is null || value.Length == 0) return $"DECLARE {var} int = NULL;";
                    long number = long.Parse(value.Trim(), NumberStyles.AllowLeadingSign, inv);
                    // A value not among the options yields a default tuple with a null label. So,
                    // like a label that merely repeats the value, it adds no comment.
                    string lab = options.FirstOrDefault(o => o.Value == value.Trim()).Label;
                    string c = string.IsNullOrEmpty(lab) || lab == value.Trim() ? "" : " -- " + OneLine(lab);
                    return $"DECLARE {var} {(number >= int.MinValue && number <= int.MaxValue ? "int" : "bigint")} = {number.ToString(inv)};{c}";
                }
                // Other lists follow the text rule: N'' for an empty string and NULL only for a
                // missing value.
                return value is null ? $"DECLARE {var} nvarchar(4000) = NULL;" : $"DECLARE {var} nvarchar({SqlLen(value)}) = {SqlString(value)};";
            }
            default:  // Text
                return value is null ? $"DECLARE {var} nvarchar(4000) = NULL;" : $"DECLARE {var} nvarchar({SqlLen(value)}) = {SqlString(value)};";
        }
    }

    /// <summary>Literał N'…' z podwojonymi apostrofami – bez interpolacji: to tekst użytkownika.</summary>
    public static string SqlString(string value) => "N'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Declares nvarchar(4000) up to that length and nvarchar(max) beyond it, so the declared type
    /// never truncates the literal.
    /// </summary>
    static string SqlLen(string value) => value.Length <= 4000 ? "4000" : "max";
    /// <summary>
    /// Turns each run of line breaks into a space, so text placed after -- cannot spill onto a new
    /// SQL line.
    /// </summary>
    static string OneLine(string s) => Regex.Replace(s, @"[\r\n]+", " ").Trim();

    /// <summary>
    /// Returns null when the value is acceptable, otherwise a short Polish message for the dialog.
    /// Null, and empty text of any type, are always accepted because they stand for NULL. Text and
    /// lists without integer options accept anything.
    /// </summary>
    public static string ValidateValue(QueryParameter p, string value)
    {
        if (value is null) return null;
        string v = value.Trim();
        switch (p.Type)
        {
            case QueryParamType.Int:
                return v.Length == 0 || long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _) ? null : "oczekiwana liczba całkowita";
            case QueryParamType.Decimal:
                return v.Length == 0 || ParseDecimal(v) is not null ? null : "oczekiwana liczba";
            case QueryParamType.Date:
                return v.Length == 0 || ParseDate(v) is not null ? null : "nieprawidłowa data";
            case QueryParamType.XlDate:
            {
                if (v.Length == 0) return null;
                DateTime? d = ParseDate(v);
                if (d is null) return "nieprawidłowa data";
                // A date before XlTypes.DateBase would give a negative day count, so it is
                // rejected even though it parses.
                return d.Value >= XlTypes.DateBase ? null : "data przed 1800-12-28";
            }
            case QueryParamType.XlTimestamp:
            {
                if (v.Length == 0) return null;
                DateTime? d = ParseDateTime(v);
                if (d is null) return "nieprawidłowa data i godzina";
                double ts = (d.Value - XlTypes.TimestampBase).TotalSeconds;
                // The seconds must fit a non-negative int, to match the int type DeclareLine
                // writes.
                return ts >= 0 && ts <= int.MaxValue ? null : "TimeStamp XL obejmuje lata 1990–2058";
            }
            case QueryParamType.Bool:
                // Accepts 0, 1, and true or false in any case, matching what IsTrue and
                // DeclareLine understand.
                return v.Length == 0 || v == "0" || v == "1" || bool.TryParse(v, out _) ? null : "oczekiwane 1 lub 0";
            case QueryParamType.List:
            {
                List<(string Value, string Label)> options = p.ParseOptions();
                // Only lists whose options are all integers check the value, and only that it is
                // an integer. It need not be one of the listed options.
                return options.Count > 0 && options.All(o => long.TryParse(o.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
                       && v.Length != 0 && !long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)
                    ? "oczekiwana liczba całkowita" : null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Only 1, or true in any case, counts as true; 0, false and any other text count as false.
    /// </summary>
    static bool IsTrue(string v) => v.Trim() == "1" || (bool.TryParse(v.Trim(), out bool b) && b);

    internal static decimal? ParseDecimal(string v)
    {
        // Ordinary and non-breaking spaces, used as thousand separators, are removed. A comma
        // becomes the decimal point only when there is no dot. So 1 234,50 parses as 1234.50,
        // while 1,234.50 treats the comma as a group separator, which NumberStyles.Number allows.
        string s = v.Trim().Replace(" ", "").Replace('\u00A0'.ToString(), "");
        if (s.Contains(',') && !s.Contains('.')) s = s.Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : null;
    }

    /// <summary>
    /// Only text that exactly matches one of DateFormats is accepted, and the time part is dropped.
    /// </summary>
    internal static DateTime? ParseDate(string v)
        => DateTime.TryParseExact(v.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d.Date : null;

    /// <summary>
    /// Keeps the time; a date-only input gives midnight.
    /// </summary>
    internal static DateTime? ParseDateTime(string v)
        => DateTime.TryParseExact(v.Trim(), DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;

    /// <summary>Domyślna wartość parametru – rozwiązuje tokeny dat (today, monthStart…), now (-N h) oraz year/month.</summary>
    public static string ResolveDefault(QueryParameter p)
    {
        // Each type reads the trimmed default in its own way. The result is the dialog's initial
        // text, and null means the field starts empty.
        string def = p.Default?.Trim();
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (p.Type)
        {
            case QueryParamType.Date:
            case QueryParamType.XlDate:
            {
                if (string.IsNullOrEmpty(def)) return null;
                // Day tokens are tried before literal dates. The result is always written
                // yyyy-MM-dd, which ParseDate accepts back; an unrecognized default gives null.
                DateTime? d = DateToken(def) ?? ParseDate(def);
                return d?.ToString("yyyy-MM-dd", inv);
            }
            case QueryParamType.XlTimestamp:
            {
                if (string.IsNullOrEmpty(def)) return null;
                DateTime? d = null;
                // Accepts now, or now minus a number of hours, in any case and with optional
                // spaces. For example, now - 24h is the current time a day earlier.
                Match m = Regex.Match(def, @"^now(?:\s*-\s*(\d+)\s*h)?$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    d = DateTime.Now;
                    if (m.Groups[1].Success) d = d.Value.AddHours(-int.Parse(m.Groups[1].Value, inv));
                    // Drops the fraction of a second, so the text round-trips exactly through the
                    // seconds-only format.
                    d = d.Value.AddTicks(-(d.Value.Ticks % TimeSpan.TicksPerSecond));
                }
                // Otherwise day tokens such as monthStart give midnight of that day, and literal
                // date-times are parsed; anything else gives null.
                d ??= DateToken(def) ?? ParseDateTime(def);
                return d?.ToString("yyyy-MM-dd HH:mm:ss", inv);
            }
            case QueryParamType.Int:
                if (string.IsNullOrEmpty(def)) return null;
                // year and month, in any case, become today's numbers; any other text is passed
                // through as written.
                switch (def.ToLowerInvariant())
                {
                    case "year": return DateTime.Today.Year.ToString(inv);
                    case "month": return DateTime.Today.Month.ToString(inv);
                    default: return def;
                }
            case QueryParamType.Decimal:
                return string.IsNullOrEmpty(def) ? null : def;
            case QueryParamType.Bool:
                // A boolean always starts with a value: no default means 0.
                return string.IsNullOrEmpty(def) ? "0" : (IsTrue(def) ? "1" : "0");
            case QueryParamType.List:
            {
                List<(string Value, string Label)> options = p.ParseOptions();
                // A default equal to an option's value, compared case-sensitively, is kept.
                // Otherwise the first option wins; with no options, the raw default is returned.
                if (def is not null && options.Any(o => o.Value == def)) return def;
                return options.Count > 0 ? options[0].Value : def;
            }
            default:
                // Text keeps the untrimmed Default and uses the empty string when none is set.
                return p.Default ?? "";
        }
    }

    /// <summary>
    /// Recognizes today, also in two Polish spellings, with an optional signed day offset, plus the
    /// start and end of the current or previous month and year. Any other text returns null, so the
    /// caller falls back to parsing a literal date.
    /// </summary>
    static DateTime? DateToken(string token)
    {
        DateTime t = DateTime.Today;
        Match m = Regex.Match(token, @"^(?:today|dziś|dzis)\s*(?:([+-])\s*(\d+))?$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            if (!m.Groups[1].Success) return t;
            int n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // For example, today-7 is seven days ago and dziś + 1 is tomorrow.
            return m.Groups[1].Value == "-" ? t.AddDays(-n) : t.AddDays(n);
        }
        // Every month token starts from the first of the current month. Month ends are the day
        // before a first, so month lengths and the change from January to the previous December
        // come out right.
        DateTime first = new(t.Year, t.Month, 1);
        switch (token.ToLowerInvariant())
        {
            case "monthstart": return first;
            case "monthend": return first.AddMonths(1).AddDays(-1);
            case "prevmonthstart": return first.AddMonths(-1);
            case "prevmonthend": return first.AddDays(-1);
            case "yearstart": return new DateTime(t.Year, 1, 1);
            case "yearend": return new DateTime(t.Year, 12, 31);
            case "prevyearstart": return new DateTime(t.Year - 1, 1, 1);
            case "prevyearend": return new DateTime(t.Year - 1, 12, 31);
        }
        return null;
    }

    /// <summary>
    /// Wykrywa zmienne @ używane w SQL, a niezadeklarowane (z pominięciem literałów i komentarzy).
    /// Dla definicji procedur, funkcji i wyzwalaczy zwraca pustą listę. Gdy SQL odwołuje się do CDN.*,
    /// typy zgadywane są jak dla XL.
    /// </summary>
    public static List<QueryParameter> DetectParameters(string sql)
    {
        var pars = new List<QueryParameter>();
        // Returns at once when there is no @ at all; the list is empty, never null.
        if (string.IsNullOrWhiteSpace(sql) || !sql.Contains('@')) return pars;
        // Literals and comments are blanked first, so @x inside a string or comment is not
        // counted, and neither is a CREATE PROCEDURE that appears only in a comment.
        string code = StripLiterals(sql);
        if (ModuleDefinition.IsMatch(code)) return pars;

        bool xl = CdnReference.IsMatch(code);
        // The walk tracks parenthesis depth and the last statement keyword seen at depth 0. That
        // keyword is what separates a procedure argument name after EXEC from a variable that
        // needs a value.
        List<Token> tokens = Tokenize(code);
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var orderedUnknown = new List<string>();
        var seenUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string lastKeyword = null;
        int depth = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            Token t = tokens[i];
            if (t.Kind == TokKind.Punct)
            {
                if (t.Text == "(") depth++;
                else if (t.Text == ")") depth = Math.Max(0, depth - 1);
                else if (t.Text == ";" && depth == 0) lastKeyword = null;  // koniec instrukcji
                continue;
            }
            if (t.Kind == TokKind.Word)
            {
                if (depth == 0 && StatementKeywords.Contains(t.Text))
                {
                    lastKeyword = t.Text.ToUpperInvariant();
                    // DECLARE lists are consumed by ParseDeclare, which records the names. i is
                    // set one before its returned index because the loop increments it.
                    if (lastKeyword == "DECLARE")
                        i = ParseDeclare(tokens, i + 1, declared) - 1;
                }
                continue;
            }
            // po EXEC „@nazwa =” to parametr procedury, nie kandydat
            bool assign = i + 1 < tokens.Count && tokens[i + 1].Kind == TokKind.Punct && tokens[i + 1].Text == "=";
            bool execParam = assign && (lastKeyword == "EXEC" || lastKeyword == "EXECUTE");
            // Each unknown name is recorded once, ignoring case, in order of first use.
            if (!execParam && seenUnknown.Add(t.Text))
                orderedUnknown.Add(t.Text);
        }
        // Declared names are removed only at the end, so a variable used before its DECLARE in the
        // text is still treated as declared.
        foreach (string name in orderedUnknown)
            if (!declared.Contains(name))
                pars.Add(GuessParameter(name, xl));
        return pars;
    }

    /// <summary>
    /// Collects every variable name in a batch, declared or not, ignoring case; @@ names never
    /// appear because the tokenizer drops them.
    /// </summary>
    static HashSet<string> UsedVariables(string sql)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!sql.Contains('@')) return set;
        foreach (Token t in Tokenize(StripLiterals(sql)))
            if (t.Kind == TokKind.Var) set.Add(t.Text);
        return set;
    }

    /// <summary>
    /// Words that start a statement. At depth 0 they replace the EXEC context in DetectParameters
    /// and end a DECLARE list in ParseDeclare; matching ignores case.
    /// </summary>
    static readonly HashSet<string> StatementKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "SET", "IF", "ELSE", "WHILE", "INSERT", "UPDATE", "DELETE", "MERGE", "WITH", "BEGIN", "END",
        "DECLARE", "EXEC", "EXECUTE", "RETURN", "PRINT", "CREATE", "ALTER", "DROP", "USE", "GO", "OPEN",
        "FETCH", "CLOSE", "DEALLOCATE", "TRUNCATE", "RAISERROR", "THROW", "WAITFOR", "BREAK", "CONTINUE",
        "GRANT", "REVOKE", "DENY"
    };

    /// <summary>Zwraca indeks pierwszego tokenu za listą deklaracji.</summary>
    static int ParseDeclare(List<Token> tokens, int i, HashSet<string> declared)
    {
        // Each round starts at a variable: it records the name, then skips the type and any
        // initializer until a comma at depth 0 (the next variable), a semicolon or statement
        // keyword at depth 0, or the end. For DECLARE @a int = 1, @b date; SELECT @a, both names
        // are recorded and the returned index points at the semicolon. A non-variable start, as in
        // DECLARE c CURSOR, returns at once.
        while (i < tokens.Count)
        {
            if (tokens[i].Kind != TokKind.Var)
                return i;
            declared.Add(tokens[i].Text);
            i++;
            int depth = 0;
            for (; i < tokens.Count; i++)
            {
                Token t = tokens[i];
                if (t.Kind == TokKind.Punct)
                {
                    if (t.Text == "(") depth++;
                    else if (t.Text == ")") depth--;
                    else if (depth == 0 && t.Text == ",") { i++; break; }
                    else if (depth == 0 && t.Text == ";") return i;
                }
                else if (depth == 0 && t.Kind == TokKind.Word && StatementKeywords.Contains(t.Text))
                    return i;
            }
            if (i >= tokens.Count) return i;
        }
        return i;
    }

    // Prosty tokenizer T-SQL (bez parsera serwera).

    enum TokKind { Word, Var, Punct }
    readonly record struct Token(TokKind Kind, string Text);

    /// <summary>
    /// Turns literal-stripped text into three kinds of token. Var holds a name without its @. Word
    /// covers identifiers, temporary-table names and numbers, each number collapsed to 0. Punct is
    /// a single character, except that &lt;=, &gt;=, &lt;&gt;, !=, !&gt; and &gt;&gt; are kept as
    /// pairs. Whitespace is skipped.
    /// </summary>
    static List<Token> Tokenize(string code)
    {
        var tokens = new List<Token>();
        int i = 0, n = code.Length;
        while (i < n)
        {
            char c = code[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '@')
            {
                // @@ names such as @@ROWCOUNT are system functions and produce no token.
                if (i + 1 < n && code[i + 1] == '@')  // @@zmienna systemowa
                {
                    i += 2;
                    while (i < n && IsIdentChar(code[i])) i++;
                    continue;
                }
                int start = i + 1; i++;
                while (i < n && IsIdentChar(code[i])) i++;
                // A variable needs a letter or underscore right after @, so a lone @ or @1 yields
                // no token.
                if (i > start && IsIdentStart(code[start])) tokens.Add(new Token(TokKind.Var, code.Substring(start, i - start)));
                continue;
            }
            // Temporary-table names starting with # are read as one word.
            if (IsIdentStart(c) || c == '#')
            {
                int start = i;
                while (i < n && (IsIdentChar(code[i]) || code[i] == '#')) i++;
                tokens.Add(new Token(TokKind.Word, code.Substring(start, i - start)));
                continue;
            }
            if (char.IsDigit(c))
            {
                while (i < n && (char.IsLetterOrDigit(code[i]) || code[i] == '.')) i++;
                // Numbers, with decimals or letter suffixes such as 1e5, become one placeholder
                // word; only their position matters for detection.
                tokens.Add(new Token(TokKind.Word, "0"));
                continue;
            }
            if ((c == '<' || c == '>' || c == '!') && i + 1 < n && (code[i + 1] == '=' || code[i + 1] == '>'))
            {
                tokens.Add(new Token(TokKind.Punct, code.Substring(i, 2)));
                i += 2;
                continue;
            }
            tokens.Add(new Token(TokKind.Punct, c.ToString()));
            i++;
        }
        return tokens;
    }

    static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
    /// <summary>
    /// Characters after the first follow T-SQL identifier rules, which allow _, @, # and $.
    /// </summary>
    static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '@';

    /// <summary>Zaślepia komentarze i literały, zachowując długość tekstu i nowe wiersze.</summary>
    internal static string StripLiterals(string sql)
    {
        // Works on a copy of the same length, so positions match the input. Line breaks are kept,
        // so line-based patterns such as the GO split see the same lines.
        var sb = new StringBuilder(sql);
        int i = 0, n = sql.Length;
        void Blank(int from, int to) { for (int j = from; j < to && j < n; j++) if (sb[j] != '\r' && sb[j] != '\n') sb[j] = ' '; }
        while (i < n)
        {
            char c = sql[i];
            // A -- comment runs up to the line feed but not including it.
            if (c == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                int start = i;
                while (i < n && sql[i] != '\n') i++;
                Blank(start, i);
            }
            else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int start = i; int depth = 0;
                while (i < n)
                {
                    if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                    else i++;
                }
                Blank(start, i);
            }
            else if (c == '\'' || c == '"' || c == '[')
            {
                // Strings, double-quoted identifiers and bracketed identifiers end at their
                // matching close. A doubled close ('', "" or ]]) is an escape, not an end, and an
                // unclosed one runs to the end of the text.
                char close = c == '[' ? ']' : c;
                int start = i; i++;
                while (i < n)
                {
                    if (sql[i] == close)
                    {
                        if (i + 1 < n && sql[i + 1] == close) { i += 2; continue; }  // '' / "" / ]]
                        i++; break;
                    }
                    i++;
                }
                Blank(start, i);
                // One character is left at the start of each blanked span: 0 for a string, so it
                // reads like a value, and x for a quoted identifier, so it reads like a word. For
                // example, [Data od] becomes x followed by spaces.
                if (start < n) sb[start] = c == '\'' ? '0' : 'x';  // literał / identyfikator jako pojedynczy token
            }
            else i++;
        }
        return sb.ToString();
    }

    /// <summary>Zgaduje typ i wartość domyślną parametru z nazwy zmiennej (przy <paramref name="xl"/> daty jako daty XL).</summary>
    internal static QueryParameter GuessParameter(string name, bool xl)
    {
        // Guesses from the lowercase name, checking groups in order; the first match wins. Names
        // starting with czy, tylko or pokaz become Bool with 0. In XL mode, ts-prefixed or
        // timestamp-like names become XlTimestamp defaulting to now. Names starting with data,
        // termin or dzien become dates. Id, number and count-like names become Int; everything
        // else becomes Text with an empty default.
        string l = name.ToLowerInvariant();
        // The label is derived from the name, and the description marks the parameter as
        // auto-detected, so the dialog shows it as a guess.
        var p = new QueryParameter { Name = name, Label = SplitWords(name), Description = "Wykryty automatycznie" };
        if (l.StartsWith("czy") || l.StartsWith("tylko") || l.StartsWith("pokaz") || l.StartsWith("pokaż"))
        {
            p.Type = QueryParamType.Bool; p.Default = "0"; return p;
        }
        // Checked before dates, so in XL mode a name starting with ts is a timestamp even if it
        // also ends with a date-like word.
        if (xl && (l.StartsWith("ts") || l.EndsWith("tstamp") || l.EndsWith("timestamp") || l.EndsWith("lastmod")))
        {
            p.Type = QueryParamType.XlTimestamp; p.Default = "now"; return p;
        }
        if (l.StartsWith("data") || l.StartsWith("termin") || l.StartsWith("dzien") || l.StartsWith("dzień"))
        {
            p.Type = xl ? QueryParamType.XlDate : QueryParamType.Date;
            // For example, DataOd gets monthStart and DataDo gets today. XL queries use XlDate and
            // others plain Date, which decides whether DECLARE writes a day number or a date
            // literal.
            p.Default = l.EndsWith("od") || l.EndsWith("from") ? "monthStart" : "today";
            return p;
        }
        // For example, KntGIDNumer ends with numer and becomes Int. Rok and Miesiac also get the
        // year and month tokens that ResolveDefault turns into today's values. Other Int guesses
        // have no default and start empty.
        if (l.EndsWith("numer") || l.EndsWith("typ") || l.EndsWith("id") || l.EndsWith("lp") || l == "rok" || l == "ile" || l.StartsWith("gid") || l == "top" || l == "dni" || l == "miesiac" || l == "miesiąc" || l == "limit" || l == "godzin" || l.StartsWith("ile"))
        {
            p.Type = QueryParamType.Int;
            if (l == "rok") p.Default = "year";
            else if (l == "miesiac" || l == "miesiąc") p.Default = "month";
            return p;
        }
        p.Type = QueryParamType.Text; p.Default = "";
        return p;
    }

    /// <summary>StawkaPodVAT → „Stawka pod VAT”; TwrKod → „Twr kod” (seria dużych liter bez rozdzielania).</summary>
    static string SplitWords(string name)
    {
        // Puts a space between a lowercase and an uppercase letter, and before the last capital of
        // a run that is followed by lowercase; underscores become spaces. Words after the first
        // are lowercased unless they are all-capital runs of two or more letters. So StawkaPodVAT
        // gives Stawka pod VAT, and GIDNumer gives GID numer.
        string s = Regex.Replace(name.Replace('_', ' '), @"(?<=\p{Ll})(?=\p{Lu})|(?<=\p{Lu})(?=\p{Lu}\p{Ll})", " ").Trim();
        // A name made only of underscores leaves nothing, so the raw name is returned.
        if (s.Length == 0) return name;
        string[] words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 1; i < words.Length; i++)
            if (!(words[i].Length > 1 && words[i].All(char.IsUpper)))
                words[i] = words[i].ToLowerInvariant();
        return string.Join(" ", words);
    }

    // --- Wbudowane szablony XL ---------------------------------------------

    const string StanTrN =
        "CASE n.TrN_Stan WHEN 0 THEN N'w edycji' WHEN 1 THEN N'bufor' WHEN 2 THEN N'bufor (po edycji)'\r\n"
      + "            WHEN 3 THEN N'zatwierdzony' WHEN 4 THEN N'zatwierdzony (po edycji płatności)'\r\n"
      + "            WHEN 5 THEN N'rozliczony' WHEN 6 THEN N'anulowany' END";

    /// <summary>
    /// Top-level folder names of the built-in tree; folder values use the same slash-separated form
    /// as user folders.
    /// </summary>
    const string FDok = "Dokumenty handlowe";
    const string FKnt = "Kontrahenci";
    const string FTwr = "Towary";
    const string FZam = "Zamówienia";
    const string FMag = "Magazyn";
    const string FTech = "Techniczne";

    const string DokTypy = "0=(wszystkie); 2033=FS – faktura sprzedaży; 2041=FSK – korekta FS; 2034=PA – paragon; 2042=PAK – korekta PA; 2037=FSE – faktura eksportowa; 2001=WZ – wydanie zewnętrzne; 2009=WZK – korekta WZ; 2005=WZE – WZ eksportowe; 1521=FZ – faktura zakupu; 1529=FZK – korekta FZ; 1489=PZ – przyjęcie zewnętrzne; 1497=PZK – korekta PZ; 1616=RW – rozchód wewnętrzny; 1617=PW – przychód wewnętrzny; 1603=MMW – przesunięcie (wydanie); 1604=MMP – przesunięcie (przyjęcie)";
    /// <summary>
    /// Same form, limited to warehouse document types, with 0 as the all-types choice for the
    /// warehouse document query.
    /// </summary>
    const string MagTypy = "0=(wszystkie magazynowe); 1489=PZ; 1497=PZK; 2001=WZ; 2009=WZK; 1616=RW; 1624=RWK; 1617=PW; 1625=PWK; 1603=MMW; 1604=MMP";

    /// <summary>
    /// Shorthand factory for template parameters; the arguments left unset stay null, and null
    /// Options means the parameter is not a list.
    /// </summary>
    static QueryParameter P(string name, QueryParamType type, string label, string def = null, string desc = null, string options = null)
        => new() { Name = name, Type = type, Label = label, Default = def, Description = desc, Options = options };
    /// <summary>
    /// Shared builders, so every period template uses the same names, labels and defaults. Both are
    /// XL dates, so the chosen days become day numbers in DECLARE and compare directly with the int
    /// date columns.
    /// </summary>
    static QueryParameter POd() => P("DataOd", QueryParamType.XlDate, "Data od", "monthStart", "Początek okresu (włącznie)");
    static QueryParameter PDo() => P("DataDo", QueryParamType.XlDate, "Data do", "today", "Koniec okresu (włącznie)");
    /// <summary>
    /// Text filters are LIKE patterns. The default % is tested explicitly in the SQL to mean all;
    /// an empty default matches only empty values until the user types a pattern.
    /// </summary>
    static QueryParameter PKnt(string def = "%") => P("Kontrahent", QueryParamType.Text, "Kontrahent", def, "Akronim kontrahenta – można użyć % (np. ABC%); % = wszyscy");
    static QueryParameter PTwr(string def = "") => P("Towar", QueryParamType.Text, "Towar", def, "Kod towaru – można użyć % (np. ETYKIETA%); % = wszystkie");
    static QueryParameter PMag(string def = "%") => P("Magazyn", QueryParamType.Text, "Magazyn", def, "Kod magazynu (MAG_Kod) – można użyć %; % = wszystkie");

    /// <summary>
    /// Builds one built-in query. The Id gets the xl. prefix, the {StanTrN} placeholder is replaced
    /// by the shared CASE expression, and the SQL is trimmed to end with exactly one line break.
    /// The parameter array becomes the list in the given order, and BuiltIn is set so SaveUser and
    /// Export keep it out of the user store.
    /// </summary>
    static LibraryQuery T(string id, string folder, string name, string description, string sql, params QueryParameter[] pars)
        => new()
        {
            Id = "xl." + id, Folder = folder, Name = name, Description = description,
            Sql = sql.Replace("{StanTrN}", StanTrN.Trim()).Trim() + Environment.NewLine,
            Parameters = pars.ToList(), BuiltIn = true
        };

    /// <summary>Wbudowana biblioteka szablonów XL.</summary>
    static List<LibraryQuery> CreateBuiltIn() => new()
    {
        // -------- Dokumenty handlowe
        T("dok.gid", FDok, "Dokument handlowy z pozycjami (GIDNumer)",
          "Nagłówek dokumentu handlowego/magazynowego (CDN.TraNag) oraz jego pozycje (CDN.TraElem) wg TrN_GIDNumer. Dwa zestawy wyników: nagłówek i pozycje.",
          @"-- Nagłówek dokumentu
SELECT n.TrN_GIDTyp AS GIDTyp, n.TrN_GIDNumer AS GIDNumer,
       CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data2, 0), '18001228')) AS [Data wystawienia],
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data3, 0), '18001228')) AS [Data sprzedaży/zakupu],
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_DataMag, 0), '18001228')) AS [Data magazynowa],
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Termin, 0), '18001228')) AS [Termin płatności],
       k.Knt_Akronim AS Kontrahent, k.Knt_Nazwa1 AS [Nazwa kontrahenta], k.Knt_Nip AS NIP,
       n.TrN_DokumentObcy AS [Dokument obcy],
       IIF(n.TrN_NettoR <> 0, n.TrN_NettoR, n.TrN_NettoP) AS Netto,
       IIF(n.TrN_NettoR <> 0, n.TrN_VatR, n.TrN_VatP) AS VAT,
       n.TrN_Waluta AS Waluta, n.TrN_FormaNazwa AS [Forma płatności],
       {StanTrN} AS Stan,
       mz.MAG_Kod AS [Magazyn źródłowy], md.MAG_Kod AS [Magazyn docelowy],
       o.Ope_Ident AS [Wystawił],
       DATEADD(second, NULLIF(n.TrN_LastMod, 0), '19900101') AS [Ostatnia modyfikacja]
FROM CDN.TraNag n
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
LEFT JOIN CDN.Magazyny mz ON mz.MAG_GIDTyp = n.TrN_MagZTyp AND mz.MAG_GIDNumer = n.TrN_MagZNumer
LEFT JOIN CDN.Magazyny md ON md.MAG_GIDTyp = n.TrN_MagDTyp AND md.MAG_GIDNumer = n.TrN_MagDNumer
LEFT JOIN CDN.OpeKarty o ON o.Ope_GIDTyp = n.TrN_OpeTypW AND o.Ope_GIDNumer = n.TrN_OpeNumerW
WHERE n.TrN_GIDNumer = @GIDNumer;

-- Pozycje
SELECT e.TrE_Pozycja AS Lp, e.TrE_TwrKod AS Kod, e.TrE_TwrNazwa AS Nazwa,
       e.TrE_Ilosc AS [Ilość], t.Twr_Jm AS Jm, e.TrE_Cena AS Cena, e.TrE_Rabat AS [Rabat %],
       e.TrE_WartoscPoRabacie AS [Wartość (waluta dok.)], e.TrE_Waluta AS Waluta,
       e.TrE_KsiegowaNetto AS [Netto PLN], e.TrE_KsiegowaBrutto AS [Brutto PLN],
       e.TrE_GrupaPod AS [Grupa VAT], e.TrE_StawkaPod AS [Stawka VAT],
       e.TrE_KosztKsiegowy AS [Koszt księgowy],
       e.TrE_GIDTyp AS GIDTyp, e.TrE_GIDNumer AS GIDNumer, e.TrE_GIDLp AS GIDLp, e.TrE_TwrNumer AS TwrNumer
FROM CDN.TraNag n
JOIN CDN.TraElem e ON e.TrE_GIDTyp = n.TrN_GIDTyp AND e.TrE_GIDNumer = n.TrN_GIDNumer
LEFT JOIN CDN.TwrKarty t ON t.Twr_GIDTyp = e.TrE_TwrTyp AND t.Twr_GIDNumer = e.TrE_TwrNumer
WHERE n.TrN_GIDNumer = @GIDNumer
ORDER BY e.TrE_Pozycja;",
          P("GIDNumer", QueryParamType.Int, "GIDNumer dokumentu", null, "TrN_GIDNumer – identyfikator dokumentu w CDN.TraNag")),

        T("dok.numer", FDok, "Dokument handlowy z pozycjami (numer / rok / seria)",
          "Wyszukanie dokumentu po typie, numerze kolejnym, roku i serii (np. FS-12/2026/KR → typ FS, numer 12, rok 2026, seria KR). Jeden wiersz na pozycję – kolumny nagłówka powtarzają się. Pusta seria = dowolna.",
          @"SELECT n.TrN_GIDNumer AS GIDNumer,
       CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data2, 0), '18001228')) AS [Data wystawienia],
       k.Knt_Akronim AS Kontrahent, {StanTrN} AS Stan,
       e.TrE_Pozycja AS Lp, e.TrE_TwrKod AS Kod, e.TrE_TwrNazwa AS Nazwa,
       e.TrE_Ilosc AS [Ilość], e.TrE_Cena AS Cena, e.TrE_Rabat AS [Rabat %],
       e.TrE_KsiegowaNetto AS [Netto PLN], e.TrE_KsiegowaBrutto AS [Brutto PLN], e.TrE_StawkaPod AS [Stawka VAT]
FROM CDN.TraNag n
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
LEFT JOIN CDN.TraElem e ON e.TrE_GIDTyp = n.TrN_GIDTyp AND e.TrE_GIDNumer = n.TrN_GIDNumer
WHERE n.TrN_GIDTyp = @GIDTyp
  AND n.TrN_TrNNumer = @Numer
  AND n.TrN_TrNRok = @Rok
  AND (@Seria = '' OR n.TrN_TrNSeria = @Seria)
ORDER BY n.TrN_GIDNumer, e.TrE_Pozycja;",
          P("GIDTyp", QueryParamType.List, "Typ dokumentu", "2033", "TrN_GIDTyp", DokTypy.Replace("0=(wszystkie); ", "")),
          P("Numer", QueryParamType.Int, "Numer", null, "Numer kolejny dokumentu (TrN_TrNNumer)"),
          P("Rok", QueryParamType.Int, "Rok", "year", "TrN_TrNRok"),
          P("Seria", QueryParamType.Text, "Seria", "", "TrN_TrNSeria; pusta = dowolna")),

        T("dok.okres", FDok, "Lista dokumentów handlowych w okresie",
          "Dokumenty z CDN.TraNag wystawione w okresie (TrN_Data2), opcjonalnie wybranego typu i dla kontrahenta. Maks. 5000 wierszy.",
          @"SELECT TOP (5000)
       n.TrN_GIDTyp AS GIDTyp, n.TrN_GIDNumer AS GIDNumer,
       CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data2, 0), '18001228')) AS [Data wystawienia],
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data3, 0), '18001228')) AS [Data sprzedaży/zakupu],
       k.Knt_Akronim AS Kontrahent, k.Knt_Nazwa1 AS [Nazwa kontrahenta],
       IIF(n.TrN_NettoR <> 0, n.TrN_NettoR, n.TrN_NettoP) AS Netto,
       IIF(n.TrN_NettoR <> 0, n.TrN_VatR, n.TrN_VatP) AS VAT,
       n.TrN_Waluta AS Waluta, {StanTrN} AS Stan,
       n.TrN_DokumentObcy AS [Dokument obcy]
FROM CDN.TraNag n
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
WHERE n.TrN_Data2 BETWEEN @DataOd AND @DataDo
  AND (@GIDTyp = 0 OR n.TrN_GIDTyp = @GIDTyp)
  AND (@Kontrahent = '%' OR k.Knt_Akronim LIKE @Kontrahent)
ORDER BY n.TrN_Data2, n.TrN_GIDNumer
OPTION (RECOMPILE);",
          POd(), PDo(),
          P("GIDTyp", QueryParamType.List, "Typ dokumentu", "0", "TrN_GIDTyp", DokTypy),
          PKnt("%")),

        T("dok.sprz.knt", FDok, "Sprzedaż wg kontrahentów w okresie",
          "Wartość netto/brutto, koszt i marża sprzedaży (FS, FSK, PA, PAK, FSE, FKE) zgrupowane wg kontrahenta. Okres wg daty wystawienia. Pomija dokumenty anulowane i paragony spięte w fakturę (ich wartość jest na FS). Korekty zmniejszają wartości.",
          @"SELECT k.Knt_Akronim AS Kontrahent, MAX(k.Knt_Nazwa1) AS Nazwa,
       COUNT(DISTINCT n.TrN_GIDNumer) AS [Dokumentów],
       SUM(e.TrE_KsiegowaNetto) AS [Netto PLN],
       SUM(e.TrE_KsiegowaBrutto) AS [Brutto PLN],
       SUM(e.TrE_KosztKsiegowy) AS [Koszt PLN],
       SUM(e.TrE_KsiegowaNetto - e.TrE_KosztKsiegowy) AS [Marża PLN],
       CAST(100 * SUM(e.TrE_KsiegowaNetto - e.TrE_KosztKsiegowy) / NULLIF(SUM(e.TrE_KsiegowaNetto), 0) AS decimal(9,2)) AS [Marża %]
FROM CDN.TraNag n
JOIN CDN.TraElem e ON e.TrE_GIDTyp = n.TrN_GIDTyp AND e.TrE_GIDNumer = n.TrN_GIDNumer
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
WHERE n.TrN_Data2 BETWEEN @DataOd AND @DataDo
  AND n.TrN_GIDTyp IN (2033, 2041, 2034, 2042, 2037, 2045)   -- FS, FSK, PA, PAK, FSE, FKE
  AND n.TrN_Stan <> 6                                         -- bez anulowanych
  AND (@TylkoZatwierdzone = 0 OR n.TrN_Stan >= 3)              -- bez bufora
  AND NOT (n.TrN_GIDTyp IN (2034, 2042) AND n.TrN_SpiTyp IN (2033, 2041))  -- paragony zafakturowane
  AND (@Kontrahent = '%' OR k.Knt_Akronim LIKE @Kontrahent)
GROUP BY k.Knt_Akronim
ORDER BY [Netto PLN] DESC
OPTION (RECOMPILE);",
          POd(), PDo(),
          PKnt("%"),
          P("TylkoZatwierdzone", QueryParamType.Bool, "Tylko zatwierdzone", "1", "Pomija dokumenty w buforze")),

        T("dok.sprz.twr", FDok, "Sprzedaż wg towarów w okresie",
          "Ilość, wartość netto, koszt i marża sprzedaży (FS, FSK, PA, PAK, FSE, FKE) zgrupowane wg towaru. Okres wg daty wystawienia; bez anulowanych i paragonów zafakturowanych.",
          @"SELECT e.TrE_TwrKod AS Kod, MAX(e.TrE_TwrNazwa) AS Nazwa, MAX(t.Twr_Jm) AS Jm,
       SUM(e.TrE_Ilosc) AS [Ilość],
       SUM(e.TrE_KsiegowaNetto) AS [Netto PLN],
       SUM(e.TrE_KosztKsiegowy) AS [Koszt PLN],
       SUM(e.TrE_KsiegowaNetto - e.TrE_KosztKsiegowy) AS [Marża PLN],
       CAST(100 * SUM(e.TrE_KsiegowaNetto - e.TrE_KosztKsiegowy) / NULLIF(SUM(e.TrE_KsiegowaNetto), 0) AS decimal(9,2)) AS [Marża %],
       CAST(SUM(e.TrE_KsiegowaNetto) / NULLIF(SUM(e.TrE_Ilosc), 0) AS decimal(15,4)) AS [Śr. cena netto],
       COUNT(DISTINCT n.TrN_KntNumer) AS [Kontrahentów]
FROM CDN.TraNag n
JOIN CDN.TraElem e ON e.TrE_GIDTyp = n.TrN_GIDTyp AND e.TrE_GIDNumer = n.TrN_GIDNumer
LEFT JOIN CDN.TwrKarty t ON t.Twr_GIDTyp = e.TrE_TwrTyp AND t.Twr_GIDNumer = e.TrE_TwrNumer
WHERE n.TrN_Data2 BETWEEN @DataOd AND @DataDo
  AND n.TrN_GIDTyp IN (2033, 2041, 2034, 2042, 2037, 2045)   -- FS, FSK, PA, PAK, FSE, FKE
  AND n.TrN_Stan <> 6
  AND (@TylkoZatwierdzone = 0 OR n.TrN_Stan >= 3)
  AND NOT (n.TrN_GIDTyp IN (2034, 2042) AND n.TrN_SpiTyp IN (2033, 2041))
  AND (@Towar = '%' OR e.TrE_TwrKod LIKE @Towar)
GROUP BY e.TrE_TwrKod
ORDER BY [Netto PLN] DESC
OPTION (RECOMPILE);",
          POd(), PDo(),
          PTwr("%"),
          P("TylkoZatwierdzone", QueryParamType.Bool, "Tylko zatwierdzone", "1", "Pomija dokumenty w buforze")),

        T("dok.sprz.mies", FDok, "Sprzedaż miesięcznie w roku",
          "Netto, koszt i marża sprzedaży (FS, FSK, PA, PAK, FSE, FKE; dokumenty zatwierdzone) w podziale na miesiące wybranego roku (wg daty wystawienia).",
          @"SELECT MONTH(DATEADD(day, n.TrN_Data2, '18001228')) AS [Miesiąc],
       COUNT(DISTINCT n.TrN_GIDNumer) AS [Dokumentów],
       SUM(e.TrE_KsiegowaNetto) AS [Netto PLN],
       SUM(e.TrE_KosztKsiegowy) AS [Koszt PLN],
       SUM(e.TrE_KsiegowaNetto - e.TrE_KosztKsiegowy) AS [Marża PLN],
       CAST(100 * SUM(e.TrE_KsiegowaNetto - e.TrE_KosztKsiegowy) / NULLIF(SUM(e.TrE_KsiegowaNetto), 0) AS decimal(9,2)) AS [Marża %]
FROM CDN.TraNag n
JOIN CDN.TraElem e ON e.TrE_GIDTyp = n.TrN_GIDTyp AND e.TrE_GIDNumer = n.TrN_GIDNumer
WHERE n.TrN_Data2 BETWEEN DATEDIFF(day, '18001228', DATEFROMPARTS(@Rok, 1, 1))
                      AND DATEDIFF(day, '18001228', DATEFROMPARTS(@Rok, 12, 31))
  AND n.TrN_GIDTyp IN (2033, 2041, 2034, 2042, 2037, 2045)
  AND n.TrN_Stan BETWEEN 3 AND 5
  AND NOT (n.TrN_GIDTyp IN (2034, 2042) AND n.TrN_SpiTyp IN (2033, 2041))
GROUP BY MONTH(DATEADD(day, n.TrN_Data2, '18001228'))
ORDER BY [Miesiąc];",
          P("Rok", QueryParamType.Int, "Rok", "year")),

        // -------- Kontrahenci

        T("knt.karta", FKnt, "Kontrahent – karta",
          "Podstawowe dane z karty kontrahenta (CDN.KntKarty) – wyszukiwanie po akronimie, nazwie lub NIP.",
          @"SELECT TOP (500)
       k.Knt_GIDTyp AS GIDTyp, k.Knt_GIDNumer AS GIDNumer, k.Knt_Akronim AS Akronim,
       k.Knt_Nazwa1 AS Nazwa1, k.Knt_Nazwa2 AS Nazwa2, k.Knt_Nazwa3 AS Nazwa3,
       k.Knt_NipPrefiks AS [Prefiks NIP], k.Knt_Nip AS NIP, k.Knt_Regon AS REGON,
       k.Knt_KodP AS [Kod poczt.], k.Knt_Miasto AS Miasto, k.Knt_Ulica AS Ulica, k.Knt_Adres AS Adres, k.Knt_Kraj AS Kraj,
       k.Knt_Telefon1 AS Telefon, k.Knt_EMail AS [E-mail],
       k.Knt_LimitWart AS [Limit kredytu], k.Knt_Rabat AS [Rabat %],
       IIF(k.Knt_Nieaktywny = 1, N'tak', N'nie') AS Nieaktywny,
       IIF(k.Knt_BlokadaTransakcji <> 0, N'tak', N'nie') AS [Blokada transakcji],
       DATEADD(second, NULLIF(k.Knt_DataUtworzenia, 0), '19900101') AS [Utworzono],
       DATEADD(second, NULLIF(k.Knt_LastModL, 0), '19900101') AS [Ostatnia modyfikacja]
FROM CDN.KntKarty k
WHERE k.Knt_Akronim LIKE @Kontrahent OR k.Knt_Nazwa1 LIKE @Kontrahent OR k.Knt_Nip LIKE @Kontrahent
ORDER BY k.Knt_Akronim;",
          P("Kontrahent", QueryParamType.Text, "Akronim / nazwa / NIP", "", "Wzorzec LIKE, np. ABC% albo %Kowalski%")),

        T("knt.adresy", FKnt, "Kontrahent – adresy",
          "Wszystkie adresy kontrahenta (CDN.KntAdresy): bieżący, wysyłkowe i archiwalne (z datą archiwizacji).",
          @"SELECT k.Knt_Akronim AS Kontrahent, a.KnA_GIDNumer AS [KnA GIDNumer], a.KnA_Akronim AS [Akronim adresu],
       a.KnA_Nazwa1 AS Nazwa, a.KnA_KodP AS [Kod poczt.], a.KnA_Miasto AS Miasto, a.KnA_Ulica AS Ulica, a.KnA_Adres AS Adres,
       a.KnA_Kraj AS Kraj, a.KnA_Nip AS NIP, a.KnA_Telefon1 AS Telefon, a.KnA_EMail AS [E-mail],
       IIF(a.KnA_GIDNumer = k.Knt_KnANumer, N'tak', N'') AS [Bieżący],
       IIF(a.KnA_Wysylkowy <> 0, N'tak', N'') AS [Wysyłkowy],
       IIF(a.KnA_Domyslny <> 0, N'tak', N'') AS [Domyślny],
       DATEADD(second, NULLIF(a.KnA_DataArc, 0), '19900101') AS [Zarchiwizowany]   -- KnA_DataArc: TimeStamp XL
FROM CDN.KntKarty k
JOIN CDN.KntAdresy a ON a.KnA_KntTyp = k.Knt_GIDTyp AND a.KnA_KntNumer = k.Knt_GIDNumer
WHERE k.Knt_Akronim LIKE @Kontrahent
ORDER BY k.Knt_Akronim, IIF(a.KnA_GIDNumer = k.Knt_KnANumer, 0, 1), a.KnA_DataArc DESC, a.KnA_GIDNumer;",
          PKnt("")),

        T("knt.platnosci", FKnt, "Nierozliczone płatności (rozrachunki)",
          "Nierozliczone płatności z CDN.TraPlat (należności i/lub zobowiązania) z terminem i liczbą dni po terminie. „Pozostaje PLN” – w walucie systemowej.",
          @"SELECT k.Knt_Akronim AS Kontrahent,
       CASE p.TrP_Typ WHEN 2 THEN N'należność' WHEN 1 THEN N'zobowiązanie' END AS Rodzaj,
       CDN.NazwaObiektu(p.TrP_GIDTyp, p.TrP_GIDNumer, 0, 2) AS Dokument,
       CDN.NazwaObiektu(p.TrP_GIDTyp, p.TrP_GIDNumer, 0, 1) AS [Typ dokumentu],
       CONVERT(date, DATEADD(day, NULLIF(p.TrP_Termin, 0), '18001228')) AS Termin,
       DATEDIFF(day, '18001228', GETDATE()) - p.TrP_Termin AS [Dni po terminie],
       p.TrP_Kwota AS Kwota, p.TrP_Pozostaje AS Pozostaje, p.TrP_Waluta AS Waluta,
       p.TrP_PozostajeSys AS [Pozostaje PLN], p.TrP_FormaNazwa AS [Forma płatności],
       p.TrP_GIDTyp AS GIDTyp, p.TrP_GIDNumer AS GIDNumer, p.TrP_GIDLp AS GIDLp
FROM CDN.TraPlat p
JOIN CDN.KntKarty k ON k.Knt_GIDTyp = p.TrP_KntTyp AND k.Knt_GIDNumer = p.TrP_KntNumer
WHERE p.TrP_Rozliczona = 0
  AND p.TrP_Pozostaje <> 0
  AND (@Typ = 0 OR p.TrP_Typ = @Typ)
  AND (@Kontrahent = '%' OR k.Knt_Akronim LIKE @Kontrahent)
  AND (@TylkoPoTerminie = 0 OR p.TrP_Termin < DATEDIFF(day, '18001228', GETDATE()))
ORDER BY k.Knt_Akronim, p.TrP_Termin
OPTION (RECOMPILE);",
          PKnt("%"),
          P("Typ", QueryParamType.List, "Rodzaj", "2", "TrP_Typ", "0=(wszystkie); 2=należności; 1=zobowiązania"),
          P("TylkoPoTerminie", QueryParamType.Bool, "Tylko po terminie", "0")),

        T("knt.przeterm", FKnt, "Przeterminowane rozrachunki wg kontrahentów",
          "Zestawienie nierozliczonych płatności (CDN.TraPlat) wg kontrahenta na wskazany dzień: razem, w terminie i w przedziałach przeterminowania. Kwoty w walucie systemowej (TrP_PozostajeSys).",
          @"SELECT k.Knt_Akronim AS Kontrahent, MAX(k.Knt_Nazwa1) AS Nazwa,
       SUM(p.TrP_PozostajeSys) AS [Razem PLN],
       SUM(IIF(p.TrP_Termin >= @NaDzien, p.TrP_PozostajeSys, 0)) AS [W terminie],
       SUM(IIF(@NaDzien - p.TrP_Termin BETWEEN 1 AND 30, p.TrP_PozostajeSys, 0)) AS [1–30 dni],
       SUM(IIF(@NaDzien - p.TrP_Termin BETWEEN 31 AND 90, p.TrP_PozostajeSys, 0)) AS [31–90 dni],
       SUM(IIF(@NaDzien - p.TrP_Termin BETWEEN 91 AND 180, p.TrP_PozostajeSys, 0)) AS [91–180 dni],
       SUM(IIF(@NaDzien - p.TrP_Termin > 180, p.TrP_PozostajeSys, 0)) AS [Ponad 180 dni],
       CONVERT(date, DATEADD(day, MIN(p.TrP_Termin), '18001228')) AS [Najstarszy termin],
       COUNT(*) AS [Płatności]
FROM CDN.TraPlat p
JOIN CDN.KntKarty k ON k.Knt_GIDTyp = p.TrP_KntTyp AND k.Knt_GIDNumer = p.TrP_KntNumer
WHERE p.TrP_Rozliczona = 0
  AND p.TrP_Pozostaje <> 0
  AND p.TrP_Typ = @Typ
GROUP BY k.Knt_Akronim
HAVING @TylkoPrzeterminowane = 0 OR SUM(IIF(p.TrP_Termin < @NaDzien, p.TrP_PozostajeSys, 0)) <> 0
ORDER BY SUM(IIF(p.TrP_Termin < @NaDzien, p.TrP_PozostajeSys, 0)) DESC;",
          P("NaDzien", QueryParamType.XlDate, "Na dzień", "today", "Dzień, wg którego liczone jest przeterminowanie"),
          P("Typ", QueryParamType.List, "Rodzaj", "2", "TrP_Typ", "2=należności; 1=zobowiązania"),
          P("TylkoPrzeterminowane", QueryParamType.Bool, "Tylko z przeterminowanymi", "1")),

        T("knt.dokumenty", FKnt, "Ostatnie dokumenty kontrahenta",
          "Ostatnie dokumenty handlowe i magazynowe kontrahenta (CDN.TraNag), od najnowszego.",
          @"SELECT TOP (@Ile)
       n.TrN_GIDTyp AS GIDTyp, n.TrN_GIDNumer AS GIDNumer,
       CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data2, 0), '18001228')) AS [Data wystawienia],
       k.Knt_Akronim AS Kontrahent,
       IIF(n.TrN_NettoR <> 0, n.TrN_NettoR, n.TrN_NettoP) AS Netto,
       IIF(n.TrN_NettoR <> 0, n.TrN_VatR, n.TrN_VatP) AS VAT,
       n.TrN_Waluta AS Waluta, {StanTrN} AS Stan
FROM CDN.KntKarty k
JOIN CDN.TraNag n ON n.TrN_KntTyp = k.Knt_GIDTyp AND n.TrN_KntNumer = k.Knt_GIDNumer
WHERE k.Knt_Akronim LIKE @Kontrahent
ORDER BY n.TrN_Data2 DESC, n.TrN_GIDNumer DESC;",
          PKnt(""),
          P("Ile", QueryParamType.Int, "Liczba dokumentów", "50")),

        // -------- Towary

        T("twr.karta", FTwr, "Towar – karta",
          "Podstawowe dane z karty towaru (CDN.TwrKarty) – wyszukiwanie po kodzie, nazwie lub EAN.",
          @"SELECT TOP (500)
       t.Twr_GIDTyp AS GIDTyp, t.Twr_GIDNumer AS GIDNumer, t.Twr_Kod AS Kod, t.Twr_Nazwa AS Nazwa,
       CASE t.Twr_Typ WHEN 1 THEN N'towar' WHEN 2 THEN N'produkt' WHEN 3 THEN N'koszt' WHEN 4 THEN N'usługa' END AS Typ,
       t.Twr_Jm AS Jm, t.Twr_Ean AS EAN, t.Twr_Katalog AS Katalog, t.Twr_PCN AS PCN,
       t.Twr_GrupaPodSpr AS [Grupa VAT sprz.], t.Twr_StawkaPodSpr AS [Stawka VAT sprz.],
       t.Twr_GrupaPod AS [Grupa VAT zak.], t.Twr_StawkaPod AS [Stawka VAT zak.],
       t.Twr_Waga AS Waga, t.Twr_WJm AS [Jm wagi],
       IIF(t.Twr_Archiwalny <> 0, N'tak', N'nie') AS Archiwalny,
       DATEADD(second, NULLIF(t.Twr_DataUtworzenia, 0), '19900101') AS [Utworzono],
       DATEADD(second, NULLIF(t.Twr_LastModL, 0), '19900101') AS [Ostatnia modyfikacja]
FROM CDN.TwrKarty t
WHERE t.Twr_Kod LIKE @Towar OR t.Twr_Nazwa LIKE @Towar OR t.Twr_Ean LIKE @Towar
ORDER BY t.Twr_Kod;",
          P("Towar", QueryParamType.Text, "Kod / nazwa / EAN", "", "Wzorzec LIKE, np. ETYKIETA% albo %folia%")),

        T("twr.stany", FTwr, "Stany towaru na magazynach",
          "Zasoby towaru (CDN.TwrZasoby) zsumowane wg magazynu: ilość w magazynie, dostępna, do sprzedaży i wartość księgowa.",
          @"SELECT t.Twr_Kod AS Kod, t.Twr_Nazwa AS Nazwa, t.Twr_Jm AS Jm,
       m.MAG_Kod AS Magazyn, m.MAG_Nazwa AS [Nazwa magazynu],
       SUM(z.TwZ_IlMag) AS [Ilość w magazynie],
       SUM(z.TwZ_Ilosc) AS [Ilość dostępna],
       SUM(z.TwZ_IlSpr) AS [Do sprzedaży],
       SUM(z.TwZ_KsiegowaNetto) AS [Wartość księgowa],
       COUNT(*) AS [Dostaw]
FROM CDN.TwrKarty t
JOIN CDN.TwrZasoby z ON z.TwZ_TwrTyp = t.Twr_GIDTyp AND z.TwZ_TwrNumer = t.Twr_GIDNumer
JOIN CDN.Magazyny m ON m.MAG_GIDTyp = z.TwZ_MagTyp AND m.MAG_GIDNumer = z.TwZ_MagNumer
WHERE t.Twr_Kod LIKE @Towar
  AND (@Magazyn = '%' OR m.MAG_Kod LIKE @Magazyn)
GROUP BY t.Twr_Kod, t.Twr_Nazwa, t.Twr_Jm, m.MAG_Kod, m.MAG_Nazwa
ORDER BY t.Twr_Kod, m.MAG_Kod;",
          PTwr(""), PMag("%")),

        T("twr.ceny", FTwr, "Ceny towaru",
          "Ceny towaru (CDN.TwrCeny) z nazwą cennika i datą obowiązywania (CDN.TwrCenyNag). Nr ceny 0 = cena początkowa. Domyślnie tylko cenniki zatwierdzone (TCN_Stan = 5).",
          @"SELECT t.Twr_Kod AS Kod, t.Twr_Nazwa AS Nazwa,
       c.TwC_TwrLp AS [Nr ceny], IIF(c.TwC_TwrLp = 0, N'(cena początkowa)', cn.TCN_Nazwa) AS Cennik,
       c.TwC_Wartosc AS Cena, c.TwC_Waluta AS Waluta, c.TwC_Marza AS [Marża %],
       DATEADD(second, NULLIF(cn.TCN_DataOd, 0), '19900101') AS [Obowiązuje od],
       CASE cn.TCN_Stan WHEN 1 THEN N'niezatwierdzony' WHEN 5 THEN N'zatwierdzony'
            WHEN 6 THEN N'anulowany' WHEN 7 THEN N'zarchiwizowany' END AS [Stan cennika],
       DATEADD(second, NULLIF(c.TwC_CzasModyfikacji, 0), '19900101') AS [Modyfikacja ceny]
FROM CDN.TwrKarty t
JOIN CDN.TwrCeny c ON c.TwC_TwrTyp = t.Twr_GIDTyp AND c.TwC_TwrNumer = t.Twr_GIDNumer
LEFT JOIN CDN.TwrCenyNag cn ON cn.TCN_Id = c.TwC_TcnId
WHERE t.Twr_Kod LIKE @Towar
  AND (@TylkoZatwierdzone = 0 OR cn.TCN_Stan = 5 OR c.TwC_TcnId = 0)
ORDER BY t.Twr_Kod, c.TwC_TwrLp, cn.TCN_DataOd DESC;",
          PTwr(""), P("TylkoZatwierdzone", QueryParamType.Bool, "Tylko zatwierdzone cenniki", "1")),

        T("twr.ruchy", FTwr, "Towar na dokumentach w okresie",
          "Pozycje dokumentów (CDN.TraElem) z wybranym towarem, wystawionych w okresie (bez anulowanych). Uwaga: ten sam towar może wystąpić na WZ i na wystawionej do niej FS – zawęź typ dokumentu, żeby uniknąć dublowania.",
          @"SELECT TOP (5000)
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data2, 0), '18001228')) AS [Data wystawienia],
       CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
       k.Knt_Akronim AS Kontrahent, e.TrE_TwrKod AS Kod,
       e.TrE_Ilosc AS [Ilość], e.TrE_Cena AS Cena, e.TrE_KsiegowaNetto AS [Netto PLN], e.TrE_KosztKsiegowy AS [Koszt księgowy],
       mz.MAG_Kod AS [Magazyn źr.], md.MAG_Kod AS [Magazyn doc.],
       n.TrN_GIDTyp AS GIDTyp, n.TrN_GIDNumer AS GIDNumer, e.TrE_GIDLp AS GIDLp
FROM CDN.TwrKarty t
JOIN CDN.TraElem e ON e.TrE_TwrTyp = t.Twr_GIDTyp AND e.TrE_TwrNumer = t.Twr_GIDNumer
JOIN CDN.TraNag n ON n.TrN_GIDTyp = e.TrE_GIDTyp AND n.TrN_GIDNumer = e.TrE_GIDNumer
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
LEFT JOIN CDN.Magazyny mz ON mz.MAG_GIDTyp = n.TrN_MagZTyp AND mz.MAG_GIDNumer = n.TrN_MagZNumer
LEFT JOIN CDN.Magazyny md ON md.MAG_GIDTyp = n.TrN_MagDTyp AND md.MAG_GIDNumer = n.TrN_MagDNumer
WHERE t.Twr_Kod LIKE @Towar
  AND n.TrN_Data2 BETWEEN @DataOd AND @DataDo
  AND (@GIDTyp = 0 OR n.TrN_GIDTyp = @GIDTyp)
  AND n.TrN_Stan <> 6
ORDER BY n.TrN_Data2, n.TrN_GIDNumer
OPTION (RECOMPILE);",
          PTwr(""), POd(), PDo(),
          P("GIDTyp", QueryParamType.List, "Typ dokumentu", "0", "TrN_GIDTyp", DokTypy)),

        T("twr.rezerwacje", FTwr, "Rezerwacje towaru",
          "Aktywne rezerwacje (CDN.Rezerwacje, Rez_Typ = 1) towaru: kontrahent, magazyn, ilość pozostała do realizacji i dokument źródłowy.",
          @"SELECT t.Twr_Kod AS Kod, t.Twr_Nazwa AS Nazwa, k.Knt_Akronim AS Kontrahent, m.MAG_Kod AS Magazyn,
       r.Rez_Ilosc AS [Ilość], r.Rez_Zrealizowano AS [Zrealizowano], r.Rez_Ilosc - r.Rez_Zrealizowano AS [Pozostało],
       CONVERT(date, DATEADD(day, NULLIF(r.Rez_DataRealizacji, 0), '18001228')) AS [Data realizacji],
       CONVERT(date, DATEADD(day, NULLIF(r.Rez_DataWaznosci, 0), '18001228')) AS [Data ważności],
       CDN.NazwaObiektu(r.Rez_ZrdTyp, r.Rez_ZrdNumer, 0, 2) AS [Dokument źródłowy],
       r.Rez_ZrdTyp AS ZrdTyp, r.Rez_ZrdNumer AS ZrdNumer, r.Rez_ZrdLp AS ZrdLp
FROM CDN.TwrKarty t
JOIN CDN.Rezerwacje r ON r.Rez_TwrTyp = t.Twr_GIDTyp AND r.Rez_TwrNumer = t.Twr_GIDNumer
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = r.Rez_KntTyp AND k.Knt_GIDNumer = r.Rez_KntNumer
LEFT JOIN CDN.Magazyny m ON m.MAG_GIDTyp = r.Rez_MagTyp AND m.MAG_GIDNumer = r.Rez_MagNumer
WHERE t.Twr_Kod LIKE @Towar
  AND r.Rez_Typ = 1
  AND r.Rez_Aktywna = 1
  AND r.Rez_Ilosc > r.Rez_Zrealizowano
ORDER BY t.Twr_Kod, r.Rez_DataRealizacji;",
          PTwr("")),

        // -------- Zamówienia

        T("zam.niezreal", FZam, "Niezrealizowane zamówienia z pozycjami",
          "Pozycje zamówień potwierdzonych, zaakceptowanych i w realizacji (ZaN_Stan 3–5), dla których ilość zrealizowana (z CDN.TraSElem po TrS_Zlc*) jest mniejsza od zamówionej.",
          @"SELECT CDN.NumerDokumentu(CDN.DokMapTypDokumentu(n.ZaN_GIDTyp, n.ZaN_ZamTyp, n.ZaN_Rodzaj), 0, 0,
                          n.ZaN_ZamNumer, n.ZaN_ZamRok, n.ZaN_ZamSeria, n.ZaN_ZamMiesiac) AS Dokument,
       k.Knt_Akronim AS Kontrahent,
       CONVERT(date, DATEADD(day, NULLIF(n.ZaN_DataWystawienia, 0), '18001228')) AS [Data wystawienia],
       CONVERT(date, DATEADD(day, NULLIF(n.ZaN_DataRealizacji, 0), '18001228')) AS [Data realizacji],
       CASE n.ZaN_Stan WHEN 3 THEN N'potwierdzone' WHEN 4 THEN N'zaakceptowane' WHEN 5 THEN N'w realizacji' END AS Stan,
       e.ZaE_Pozycja AS Lp, e.ZaE_TwrKod AS Kod, e.ZaE_TwrNazwa AS Nazwa,
       e.ZaE_Ilosc AS [Zamówiono], ISNULL(r.Zrealizowano, 0) AS [Zrealizowano],
       e.ZaE_Ilosc - ISNULL(r.Zrealizowano, 0) AS [Pozostało],
       e.ZaE_CenaUzgodniona AS Cena, e.ZaE_Waluta AS Waluta,
       n.ZaN_GIDNumer AS GIDNumer, e.ZaE_GIDLp AS GIDLp
FROM CDN.ZamNag n
JOIN CDN.ZamElem e ON e.ZaE_GIDTyp = n.ZaN_GIDTyp AND e.ZaE_GIDNumer = n.ZaN_GIDNumer
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.ZaN_KntTyp AND k.Knt_GIDNumer = n.ZaN_KntNumer
OUTER APPLY (SELECT SUM(s.TrS_Ilosc) AS Zrealizowano
             FROM CDN.TraSElem s
             WHERE s.TrS_ZlcTyp = e.ZaE_GIDTyp AND s.TrS_ZlcNumer = e.ZaE_GIDNumer AND s.TrS_ZlcLp = e.ZaE_GIDLp
               AND s.TrS_Ilosc >= 0) r
WHERE n.ZaN_ZamTyp = @ZamTyp
  AND n.ZaN_Stan IN (3, 4, 5)
  AND (@Kontrahent = '%' OR k.Knt_Akronim LIKE @Kontrahent)
  AND e.ZaE_Ilosc > ISNULL(r.Zrealizowano, 0)
ORDER BY n.ZaN_DataRealizacji, n.ZaN_GIDNumer, e.ZaE_Pozycja
OPTION (RECOMPILE);",
          P("ZamTyp", QueryParamType.List, "Rodzaj zamówienia", "1280", "ZaN_ZamTyp", "1280=ZS – zamówienia sprzedaży; 1152=ZZ – zamówienia zakupu"),
          PKnt("%")),

        T("zam.okres", FZam, "Zamówienia w okresie (ZS/ZZ)",
          "Nagłówki zamówień (CDN.ZamNag) wystawionych w okresie, z liczbą i wartością pozycji, stanem i datą realizacji.",
          @"SELECT n.ZaN_GIDNumer AS GIDNumer,
       CDN.NumerDokumentu(CDN.DokMapTypDokumentu(n.ZaN_GIDTyp, n.ZaN_ZamTyp, n.ZaN_Rodzaj), 0, 0,
                          n.ZaN_ZamNumer, n.ZaN_ZamRok, n.ZaN_ZamSeria, n.ZaN_ZamMiesiac) AS Dokument,
       CONVERT(date, DATEADD(day, NULLIF(n.ZaN_DataWystawienia, 0), '18001228')) AS [Data wystawienia],
       CONVERT(date, DATEADD(day, NULLIF(n.ZaN_DataRealizacji, 0), '18001228')) AS [Data realizacji],
       k.Knt_Akronim AS Kontrahent, k.Knt_Nazwa1 AS [Nazwa kontrahenta],
       CASE WHEN n.ZaN_Stan & 32 = 32 THEN N'anulowane'
            WHEN n.ZaN_Stan = 21 THEN N'zrealizowane'
            WHEN n.ZaN_Stan = 19 THEN N'odrzucone'
            WHEN n.ZaN_Stan & 16 = 16 THEN N'archiwalne'
            ELSE CASE n.ZaN_Stan WHEN 0 THEN N'zapytanie' WHEN 1 THEN N'oferta' WHEN 2 THEN N'zamówienie (niepotwierdzone)'
                                 WHEN 3 THEN N'potwierdzone' WHEN 4 THEN N'zaakceptowane' WHEN 5 THEN N'w realizacji' END
       END + N' (' + CONVERT(nvarchar(10), n.ZaN_Stan) + N')' AS Stan,
       w.Pozycji, w.[Wartość], n.ZaN_Waluta AS Waluta, n.ZaN_DokumentObcy AS [Dokument obcy]
FROM CDN.ZamNag n
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.ZaN_KntTyp AND k.Knt_GIDNumer = n.ZaN_KntNumer
OUTER APPLY (SELECT COUNT(*) AS Pozycji, SUM(e.ZaE_WartoscPoRabacie) AS [Wartość]
             FROM CDN.ZamElem e
             WHERE e.ZaE_GIDTyp = n.ZaN_GIDTyp AND e.ZaE_GIDNumer = n.ZaN_GIDNumer) w
WHERE n.ZaN_ZamTyp IN (1280, 1152)
  AND (@ZamTyp = 0 OR n.ZaN_ZamTyp = @ZamTyp)
  AND n.ZaN_DataWystawienia BETWEEN @DataOd AND @DataDo
  AND (@Kontrahent = '%' OR k.Knt_Akronim LIKE @Kontrahent)
ORDER BY n.ZaN_DataWystawienia, n.ZaN_GIDNumer
OPTION (RECOMPILE);",
          POd(), PDo(),
          P("ZamTyp", QueryParamType.List, "Rodzaj zamówienia", "1280", "ZaN_ZamTyp", "1280=ZS – zamówienia sprzedaży; 1152=ZZ – zamówienia zakupu; 0=ZS i ZZ"),
          PKnt("%")),

        T("zam.gid", FZam, "Zamówienie z pozycjami i realizacją (GIDNumer)",
          "Pozycje zamówienia/oferty (CDN.ZamElem) wg ZaN_GIDNumer z ilością zrealizowaną i liczbą dokumentów realizacji (CDN.TraSElem po TrS_Zlc*).",
          @"SELECT CDN.NumerDokumentu(CDN.DokMapTypDokumentu(n.ZaN_GIDTyp, n.ZaN_ZamTyp, n.ZaN_Rodzaj), 0, 0,
                          n.ZaN_ZamNumer, n.ZaN_ZamRok, n.ZaN_ZamSeria, n.ZaN_ZamMiesiac) AS Dokument,
       k.Knt_Akronim AS Kontrahent, n.ZaN_Stan AS Stan,
       e.ZaE_Pozycja AS Lp, e.ZaE_TwrKod AS Kod, e.ZaE_TwrNazwa AS Nazwa,
       e.ZaE_Ilosc AS [Zamówiono], ISNULL(r.Zrealizowano, 0) AS [Zrealizowano],
       e.ZaE_Ilosc - ISNULL(r.Zrealizowano, 0) AS [Pozostało],
       e.ZaE_CenaUzgodniona AS Cena, e.ZaE_Rabat AS [Rabat %], e.ZaE_WartoscPoRabacie AS [Wartość], e.ZaE_Waluta AS Waluta,
       m.MAG_Kod AS Magazyn, r.Dokumenty AS [Dokumenty realizacji],
       e.ZaE_GIDTyp AS GIDTyp, e.ZaE_GIDNumer AS GIDNumer, e.ZaE_GIDLp AS GIDLp
FROM CDN.ZamNag n
JOIN CDN.ZamElem e ON e.ZaE_GIDTyp = n.ZaN_GIDTyp AND e.ZaE_GIDNumer = n.ZaN_GIDNumer
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.ZaN_KntTyp AND k.Knt_GIDNumer = n.ZaN_KntNumer
LEFT JOIN CDN.Magazyny m ON m.MAG_GIDTyp = e.ZaE_MagTyp AND m.MAG_GIDNumer = e.ZaE_MagNumer
OUTER APPLY (SELECT SUM(IIF(s.TrS_Ilosc >= 0, s.TrS_Ilosc, 0)) AS Zrealizowano,
                    COUNT(DISTINCT s.TrS_GIDNumer) AS Dokumenty
             FROM CDN.TraSElem s
             WHERE s.TrS_ZlcTyp = e.ZaE_GIDTyp AND s.TrS_ZlcNumer = e.ZaE_GIDNumer AND s.TrS_ZlcLp = e.ZaE_GIDLp) r
WHERE n.ZaN_GIDNumer = @GIDNumer
ORDER BY e.ZaE_Pozycja;",
          P("GIDNumer", QueryParamType.Int, "GIDNumer zamówienia", null, "ZaN_GIDNumer – identyfikator w CDN.ZamNag")),

        // -------- Magazyn

        T("mag.dokumenty", FMag, "Dokumenty magazynowe w okresie",
          "Dokumenty magazynowe (PZ, WZ, RW, PW, MMW, MMP i korekty) wg daty magazynowej (TrN_DataMag), opcjonalnie dla magazynu (źródłowego lub docelowego).",
          @"SELECT TOP (5000)
       n.TrN_GIDTyp AS GIDTyp, n.TrN_GIDNumer AS GIDNumer,
       CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_DataMag, 0), '18001228')) AS [Data magazynowa],
       CONVERT(date, DATEADD(day, NULLIF(n.TrN_Data2, 0), '18001228')) AS [Data wystawienia],
       mz.MAG_Kod AS [Magazyn źr.], md.MAG_Kod AS [Magazyn doc.],
       k.Knt_Akronim AS Kontrahent,
       IIF(n.TrN_NettoR <> 0, n.TrN_NettoR, n.TrN_NettoP) AS Netto,
       {StanTrN} AS Stan
FROM CDN.TraNag n
LEFT JOIN CDN.Magazyny mz ON mz.MAG_GIDTyp = n.TrN_MagZTyp AND mz.MAG_GIDNumer = n.TrN_MagZNumer
LEFT JOIN CDN.Magazyny md ON md.MAG_GIDTyp = n.TrN_MagDTyp AND md.MAG_GIDNumer = n.TrN_MagDNumer
LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
WHERE n.TrN_DataMag BETWEEN @DataOd AND @DataDo
  AND n.TrN_GIDTyp IN (1489, 1497, 2001, 2009, 1616, 1624, 1617, 1625, 1603, 1604)
  AND (@GIDTyp = 0 OR n.TrN_GIDTyp = @GIDTyp)
  AND (@Magazyn = '%' OR mz.MAG_Kod LIKE @Magazyn OR md.MAG_Kod LIKE @Magazyn)
ORDER BY n.TrN_DataMag, n.TrN_GIDNumer
OPTION (RECOMPILE);",
          POd(), PDo(),
          P("GIDTyp", QueryParamType.List, "Typ dokumentu", "0", "TrN_GIDTyp", MagTypy),
          PMag("%")),

        T("mag.podsum", FMag, "Stany wg magazynów (podsumowanie)",
          "Liczba towarów, ilość i wartość księgowa zasobów (CDN.TwrZasoby) w podziale na magazyny.",
          @"SELECT m.MAG_Kod AS Magazyn, m.MAG_Nazwa AS Nazwa,
       COUNT(DISTINCT z.TwZ_TwrNumer) AS [Towarów],
       SUM(z.TwZ_IlMag) AS [Ilość w magazynie],
       SUM(z.TwZ_Ilosc) AS [Ilość dostępna],
       SUM(z.TwZ_KsiegowaNetto) AS [Wartość księgowa]
FROM CDN.Magazyny m
JOIN CDN.TwrZasoby z ON z.TwZ_MagTyp = m.MAG_GIDTyp AND z.TwZ_MagNumer = m.MAG_GIDNumer
WHERE (@Magazyn = '%' OR m.MAG_Kod LIKE @Magazyn)
GROUP BY m.MAG_Kod, m.MAG_Nazwa
ORDER BY m.MAG_Kod;",
          PMag("%")),

        T("mag.towary", FMag, "Stan magazynu – towary",
          "Towary na wskazanym magazynie (CDN.TwrZasoby): ilość, wartość księgowa i średnia cena ewidencyjna.",
          @"SELECT m.MAG_Kod AS Magazyn, t.Twr_Kod AS Kod, t.Twr_Nazwa AS Nazwa, t.Twr_Jm AS Jm,
       SUM(z.TwZ_IlMag) AS [Ilość w magazynie],
       SUM(z.TwZ_Ilosc) AS [Ilość dostępna],
       SUM(z.TwZ_KsiegowaNetto) AS [Wartość księgowa],
       CAST(SUM(z.TwZ_KsiegowaNetto) / NULLIF(SUM(z.TwZ_Ilosc), 0) AS decimal(15,4)) AS [Śr. cena]
FROM CDN.Magazyny m
JOIN CDN.TwrZasoby z ON z.TwZ_MagTyp = m.MAG_GIDTyp AND z.TwZ_MagNumer = m.MAG_GIDNumer
JOIN CDN.TwrKarty t ON t.Twr_GIDTyp = z.TwZ_TwrTyp AND t.Twr_GIDNumer = z.TwZ_TwrNumer
WHERE m.MAG_Kod LIKE @Magazyn
  AND (@Towar = '%' OR t.Twr_Kod LIKE @Towar)
GROUP BY m.MAG_Kod, t.Twr_Kod, t.Twr_Nazwa, t.Twr_Jm
ORDER BY m.MAG_Kod, t.Twr_Kod;",
          PMag(""), PTwr("%")),

        // -------- Techniczne

        T("tech.data", FTech, "Data XL ↔ data kalendarzowa",
          "Przeliczanie dat XL (int – liczba dni od 1800-12-28) w obie strony.",
          @"SELECT @Data AS [Data], DATEDIFF(day, '18001228', @Data) AS [Data XL (int)],
       @LiczbaXL AS [Liczba XL], CONVERT(date, DATEADD(day, @LiczbaXL, '18001228')) AS [Data z liczby XL],
       DATEDIFF(day, '18001228', GETDATE()) AS [Dziś jako data XL];",
          P("Data", QueryParamType.Date, "Data", "today", "Data do zamiany na liczbę XL"),
          P("LiczbaXL", QueryParamType.Int, "Liczba XL", null, "Liczba dni od 1800-12-28 do zamiany na datę (pusta = NULL)")),

        T("tech.ts", FTech, "TimeStamp XL ↔ data i godzina",
          "Przeliczanie TimeStampów XL (int – liczba sekund od 1990-01-01, np. *_LastMod, *_CzasModyfikacji) w obie strony.",
          @"SELECT @Znacznik AS [TimeStamp z daty], DATEADD(second, @Znacznik, '19900101') AS [Data i godzina],
       @LiczbaTS AS [Liczba TS], DATEADD(second, @LiczbaTS, '19900101') AS [Data z liczby TS],
       DATEDIFF(second, '19900101', GETDATE()) AS [Teraz jako TimeStamp];",
          P("Znacznik", QueryParamType.XlTimestamp, "Data i godzina", "now", "Zamieniana na TimeStamp XL"),
          P("LiczbaTS", QueryParamType.Int, "Liczba TS", null, "Liczba sekund od 1990-01-01 do zamiany na datę (pusta = NULL)")),

        T("tech.lastmod", FTech, "Ostatnio zmienione dokumenty",
          "Dokumenty handlowe (TrN_LastMod) i zamówienia (ZaN_LastMod) zmodyfikowane w ciągu ostatnich N godzin. Kolumny *_LastMod nie mają indeksu wiodącego – zapytanie skanuje tabele.",
          @"SELECT TOP (1000) x.Tabela, x.GIDTyp, x.GIDNumer, x.Dokument, x.[Ostatnia modyfikacja]
FROM (
    SELECT N'TraNag' AS Tabela, n.TrN_GIDTyp AS GIDTyp, n.TrN_GIDNumer AS GIDNumer,
           CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
           DATEADD(second, n.TrN_LastMod, '19900101') AS [Ostatnia modyfikacja], n.TrN_LastMod AS LastMod
    FROM CDN.TraNag n
    WHERE n.TrN_LastMod >= DATEDIFF(second, '19900101', DATEADD(hour, -@Godzin, GETDATE()))
    UNION ALL
    SELECT N'ZamNag', z.ZaN_GIDTyp, z.ZaN_GIDNumer,
           CDN.NumerDokumentu(CDN.DokMapTypDokumentu(z.ZaN_GIDTyp, z.ZaN_ZamTyp, z.ZaN_Rodzaj), 0, 0,
                              z.ZaN_ZamNumer, z.ZaN_ZamRok, z.ZaN_ZamSeria, z.ZaN_ZamMiesiac),
           DATEADD(second, z.ZaN_LastMod, '19900101'), z.ZaN_LastMod
    FROM CDN.ZamNag z
    WHERE z.ZaN_LastMod >= DATEDIFF(second, '19900101', DATEADD(hour, -@Godzin, GETDATE()))
) x
ORDER BY x.LastMod DESC;",
          P("Godzin", QueryParamType.Int, "Ostatnie godziny", "24", "Okres wstecz od teraz")),

        T("tech.blokady", FTech, "Dokumenty otwarte do edycji (blokady)",
          "Dokumenty handlowe i zamówienia, które są w edycji (TrN_Aktywny / ZaN_Aktywny = SES_SesjaID) – z operatorem, komputerem i początkiem sesji. Pomaga znaleźć „zawieszone” blokady.",
          @"SELECT N'TraNag' AS Tabela, n.TrN_GIDTyp AS GIDTyp, n.TrN_GIDNumer AS GIDNumer,
       CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac) AS Dokument,
       n.TrN_Aktywny AS SesjaID, s.SES_OpeIdent AS [Operator], s.SES_Komputer AS Komputer, s.SES_Modul AS [Moduł],
       DATEADD(second, NULLIF(s.SES_Start, 0), '19900101') AS [Start sesji],
       CASE s.SES_Aktywna WHEN 0 THEN N'aktywna' WHEN 1 THEN N'zakończona' WHEN 2 THEN N'zakończona błędnie' ELSE N'brak sesji' END AS [Sesja]
FROM CDN.TraNag n
LEFT JOIN CDN.Sesje s ON s.SES_SesjaID = n.TrN_Aktywny
WHERE n.TrN_Aktywny <> 0
UNION ALL
SELECT N'ZamNag', z.ZaN_GIDTyp, z.ZaN_GIDNumer,
       CDN.NumerDokumentu(CDN.DokMapTypDokumentu(z.ZaN_GIDTyp, z.ZaN_ZamTyp, z.ZaN_Rodzaj), 0, 0,
                          z.ZaN_ZamNumer, z.ZaN_ZamRok, z.ZaN_ZamSeria, z.ZaN_ZamMiesiac),
       z.ZaN_Aktywny, s.SES_OpeIdent, s.SES_Komputer, s.SES_Modul,
       DATEADD(second, NULLIF(s.SES_Start, 0), '19900101'),
       CASE s.SES_Aktywna WHEN 0 THEN N'aktywna' WHEN 1 THEN N'zakończona' WHEN 2 THEN N'zakończona błędnie' ELSE N'brak sesji' END
FROM CDN.ZamNag z
LEFT JOIN CDN.Sesje s ON s.SES_SesjaID = z.ZaN_Aktywny
WHERE z.ZaN_Aktywny <> 0
ORDER BY [Start sesji];"),

        T("tech.sesje", FTech, "Aktywne sesje ERP XL",
          "Sesje XL oznaczone jako aktywne (CDN.Sesje, SES_Aktywna = 0): operator, moduł, komputer, wersja, start i SPID połączenia.",
          @"SELECT s.SES_SesjaID AS SesjaID, s.SES_OpeIdent AS [Operator], o.Ope_Nazwisko AS [Nazwisko],
       s.SES_Modul AS [Moduł], s.SES_Komputer AS Komputer, s.SES_NrWersji AS Wersja,
       DATEADD(second, NULLIF(s.SES_Start, 0), '19900101') AS [Start],
       DATEDIFF(minute, DATEADD(second, NULLIF(s.SES_Start, 0), '19900101'), GETDATE()) AS [Minut],
       s.SES_ADOSPID AS [SPID ADO], s.SES_ClarionSPID AS [SPID Clarion]
FROM CDN.Sesje s
LEFT JOIN CDN.OpeKarty o ON o.Ope_Ident = s.SES_OpeIdent
WHERE s.SES_Aktywna = 0
ORDER BY s.SES_Start;"),

        T("tech.operatorzy", FTech, "Operatorzy",
          "Karty operatorów (CDN.OpeKarty): identyfikator, nazwisko, administrator, stan konta i ostatnia sesja (CDN.Sesje).",
          @"SELECT o.Ope_GIDNumer AS GIDNumer, o.Ope_Ident AS Ident, o.Ope_Nazwisko AS Nazwisko,
       IIF(o.Ope_Administrator <> 0, N'tak', N'') AS Administrator,
       CASE o.Ope_Zablokowane WHEN -1 THEN N'nigdy nie logowany' WHEN 0 THEN N'aktywne' WHEN 1 THEN N'zablokowane' END AS Konto,
       o.Ope_NTKonto AS [Konto Windows],
       DATEADD(second, NULLIF(l.Ostatnia, 0), '19900101') AS [Ostatnia sesja],
       DATEADD(second, NULLIF(o.Ope_CzasModyfikacji, 0), '19900101') AS [Modyfikacja karty]
FROM CDN.OpeKarty o
OUTER APPLY (SELECT MAX(s.SES_Start) AS Ostatnia FROM CDN.Sesje s WHERE s.SES_OpeIdent = o.Ope_Ident) l
ORDER BY o.Ope_Ident;"),

        T("tech.atrybuty", FTech, "Atrybuty obiektu",
          "Wartości atrybutów (CDN.Atrybuty + CDN.AtrybutyKlasy) dowolnego obiektu wg GID (np. 2033 + TrN_GIDNumer dla FS, 16 + Twr_GIDNumer dla towaru, 32 + Knt_GIDNumer dla kontrahenta).",
          @"SELECT k.AtK_Nazwa AS Atrybut, a.Atr_Wartosc AS [Wartość], k.AtK_Format AS Format,
       a.Atr_ObiTyp AS ObiTyp, a.Atr_ObiNumer AS ObiNumer, a.Atr_ObiLp AS ObiLp, a.Atr_ObiSubLp AS ObiSubLp,
       a.Atr_AtkId AS AtkId
FROM CDN.Atrybuty a
JOIN CDN.AtrybutyKlasy k ON k.AtK_ID = a.Atr_AtkId
WHERE a.Atr_ObiTyp = @ObiTyp
  AND a.Atr_ObiNumer = @ObiNumer
  AND (@ObiLp IS NULL OR a.Atr_ObiLp = @ObiLp)
ORDER BY a.Atr_ObiLp, a.Atr_ObiSubLp, k.AtK_Nazwa;",
          P("ObiTyp", QueryParamType.Int, "Typ obiektu (GIDTyp)", "2033", "np. 2033 FS, 1521 FZ, 16 towar, 32 kontrahent, 960 zamówienie"),
          P("ObiNumer", QueryParamType.Int, "Numer obiektu (GIDNumer)", null),
          P("ObiLp", QueryParamType.Int, "Lp (opcjonalnie)", null, "Pusta = nagłówek i wszystkie pozycje")),

        T("tech.kolumny", FTech, "Wyszukaj kolumnę w bazie",
          "Tabele i widoki zawierające kolumnę o nazwie pasującej do wzorca (np. %Termin%) – z typem danych.",
          @"SELECT s.name AS [Schemat], o.name AS [Obiekt],
       CASE o.type WHEN 'U' THEN N'tabela' WHEN 'V' THEN N'widok' END AS Rodzaj,
       c.name AS [Kolumna], TYPE_NAME(c.user_type_id) AS Typ, c.max_length AS [Rozmiar], c.is_nullable AS [NULL]
FROM sys.columns c
JOIN sys.objects o ON o.object_id = c.object_id
JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.type IN ('U', 'V')
  AND c.name LIKE @Kolumna
ORDER BY s.name, o.name, c.column_id;",
          P("Kolumna", QueryParamType.Text, "Nazwa kolumny", "%Termin%", "Wzorzec LIKE")),
    };
}
