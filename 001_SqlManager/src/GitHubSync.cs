using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SqlManager;

/// <summary>
/// Tryb GitHub: konto (token w ustawieniach), połączenie bazy z istniejącym albo nowym
/// repozytorium, commit + wysyłka (<see cref="PushAsync"/>), eksport struktury tabel do repozytorium.
///
/// Awaria (brak sieci, odrzucona wysyłka) nie przerywa nagrywania wersji ani eksportu: commit ląduje
/// lokalnie, a błąd ma postać komunikatu (<see cref="PushStatus"/>).
/// Repozytorium bazy to folder wersji bazy (<see cref="ObjectVersionStore"/>); wysyłka idzie w tle
/// (<see cref="SchedulePush"/>).
/// </summary>
public static class GitHubSync
{
    private static readonly object Sync = new();

    // Bazy z oczekującą w tle wysyłką (jedna kolejka na bazę).
    private static readonly HashSet<string> PushPending = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Stan plików obiektów w repozytorium (per baza), liczony w tle (<see cref="ObjectStatesAsync"/>)
    /// i czyszczony po commicie, wysyłce oraz zmianie połączenia.</summary>
    private static readonly Dictionary<string, GitObjectStates> StatesCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Task<GitObjectStates>> StatesLoading = new(StringComparer.OrdinalIgnoreCase);

    public const string ReasonExport = "eksport do GitHub";

    public const string TokenUrl =
        "https://github.com/settings/tokens/new?scopes=repo&description=SQLens";

    /// <summary>Folder struktury tabel w repozytorium bazy.</summary>
    public const string TablesDir = "tables";

    /// <summary>Ostatni stan wysyłki (do paska stanu); komunikaty gita z pętli tła nie wychodzą na zewnątrz.</summary>
    public static string? PushStatus { get; private set; }

    /// <summary>Wysyłka w tle się zakończyła – <c>(serwer, baza, wynik)</c>. Może przyjść z puli wątków.</summary>
    public static event Action<string, string, GitResult>? Pushed;

    // --- konto -------------------------------------------------------------

    /// <summary>Środowisko pracuje przez GitHuba (<see cref="SqlensHost.GitHubAllowed"/>) i jest
    /// zapisany token konta.</summary>
    public static bool HasAccount => SqlensHost.GitHubAllowed && !string.IsNullOrEmpty(ObjectVersionStore.Settings.GitHubToken);

    public static string? Login => ObjectVersionStore.Settings.GitHubLogin;

    public static string? GetToken()
    {
        // Środowisko pracuje bez GitHuba – nie udostępniamy tokena, mimo zapisania go w ustawieniach.
        if (!SqlensHost.GitHubAllowed) return null;

        var protectedToken = ObjectVersionStore.Settings.GitHubToken;
        if (string.IsNullOrEmpty(protectedToken)) return null;
        try
        {
            // Base64 of DPAPI bytes bound to the current Windows user. A corrupt value, or a
            // setting copied from another user, fails to decrypt and yields null instead of
            // throwing.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return null;
        }
    }

    public static void SetAccount(string? token, string? login)
    {
        var s = ObjectVersionStore.Settings;
        // Only the DPAPI-protected form is kept in settings, never the plain token.
        s.GitHubToken = string.IsNullOrEmpty(token)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        // Clearing the token also clears the login, so the account shown never outlives its token.
        s.GitHubLogin = string.IsNullOrEmpty(token) ? null : login;
        ObjectVersionStore.SaveSettings();
    }

    private static HttpClient? _http;

    private static HttpClient Http
    {
        get
        {
            // The client is created lazily and reused for every request. There is no lock, so two
            // first calls at once may each build a client.
            if (_http != null) return _http;
            var c = new HttpClient { BaseAddress = new Uri("https://api.github.com/"), Timeout = TimeSpan.FromSeconds(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("SQLens/" + AppInfo.Version);
            c.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
            c.DefaultRequestHeaders.Add("X-GitHub-Api-Version", "2022-11-28");
            return _http = c;
        }
    }

    /// <summary>Wywołanie API – zwraca odpowiedź (JSON) albo rzuca wyjątek z czytelnym komunikatem.</summary>
    private static async Task<JsonElement> ApiAsync(HttpMethod method, string path, string token, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body != null)
        {
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var message = "";
            // Error bodies that are not JSON are ignored, and the status text is reported alone.
            try
            {
                using var errDoc = JsonDocument.Parse(text);
                if (errDoc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? "";
                if (errDoc.RootElement.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in errs.EnumerateArray())
                        if (e.TryGetProperty("message", out var em)) message += " " + em.GetString();
                }
            }
            catch { }
            var text2 = resp.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "GitHub: token jest nieprawidłowy albo wygasł (401).",
                System.Net.HttpStatusCode.Forbidden => "GitHub: brak uprawnień – token potrzebuje zakresu „repo” (403). " + message,
                System.Net.HttpStatusCode.NotFound => "GitHub: nie znaleziono (404). " + message,
                System.Net.HttpStatusCode.UnprocessableEntity => "GitHub: odrzucono żądanie (422). " + message,
                _ => $"GitHub: {(int)resp.StatusCode} {resp.ReasonPhrase}. {message}",
            };
            throw new HttpRequestException(text2);
        }
        // An empty body (for example 204) returns default(JsonElement). Clone keeps the element
        // valid after the document is released.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Sprawdza token – zwraca login właściciela.</summary>
    public static async Task<string> VerifyTokenAsync(string token, CancellationToken ct = default)
    {
        var user = await ApiAsync(HttpMethod.Get, "user", token, null, ct).ConfigureAwait(false);
        return user.GetProperty("login").GetString() ?? "";
    }

    /// <summary>Repozytoria właściciela tokena, ostatnio zmieniane pierwsze (do 10 stron po 100).</summary>
    public static async Task<List<GitHubRepoInfo>> ListReposAsync(CancellationToken ct = default)
    {
        var token = GetToken() ?? throw new InvalidOperationException("Brak konta GitHub.");
        var result = new List<GitHubRepoInfo>();
        for (var page = 1; page <= 10; page++)
        {
            var arr = await ApiAsync(HttpMethod.Get,
                $"user/repos?per_page=100&sort=updated&page={page}", token, null, ct).ConfigureAwait(false);
            if (arr.ValueKind != JsonValueKind.Array) break;
            var count = 0;
            foreach (var r in arr.EnumerateArray())
            {
                result.Add(ToInfo(r));
                count++;
            }
            // A page with fewer than 100 entries is the last. The loop stops at 10 pages, so at
            // most 1000 repositories are listed.
            if (count < 100) break;
        }
        return result;
    }

    public static async Task<GitHubRepoInfo> GetRepoAsync(string owner, string name, CancellationToken ct = default)
    {
        var token = GetToken() ?? throw new InvalidOperationException("Brak konta GitHub.");
        var r = await ApiAsync(HttpMethod.Get, "repos/" + Uri.EscapeDataString(owner) + "/" + Uri.EscapeDataString(name), token, null, ct).ConfigureAwait(false);
        return ToInfo(r);
    }

    public static async Task<GitHubRepoInfo> CreateRepoAsync(string name, string description, bool isPrivate, CancellationToken ct = default)
    {
        var token = GetToken() ?? throw new InvalidOperationException("Brak konta GitHub.");
        var r = await ApiAsync(HttpMethod.Post, "user/repos", token, new
        {
            name,
            description = description ?? "",
            @private = isPrivate,
            auto_init = false,
            has_issues = false,
            has_wiki = false,
        }, ct).ConfigureAwait(false);
        return ToInfo(r);
    }

    private static GitHubRepoInfo ToInfo(JsonElement r)
    {
        var owner = r.GetProperty("owner").GetProperty("login").GetString() ?? "";
        var name = r.GetProperty("name").GetString() ?? "";
        var url = r.GetProperty("html_url").GetString() ?? "";
        var clone = r.GetProperty("clone_url").GetString() ?? "";
        // A missing or null default_branch, as in a new empty repository, falls back to main.
        var branch = r.TryGetProperty("default_branch", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
        var priv = r.TryGetProperty("private", out var p) && p.ValueKind == JsonValueKind.True;
        var desc = r.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
        return new GitHubRepoInfo(owner, name, url, clone, branch ?? "main", priv, desc);
    }

    /// <summary>Proponowana nazwa repozytorium dla bazy (bezpieczna dla repo GitHuba: litery, cyfry, <c>- . _</c>).</summary>
    public static string SuggestRepoName(string database)
    {
        // Runs of disallowed characters become one hyphen, and hyphens or dots at the ends are
        // cut. For example " Sales DB#1 " becomes "sql-sales-db-1". A name with nothing usable
        // gives "sql-baza".
        var s = Regex.Replace(database.Trim(), @"[^A-Za-z0-9._-]+", "-").Trim('-', '.');
        if (s.Length == 0) s = "baza";
        return ("sql-" + s).ToLowerInvariant();
    }

    /// <summary>
    /// The key is case-insensitive in both parts, so the same database reached with different
    /// casing shares one link and one push queue.
    /// </summary>
    private static string Key(string server, string database) => server.ToLowerInvariant() + "|" + database.ToLowerInvariant();

    public static GitHubRepoLink? Link(string server, string database)
        => ObjectVersionStore.Settings.GitHubRepos.TryGetValue(Key(server, database), out var l) ? l : null;

    public static bool IsLinked(string server, string database) => HasAccount && Link(server, database) != null;

    public static string RepoFolder(string server, string database) => ObjectVersionStore.DatabaseDir(server, database);

    /// <summary>Adres widoku commita na GitHubie (<c>…/commit/{hash}</c>) albo null, gdy baza nie jest
    /// połączona z repozytorium albo brak hasha.</summary>
    public static string? CommitUrl(string server, string database, string? hash)
    {
        var link = Link(server, database);
        return link != null && !string.IsNullOrEmpty(hash) ? link.HtmlUrl + "/commit/" + hash : null;
    }

    /// <summary>Adres historii commitów pliku obiektu na GitHubie
    /// (<c>…/commits/{gałąź}/schemat.nazwa.sql</c>) albo null, gdy baza nie jest połączona z repozytorium.</summary>
    public static string? FileHistoryUrl(string server, string database, string schema, string name)
    {
        var link = Link(server, database);
        if (link == null) return null;
        // The file name is escaped as one segment. It must use the same Safe form as the files
        // written to the repository root.
        return link.HtmlUrl + "/commits/" + link.Branch + "/" + Uri.EscapeDataString(ObjectVersionStore.Safe(schema) + "." + ObjectVersionStore.Safe(name) + ".sql");
    }

    // --- połączenie --------------------------------------------------------

    /// <summary>Łączy bazę z repozytorium: przygotowuje repozytorium w folderze bazy, zatwierdza
    /// lokalny stan, nakłada go na istniejącą historię repozytorium i wysyła.</summary>
    public static async Task<GitResult> LinkAsync(string server, string database, GitHubRepoInfo repo, CancellationToken ct = default)
    {
        if (!ObjectVersionStore.IsGitAvailable())
            return new GitResult(false, "Nie znaleziono git.exe w PATH – zainstaluj Git for Windows (git-scm.com).");
        var token = GetToken();
        if (token == null)
            return new GitResult(false, "Brak konta GitHub.");
        var noWrite = ObjectVersionStore.CheckWritable(null);
        if (noWrite != null)
            return new GitResult(false, noWrite);

        var link = new GitHubRepoLink
        {
            Owner = repo.Owner,
            Name = repo.Name,
            Branch = string.IsNullOrEmpty(repo.DefaultBranch) ? "main" : repo.DefaultBranch,
            HtmlUrl = repo.HtmlUrl,
            CloneUrl = repo.CloneUrl,
            Private = repo.Private,
            LinkedAt = DateTime.Now,
        };
        var folder = RepoFolder(server, database);

        return await Task.Run(() =>
        {
            // Sync serialises every git operation on database folders (link, commit, export,
            // push), so two git processes never work on the same index at once.
            lock (Sync)
            {
                var prep = EnsureRepo(folder, link);
                if (!prep.Ok) return prep;

                var add = Git(folder, 60_000, "add", "-A", "--", ".");
                if (add.Code != 0) return new GitResult(false, "git add: " + ObjectVersionStore.FirstLine(add.Output));
                var commit = Git(folder, 60_000, ObjectVersionStore.IdentityArgs(folder).Concat(new[]
                {
                    "commit", "-q", "--no-verify", "--allow-empty",
                    "-m", $"SQLens: połączenie bazy [{database}] (serwer {server}) z GitHub",
                }).ToArray());
                if (commit.Code != 0) return new GitResult(false, "git commit: " + ObjectVersionStore.FirstLine(commit.Output));

                // Istniejące repozytorium: nałóż lokalne commity na jego wcześniejszą historię.
                var env = AuthEnv(token);
                var fetch = Git(folder, 60_000, env, "fetch", "-q", "origin", link.Branch);
                // If the fetch fails (for example the remote branch does not exist yet in an empty
                // repository), there is no history to rebase onto and the plain push below creates
                // the branch.
                if (fetch.Code == 0)
                {
                    // FETCH_HEAD is the branch that was just fetched. Rebasing onto it puts the
                    // local commits on top of the remote history, so the following push is a
                    // fast-forward rather than a rejection.
                    var rebase = Git(folder, 60_000, env, "rebase", "--quiet", "FETCH_HEAD");
                    if (rebase.Code != 0)
                    {
                        // A failed rebase leaves the repository mid-rebase, which would make later
                        // commits and pushes fail. Aborting restores the state from before the
                        // rebase, and the link is not saved.
                        Git(folder, 30_000, "rebase", "--abort");
                        return new GitResult(false, "Repozytorium zawiera pliki kolidujące z wersjami SQLens – użyj pustego albo nowego repozytorium. " + ObjectVersionStore.FirstLine(rebase.Output));
                    }
                }

                // The link is stored only after commit and rebase succeed, so a failed attempt
                // leaves the database unlinked. A failed push does not undo the link.
                ObjectVersionStore.Settings.GitHubRepos[Key(server, database)] = link;
                ObjectVersionStore.SaveSettings();
                InvalidateObjectStates(server, database);

                var pushed = PushCore(folder, link, token);
                return pushed.Ok ? new GitResult(true, "Połączono z " + link.FullName + " – " + pushed.Message) : pushed;
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Odłącza bazę od repozytorium (wersje lokalne i repozytorium na GitHubie zostają).</summary>
    public static void Unlink(string server, string database)
    {
        if (ObjectVersionStore.Settings.GitHubRepos.Remove(Key(server, database)))
            ObjectVersionStore.SaveSettings();
        InvalidateObjectStates(server, database);
    }

    // --- commit w repozytorium (lokalna kopia) -----------------------------

    /// <summary>Zatwierdza pliki w repozytorium bazy (<c>git add</c> + <c>commit</c>) i
    /// planuje wysyłkę w tle. Wołane po nagraniu wersji obiektu bazy połączonej
    /// z GitHubem. Zwraca hash commita albo null, gdy baza nie jest
    /// połączona albo zatwierdzenie się nie udało.</summary>
    internal static string? CommitVersion(string server, string database, string message, params string[] files)
    {
        var link = Link(server, database);
        if (link == null)
            return null;
        var folder = RepoFolder(server, database);
        try
        {
            lock (Sync)
            {
                var prep = EnsureRepo(folder, link);
                if (!prep.Ok)
                {
                    PushStatus = prep.Message;
                    return null;
                }

                // Files that no longer exist are dropped. Paths are made relative to the
                // repository because git resolves pathspecs against the folder.
                var relative = files.Where(File.Exists).Select(f => Path.GetRelativePath(folder, f)).ToArray();
                var add = Git(folder, 30_000, new[] { "add", "--" }.Concat(relative)
                    .Concat([".gitattributes", ".gitignore"]).ToArray());
                if (add.Code != 0)
                {
                    PushStatus = "git add: " + ObjectVersionStore.FirstLine(add.Output);
                    return null;
                }

                var commit = Git(folder, 30_000, ObjectVersionStore.IdentityArgs(folder)
                    .Concat(new[] { "commit", "-q", "--no-verify", "-m", message, "--" }).Concat(relative).ToArray());
                if (commit.Code != 0)
                {
                    PushStatus = "git commit: " + ObjectVersionStore.FirstLine(commit.Output);
                    return null;
                }
                var hash = Git(folder, 10_000, "rev-parse", "HEAD");
                var value = hash.Output.Trim();

                InvalidateObjectStates(server, database);
                SchedulePush(server, database);
                // A hash shorter than 7 characters counts as no hash. The push is still scheduled
                // even when rev-parse fails.
                return hash.Code == 0 && value.Length >= 7 ? value : null;
            }
        }
        catch (Exception ex)
        {
            PushStatus = "Git: " + ex.Message;
            return null;
        }
    }

    // --- eksport struktury tabel do repozytorium ---------------------------

    /// <summary>Eksportuje strukturę wskazanych tabel do repozytorium (folder <see cref="TablesDir"/>,
    /// jeden plik <c>Schemat.Nazwa.sql</c> na tabelę) i commituje. Zwraca
    /// <c>(ile tabel, wynik zatwierdzenia)</c>; komunikat dotyczy commita w repozytorium.</summary>
    public static async Task<(int Count, GitResult Result)> ExportTablesAsync(
        string server, string database, string connectionString,
        IReadOnlyList<DbObject> tables, bool complete,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (Link(server, database) == null)
            return (0, new GitResult(false, "Baza nie jest połączona z GitHubem."));

        var dir = Path.Combine(RepoFolder(server, database), TablesDir);
        Directory.CreateDirectory(dir);

        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var n = 0;
        foreach (var table in tables)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"{++n}/{tables.Count}: {table.DisplayName}");

            var script = await DbScripter.CreateTableScriptAsync(connectionString, table).ConfigureAwait(false);
            var path = Path.Combine(dir, ObjectVersionStore.Safe(table.Schema) + "." + ObjectVersionStore.Safe(table.Name) + ".sql");
            var text = $"-- [{database}].[{table.Schema}].[{table.Name}] (TABLE) – serwer {server}\r\n"
                       + script.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // A file is rewritten only when its text differs, so unchanged tables produce no diff.
            // It is written with a UTF-8 BOM.
            if (!File.Exists(path) || File.ReadAllText(path) != text)
                File.WriteAllText(path, text, new UTF8Encoding(true));
            written.Add(path);
        }

        // Eksport kompletny: pliki tabel usuniętych w bazie znikają też z repozytorium
        // (repozytorium “na bieżąco” ma odzwierciedlać stan bazy).
        if (complete)
        {
            // Only files written in this run survive. Both sides are full paths built with
            // Path.Combine on the same dir, and they are compared ignoring case.
            foreach (var path in Directory.EnumerateFiles(dir, "*.sql"))
                if (!written.Contains(path)) File.Delete(path);
        }

        var message = $"struktura tabel: [{database}] – {tables.Count} {(tables.Count == 1 ? "tabela" : "tabel")} ({ObjectVersionStore.WindowsUser()})";
        var result = await Task.Run(() => CommitDirectory(server, database, message, TablesDir), ct).ConfigureAwait(false);
        return (tables.Count, result);
    }

    /// <summary><c>git add -A</c> wskazanego folderu + commit (jeśli było co zatwierdzać)
    /// + planowanie wysyłki. Zwraca wynik commita.</summary>
    private static GitResult CommitDirectory(string server, string database, string message, string relativeDir)
    {
        var link = Link(server, database);
        if (link == null)
            return new GitResult(false, "Baza nie jest połączona z GitHubem.");
        var folder = RepoFolder(server, database);
        try
        {
            lock (Sync)
            {
                var prep = EnsureRepo(folder, link);
                if (!prep.Ok) return prep;

                var add = Git(folder, 60_000, "add", "-A", "--", relativeDir, ".gitattributes", ".gitignore");
                if (add.Code != 0) return new GitResult(false, "git add: " + ObjectVersionStore.FirstLine(add.Output));

                // After add -A, an empty porcelain status for the folder means nothing changed. No
                // commit is made then, since a commit without --allow-empty would fail.
                var status = Git(folder, 30_000, "status", "--porcelain", "--", relativeDir);
                if (status.Code == 0 && status.Output.Trim().Length == 0)
                    return new GitResult(true, "bez zmian – struktura w repozytorium była aktualna");

                var commit = Git(folder, 60_000, ObjectVersionStore.IdentityArgs(folder)
                    .Concat(new[] { "commit", "-q", "--no-verify", "-m", message, "--", relativeDir }).ToArray());
                if (commit.Code != 0) return new GitResult(false, "git commit: " + ObjectVersionStore.FirstLine(commit.Output));

                SchedulePush(server, database);
                return new GitResult(true, "commit zapisany, wysyłka w tle");
            }
        }
        catch (Exception ex)
        {
            return new GitResult(false, "Git: " + ex.Message);
        }
    }

    // --- wysyłka -----------------------------------------------------------

    /// <summary>Wysyłka w tle (po zapisie obiektu lub eksporcie tabel): po krótkiej zwłoce
    /// (koalescencja kolejnych zapisów obiektów bazy – jedna wysyłka) <c>git push</c> w puli
    /// wątków. Jedna zaległość na bazę – nowa wysyłka planowana dopiero po opróżnieniu kolejki.</summary>
    private static void SchedulePush(string server, string database)
    {
        var key = Key(server, database);
        lock (PushPending)
        {
            // Add returns false when a push for this database is already waiting. The save is then
            // covered by that push, because it runs after the delay and sends everything committed
            // by then.
            if (!PushPending.Add(key))
                return;
        }
        _ = Task.Run(async () =>
        {
            // The 1.5 s delay gathers quickly following saves into one push.
            await Task.Delay(1500).ConfigureAwait(false);
            // The key is removed before the push starts, not after it. A commit made while the
            // push runs then schedules a new push, so it is never left unsent.
            lock (PushPending) PushPending.Remove(key);
            var result = await PushAsync(server, database).ConfigureAwait(false);
            // Handler exceptions are swallowed so that subscriber code cannot fault this
            // fire-and-forget task. Subscribers receive the call on a pool thread.
            try { Pushed?.Invoke(server, database, result); } catch { }
        });
    }

    /// <summary>Wysyła lokalny stan repozytorium bazy na gałąź repozytorium – można wołać ręcznie
    /// z <c>await</c>.</summary>
    public static Task<GitResult> PushAsync(string server, string database)
    {
        return Task.Run(() =>
        {
            var link = Link(server, database);
            var token = GetToken();
            if (link == null || token == null)
                return new GitResult(false, "Baza nie jest połączona z GitHubem.");
            lock (Sync)
            {
                return PushCore(RepoFolder(server, database), link, token);
            }
        });
    }

    /// <summary><c>git push -u origin HEAD:branch</c>; zwraca wynik z komunikatem skróconym do
    /// najczęstszych przyczyn (odrzucenie – zdalne commity, brak uprawnień). Po wysyłce
    /// <c>rev-list --count HEAD</c> podaje liczbę commitów w repozytorium w komunikacie sukcesu.
    /// Uwierzytelnienie idzie nagłówkiem HTTP (<see cref="AuthEnv"/>).</summary>
    private static GitResult PushCore(string folder, GitHubRepoLink link, string token)
    {
        var push = Git(folder, 120_000, AuthEnv(token), "push", "-q", "-u", "origin", "HEAD:" + link.Branch);
        if (push.Code != 0)
        {
            // The last non-empty line of git's output usually carries the reason. Lines starting
            // with "To " only name the remote and are skipped.
            var reason = push.Output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0 && !l.StartsWith("To "))
                         ?? "";
            var message = reason.Contains("rejected", StringComparison.OrdinalIgnoreCase)
                          || reason.Contains("non-fast-forward", StringComparison.OrdinalIgnoreCase)
                ? "GitHub odrzucił wysyłkę – repozytorium zdalne ma commity, których nie ma lokalnie (zmiany z innego komputera?). " + reason
                : reason.Contains("Authentication", StringComparison.OrdinalIgnoreCase)
                  || reason.Contains("403") || reason.Contains("401")
                ? "GitHub odrzucił uwierzytelnienie – sprawdź token (zakres „repo”) w ustawieniach konta. " + reason
                : "git push: " + (reason.Length > 0 ? reason : ObjectVersionStore.FirstLine(push.Output));
            PushStatus = message;
            return new GitResult(false, message);
        }
        var count = Git(folder, 10_000, "rev-list", "--count", "HEAD");
        // A push changes what is pending for every database sharing this state, so the whole cache
        // is cleared.
        InvalidateObjectStates();
        PushStatus = $"wysłano do {link.FullName} {DateTime.Now:HH:mm:ss}";
        return new GitResult(true, count.Code == 0 ? "commitów w repozytorium: " + count.Output.Trim() : "wysłano");
    }

    // --- stan obiektów w repozytorium --------------------------------------

    /// <summary>Klucz łączący plik repozytorium z obiektem z katalogu: <c>schemat.nazwa</c> małymi literami,
    /// obie części po <see cref="ObjectVersionStore.Safe"/> (pusty schemat → <c>dbo</c>).</summary>
    internal static string ObjectKey(string schema, string name)
    {
        // A blank schema falls back to dbo, so objects saved without a schema still match their
        // repository files.
        var s = ObjectVersionStore.Safe(string.IsNullOrWhiteSpace(schema) ? "dbo" : schema);
        return (s + "." + ObjectVersionStore.Safe(name)).ToLowerInvariant();
    }

    /// <summary>Zapamiętany stan plików obiektów w repozytorium bazy albo null, gdy jeszcze go nie
    /// policzono (<see cref="ObjectStatesAsync"/>).</summary>
    public static GitObjectStates? CachedObjectStates(string server, string database)
    {
        lock (StatesCache)
            return StatesCache.TryGetValue(Key(server, database), out var s) ? s : null;
    }

    /// <summary>Stan plików obiektów w repozytorium bazy; cache'owany per baza, liczony w tle
    /// (<c>git ls-files</c> + <c>git diff</c>) przy pierwszym pytaniu i po każdym
    /// <see cref="InvalidateObjectStates"/>. Null, gdy baza nie jest połączona z GitHubem.</summary>
    public static Task<GitObjectStates?> ObjectStatesAsync(string server, string database)
    {
        var key = Key(server, database);
        lock (StatesCache)
        {
            if (StatesCache.TryGetValue(key, out var cached)) return Task.FromResult<GitObjectStates?>(cached);
            // A load already in progress is shared, so concurrent callers start only one git scan
            // per database.
            if (StatesLoading.TryGetValue(key, out var loading)) return loading;

            var task = Task.Run(() =>
            {
                var states = ComputeObjectStates(server, database);
                // The task finishes outside the outer lock, so the result is stored under a fresh
                // lock on the same object.
                lock (StatesCache)
                {
                    StatesLoading.Remove(key);
                    // A null result (database not linked) is not cached, so the next call computes
                    // it again.
                    if (states != null) StatesCache[key] = states;
                }
                return states;
            });
            StatesLoading[key] = task;
            return task;
        }
    }

    /// <summary>Czyści cache stanu obiektów dla bazy albo – bez argumentów – wszystkich baz.</summary>
    public static void InvalidateObjectStates(string? server = null, string? database = null)
    {
        lock (StatesCache)
        {
            if (server == null || database == null) StatesCache.Clear();
            else StatesCache.Remove(Key(server, database));
        }
    }

    /// <summary>Liczy stan obiektów w repozytorium lokalnym bazy: <c>git ls-files</c> podaje pliki
    /// obiektów (<see cref="GitObjectState.Pushed"/>), a <c>git diff origin/gałąź..HEAD</c> pliki
    /// zmienione w commitach czekających na wysyłkę (<see cref="GitObjectState.Pending"/>).
    /// Nie łączy się z siecią.</summary>
    private static GitObjectStates? ComputeObjectStates(string server, string database)
    {
        var link = Link(server, database);
        if (link == null) return null;
        var folder = RepoFolder(server, database);
        var items = new Dictionary<string, GitObjectState>(StringComparer.OrdinalIgnoreCase);

        if (!Directory.Exists(Path.Combine(folder, ".git")))
            return new GitObjectStates(link, items, false);
        try
        {
            var files = Git(folder, 20_000, "ls-files", "-z", "--", "*.sql");
            if (files.Code != 0) return new GitObjectStates(link, items, false);
            foreach (var k in files.Output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
                         .Select(KeyFromRepoPath).OfType<string>())
                items[k] = GitObjectState.Pushed;

            // Pliki zmienione w commitach, których nie ma jeszcze na origin.
            var diff = Git(folder, 20_000, "diff", "--name-only", "-z", "origin/" + link.Branch + "..HEAD");
            // A failing diff usually means origin/branch does not exist locally. pushedMeasured
            // then stays false, so callers can tell "all pending" was assumed rather than
            // measured.
            var pushedMeasured = diff.Code == 0;
            if (!pushedMeasured)
            {
                // Brak gałęzi zdalnej (np. nic jeszcze nie wysłano) – wszystkie pliki czekają na wysyłkę.
                foreach (var k in items.Keys.ToList()) items[k] = GitObjectState.Pending;
            }
            else
            {
                foreach (var k in diff.Output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
                             .Select(KeyFromRepoPath).OfType<string>())
                {
                    // Only files already tracked by ls-files are marked. A file deleted in
                    // unpushed commits adds no entry.
                    if (items.ContainsKey(k))
                        items[k] = GitObjectState.Pending;
                }
            }
            return new GitObjectStates(link, items, pushedMeasured);
        }
        catch
        {
            return new GitObjectStates(link, items, false);
        }
    }

    /// <summary>Zwraca klucz pliku repozytorium obiektu bazy (<c>.history/klucz/…sql</c> albo
    /// <c>Schemat.Nazwa.sql</c> w korzeniu) albo null dla innych plików, w tym tabel <c>tables/…</c>.</summary>
    private static string? KeyFromRepoPath(string path)
    {
        path = path.Replace('\\', '/').Trim();
        if (path.Length == 0 || !path.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) return null;
        if (path.StartsWith(".history/", StringComparison.OrdinalIgnoreCase))
        {
            var file = path[".history/".Length..];
            var cut = file.IndexOf('/');
            // Paths without a subfolder under .history, such as .history/x.sql, carry no object
            // key.
            if (cut <= 0) return null;                       // brak podfolderu obiektu
            return file[..cut].ToLowerInvariant();
        }
        if (path.Contains('/')) return null;                 // tables/… itd. – poza naszym wzorem
        // For example "dbo.Orders.sql" gives "dbo.orders", matching ObjectKey("dbo","Orders").
        return path[..^".sql".Length].ToLowerInvariant();   // Schemat.Nazwa.sql w korzeniu
    }

    /// <summary>Liczba commitów repozytorium bazy czekających na wysyłkę (<c>origin/gałąź..HEAD</c>)
    /// albo null, gdy baza nie jest połączona z GitHubem, nie ma repozytorium albo git nie podał wyniku.
    /// Nie łączy się z siecią.</summary>
    public static int? PendingCommits(string server, string database)
    {
        var link = Link(server, database);
        if (link == null) return null;
        var folder = RepoFolder(server, database);
        if (!Directory.Exists(Path.Combine(folder, ".git"))) return null;
        var counted = Git(folder, 10_000, "rev-list", "--count", "origin/" + link.Branch + "..HEAD");
        return counted.Code == 0 && int.TryParse(counted.Output.Trim(), out var n) ? n : null;
    }

    /// <summary>Zapewnia repozytorium w folderze bazy (<c>git init</c> na gałęzi połączenia), pliki
    /// <c>.gitattributes</c> i <c>.gitignore</c> oraz zdalne <c>origin</c> wskazujące na repozytorium połączenia.</summary>
    private static GitResult EnsureRepo(string folder, GitHubRepoLink link)
    {
        try
        {
            Directory.CreateDirectory(folder);
            if (!Directory.Exists(Path.Combine(folder, ".git")))
            {
                var init = Git(folder, 20_000, "init", "-q");
                if (init.Code != 0) return new GitResult(false, "git init: " + ObjectVersionStore.FirstLine(init.Output));
                // symbolic-ref points HEAD at the link's branch before the first commit, so the
                // local branch name matches the push target no matter what git's default branch
                // is.
                Git(folder, 10_000, "symbolic-ref", "HEAD", "refs/heads/" + link.Branch);
            }
            var attrs = Path.Combine(folder, ".gitattributes");
            if (!File.Exists(attrs)) File.WriteAllText(attrs, "*.sql text eol=crlf\r\n");
            var ignore = Path.Combine(folder, ".gitignore");
            // .sqlens/ and the write-test file are local working files and are kept out of the
            // repository.
            if (!File.Exists(ignore)) File.WriteAllText(ignore, ".sqlens/\r\n.sqlens_write_test\r\n");

            var remote = Git(folder, 10_000, "remote", "get-url", "origin");
            // If origin is missing it is added. If it points elsewhere (case-insensitive compare)
            // it is reset to the link's clone URL.
            if (remote.Code != 0) Git(folder, 10_000, "remote", "add", "origin", link.CloneUrl);
            else if (!string.Equals(remote.Output.Trim(), link.CloneUrl, StringComparison.OrdinalIgnoreCase))
                Git(folder, 10_000, "remote", "set-url", "origin", link.CloneUrl);
            return new GitResult(true, "");
        }
        catch (Exception ex)
        {
            return new GitResult(false, ObjectVersionStore.WriteProblem(folder, ex));
        }
    }

    /// <summary>Nagłówek uwierzytelnienia HTTP dla jednorazowych poleceń git (bez wpisywania tokena
    /// do <c>.git/config</c> i bez pomocnika poświadczeń).</summary>
    private static Dictionary<string, string> AuthEnv(string token)
    {
        // Git takes the token as HTTP basic credentials with a fixed user name before the colon.
        // The header is passed through GIT_CONFIG_* environment variables, so it applies only to
        // this one git process and is never written to .git/config or to the command line.
        var basic = Convert.ToBase64String(Encoding.ASCII.GetBytes("x-access-token:" + token));
        return new Dictionary<string, string>
        {
            ["GIT_CONFIG_COUNT"] = "2",
            ["GIT_CONFIG_KEY_0"] = "http.https://github.com/.extraheader",
            ["GIT_CONFIG_VALUE_0"] = "AUTHORIZATION: basic " + basic,
            ["GIT_CONFIG_KEY_1"] = "credential.helper",
            ["GIT_CONFIG_VALUE_1"] = "",
        };
    }

    private static (int Code, string Output) Git(string folder, int timeoutMs, params string[] args)
        => ObjectVersionStore.RunGit(folder, timeoutMs, args);

    private static (int Code, string Output) Git(string folder, int timeoutMs, IDictionary<string, string> env, params string[] args)
        => ObjectVersionStore.RunGit(folder, timeoutMs, env, args);
}
