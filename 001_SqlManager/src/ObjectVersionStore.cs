/*
 * Keeps a file-based history of SQL Server module definitions (procedures, functions, views,
 * triggers) and can optionally commit each version to git. FindModuleTargets tokenizes a script to
 * find the modules it creates, alters or drops. SnapshotAsync reads their current definitions from
 * sys.sql_modules and passes each one to Save. Save writes a timestamped file with a comment
 * header under folder/server/database/.history/schema.name, overwrites a plain current copy, and
 * commits through GitHubSync or a local repository. List and ListAll read versions back through
 * ReadVersion, which parses the file name and header and attaches commit hashes from
 * .sqlens/commits.tsv. Settings, git availability, repository and identity checks are cached in
 * static fields behind the shared Sync lock.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Historia procedur, funkcji, widoków i wyzwalaczy: każde wykonanie skryptu DDL zapisuje KOLEJNĄ 
/// wersję obiektu w folderze (i w razie potrzeby commituje do repozytorium Git).
/// </summary>
public static class ObjectVersionStore
{
    /// <summary>
    /// Known reasons; ReasonSlug maps each one to a fixed ASCII file-name suffix and ReasonFromSlug
    /// maps it back, while any other reason text is sanitized into the suffix.
    /// </summary>
    public const string ReasonBefore = "przed zmianą";
    public const string ReasonAfter = "po zmianie";
    public const string ReasonBeforeDrop = "przed usunięciem";
    public const string ReasonManual = "ręcznie";

    /// <summary>
    /// ReadDefinition and ReadVersion treat a file as headed only when its very first line equals
    /// HeaderFirst; HeaderEnd closes the header block written by Header.
    /// </summary>
    private const string HeaderFirst = "-- SQLens: wersja obiektu";
    private const string HeaderEnd = "-- ================================================================";
    /// <summary>
    /// Per-database subfolder that holds one folder of version files per object; ListAll only looks
    /// for versions here.
    /// </summary>
    private const string HistoryDir = ".history";
    /// <summary>
    /// Metadata folder for commits.tsv, listed in the .gitignore that EnsureRepo writes so it is
    /// never committed.
    /// </summary>
    private const string MetaDir = ".sqlens";
    /// <summary>
    /// One lock shared by settings, saving and git state; C# locks are reentrant, so Save can hold
    /// it while calling Settings or IsGitAvailable.
    /// </summary>
    private static readonly object Sync = new();

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Group 1 captures any leading whitespace, line comments (each ending in a newline) and block
    /// comments; group 2 captures the module kind after CREATE, CREATE OR ALTER or ALTER. \A
    /// anchors the match to the start of the text, and Singleline lets block comments span lines.
    /// </summary>
    private static readonly Regex LeadingModule = new(
        @"\A((?:\s+|--[^\n]*\n|/\*.*?\*/)*)(?:CREATE(?:\s+OR\s+ALTER)?|ALTER)\s+(PROCEDURE|PROC|FUNCTION|VIEW|TRIGGER)\b",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static string SettingsPath => Path.Combine(ConnectionStore.Folder, "versions.json");

    /// <summary>
    /// Loaded lazily by Settings and then reused; null only until the first read.
    /// </summary>
    private static VersionSettings? _settings;

    public static VersionSettings Settings
    {
        get
        {
            lock (Sync)
            {
                // After the first successful load, every caller gets the same instance, so changes
                // made to it are seen everywhere until SaveSettings persists them.
                if (_settings is not null) return _settings;
                // A missing, unreadable or malformed versions.json leaves _settings null, so the
                // defaults below are used instead of an exception.
                try
                {
                    if (File.Exists(SettingsPath))
                        _settings = JsonSerializer.Deserialize<VersionSettings>(File.ReadAllText(SettingsPath));
                }
                catch { }
                // Deserialize returns null for a file containing just null, which this line also
                // covers.
                _settings ??= new VersionSettings();
                // A blank folder would make every path relative, so it is replaced by the default
                // folder.
                if (string.IsNullOrWhiteSpace(_settings.Folder)) _settings.Folder = VersionSettings.DefaultFolder;
                return _settings;
            }
        }
    }

    /// <summary>
    /// Persists the shared cached instance, so callers change Settings in place and then call this;
    /// write errors are ignored.
    /// </summary>
    public static void SaveSettings()
    {
        lock (Sync)
        {
            var s = Settings;
            try
            {
                Directory.CreateDirectory(ConnectionStore.Folder);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s, JsonOpts));
            }
            catch { }
            // The version folder may have changed, so the repository check is forced to run again
            // on the next commit.
            _repoReady = null;
            UpdateGitStatus();
        }
    }

    /// <summary>Stan repozytorium do wyświetlenia w ustawieniach.</summary>
    public static string GitStatus { get; private set; } = "";

    // --- wyszukiwanie procedur/funkcji/widoków/wyzwalaczy w tekście SQL ---

    private readonly record struct Tok(string Text, bool Word, bool Quoted);

    /// <summary>
    /// Rozpoznaje w skrypcie, które moduły dotyczy ALTER/DROP/CREATE OR ALTER.
    /// Zwraca nazwę BEZ ograniczników, schemat tylko jeżeli jest w skrypcie jawnie podany
    /// (rozwiązaniem reguł — bieżący schemat, potem dbo — zajmuje się potem zapis bazy).
    /// </summary>
    public static IReadOnlyList<ModuleTarget> FindModuleTargets(string sql)
    {
        // Returns targets in the order they first appear in the script; an empty or null script
        // yields an empty list.
        var result = new List<ModuleTarget>();
        if (string.IsNullOrEmpty(sql)) return result;
        var t = Tokenize(sql);
        // The key is schema, separator, name with case ignored, so X and dbo.X are separate
        // entries because an absent schema is keyed as empty.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(string kind, string? schema, string name)
        {
            // Tokenize keeps '#' inside words, so #tmp arrives as one name here and temporary
            // modules are dropped.
            if (name.StartsWith('#')) return; // obiekty tymczasowe
            if (seen.Add((schema ?? "") + "\x1" + name))
                result.Add(new ModuleTarget(kind, schema, name));
        }
        // Matches only unquoted word tokens, so a bracketed [ALTER] never counts as a keyword; an
        // index past the end returns false.
        bool W(int i, string w) => i < t.Count && t[i].Word && !t[i].Quoted && t[i].Text.Equals(w, StringComparison.OrdinalIgnoreCase);
        // Checks for ON DATABASE or ON ALL SERVER at index i, which marks a DDL trigger rather
        // than a module.
        bool ServerTrigger(int i) => W(i, "ON") && (W(i + 1, "DATABASE") || W(i + 1, "ALL") && W(i + 2, "SERVER"));
        // Maps the keyword after the statement verb to a canonical kind; PROC and PROCEDURE both
        // become PROCEDURE, and anything else returns null.
        string? ModKind(int i)
        {
            if (i >= t.Count || !t[i].Word || t[i].Quoted) return null;
            return t[i].Text.ToUpperInvariant() switch
            {
                "PROC" or "PROCEDURE" => "PROCEDURE",
                "FUNCTION" => "FUNCTION",
                "VIEW" => "VIEW",
                "TRIGGER" => "TRIGGER",
                _ => null,
            };
        }
        // Walks every token, so statements anywhere in the script, including later batches, are
        // found.
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Word || t[i].Quoted) continue;
            int start;
            // For CREATE OR ALTER, the kind keyword comes three tokens later; for plain CREATE,
            // ALTER or DROP it comes next.
            if (W(i, "ALTER")) start = i + 1;
            else if (W(i, "CREATE")) start = (W(i + 1, "OR") && W(i + 2, "ALTER")) ? i + 3 : i + 1;
            else if (W(i, "DROP")) start = i + 1;
            else continue;
            string? kind = ModKind(start);
            // Other objects, such as ALTER TABLE or CREATE INDEX, have no module kind and are
            // skipped.
            if (kind is null) continue;
            int p = start + 1;
            // DROP can list several names. For DROP PROCEDURE IF EXISTS dbo.A, [B], IF EXISTS is
            // skipped, (dbo, A) and (null, B) are collected, and p ends after B.
            if (W(i, "DROP"))
            {
                if (W(p, "IF") && W(p + 1, "EXISTS")) p += 2;
                var names = new List<(string?, string)>();
                while (ParseName(t, ref p) is { } nm)
                {
                    names.Add(nm);
                    // A word right after a name ends the list, so a following keyword is not read
                    // as another name.
                    if (p < t.Count && t[p].Word) break;
                    if (!(p < t.Count && t[p].Text == ",")) break;
                    p++;
                }
                // TRIGGER …ON DATABASE/ALL SERVER to wyzwalacz DDL, nie moduł
                if (kind == "TRIGGER" && ServerTrigger(p)) { i = p; continue; }
                // Names are added only after the trigger check, so a dropped DDL trigger
                // contributes nothing.
                foreach (var (schema, name) in names) add(kind, schema, name);
                // Moves the loop past the parsed names so they are not examined again as statement
                // keywords; Math.Max keeps i from moving backwards.
                i = Math.Max(i, p - 1);
                continue;
            }
            // For CREATE OR ALTER PROC [Sales].[Get];1, this yields schema Sales and name Get,
            // with the ;1 skipped by ParseName.
            if (ParseName(t, ref p) is { } module)
            {
                // A DDL trigger's name is ignored, and scanning resumes after ON.
                if (kind == "TRIGGER" && ServerTrigger(p)) { i = p; continue; }
                add(kind, module.Schema, module.Name);
                // If ParseName fails, i is unchanged, so the next token is scanned normally.
                i = Math.Max(i, p - 1);
            }
        }
        return result;
    }

    /// <summary>[db.][schema.]nazwa — [dbo].[X] / Sales.X / X / [My]]X; zwraca (schemat?, nazwa).</summary>
    private static (string? Schema, string Name)? ParseName(List<Tok> t, ref int p)
    {
        // Collects dotted parts and keeps only the last two; p advances only when a name is
        // returned.
        var parts = new List<string>();
        int q = p;
        // The name must start with a word token; a bracketed or quoted identifier counts as a
        // word.
        if (q >= t.Count || !t[q].Word) return null;
        // An unquoted IF, AS, ON or WITH right after the kind is a keyword, not a name, so nothing
        // is returned; [IF] in brackets is still accepted.
        if (!t[q].Quoted && IsReservedAfterKind(t[q].Text)) return null;
        parts.Add(t[q].Text);
        q++;
        // Each dot must be followed by a word or by another dot, and a dot followed by anything
        // else rejects the whole name.
        while (q < t.Count && !t[q].Word && t[q].Text == ".")
        {
            q++;
            // Two dots in a row record an empty part, so [db]..[X] gives parts db, empty, X; the
            // result is schema null and name X.
            if (q < t.Count && !t[q].Word && t[q].Text == ".")
            {
                parts.Add(""); // puste = pominięty fragment (np. [db]..[name])
                continue;
            }
            // A dot followed by a symbol or the end of the script leaves p unchanged and returns
            // no name.
            if (q >= t.Count || !t[q].Word) return null;
            parts.Add(t[q].Text);
            q++;
        }
        // procedury numerowane: nazwa;1
        if (q + 1 < t.Count && !t[q].Word && t[q].Text == ";"
            && t[q + 1].Word && t[q + 1].Text.All(char.IsDigit)) q += 2;
        // Only reached on success, so a failed parse never consumes tokens.
        p = q;
        var name = parts[^1];
        // An empty bracketed identifier such as [] gives an empty last part and therefore no name.
        if (name.Length == 0) return null;
        return (parts.Count >= 2 && parts[^2].Length > 0 ? parts[^2] : null, name);
    }

    /// <summary>
    /// Words that can directly follow a module kind in DDL, such as DROP PROCEDURE IF EXISTS, and
    /// must not be taken for a name.
    /// </summary>
    private static bool IsReservedAfterKind(string w) =>
        w.Equals("IF", StringComparison.OrdinalIgnoreCase) || w.Equals("AS", StringComparison.OrdinalIgnoreCase)
        || w.Equals("ON", StringComparison.OrdinalIgnoreCase) || w.Equals("WITH", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits SQL into word tokens (plain or quoted identifiers) and single-character symbol
    /// tokens, dropping whitespace and comments so keywords inside them are never matched.
    /// </summary>
    private static List<Tok> Tokenize(string s)
    {
        var toks = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // A line comment runs to the newline; the newline itself is skipped on the next pass
            // as whitespace.
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 1;
                i += 2;
                while (i < n && depth > 0)
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                }
                continue;
            }
            // The string's content is discarded, so text such as 'ALTER PROCEDURE x' inside a
            // literal is never seen as a statement; a doubled quote stays inside the literal.
            if (c == '\'') // literał napisowy — jeden token, nie nazwa
            {
                i++;
                while (i < n)
                {
                    if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { i += 2; continue; } i++; break; }
                    i++;
                }
                toks.Add(new Tok("''", false, false));
                continue;
            }
            // Bracket and double-quote identifiers are unescaped, so [My]]X] becomes My]X, and
            // they are flagged Quoted so W and ModKind never treat them as keywords.
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                i++;
                while (i < n)
                {
                    if (s[i] == close)
                    {
                        if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(s[i++]);
                }
                toks.Add(new Tok(sb.ToString(), true, true));
                continue;
            }
            // Digits, @, # and $ stay inside words, so @var, #tmp and the 1 in name;1 are single
            // tokens.
            if (char.IsLetterOrDigit(c) || c is '_' or '#' or '@' or '$')
            {
                int start = i;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '@' or '$')) i++;
                toks.Add(new Tok(s[start..i], true, false));
                continue;
            }
            // Any other character, including dots, commas and semicolons, becomes its own non-word
            // token, which ParseName relies on.
            toks.Add(new Tok(c.ToString(), false, false));
            i++;
        }
        return toks;
    }

    // --- zapis wersji ---

    /// <summary>
    /// Zapisuje jako nową wersję obiektu (jeżeli definicja różni się od ostatniej). Zwraca null gdy funkcja
    /// wyłączona lub wersja identyczna. Rzuca wyjątek, gdy folder wersji jest niedostępny (zapis i tak wtedy kończy się niepowodzeniem).
    /// </summary>
    public static ObjectVersion? Save(string server, string database, string schema, string name, string kind, string? definition, string reason)
    {
        // May throw on file-system errors, because only the git and notification steps below are
        // wrapped.
        var cfg = Settings;
        if (!cfg.Enabled || string.IsNullOrEmpty(definition)) return null;
        // A blank schema defaults to dbo, matching how List and CurrentFile build the same folder.
        if (string.IsNullOrWhiteSpace(schema)) schema = "dbo";

        // The lock keeps the compare-with-last, file-name choice and write atomic against
        // concurrent saves of the same object.
        lock (Sync)
        {
            // List returns versions newest first, so the first item is the latest.
            var existing = List(server, database, schema, name);
            var last = existing.FirstOrDefault();
            // Same ignores line-ending differences, trailing spaces and surrounding blank lines,
            // so re-running an identical script creates no new version.
            if (last is not null && Same(ReadDefinition(last), definition)) return null;

            string dbDir = DatabaseDir(server, database);
            string baseName = Safe(schema) + "." + Safe(name);
            string modDir = Path.Combine(dbDir, HistoryDir, baseName);
            Directory.CreateDirectory(modDir);

            var now = DateTime.Now;
            // Forces the new time to be strictly later than the last version, so ordering by Time
            // stays correct even if the clock moved back.
            if (last is not null && now <= last.Time) now = last.Time.AddMilliseconds(1); // kolejność wersji
            string file;
            // The name is yyyyMMdd_HHmmss_fff, an underscore and the reason slug; if that file
            // already exists, the time is bumped by 1 ms until the name is free.
            while (true)
            {
                file = Path.Combine(modDir, now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture)
                                            + "_" + ReasonSlug(reason) + ".sql");
                if (!File.Exists(file)) break;
                now = now.AddMilliseconds(1);
            }
            string user = WindowsUser();
            var version = new ObjectVersion
            {
                Server = server, Database = database, Schema = schema, Name = name,
                Kind = (kind ?? "").ToUpperInvariant(), Time = now, User = user, Reason = reason, FilePath = file
            };
            var normalized = NormalizeNewLines(definition);
            // Written as UTF-8 with a BOM; ReadVersion detects the encoding when reading it back.
            File.WriteAllText(file, Header(version) + normalized, new UTF8Encoding(true));
            // podręczna kopia bieżącej wersji obiektu (nadpisywana za każdym razem)
            var current = Path.Combine(dbDir, baseName + ".sql");
            // The current copy has a single comment line rather than the full header, so it is not
            // parsed as a version.
            File.WriteAllText(current, $"-- [{database}].[{schema}].[{name}] ({version.Kind}) – serwer {server}{Environment.NewLine}{normalized}", new UTF8Encoding(true));

            var message = $"{reason}: [{database}].[{schema}].[{name}] ({user})";
            // A database linked through GitHubSync takes precedence over the local repository;
            // either way, a successful hash is recorded in commits.tsv under the version file's
            // relative key.
            if (GitHubSync.IsLinked(server, database))
            {
                version.GitCommit = GitHubSync.CommitVersion(server, database, message, file, current);
                if (version.GitCommit is not null) RecordCommit(cfg.Folder, file, version.GitCommit);
            }
            else if (cfg.UseGit)
            {
                version.GitCommit = GitCommit(cfg.Folder, message, file, current);
                if (version.GitCommit is not null) RecordCommit(cfg.Folder, file, version.GitCommit);
            }
            try { Changed?.Invoke(); } catch { /* powiadomienie UI nie może zepsuć zapisu wersji */ }
            // GitCommit is null when no commit was made or the commit failed; the version file is
            // kept either way.
            return version;
        }
    }

    /// <summary>Sprawdza, czy folder wersji jest zapisywalny.
    /// Zwraca null gdy OK, inaczej tekst problemu (np. odmowa Windows „Kontrolowany dostęp do folderów”).</summary>
    public static string? CheckWritable(string? folder = null)
    {
        // Returns null when a probe file can be created and deleted in the folder; any exception
        // becomes a readable message from WriteProblem.
        folder ??= Settings.Folder;
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".sqlens_write_test");
            File.WriteAllText(probe, "test");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) { return WriteProblem(folder, ex); }
    }

    /// <summary>Opis wyjątku zapisu pliku wersji — przy folderze w profilu użytkownika dopisuje wskazówkę o „Kontrolowanym dostępie do folderów”.</summary>
    public static string WriteProblem(string folder, Exception ex)
    {
        // GetFolderPath returns an empty string for folders that don't exist, and StartsWith with
        // an empty prefix is always true, so empty roots are excluded.
        bool inProfile = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        }.Any(r => r.Length > 0 && folder.StartsWith(r, StringComparison.OrdinalIgnoreCase));
        var msg = $"nie można zapisać w folderze {folder} – {ex.Message}";
        // The hint is added only for access-denied errors on folders under the user's profile.
        if (ex is UnauthorizedAccessException && inProfile)
            msg += " Najpewniej blokuje to Windows „Kontrolowany dostęp do folderów” (Zabezpieczenia Windows › Ochrona przed ransomware). "
                 + "Wybierz inny folder wersji (Ustawienia › Domyślny) albo dodaj SQLens do dozwolonych aplikacji.";
        return msg;
    }

    /// <summary>
    /// Pobiera definicje wskazanych modułów z serwera i zapisuje wersję każdego z przyczyną.
    /// Moduły, których definicji nie udało się pobrać (np. WITH ENCRYPTION, system objects), są pomijane — w wyniku komunikaty.
    /// </summary>
    public static async Task<List<string>> SnapshotAsync(string connectionString, string server, string? database,
        IEnumerable<ModuleTarget> targets, string reason, CancellationToken token = default)
    {
        // Never throws: connection, save and cancellation problems all become messages in the
        // returned list.
        var messages = new List<string>();
        var list = targets.ToList();
        // Nothing is queried when there are no targets or versioning is disabled.
        if (list.Count == 0 || !Settings.Enabled) return messages;
        try
        {
            await using var cn = new SqlConnection(connectionString);
            await cn.OpenAsync(token).ConfigureAwait(false);
            // The connection string may open a different database, so it is switched to the one
            // the script ran in.
            if (!string.IsNullOrEmpty(database) && !string.Equals(cn.Database, database, StringComparison.OrdinalIgnoreCase))
                cn.ChangeDatabase(database);
            foreach (var target in list)
            {
                // Checked before each target; the inner catch rethrows, and the outer catch turns
                // it into a single message.
                token.ThrowIfCancellationRequested();
                // The label uses only the schema written in the script, not the one resolved by
                // the query.
                var label = (target.Schema != null ? target.Schema + "." : "") + target.Name;
                try
                {
                    // definicje wyzwalaczy i modułów w innych schematach: identyfikujemy po schemacie (gdy podany) i nazwie
                    var rows = new List<(string Schema, string Name, string? Definition, string Type)>();
                    await using (var cmd = new SqlCommand(
                        @"SELECT TOP (1) s.name, o.name, m.definition, o.type
FROM sys.sql_modules m
JOIN sys.objects o ON o.object_id = m.object_id
JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.name = @name AND (@schema IS NULL OR s.name = @schema)
  AND o.type IN ('P','PC','FN','IF','TF','V','TR')
ORDER BY CASE WHEN s.name = SCHEMA_NAME() THEN 0 WHEN s.name = N'dbo' THEN 1 ELSE 2 END", cn) { CommandTimeout = 30 })
                    {
                        cmd.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 128).Value = target.Name;
                        // A null schema becomes DBNull, so @schema IS NULL matches every schema
                        // and the ORDER BY picks the caller's default schema first, then dbo, then
                        // any other.
                        cmd.Parameters.Add("@schema", System.Data.SqlDbType.NVarChar, 128).Value = (object?)target.Schema ?? DBNull.Value;
                        await using var r = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
                        while (await r.ReadAsync(token).ConfigureAwait(false))
                            rows.Add((r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3).Trim()));
                    }
                    // A module that doesn't exist, for example one not created yet, is skipped
                    // without a message.
                    if (rows.Count == 0) continue;
                    var (realSchema, realName, definition, objType) = rows[0];
                    // sys.sql_modules returns a NULL definition for encrypted modules or without
                    // VIEW DEFINITION permission.
                    if (definition is null)
                    {
                        messages.Add(label + ": definicja niedostępna (WITH ENCRYPTION lub brak uprawnienia VIEW DEFINITION) – wersja nie została zapisana.");
                        continue;
                    }
                    // FN, IF and TF all map to FUNCTION through the default branch.
                    var kind = objType switch { "P" or "PC" => "PROCEDURE", "V" => "VIEW", "TR" => "TRIGGER", _ => "FUNCTION" };
                    var def = definition;
                    // Falls back to the connection's current database when no database was given.
                    var dbName = string.IsNullOrEmpty(database) ? cn.Database : database;
                    // Save does blocking file I/O and may run git processes, so it runs on the
                    // thread pool; a null result, meaning unchanged or disabled, is ignored.
                    await Task.Run(() => Save(server, dbName, realSchema, realName, kind, def, reason), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    // File-system errors get the folder-specific explanation, including the
                    // profile-folder hint.
                    messages.Add(label + ": " + WriteProblem(Settings.Folder, ex));
                }
                catch (Exception ex)
                {
                    messages.Add(label + ": nie udało się zapisać wersji – " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException) { messages.Add("Zapis wersji obiektów przerwany."); }
        catch (Exception ex) { messages.Add("Historia wersji: " + ex.Message); }
        return messages;
    }

    // --- odczyt historii ---

    public static List<ObjectVersion> List(string server, string database, string schema, string name)
    {
        var list = new List<ObjectVersion>();
        try
        {
            // Same dbo default as Save, so both resolve the same folder.
            if (string.IsNullOrWhiteSpace(schema)) schema = "dbo";
            string modDir = Path.Combine(DatabaseDir(server, database), HistoryDir, Safe(schema) + "." + Safe(name));
            // An object with no saved versions gives an empty list.
            if (!Directory.Exists(modDir)) return list;
            // commits.tsv is read once per call and shared by every file in the loop.
            var commits = LoadCommits();
            foreach (var file in Directory.EnumerateFiles(modDir, "*.sql"))
            {
                // Unreadable files return null and are skipped rather than failing the whole list.
                var v = ReadVersion(file, commits);
                if (v is null) continue;
                // Header fields that are missing are filled from the arguments, so files without a
                // header still show complete names.
                if (v.Server.Length == 0) v.Server = server;
                if (v.Database.Length == 0) v.Database = database;
                if (v.Schema.Length == 0) v.Schema = schema;
                if (v.Name.Length == 0) v.Name = name;
                list.Add(v);
            }
        }
        catch { }
        // Newest first; for equal times, the later file name sorts first, and since names start
        // with the timestamp this keeps the order stable.
        return list.OrderByDescending(v => v.Time).ThenByDescending(v => v.FilePath, StringComparer.Ordinal).ToList();
    }

    /// <summary>Wszystkie wersje ze wszystkich serwerów/baz (przeglądarka wersji).</summary>
    public static List<ObjectVersion> ListAll()
    {
        var list = new List<ObjectVersion>();
        try
        {
            // Walks root/server/database/.history/object and reads every .sql file found there.
            string root = Settings.Folder;
            if (!Directory.Exists(root)) return list;
            var commits = LoadCommits();
            foreach (var serverDir in Directory.EnumerateDirectories(root))
            {
                string serverName = Path.GetFileName(serverDir);
                // Folders starting with a dot, such as .git and .sqlens, are not servers; Safe
                // prefixes real names that start with a dot, so they are never skipped.
                if (serverName.StartsWith('.')) continue; // ścieżki pomocnicze systemu kontroli wersji
                foreach (var dbDir in Directory.EnumerateDirectories(serverDir))
                {
                    string history = Path.Combine(dbDir, HistoryDir);
                    if (!Directory.Exists(history)) continue;
                    foreach (var objDir in Directory.EnumerateDirectories(history))
                    {
                        string objName = Path.GetFileName(objDir);
                        // The folder name is split at its first dot, so Sales.Get.Orders gives
                        // schema Sales and name Get.Orders; with no dot, or a dot in first
                        // position, the schema is dbo and the name is the whole folder name.
                        int dot = objName.IndexOf('.');
                        foreach (var file in Directory.EnumerateFiles(objDir, "*.sql"))
                        {
                            var v = ReadVersion(file, commits);
                            if (v is null) continue;
                            if (v.Server.Length == 0) v.Server = serverName;
                            // The database name comes from the sanitized folder name, which can
                            // differ from the real one when the header is missing.
                            if (v.Database.Length == 0) v.Database = Path.GetFileName(dbDir);
                            if (v.Schema.Length == 0) v.Schema = dot > 0 ? objName[..dot] : "dbo";
                            if (v.Name.Length == 0) v.Name = dot > 0 ? objName[(dot + 1)..] : objName;
                            list.Add(v);
                        }
                    }
                }
            }
        }
        catch { }
        return list.OrderByDescending(v => v.Time).ThenByDescending(v => v.FilePath, StringComparer.Ordinal).ToList();
    }

    /// <summary>Definicja wersji (nagłówek pliku pominięty).</summary>
    public static string ReadDefinition(ObjectVersion v)
    {
        // A file without the header line is returned whole.
        string content = File.ReadAllText(v.FilePath);
        if (!content.StartsWith(HeaderFirst, StringComparison.Ordinal)) return content;
        // Finds the closing rule line and returns everything after that line's newline; if there
        // is no newline after it, the definition is empty.
        int eol = content.IndexOf(HeaderEnd, StringComparison.Ordinal);
        if (eol < 0) return content;
        // pomiń linię nagłówka + nowa linia
        int nl = content.IndexOf('\n', eol);
        return nl < 0 ? "" : content[(nl + 1)..];
    }

    /// <summary>
    /// Both parts pass through Safe, so server names containing backslashes or other invalid
    /// characters become single folder names.
    /// </summary>
    public static string DatabaseDir(string server, string database) =>
        Path.Combine(Settings.Folder, Safe(server), Safe(database));

    /// <summary>Ścieżka podręcznego pliku bieżącej wersji obiektu — nadpisywana przy każdym zapisie definicji.</summary>
    public static string CurrentFile(string server, string database, string schema, string name) =>
        Path.Combine(DatabaseDir(server, database),
            Safe(string.IsNullOrWhiteSpace(schema) ? "dbo" : schema) + "." + Safe(name) + ".sql");

    /// <summary>
    /// Turns a kind into its Polish display label; unknown kinds are returned unchanged.
    /// </summary>
    public static string KindLabel(string kind) => kind.ToUpperInvariant() switch
    {
        "PROCEDURE" => "Procedura",
        "FUNCTION" => "Funkcja",
        "VIEW" => "Widok",
        "TRIGGER" => "Wyzwalacz",
        _ => kind,
    };

    /// <summary>Definicja po zamianie CREATE/ALTER modułu na CREATE OR ALTER (tylko na początku pliku).</summary>
    public static string ToCreateOrAlter(string definition)
    {
        // Only surrounding CR and LF are removed, so spaces and comments at the start stay in
        // group 1.
        var trimmed = definition.Trim('\r', '\n');
        // wiodące komentarze zostają; zamieniamy tylko słowo CREATE/ALTER tuż przed typem modułu
        return LeadingModule.Replace(trimmed, m => m.Groups[1].Value + "CREATE OR ALTER " + m.Groups[2].Value.ToUpperInvariant(), count: 1);
    }

    /// <summary>Skrypt przywrócenia wersji na serwer (CREATE OR ALTER + USE bazy) — otwierany w edytorze do wykonania.</summary>
    public static string RestoreScript(ObjectVersion v, string? definition = null)
    {
        // An explicit definition, for example an edited one, takes precedence over the file
        // contents.
        definition ??= ReadDefinition(v);
        string nl = Environment.NewLine;
        var sb = new StringBuilder();
        sb.Append($"-- Przywrócenie wersji: [{v.Database}].[{v.Schema}].[{v.Name}] ({KindLabel(v.Kind).ToLowerInvariant()}){nl}");
        sb.Append($"-- Wersja z {v.TimeText} ({v.Reason}, {v.User}), serwer {v.Server}{nl}");
        // A ] in the database name is doubled so the bracketed name stays valid.
        sb.Append($"USE [{v.Database.Replace("]", "]]")}];{nl}GO{nl}");
        // SQL Server stores the ANSI_NULLS and QUOTED_IDENTIFIER settings with a module when it is
        // created, so both are set before the definition; GO separates the batches.
        sb.Append($"SET ANSI_NULLS ON{nl}GO{nl}SET QUOTED_IDENTIFIER ON{nl}GO{nl}");
        sb.Append(NormalizeNewLines(ToCreateOrAlter(definition)).TrimEnd());
        sb.Append($"{nl}GO{nl}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes "-- Key: value" lines that ReadVersion parses back; Kind is written as is, and the
    /// other values pass through OneLine.
    /// </summary>
    private static string Header(ObjectVersion v)
    {
        string nl = Environment.NewLine;
        return HeaderFirst + nl
            + "-- Serwer:      " + OneLine(v.Server) + nl
            + "-- Baza:        " + OneLine(v.Database) + nl
            + "-- Schemat:     " + OneLine(v.Schema) + nl
            + "-- Nazwa:       " + OneLine(v.Name) + nl
            + "-- Typ:         " + v.Kind + nl
            + "-- Czas:        " + v.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + nl
            + "-- Użytkownik:  " + OneLine(v.User) + nl
            + "-- Powód:       " + OneLine(v.Reason) + nl
            + HeaderEnd + nl;
    }

    /// <summary>
    /// A newline inside a value would end the header line early and break parsing, so CR and LF
    /// become spaces.
    /// </summary>
    private static string OneLine(string s) => s.Replace('\r', ' ').Replace('\n', ' ');

    private static ObjectVersion? ReadVersion(string file, Dictionary<string, string> commits)
    {
        try
        {
            var v = new ObjectVersion { FilePath = file };
            // nazwa: yyyyMMdd_HHmmss_fff[_przyczyna]
            string fileName = Path.GetFileNameWithoutExtension(file);
            // The first 19 characters are the timestamp yyyyMMdd_HHmmss_fff; after the underscore
            // at index 19, the rest of the name is the reason slug.
            if (fileName.Length >= 19 && DateTime.TryParseExact(fileName[..19], "yyyyMMdd_HHmmss_fff",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t))
            {
                v.Time = t;
                if (fileName.Length > 20) v.Reason = ReasonFromSlug(fileName[20..]);
            }
            else v.Time = File.GetLastWriteTime(file);

            using (var sr = new StreamReader(file, Encoding.UTF8, true))
            {
                // Header values, when present, override the time and reason taken from the file
                // name.
                if (sr.ReadLine() == HeaderFirst)
                {
                    // At most 20 lines are scanned, which bounds the work if HeaderEnd is missing.
                    for (int i = 0; i < 20; i++)
                    {
                        var line = sr.ReadLine();
                        if (line is null || line == HeaderEnd) break;
                        if (!line.StartsWith("-- ", StringComparison.Ordinal)) continue;
                        int colon = line.IndexOf(':');
                        if (colon < 0) continue;
                        // The key is the text between "-- " and the first colon, so a time value
                        // such as 12:30:45.000 keeps its own colons in the value.
                        var key = line[3..colon].Trim();
                        var val = line[(colon + 1)..].Trim();
                        switch (key)
                        {
                            case "Serwer": v.Server = val; break;
                            case "Baza": v.Database = val; break;
                            case "Schemat": v.Schema = val; break;
                            case "Nazwa": v.Name = val; break;
                            case "Typ": v.Kind = val; break;
                            case "Użytkownik": v.User = val; break;
                            case "Powód": v.Reason = val; break;
                            case "Czas":
                                if (DateTime.TryParseExact(val, "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.None, out var time)) v.Time = time;
                                break;
                        }
                    }
                }
            }
            // Looked up under the same lowercase relative key that RecordCommit writes.
            if (commits.TryGetValue(RelativeKey(file), out var hash)) v.GitCommit = hash;
            return v;
        }
        catch { return null; }
    }

    /// <summary>
    /// Custom reasons are passed through Safe and have spaces turned into hyphens; ReasonFromSlug
    /// turns every hyphen back into a space, so hyphens in custom reasons come back as spaces.
    /// </summary>
    private static string ReasonSlug(string reason) => reason switch
    {
        ReasonBefore => "przed-zmiana",
        ReasonAfter => "po-zmianie",
        ReasonBeforeDrop => "przed-usunieciem",
        ReasonManual => "recznie",
        _ => Safe(reason).Replace(' ', '-'),
    };

    private static string ReasonFromSlug(string slug) => slug switch
    {
        "przed-zmiana" => ReasonBefore,
        "po-zmianie" => ReasonAfter,
        "przed-usunieciem" => ReasonBeforeDrop,
        "recznie" => ReasonManual,
        _ => slug.Replace('-', ' '),
    };

    /// <summary>Nazwa serwera/obiektu jako fragment ścieżki.</summary>
    public static string Safe(string s)
    {
        // Empty input becomes "_" so a path segment is never empty.
        if (string.IsNullOrEmpty(s)) return "_";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        // Invalid file-name characters and commas become underscores, so a/b becomes a_b.
        foreach (var c in s) sb.Append(invalid.Contains(c) || c == ',' ? '_' : c);
        // Trailing dots and spaces are removed because Windows drops them from file names; a
        // result that is empty or starts with a dot gets a "_" prefix so ListAll does not skip it.
        string r = sb.ToString().TrimEnd('.', ' ');
        if (r.Length == 0 || r.StartsWith('.')) r = "_" + r;
        var up = r.ToUpperInvariant();
        // Windows device names such as CON, NUL, COM1 or LPT9 get a "_" prefix, so CON becomes
        // _CON.
        if (up is "CON" or "PRN" or "AUX" or "NUL" || System.Text.RegularExpressions.Regex.IsMatch(up, @"^(COM|LPT)\d$")) r = "_" + r;
        return r;
    }

    /// <summary>
    /// CRLF and lone CR are first reduced to LF, then every LF becomes the platform newline, so
    /// mixed endings come out uniform.
    /// </summary>
    private static string NormalizeNewLines(string s) =>
        s.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine);

    private static bool Same(string? a, string? b)
    {
        // "A \r\nB\r\n\r\n" and "A\nB" compare equal: endings are unified, each line loses its
        // trailing whitespace, and blank lines at both ends are dropped.
        static string N(string? s) => string.Join("\n", (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Select(l => l.TrimEnd())).Trim('\n');
        return N(a) == N(b);
    }

    internal static string WindowsUser()
    {
        try
        {
            return string.IsNullOrEmpty(Environment.UserDomainName) ? Environment.UserName : Environment.UserDomainName + "\\" + Environment.UserName;
        }
        catch { return Environment.UserName; }
    }

    /// <summary>Opcje na linię poleceń dla git, gdy nie ma skonfigurowanej tożsamości użytkownika.</summary>
    internal static IEnumerable<string> IdentityArgs(string folder)
    {
        // git config user.email is run once and the result is cached for later calls; a zero exit
        // code means an identity is configured.
        bool hasEmail = (_gitIdentity ??= RunGit(folder, 10000, "config", "user.email").Exit == 0);
        if (hasEmail) return Array.Empty<string>();
        var name = Environment.UserName;
        // Without a configured identity, git commit fails, so a name and an address built from the
        // local user name are passed for this command only.
        return new[] { "-c", "user.name=" + name, "-c", "user.email=" + name + "@sqlens.local" };
    }

    // --- Git ---

    private static bool? _gitAvailable;
    /// <summary>
    /// Output of git --version, shown in GitStatus; null when git is unavailable.
    /// </summary>
    private static string? _gitVersion;
    private static string? _repoReady; // folder, w którym repozytorium jest już zainicjalizowane
    private static bool? _gitIdentity; // null = nie sprawdzono: czy git ma skonfigurowany user.email

    public static bool IsGitAvailable()
    {
        // git --version runs only on the first call; later calls reuse the cached result but still
        // refresh GitStatus.
        lock (Sync)
        {
            if (_gitAvailable is null)
            {
                var (exit, output) = RunGit(null, 10000, "--version");
                _gitAvailable = exit == 0 && output.Contains("git version", StringComparison.OrdinalIgnoreCase);
                _gitVersion = _gitAvailable == true ? output.Trim() : null;
            }
            UpdateGitStatus();
            return _gitAvailable == true;
        }
    }

    /// <summary>
    /// Chooses a status text for three states: not yet checked, git missing, or git found, each
    /// qualified by whether UseGit is on.
    /// </summary>
    private static void UpdateGitStatus()
    {
        var cfg = Settings;
        if (_gitAvailable is null)
            GitStatus = cfg.UseGit ? "Git: jeszcze nie sprawdzono" : "Git wyłączony – wersje tylko w folderze";
        else if (_gitAvailable == false)
            GitStatus = "Nie znaleziono git.exe w PATH – wersje zapisywane tylko na dysku";
        else
            GitStatus = cfg.UseGit ? _gitVersion + " – commit po każdym zapisie" : $"{_gitVersion} dostępny (wyłączony)";
    }

    private static bool EnsureRepo(string folder)
    {
        // Fast path: the same folder was already prepared and still contains .git, compared
        // case-insensitively.
        if (_repoReady is not null && string.Equals(_repoReady, folder, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(Path.Combine(folder, ".git"))) return true;
        Directory.CreateDirectory(folder);
        if (!Directory.Exists(Path.Combine(folder, ".git")))
        {
            // git init runs only when .git is missing, so an existing repository is reused.
            if (RunGit(folder, 20000, "init", "-q").Exit != 0) return false;
        }
        // .gitattributes: sql = tekst (CRLF), spójne diffy niezależnie od ustawień użytkownika
        var attrs = Path.Combine(folder, ".gitattributes");
        // Marks .sql files as text with CRLF endings, so diffs are consistent whatever the user's
        // git settings are.
        if (!File.Exists(attrs)) File.WriteAllText(attrs, "*.sql text eol=crlf\r\n");
        var ignore = Path.Combine(folder, ".gitignore");
        if (!File.Exists(ignore)) File.WriteAllText(ignore, ".sqlens/\r\n"); // metadane sync (commits.tsv)
        // Cached until SaveSettings clears it or a different folder is passed.
        _repoReady = folder;
        return true;
    }

    private static string? GitCommit(string folder, string message, params string[] files)
    {
        try
        {
            // Each failure path below sets GitStatus and returns null, so a git problem never
            // blocks saving the version files.
            if (!IsGitAvailable()) return null;
            if (!EnsureRepo(folder)) { GitStatus = "Git: nie udało się utworzyć repozytorium w " + folder; return null; }
            // The attributes and ignore files are staged together with the version files; paths
            // that don't exist are dropped.
            var paths = files.Concat(new[] { Path.Combine(folder, ".gitattributes"), Path.Combine(folder, ".gitignore") })
                             .Where(File.Exists).ToArray();
            var (addExit, addOut) = RunGit(folder, 30000, new[] { "add", "--" }.Concat(paths).ToArray());
            if (addExit != 0) { GitStatus = "Git: błąd „git add”"; return null; }
            // Committing with an explicit path list records only these files, leaving anything
            // else staged in the repository out of the commit; --no-verify skips hooks.
            var args = new List<string>(IdentityArgs(folder)) { "commit", "-q", "--no-verify", "-m", message, "--" };
            args.AddRange(paths);
            var (exit, output) = RunGit(folder, 30000, args.ToArray());
            if (exit != 0) { GitStatus = "Git: błąd commita – " + FirstLine(output); return null; }
            var (rev, hash) = RunGit(folder, 10000, "rev-parse", "HEAD");
            hash = hash.Trim();
            // The hash is accepted only if rev-parse succeeds and returns at least seven
            // characters.
            return rev == 0 && hash.Length >= 7 ? hash : null;
        }
        catch (Exception ex)
        {
            GitStatus = "Git: " + ex.Message;
            return null;
        }
    }

    internal static string FirstLine(string s)
    {
        // Returns the trimmed text up to the first CR or LF, or the whole trimmed text if there is
        // none.
        s = s.Trim();
        int i = s.IndexOfAny(new[] { '\r', '\n' });
        return i < 0 ? s : s[..i];
    }

    /// <summary>Uruchamia git, czyta wyjście, zwraca (kod wyjścia, wyjście). Exit = -1 gdy nie da się uruchomić, -2 przy przekroczeniu czasu.</summary>
    internal static (int Exit, string Output) RunGit(string? workDir, int timeoutMs, params string[] args) =>
        RunGit(workDir, timeoutMs, null, args);

    /// <summary>
    /// Environment entries in env override the two prompt-suppressing variables set below.
    /// </summary>
    internal static (int Exit, string Output) RunGit(string? workDir, int timeoutMs, IDictionary<string, string>? env, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("git")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (workDir is not null) psi.WorkingDirectory = workDir;
            // ArgumentList passes each argument separately, so paths and messages with spaces or
            // quotes need no escaping.
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["GIT_TERMINAL_PROMPT"] = "0"; // nigdy nie pytaj o poświadczenia w procesie potomnym
            psi.Environment["GCM_INTERACTIVE"] = "never";
            if (env is not null)
                foreach (var (k, v) in env) psi.Environment[k] = v;
            using var p = Process.Start(psi);
            if (p is null) return (-1, "");
            // Standard input is closed at once, so git gets end of input instead of waiting for
            // it.
            p.StandardInput.Close();
            // stdout and stderr are read concurrently, so a full pipe buffer cannot block git
            // while this thread waits.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                // The whole process tree is killed on timeout, and the call returns -2.
                try { p.Kill(true); } catch { }
                return (-2, "przekroczono czas oczekiwania");
            }
            // The second wait has no timeout, so the asynchronous reads have finished before their
            // results are used; the output returned is stdout followed by stderr.
            p.WaitForExit(); // domknij strumienie asynchroniczne
            return (p.ExitCode, stdout.Result + stderr.Result);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }

    /// <summary>
    /// Resolved against the current Settings.Folder on every access.
    /// </summary>
    private static string CommitsFile => Path.Combine(Settings.Folder, MetaDir, "commits.tsv");

    private static string RelativeKey(string file)
    {
        // Keys are relative to the version folder, use forward slashes and are lowercased, so
        // lookups don't depend on separators or case; if the relative path fails, the full path
        // lowercased is used.
        try { return Path.GetRelativePath(Settings.Folder, file).Replace('\\', '/').ToLowerInvariant(); }
        catch { return file.ToLowerInvariant(); }
    }

    /// <summary>
    /// Appends one tab-separated key and hash line; for a repeated key, LoadCommits keeps the last
    /// one.
    /// </summary>
    internal static void RecordCommit(string folder, string file, string hash)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, MetaDir));
            File.AppendAllText(CommitsFile, RelativeKey(file) + "\t" + hash + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    private static Dictionary<string, string> LoadCommits()
    {
        // Keys compare case-insensitively; lines without a tab, or starting with one, are skipped,
        // and a later line for the same key overwrites an earlier one.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(CommitsFile)) return dict;
            foreach (var line in File.ReadLines(CommitsFile))
            {
                int tab = line.IndexOf('\t');
                if (tab <= 0) continue;
                dict[line[..tab]] = line[(tab + 1)..].Trim();
            }
        }
        catch { }
        return dict;
    }

    /// <summary>
    /// Raised by Save after each version written; exceptions from handlers are caught there.
    /// </summary>
    public static event Action? Changed;
}
