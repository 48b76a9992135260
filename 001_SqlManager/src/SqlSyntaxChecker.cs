/*
 * Checks T-SQL syntax in AvalonEdit editors as the user types and draws wavy underlines under the
 * errors. Attach creates one Session per editor. The session debounces text changes with a
 * dispatcher timer, snapshots the text, runs Analyze on the thread pool, and applies the result on
 * the UI thread only if the document and its version are unchanged. Analyze splits the text into
 * GO-separated batches and scans each one locally for unclosed comments, strings, quoted
 * identifiers and parentheses. With a connection string, it then parses uncached batches on the
 * server under SET PARSEONLY ON, caches results per connection string and batch text, and backs
 * off from connection strings whose open failed.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SqlManager
{
    // Sprawdzanie składni SQL na żywo w edytorze (SL-456).
    //
    // Dwuetapowo: najpierw analiza lokalna (błyskawiczna) – niezamknięte komentarze, ciągi i
    // identyfikatory w cudzysłowie oraz nawiasy; potem, po pauzie w pisaniu, kompilacja każdej paczki
    // instrukcji osobno z włączonym SET PARSEONLY ON (parsowanie bez wykonania).
    // Łączność z SQL Serverem zestawiana jest w puli w tle,
    // wyniki (także negatywne) trzymane są w pamięci sesji i unieważniane razem z tekstem paczki,
    // więc poprawienie błędu nie każe sprawdzać wszystkiego od nowa.
    public static class SqlSyntaxChecker
    {
        /// <summary>
        /// Documents whose length reaches this value are not analysed; StartCheck clears their
        /// markers instead.
        /// </summary>
        internal const int MaxTextLength = 300_000;
        /// <summary>
        /// Upper bound on the number of distinct lines carrying a marker; Merge stops adding line
        /// groups once it is reached.
        /// </summary>
        private const int MaxMarkers = 500;
        /// <summary>
        /// Quiet period after the last keystroke before a check starts; each text change restarts
        /// the timer with this delay.
        /// </summary>
        internal static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(1200);
        /// <summary>
        /// Used both as the connect timeout and as every command timeout, in whole seconds.
        /// </summary>
        private static readonly TimeSpan ServerTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// How long a connection string is skipped after an attempt to open a connection with it
        /// has failed.
        /// </summary>
        private static readonly TimeSpan ServerBackoff = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Total time allowed for server round trips in one check; batches left over stay uncached
        /// and are tried again on the next check.
        /// </summary>
        private static readonly TimeSpan ServerBudget = TimeSpan.FromSeconds(10);

        // Włączone domyślnie. Zmiana ustawia wszystkie otwarte i przyszłe edytory.
        private static bool _enabled = true;
        /// <summary>
        /// The setter copies the session list and marshals the change onto each editor's
        /// dispatcher. Enabling schedules a check after 50 ms; disabling stops the timer, cancels
        /// running work and clears markers. Setting the current value again does nothing, and
        /// exceptions from EnabledChanged handlers are swallowed.
        /// </summary>
        public static bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                foreach (var s in Sessions.ToArray())
                {
                    var session = s;
                    s.Post(() =>
                    {
                        if (value) session.Schedule(TimeSpan.FromMilliseconds(50));
                        else session.Reset();
                    });
                }
                try { EnabledChanged?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Raised after Enabled changes, on the thread that set the property.
        /// </summary>
        public static event Action EnabledChanged;

        // Wyniki sesji: edytor, liczba błędów, pierwszy komunikat.
        public static event Action<TextEditor, int, string> ResultsChanged;

        /// <summary>
        /// Every attached session not yet disposed; Dispose removes its own entry, and ErrorCount
        /// and GetMarkers find an editor's session here by reference.
        /// </summary>
        private static readonly List<Session> Sessions = new();
        /// <summary>
        /// UTC moment until which a normalized connection string is skipped; entries are only
        /// written on open failure and compared, never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> BackoffUntil = new();

        /// <summary>
        /// Creates a session that hooks into the editor's view, document and text events; the
        /// returned object is the session itself, and disposing it detaches everything. The
        /// connection string is a delegate read at the start of each check, so it can change
        /// without reattaching; if checking is on, the first check runs after 300 ms.
        /// </summary>
        public static IDisposable Attach(TextEditor editor, Func<string> connectionString)
        {
            ArgumentNullException.ThrowIfNull(editor);
            ArgumentNullException.ThrowIfNull(connectionString);
            var session = new Session(editor, connectionString);
            Sessions.Add(session);
            if (_enabled) session.Schedule(TimeSpan.FromMilliseconds(300));
            return session;
        }

        // Liczba aktualnie widocznych błędów sesji danego edytora.
        public static int ErrorCount(TextEditor editor)
            => Sessions.FirstOrDefault(s => ReferenceEquals(s.Editor, editor))?.Markers.Count ?? 0;

        // Zaznaczenia edytora (offset, długość, komunikat).
        internal static IReadOnlyList<(int Offset, int Length, string ToolTip)> GetMarkers(TextEditor editor)
            => Sessions.FirstOrDefault(s => ReferenceEquals(s.Editor, editor))?.Markers
                .Select(m => (m.StartOffset, m.Length, m.Message)).ToList() ?? new();

        /// <summary>
        /// Handler exceptions are swallowed so a failing subscriber cannot interrupt marker
        /// updates.
        /// </summary>
        private static void RaiseResults(TextEditor editor, int count, string first)
        {
            try { ResultsChanged?.Invoke(editor, count, first); } catch { }
        }

        // ---------------------------------------------------------------------------------------------
        // Analiza.

        internal static AnalysisResult Analyze(string text, string connectionString,
                                              IReadOnlyDictionary<string, List<ServerError>> cache,
                                              CancellationToken token)
        {
            // Line starts are computed once and shared by batch splitting, the local checks and
            // server error mapping, all of which work with absolute offsets into this same text.
            var lineStarts = LineStarts(text);
            var batches = SplitBatches(text, lineStarts);
            var found  = new List<Diagnostic>();

            foreach (var batch in batches)
                CheckLocal(text, batch, lineStarts, found);

            // Local results are cheap to get; cancellation is checked before any connection work
            // begins.
            token.ThrowIfCancellationRequested();

            IReadOnlyDictionary<string, List<ServerError>> merged = null;
            // The server is consulted only when there is a connection string and at least one
            // batch with non-blank text.
            if (!string.IsNullOrWhiteSpace(connectionString) && batches.Any(b => !string.IsNullOrWhiteSpace(b.Text)))
            {
                var outcome = CheckServer(connectionString, batches, cache, token);
                if (outcome != null)
                {
                    // Non-null even when every batch was a cache hit, so the caller replaces its
                    // cache with one holding only the current batches' entries.
                    merged = outcome.Value.Cache;
                    // Snapshot of the local diagnostics only, so server errors added in this loop
                    // do not affect the comparisons for later batches.
                    var local = found.ToList();
                    foreach (var (batch, err) in outcome.Value.Errors)
                    {
                        var diag = MapServerError(text, lineStarts, batch, err);
                        var minLocal = local.Where(d => d.Offset >= batch.Offset && d.Offset < batch.Offset + Math.Max(1, batch.Length))
                                            .Select(d => d.Line).DefaultIfEmpty(int.MaxValue).Min();
                        // błąd serwera liczy się tylko przed pierwszym błędem lokalnym w tej paczce
                        if (diag.Line < minLocal) found.Add(diag);
                    }
                }
            }
            // merged stays null when the server was not used, which tells the session to keep its
            // previous cache.
            return new AnalysisResult(Merge(found), merged);
        }

        // Zgłoszenia z tej samej linii łączone w jeden komunikat; najwyżej MaxMarkers linii.
        private static List<Diagnostic> Merge(List<Diagnostic> found)
        {
            var merged = new List<Diagnostic>();
            foreach (var g in found.GroupBy(d => d.Line).OrderBy(g => g.Key))
            {
                // The first diagnostic of the line supplies the offset and length, so only its
                // span is underlined; the other diagnostics on that line survive only as text in
                // the shared message.
                var first = g.First();
                // Identical texts collapse, and each message gets a line-number prefix before they
                // are joined with newlines.
                var msgs = g.Select(d => d.Message).Distinct()
                            .Select(m => $"Błąd składni (linia {first.Line}): {m}");
                merged.Add(first with { Message = string.Join(Environment.NewLine, msgs) });
                // The check follows the add, so exactly MaxMarkers groups are kept when more
                // exist.
                if (merged.Count >= MaxMarkers) break;
            }
            return merged;
        }

        /// <summary>
        /// Offsets where each line begins, the first always 0. Only '\n' ends a line, so in CRLF
        /// text the '\r' stays at the end of the previous line; for example "a\r\nb" gives [0, 3].
        /// The initial capacity assumes about 30 characters per line.
        /// </summary>
        internal static List<int> LineStarts(string text)
        {
            var starts = new List<int>(text.Length / 30 + 1) { 0 };
            int i = -1;
            while ((i = text.IndexOf('\n', i + 1)) >= 0)
                starts.Add(i + 1);
            return starts;
        }

        // Numer linii 1-based dla znaku o offsetcie [offset]. BinarySearch daje indeks wstawienia.
        private static int LineOf(List<int> lineStarts, int offset)
        {
            int idx = lineStarts.BinarySearch(offset);
            return (idx >= 0 ? idx : (~idx) - 1) + 1;
        }

        // Offset końca treści linii, bez \r.
        private static int LineContentEnd(string text, List<int> lineStarts, int line)
        {
            // For every line but the last, the next line's start minus one is the position of its
            // '\n'; the last line ends at the end of the text.
            int start = lineStarts[line - 1];
            int end = line < lineStarts.Count ? lineStarts[line] - 1 : text.Length;
            // A trailing '\r' is dropped so CRLF lines report the same content end as LF lines.
            if (end > start && text[end - 1] == '\r') end--;
            return end;
        }

        // Podział tekstu na paczki według linii GO; sama linia GO nie należy do żadnej paczki.
        internal static List<Batch> SplitBatches(string text, List<int> lineStarts)
        {
            var batches = new List<Batch>();
            int batchStart = 0;
            int batchFirstLine = 1;
            int lineCount = lineStarts.Count;
            for (int line = 1; line <= lineCount; line++)
            {
                int start = lineStarts[line - 1];
                int end = LineContentEnd(text, lineStarts, line);

                int indStart = start;
                while (indStart < end && char.IsWhiteSpace(text[indStart])) indStart++;
                // Cheap pre-check for at least two characters starting with G, so the regex runs
                // only on lines that could be GO.
                if (end - indStart >= 2 && (text[indStart] == 'G' || text[indStart] == 'g'))
                {
                    var content = text.AsSpan(start, end - start);
                    // The regex allows surrounding whitespace and a trailing line comment; GO
                    // followed by a count does not match and stays inside the batch.
                    if (GoLine.IsMatch(content.ToString()))
                    {
                        batches.Add(new Batch(batchStart, start - batchStart, batchFirstLine,
                                              text.Substring(batchStart, start - batchStart)));
                        // If GO is on the last line, the next batch starts at the end of the text
                        // and ends up empty; the final Add below always runs, so the list is never
                        // empty.
                        batchStart = line < lineCount ? lineStarts[line] : text.Length;
                        batchFirstLine = line + 1;
                    }
                }
            }
            batches.Add(new Batch(batchStart, text.Length - batchStart, batchFirstLine,
                                  text.Substring(batchStart)));
            return batches;
        }

        // Sprawdzenie lokalne (bez SQL Servera): komentarze, ciągi, identyfikatory w cudzysłowie, nawiasy.
        internal static void CheckLocal(string text, Batch batch, List<int> lineStarts, List<Diagnostic> found)
        {
            // Scans only the batch's own range. A comment or string left open before GO is
            // reported in its batch and does not run into the next one.
            int begin = batch.Offset;
            int end = batch.Offset + batch.Length;
            int i = begin;
            var openParens = new Stack<int>();

            // Underlines from the offending position to the end of that line's content, at least
            // one character wide, which also covers a position sitting right at the line end.
            void ReportToLineEnd(int pos, string message)
            {
                int line = LineOf(lineStarts, pos);
                int contentEnd = LineContentEnd(text, lineStarts, line);
                found.Add(new Diagnostic(pos, Math.Max(1, contentEnd - pos), line, message));
            }

            while (i < end)
            {
                char c = text[i];
                // '\0' stands in for the batch end, so two-character openers never pair with a
                // character from the next batch.
                char next = i + 1 < end ? text[i + 1] : '\0';

                // Line comments are skipped up to and including the newline, so parentheses and
                // quotes inside them are ignored.
                if (c == '-' && next == '-')
                {
                    int eol = text.IndexOf('\n', i, end - i);
                    i = eol < 0 ? end : eol + 1;          // komentarz liniowy -> do końca
                    continue;
                }
                if (c == '/' && next == '*')
                {
                    int start = i;                          // komentarz blokowy –
                    int depth = 1;                          //  zagnieżdżenia są liczone [SL-520]
                    i += 2;
                    while (i < end && depth > 0)
                    {
                        if (text[i] == '/' && i + 1 < end && text[i + 1] == '*') { depth++; i += 2; }
                        else if (text[i] == '*' && i + 1 < end && text[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    }
                    if (depth > 0) ReportToLineEnd(start, "niezamknięty komentarz blokowy „/*” – brak „*/”.");
                    continue;
                }
                // Strings, bracketed identifiers and double-quoted identifiers share one scanner;
                // only the closing character differs.
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    int start = i;
                    if (c == '\'' && i > begin)             // N'..' zaliczy się jako jeden ciąg
                    {
                        char prev = text[i - 1];
                        // The N counts as a prefix only at the batch start or after a
                        // non-identifier character, so an N that ends a longer word is not taken.
                        if ((prev == 'N' || prev == 'n') && (i - 1 == begin || !IsIdentChar(text[i - 2])))
                            start = i - 1;
                    }
                    i++;
                    bool closed = false;
                    while (i < end)
                    {
                        // A doubled closing character is an escape and scanning continues after
                        // it; for example, 'it''s' closes only at its final apostrophe.
                        int idx = text.IndexOf(close, i, end - i);
                        // With no closer before the batch end, the rest of the batch is consumed,
                        // so nothing after the opener is checked further.
                        if (idx < 0) { i = end; break; }
                        if (idx + 1 < end && text[idx + 1] == close) i = idx + 2;   // podwojony znak zamykający to escape
                        else { i = idx + 1; closed = true; break; }
                    }
                    if (!closed)
                    {
                        // The report starts at the N prefix when there is one.
                        int report = start;
                        string message = c switch
                        {
                            '\'' => "niezamknięty ciąg znaków – brak apostrofu zamykającego.",
                            '['  => "niezamknięty identyfikator „[” – brak „]”.",
                            _    => "niezamknięty identyfikator w cudzysłowie – brak zamykającego „\"”."
                        };
                        ReportToLineEnd(report, message);
                    }
                    continue;
                }
                // Only parentheses outside comments and literals reach this point; each '(' is
                // remembered by its offset.
                if (c == '(') { openParens.Push(i); i++; continue; }
                if (c == ')')
                {
                    // A ')' with nothing open is reported on its own, one character wide.
                    if (openParens.Count > 0) openParens.Pop();
                    else found.Add(new Diagnostic(i, 1, LineOf(lineStarts, i),
                                                  "nadmiarowy nawias „)” – brak odpowiadającego „(”."));
                    i++;
                    continue;
                }
                i++;
            }

            // Every '(' left unmatched is reported; Reverse turns the stack's top-first order into
            // ascending offsets.
            foreach (int pos in openParens.Reverse())
                found.Add(new Diagnostic(pos, 1, LineOf(lineStarts, pos),
                                         "niezamknięty nawias „(” – brak „)”."));
        }

        /// <summary>
        /// Characters treated as part of a word; used for the N prefix and for whole-word token
        /// matching.
        /// </summary>
        private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$';

        // Kompilacja paczek na serwerze z SET PARSEONLY ON. Zwraca null, gdy serwer nie jest dostępny
        // albo sprawdzenie nie ma sensu.
        private static ((Batch Batch, ServerError Error)[] Errors,
                        Dictionary<string, List<ServerError>> Cache)? CheckServer(
                string connectionString, List<Batch> batches,
                IReadOnlyDictionary<string, List<ServerError>> cache, CancellationToken token)
        {
            // The caller's string is normalized through the builder; any failure to parse or
            // adjust it skips the server check.
            string connString;
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                // uwierzytelnienie interaktywne (okno logowania) – bez sprawdzania na serwerze
                var auth = builder.Authentication;
                if (auth == SqlAuthenticationMethod.ActiveDirectoryInteractive ||
                    auth == SqlAuthenticationMethod.ActiveDirectoryDeviceCodeFlow)
                    return null;
                // An empty or library-default application name is replaced by a fixed name, and a
                // suffix is appended. Because SqlClient pools connections by their full connection
                // string, these connections also land in a pool of their own.
                builder.ApplicationName = (string.IsNullOrEmpty(builder.ApplicationName)
                                           || builder.ApplicationName == "Core Microsoft SqlClient Data Provider"
                                               ? "SQLens" : builder.ApplicationName) + " (sprawdzanie składni)";
                // Pooling keeps connections reusable between checks; Enlist off keeps the
                // connection out of any ambient transaction.
                builder.Pooling = true;
                builder.ConnectTimeout = (int)ServerTimeout.TotalSeconds;
                builder.MultipleActiveResultSets = false;
                builder.Enlist = false;
                connString = builder.ConnectionString;
            }
            catch { return null; }

            // A recent failed open for this exact string makes the check return null without
            // trying again.
            if (BackoffUntil.TryGetValue(connString, out var until) && DateTime.UtcNow < until)
                return null;

            var prefix = connString + "\u0001";
            // Only keys of batches in the current text are carried into the new cache, so entries
            // for edited or deleted batches drop out. Entries hold error lists, which are empty
            // when a batch parsed cleanly.
            var newCache = new Dictionary<string, List<ServerError>>();
            var result = new List<(Batch, ServerError)>();
            var toCheck = new List<Batch>();
            foreach (var batch in batches)
            {
                // Blank batches and any batch containing the word PARSEONLY are never sent, so no
                // checked text can change the connection's parse-only setting.
                if (string.IsNullOrWhiteSpace(batch.Text) || ParseOnlyWord.IsMatch(batch.Text)) continue;
                var key = prefix + batch.Text;
                // A duplicate batch within the same text hits newCache; otherwise the previous
                // cache is consulted.
                if (newCache.TryGetValue(key, out var hit) || (cache != null && cache.TryGetValue(key, out hit)))
                {
                    newCache[key] = hit;
                    result.AddRange(hit.Select(e => (batch, e)));
                }
                else toCheck.Add(batch);
            }
            // When every batch is cached, the result is built without opening a connection.
            if (toCheck.Count == 0)
                return (result.ToArray(), newCache);

            SqlConnection conn = null;
            // These two flags tell the finally block whether PARSEONLY may still be on.
            bool parseOnlyOn = false;
            bool parseOnlyOff = false;
            try
            {
                conn = new SqlConnection(connString);
                try
                {
                    // Blocking waits on the async calls let the cancellation token interrupt
                    // network waits while this method stays synchronous on its worker thread.
                    conn.OpenAsync(token).GetAwaiter().GetResult();
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // An open failure not caused by cancellation starts the backoff window and
                    // returns null; the session then keeps its previous cache.
                    BackoffUntil[connString] = DateTime.UtcNow + ServerBackoff;
                    return null;
                }

                // Set before the command, so a failure partway through still makes the finally
                // block try to switch parse-only off.
                parseOnlyOn = true;
                Exec(conn, "SET PARSEONLY ON", token);
                // With parse-only active, SELECT 1 is not executed and yields no value; a non-null
                // result means the setting did not take effect, and checking is abandoned.
                using (var probe = new SqlCommand("SELECT 1", conn) { CommandTimeout = (int)ServerTimeout.TotalSeconds })
                    if (probe.ExecuteScalarAsync(token).GetAwaiter().GetResult() != null) return null;

                var sw = System.Diagnostics.Stopwatch.StartNew();
                foreach (var batch in toCheck)
                {
                    token.ThrowIfCancellationRequested();
                    // Once the budget is spent, the remaining batches are left out of both the
                    // results and the cache.
                    if (sw.Elapsed > ServerBudget) break;
                    var errs = new List<ServerError>();
                    try
                    {
                        Exec(conn, batch.Text, token);  // PARSEONLY: parsuje, nie wykonuje
                    }
                    catch (SqlException ex) when (!token.IsCancellationRequested)
                    {
                        var errors = ex.Errors.Cast<SqlError>().ToList();
                        // limit czasu albo klasa 20 i wyżej (zerwane połączenie) – koniec sprawdzania,
                        // zwracamy to, co już zebrane.
                        if (errors.Any(e => e.Number == -2 || e.Class >= 20) || conn.State != System.Data.ConnectionState.Open)
                            return (result.ToArray(), newCache);

                        // Komunikaty informacyjne (klasa do 10) pomijamy.
                        foreach (var error in errors.Where(e => e.Class > 10))
                            errs.Add(new ServerError(Math.Max(1, error.LineNumber), error.Number, error.Message));
                    }
                    // Stored even when empty, so a batch that parsed cleanly is not sent again
                    // until its text changes.
                    newCache[prefix + batch.Text] = errs;
                    result.AddRange(errs.Select(e => (batch, e)));
                }

                // The normal path switches parse-only off itself and records that, so the finally
                // block only disposes the connection.
                Exec(conn, "SET PARSEONLY OFF", token);
                parseOnlyOff = true;
                return (result.ToArray(), newCache);
            }
            // Inne błędy nie psują analizy – zostaje to, co już sprawdzone.
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation takes precedence over partial results, so the task ends canceled
                // and the session discards it.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                // Other failures keep the results gathered so far, cache hits included, or return
                // null when there are none.
                return result.Count > 0 ? (result.ToArray(), newCache) : null;
            }
            finally
            {
                // PARSEONLY ON nie może zostać na połączeniu wracającym do puli – wyłączamy,
                // a gdy się nie da, czyścimy pulę.
                if (conn != null)
                {
                    // Reached only when an exception or early return left parse-only on; clearing
                    // the pool keeps a connection still in that state from being handed out again.
                    if (parseOnlyOn && !parseOnlyOff)
                    {
                        try
                        {
                            if (conn.State == System.Data.ConnectionState.Open)
                            {
                                // CancellationToken.None lets the cleanup run even when the check
                                // itself was cancelled.
                                Exec(conn, "SET PARSEONLY OFF", CancellationToken.None);
                                parseOnlyOff = true;
                            }
                        }
                        catch { }
                        if (!parseOnlyOff)
                        {
                            try { SqlConnection.ClearPool(conn); } catch { }
                        }
                    }
                    try { conn.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs one command with the shared timeout, blocking on the async call so the token can
        /// cancel it.
        /// </summary>
        private static void Exec(SqlConnection conn, string sql, CancellationToken token)
        {
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = (int)ServerTimeout.TotalSeconds };
            cmd.ExecuteNonQueryAsync(token).GetAwaiter().GetResult();
        }

        // Konwersja błędu serwera na przedział w pełnym tekście: numer linii od serwera jest względny
        // wobec paczki. Zaznaczany jest token wskazany w komunikacie, a gdy go nie ma – cała treść linii.
        internal static Diagnostic MapServerError(string text, List<int> lineStarts, Batch batch, ServerError err)
        {
            int batchLastLine = LineOf(lineStarts, Math.Max(batch.Offset, batch.Offset + batch.Length - 1));
            int relLine = Math.Clamp(err.Line, 1, Math.Max(1, batchLastLine - batch.StartLine + 1));
            int line = batch.StartLine + relLine - 1;
            // A second clamp keeps the line a valid index into lineStarts.
            line = Math.Clamp(line, 1, lineStarts.Count);
            // pusta linia – cofamy się do ostatniej niepustej w paczce
            while (line > batch.StartLine && string.IsNullOrWhiteSpace(LineText(text, lineStarts, line)))
                line--;
            int lineStart = lineStarts[line - 1];
            string lineText = LineText(text, lineStarts, line);

            // The token named in the message is underlined if it can be found on the line; line
            // breaks inside the message become a ⏎ marker so it stays on one line.
            var range = FindToken(lineText, err.Message);
            string message = MultiLineSpace.Replace(err.Message, " ⏎ ");
            if (range is (int off, int len))
                return new Diagnostic(lineStart + off, len, line, message);

            // Fallback span is the line without its leading and trailing whitespace, at least one
            // character wide.
            int s = 0, e = lineText.Length;
            while (s < e && char.IsWhiteSpace(lineText[s])) s++;
            while (e > s && char.IsWhiteSpace(lineText[e - 1])) e--;
            return new Diagnostic(lineStart + s, Math.Max(1, e - s), line, message);
        }

        /// <summary>
        /// Line content without its newline or trailing '\r'.
        /// </summary>
        private static string LineText(string text, List<int> lineStarts, int line)
        {
            int start = lineStarts[line - 1];
            return text.Substring(start, LineContentEnd(text, lineStarts, line) - start);
        }

        // Położenie w linii tokenu wskazanego w komunikacie serwera (poza komentarzem liniowym).
        private static (int Offset, int Length)? FindToken(string lineText, string message)
        {
            // A "near" phrase is preferred; otherwise the first single- or double-quoted text in
            // the message is used. Example: "Incorrect syntax near 'FROM'." yields FROM.
            string token = null;
            var near = NearToken.Match(message);
            if (near.Success)
            {
                token = near.Groups[1].Value;
            }
            else
            {
                var quoted = QuotedToken.Match(message);
                if (quoted.Success)
                {
                    token = quoted.Groups[1].Success ? quoted.Groups[1].Value : quoted.Groups[2].Value;
                }
            }
            if (string.IsNullOrWhiteSpace(token)) return null;
            // Text after the first line break is cut off and the rest is trimmed; a token that is
            // then empty gives no span.
            int nl = token.IndexOfAny(new[] { '\r', '\n' });
            if (nl > 0) token = token.Substring(0, nl);
            token = token.Trim();
            if (token.Length == 0) return null;

            // The first "--" on the line is taken as the comment start, and matches at or after it
            // are rejected.
            int commentStart = lineText.IndexOf("--", StringComparison.Ordinal);
            if (commentStart < 0) commentStart = lineText.Length;
            // Tokens made only of identifier characters must match whole words: searching for id
            // in "SELECT idx, id FROM t" skips offset 7 and returns 12. Other tokens match
            // anywhere.
            bool identifier = token.All(IsIdentChar);

            for (int from = 0; ;)
            {
                // Case-insensitive search that restarts one character after each rejected hit.
                int idx = lineText.IndexOf(token, from, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return null;
                if ((!identifier || ((idx == 0 || !IsIdentChar(lineText[idx - 1])) &&
                    (idx + token.Length >= lineText.Length || !IsIdentChar(lineText[idx + token.Length])))) &&
                    idx < commentStart)
                    return (idx, token.Length);
                from = idx + 1;
            }
        }

        /// <summary>
        /// The whole line is GO, case-insensitive, with optional surrounding whitespace and an
        /// optional trailing line comment.
        /// </summary>
        private static readonly Regex GoLine = new(@"^\s*GO\s*(?:--.*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches the word anywhere in a batch, including inside comments and strings.
        /// </summary>
        private static readonly Regex ParseOnlyWord = new(@"PARSEONLY", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 runs from the apostrophe after "near" to the last apostrophe in the message,
        /// because .+ is greedy.
        /// </summary>
        private static readonly Regex NearToken = new(@"near (?:the keyword )?'(.+)'",
                                                      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// A line break together with the spaces and tabs before it and all whitespace after it,
        /// replaced by a single separator.
        /// </summary>
        private static readonly Regex MultiLineSpace = new(@"[ \t]*\r?\n\s*", RegexOptions.CultureInvariant);
        /// <summary>
        /// Either single-quoted or double-quoted text, captured in group 1 or group 2 respectively.
        /// </summary>
        private static readonly Regex QuotedToken = new(@"'([^']+)'|""([^""]+)""", RegexOptions.CultureInvariant);

        // ---------------------------------------------------------------------------------------------
        private sealed class Session : IDisposable
        {
            /// <summary>
            /// Compared by reference to find the session belonging to an editor.
            /// </summary>
            public readonly TextEditor Editor;
            private readonly Func<string> _connectionString;
            /// <summary>
            /// One-shot timer on the editor's dispatcher; each Tick stops it before starting the
            /// check.
            /// </summary>
            private readonly DispatcherTimer _timer;
            private readonly MarkerRenderer _renderer;
            /// <summary>
            /// The document whose Changing event is hooked; replaced when the view switches
            /// documents.
            /// </summary>
            private TextDocument _doc;
            /// <summary>
            /// Markers built over _doc move with text edits; without a document the collection
            /// stands alone.
            /// </summary>
            private TextSegmentCollection<SyntaxMarker> _markers;
            /// <summary>
            /// Token of the check in flight, or null when none is running.
            /// </summary>
            private CancellationTokenSource _cts;
            /// <summary>
            /// Incremented on every cancel; a finished check applies its result only if this value
            /// is still the one it captured.
            /// </summary>
            private int _generation;
            private bool _disposed;
            private ToolTip _toolTip;

            public TextSegmentCollection<SyntaxMarker> Markers => _markers;
            /// <summary>
            /// Batch results from the last server-backed check, passed read-only to the next
            /// analysis and replaced as a whole by its result.
            /// </summary>
            private IReadOnlyDictionary<string, List<ServerError>> _serverCache = new Dictionary<string, List<ServerError>>();

            public Session(TextEditor editor, Func<string> connectionString)
            {
                Editor = editor;
                _connectionString = connectionString;
                // Background priority lets input and rendering run before the tick.
                _timer = new DispatcherTimer(DispatcherPriority.Background, editor.Dispatcher)
                {
                    Interval = DebounceDelay
                };
                _timer.Tick += (_, _) => { _timer.Stop(); StartCheck(); };

                _doc = editor.Document;
                _markers = _doc != null ? new TextSegmentCollection<SyntaxMarker>(_doc)
                                        : new TextSegmentCollection<SyntaxMarker>();
                // Changing fires before the edit, while the old offsets are still valid, which
                // Document_Changing relies on.
                if (_doc != null) _doc.Changing += Document_Changing;

                _renderer = new MarkerRenderer(this);
                var view = editor.TextArea.TextView;
                view.BackgroundRenderers.Add(_renderer);
                view.DocumentChanged += TextView_DocumentChanged;
                view.MouseHover += TextView_MouseHover;
                view.MouseHoverStopped += TextView_MouseHoverStopped;
                // Leaving the view closes the tooltip just as the end of a hover does.
                view.MouseLeave += TextView_MouseHoverStopped;
                editor.TextChanged += Editor_TextChanged;
                // A theme change triggers a redraw, so GetPen reads the danger colour again.
                ThemeManager.Changed += Redraw;
            }

            /// <summary>
            /// Runs immediately on the editor's thread; otherwise it queues asynchronously, so
            /// callers on other threads do not block.
            /// </summary>
            public void Post(Action a)
            {
                if (Editor.Dispatcher.CheckAccess()) a();
                else Editor.Dispatcher.BeginInvoke(a);
            }

            /// <summary>
            /// Restarting the timer is what debounces: each call pushes the check back by the full
            /// delay. Ignored after disposal.
            /// </summary>
            public void Schedule(TimeSpan delay)
            {
                if (_disposed) return;
                _timer.Stop();
                _timer.Interval = delay;
                _timer.Start();
            }

            /// <summary>
            /// Stops any pending or running check and clears the markers; SetMarkers then reports
            /// zero errors.
            /// </summary>
            public void Reset()
            {
                _timer.Stop();
                CancelRunning();
                CloseToolTip();
                SetMarkers(Array.Empty<Diagnostic>());
            }

            private void Editor_TextChanged(object sender, EventArgs e)
            {
                // Any edit invalidates the running check at once, even while checking is disabled.
                CancelRunning();
                if (_enabled && !_disposed) Schedule(DebounceDelay);
            }

            private void CancelRunning()
            {
                // Incremented before cancelling, so a result already queued for the UI thread is
                // rejected by the generation check even if cancellation has not been seen yet.
                _generation++;
                var old = _cts;
                _cts = null;
                // Cancel runs registered callbacks synchronously, so it is pushed to the thread
                // pool to keep that work off the UI thread.
                if (old != null)
                    ThreadPool.QueueUserWorkItem(_ => { try { old.Cancel(); } catch { } });
            }

            // Podmiana dokumentu w edytorze – sesja przepina się na nowy dokument.
            private void TextView_DocumentChanged(object sender, EventArgs e)
            {
                // Unhooks from the old document first. The markers and server cache belong to the
                // old text and are dropped, and zero errors are reported right away.
                if (_doc != null) _doc.Changing -= Document_Changing;
                _markers.Clear();
                _doc = Editor.Document;
                _markers = _doc != null ? new TextSegmentCollection<SyntaxMarker>(_doc)
                                        : new TextSegmentCollection<SyntaxMarker>();
                if (_doc != null) _doc.Changing += Document_Changing;
                _serverCache = new Dictionary<string, List<ServerError>>();
                CancelRunning();
                SqlSyntaxChecker.RaiseResults(Editor, 0, null);
                if (_enabled && !_disposed) Schedule(DebounceDelay);
            }

            // Zmiana tekstu usuwa znaczniki z linii, których dotyczy.
            private void Document_Changing(object sender, DocumentChangeEventArgs e)
            {
                // Before the edit happens, removes markers on every whole line it touches; markers
                // elsewhere stay and shift with the text until the next check replaces them.
                if (_markers.Count == 0 || _doc == null) return;
                try
                {
                    var startLine = _doc.GetLineByOffset(e.Offset);
                    // The removal end is capped at the document length so GetLineByOffset stays in
                    // range.
                    var endLine = _doc.GetLineByOffset(Math.Min(e.Offset + e.RemovalLength, _doc.TextLength));
                    var overlapping = _markers.FindOverlappingSegments(startLine.Offset,
                                                                       endLine.EndOffset - startLine.Offset).ToList();
                    if (overlapping.Count == 0) return;
                    foreach (var m in overlapping) _markers.Remove(m);
                    CloseToolTip();
                    Redraw();
                    // The error count is raised again so listeners see the reduced number
                    // immediately.
                    ReportCurrent();
                }
                catch { }
            }

            private void StartCheck()
            {
                // Runs on the UI thread from the timer tick.
                if (_disposed || !_enabled) return;
                var doc = Editor.Document;
                if (doc == null) return;
                // Documents that are too large get no markers at all rather than a partial check.
                if (doc.TextLength >= MaxTextLength)
                {
                    SetMarkers(Array.Empty<Diagnostic>());
                    return;
                }
                string cs = null;
                // A failing connection string delegate leaves cs null, and the check then runs
                // locally only.
                try { cs = _connectionString(); } catch { }

                CancelRunning();
                var cts = new CancellationTokenSource();
                _cts = cts;
                // The captured generation, version and document let the continuation detect that a
                // newer check or edit came after this one.
                int gen = _generation;
                var version = doc.Version;
                var text = doc.Text;                 // kopia – analiza w tle nie czyta dokumentu
                var cache = _serverCache;

                // The continuation runs on a pool thread and then posts back to the UI thread;
                // faulted or canceled tasks are dropped, with the exception read so it counts as
                // observed.
                _ = Task.Run(() => Analyze(text, cs, cache, cts.Token), cts.Token)
                    .ContinueWith(t =>
                    {
                        if (t.IsCanceled || t.IsFaulted) { _ = t.Exception; return; }
                        Post(() =>
                        {
                            try
                            {
                                // The result is rejected if the session was disposed, checking was
                                // disabled, or a newer check or a cancellation came after this one
                                // started.
                                if (_disposed || !_enabled || gen != _generation || cts.IsCancellationRequested) return;
                                // The result is also rejected unless the editor still shows the
                                // same document at exactly the snapshot version.
                                if (!ReferenceEquals(Editor.Document, doc) || doc.Version == null || version == null ||
                                    !version.BelongsToSameDocumentAs(doc.Version) || version.CompareAge(doc.Version) != 0)
                                    return;          // wynik nieaktualny
                                // A null cache means the server was not used, so the previous
                                // cache is kept.
                                if (t.Result.ServerCache != null) _serverCache = t.Result.ServerCache;
                                SetMarkers(t.Result.Diagnostics);
                            }
                            catch { }
                        });
                    }, TaskScheduler.Default);
            }

            /// <summary>
            /// Diagnostics outside the current document are skipped and lengths are clipped to its
            /// end. The layer is redrawn only if markers existed before or exist now, and the count
            /// is always reported.
            /// </summary>
            private void SetMarkers(IReadOnlyList<Diagnostic> diags)
            {
                if (_disposed) return;
                int docLength = _doc?.TextLength ?? 0;
                bool hadMarkers = _markers.Count > 0;
                _markers.Clear();
                foreach (var d in diags)
                {
                    if (d.Offset < 0 || d.Offset > docLength) continue;
                    int len = Math.Max(0, Math.Min(d.Length, docLength - d.Offset));
                    _markers.Add(new SyntaxMarker(d.Line, d.Message) { StartOffset = d.Offset, Length = len });
                }
                if (hadMarkers || _markers.Count > 0) Redraw();
                ReportCurrent();
            }

            private void ReportCurrent()
            {
                // FirstSegment is the marker with the lowest offset, so its message goes out as
                // the first error; it is null when there are none.
                var first = _markers.FirstSegment;
                SqlSyntaxChecker.RaiseResults(Editor, _markers.Count, first?.ToolTipText);
            }

            public void Redraw()
            {
                // Invalidates only the renderer's layer; failures while the view is unavailable
                // are ignored.
                try { Editor.TextArea.TextView.InvalidateLayer(_renderer.Layer); }
                catch { }
            }

            private void TextView_MouseHover(object sender, MouseEventArgs e)
            {
                try
                {
                    if (_markers.Count == 0 || _doc == null) return;
                    var view = Editor.TextArea.TextView;
                    // Mouse position plus the scroll offset gives view coordinates; the floor
                    // lookup returns the position at or before the pointer.
                    var pos = view.GetPositionFloor(e.GetPosition(view) + view.ScrollOffset);
                    if (pos == null) return;
                    int offset = _doc.GetOffset(pos.Value.Location);
                    // No tooltip is shown unless a marker covers the hovered offset.
                    if (_markers.FindSegmentsContaining(offset).FirstOrDefault() == null) return;

                    // One tooltip per session is reused and placed at the mouse; its content lists
                    // each distinct message of all markers covering the offset.
                    _toolTip ??= new ToolTip { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };
                    _toolTip.PlacementTarget = view;
                    _toolTip.Content = new TextBlock
                    {
                        Text = string.Join(Environment.NewLine,
                                           _markers.FindSegmentsContaining(offset).Select(m => m.ToolTipText).Distinct()),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 640
                    };
                    _toolTip.IsOpen = true;
                    e.Handled = true;
                }
                catch { }
            }

            private void TextView_MouseHoverStopped(object sender, MouseEventArgs e) => CloseToolTip();

            private void CloseToolTip()
            {
                if (_toolTip != null) _toolTip.IsOpen = false;
            }

            public void Dispose()
            {
                // Safe to call more than once. It leaves the static list first, then stops work
                // and undoes every subscription made in the constructor, and clears and redraws so
                // no underline remains.
                if (_disposed) return;
                _disposed = true;
                Sessions.Remove(this);
                _timer.Stop();
                CancelRunning();
                CloseToolTip();
                ThemeManager.Changed -= Redraw;
                Editor.TextChanged -= Editor_TextChanged;
                var view = Editor.TextArea.TextView;
                view.BackgroundRenderers.Remove(_renderer);
                view.DocumentChanged -= TextView_DocumentChanged;
                view.MouseHover -= TextView_MouseHover;
                view.MouseHoverStopped -= TextView_MouseHoverStopped;
                view.MouseLeave -= TextView_MouseHoverStopped;
                if (_doc != null) _doc.Changing -= Document_Changing;
                _markers.Clear();
                Redraw();
            }
        }

        // Znacznik błędu w dokumencie.
        internal sealed class SyntaxMarker : TextSegment
        {
            public SyntaxMarker(int line, string message)
            {
                Line = line;
                Message = message;
            }
            /// <summary>
            /// The document line the diagnostic was reported for; it is not updated when edits move
            /// the marker.
            /// </summary>
            public int Line { get; }
            public string Message { get; }
            /// <summary>
            /// The tooltip shows the merged message unchanged.
            /// </summary>
            public string ToolTipText => Message;
        }

        // Podkreślenie falistą linią w kolorze błędu.
        private sealed class MarkerRenderer : IBackgroundRenderer
        {
            /// <summary>
            /// Reads the session's current marker collection on every draw, so a replaced
            /// collection is picked up.
            /// </summary>
            private readonly Session _session;
            private Color _penColor;
            private Pen _pen;

            public MarkerRenderer(Session session) => _session = session;

            /// <summary>
            /// Drawn in the selection layer; Redraw invalidates this same layer.
            /// </summary>
            public KnownLayer Layer => KnownLayer.Selection;

            public void Draw(TextView textView, DrawingContext drawingContext)
            {
                var markers = _session.Markers;
                if (markers.Count == 0 || !textView.VisualLinesValid) return;
                var viewLines = textView.VisualLines;
                if (viewLines.Count == 0) return;

                // Only markers overlapping the document range of the visible lines are drawn.
                int start = viewLines[0].FirstDocumentLine.Offset;
                int end = viewLines[viewLines.Count - 1].LastDocumentLine.EndOffset;
                var pen = GetPen();

                foreach (var marker in markers.FindOverlappingSegments(start, end - start))
                {
                    // A marker spanning wrapped or multiple lines yields one rectangle per visual
                    // line.
                    foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, marker))
                    {
                        // Rounding plus half a pixel aligns the thin pen to pixel centres; runs
                        // shorter than 8 pixels are widened so zero-length markers stay visible.
                        double left = Math.Round(rect.Left) + 0.5;
                        double right = Math.Round(rect.Right) + 0.5;
                        if (right - left < 8) right = left + 8;
                        double bottom = Math.Round(rect.Bottom) - 0.5;

                        var geometry = new StreamGeometry();
                        using (var ctx = geometry.Open())
                        {
                            ctx.BeginFigure(new Point(left, bottom), false, false);
                            int step = 0;
                            // Zigzag in 2.5-pixel steps, with odd steps 2.5 pixels up and the last
                            // point clamped to the right edge. Example: an 8-pixel run gets points
                            // at +2.5 up, +5 down, +7.5 up and +8 down.
                            for (double x = left + 2.5; ; x += 2.5)
                            {
                                step++;
                                double actual = Math.Min(x, right);
                                ctx.LineTo(new Point(actual, bottom - (step % 2 == 1 ? 2.5 : 0)), true, true);
                                if (actual >= right) break;
                            }
                        }
                        // Frozen geometry cannot be changed afterwards and is cheaper to render.
                        geometry.Freeze();
                        drawingContext.DrawGeometry(null, pen, geometry);
                    }
                }
            }

            private Pen GetPen()
            {
                // The colour comes from the application's DangerBrush resource, with a fixed
                // fallback when that resource is missing or is not a solid brush.
                var color = (Application.Current?.TryFindResource("DangerBrush") as SolidColorBrush)?.Color
                            ?? Color.FromRgb(0xE5, 0x39, 0x35);
                // The pen is rebuilt only when the colour changes, so the resource lookup is the
                // only per-draw cost.
                if (_pen == null || color != _penColor)
                {
                    var brush = new SolidColorBrush(color);
                    brush.Freeze();
                    _pen = new Pen(brush, 1.3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                    _pen.Freeze();
                    _penColor = color;
                }
                return _pen;
            }
        }

        /// <summary>
        /// Offset and Length are absolute in the full text, and Line is the 1-based document line.
        /// </summary>
        internal sealed record Diagnostic(int Offset, int Length, int Line, string Message);
        /// <summary>
        /// Line is relative to the batch, as the server reports it, and is at least 1.
        /// </summary>
        internal sealed record ServerError(int Line, int Number, string Message);
        /// <summary>
        /// ServerCache is null when the server was not consulted.
        /// </summary>
        internal sealed record AnalysisResult(List<Diagnostic> Diagnostics, IReadOnlyDictionary<string, List<ServerError>> ServerCache);
        /// <summary>
        /// Text excludes the GO line; StartLine is the 1-based document line at Offset.
        /// </summary>
        internal sealed record Batch(int Offset, int Length, int StartLine, string Text);
    }
}
