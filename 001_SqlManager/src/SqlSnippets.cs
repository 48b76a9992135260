/*
 * Keeps SQL snippets for AvalonEdit editors: a fixed built-in list is merged with user snippets
 * that are loaded lazily from a JSON file, and each snippet body is expanded into plain text plus
 * the offsets of its insertion points. Pressing Tab calls TryExpand, which uses Find (backed by
 * the cached All list) to locate the key before the caret, runs Expand, and replaces the key in
 * the document. When the expansion has fields, it anchors them in a per-editor Session. HookKeys
 * attaches one PreviewKeyDown handler per editor, which sends Tab and Shift+Tab to NextField and
 * Esc to EndSession. The caches _user, _all and _byKey are shared and guarded by Lock; SaveUser
 * clears them and then raises Changed, so the next read rebuilds them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace SqlManager;

// Snippety SQL – gotowy blok kodu z punktami wstawienia.
//
// Wbudowane (BuiltInList) + własne z pliku snippets.json (ConnectionStore.Folder) –
// własny o tym samym kluczu przesłania wbudowany.
// Składnia: $$ = znak $, $1$ (pusty punkt), ${1:domyślna} (punkt z tekstem; ten sam numer = lustra),
// $0$ (punkt ostatni), $CURSOR$ (kursor po zakończeniu), $DATE$/$TIME$/$XLDATE$/$TS$/$USER$ – zmienne.
// Wyzwalanie: Tab tuż za kluczem. Tab / Shift+Tab przechodzi między punktami, Esc kończy sesję
// (przy otwartej liście podpowiedzi klawisze zostają dla niej).
// Jedna sesja na edytor (ConditionalWeakTable – zwalnia się razem z edytorem).
public static class SqlSnippets {
    // Zgłaszane po zapisie własnych snippetów (SaveUser)
    public static event System.Action? Changed;

    // --- Magazyn ---
    private static readonly object Lock = new();
    /// <summary>
    /// Cache of the user snippets. It stays null until EnsureLoaded first runs and is then replaced
    /// only by SaveUser. It holds the live objects, which is why the User property hands out
    /// clones.
    /// </summary>
    private static List<SqlSnippet>? _user;

    /// <summary>
    /// Computed on every access, so it always follows whatever ConnectionStore.Folder returns at
    /// call time.
    /// </summary>
    private static string FilePath => Path.Combine(ConnectionStore.Folder, "snippets.json");

    /// <summary>
    /// SaveUser, ReadFile and WriteFile all use these options, so files written by one can be read
    /// by another. No naming policy or case-insensitive matching is set, so property names must
    /// match exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping              // polskie znaki jak napisano
    };

    // Wzorzec poprawnego klucza
    public static readonly Regex
        KeyPattern = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    // Słowo tuż przed kluczem, po którym snippet się nie rozwija (np. BEGIN TRAN)
    private static readonly HashSet<string> BlockingPrevWords = new(StringComparer.OrdinalIgnoreCase) {
        "BEGIN", "END", "COMMIT", "ROLLBACK", "SAVE", "CREATE", "ALTER", "DROP"
    };

    // $$ | $ZMIENNA$ | ${n:domyślna} | $n$
    private static readonly Regex TokenRx = new(
        @"\$\$|\$(?<var>CURSOR|DATE|XLDATE|TS|TIME|USER)\$|\$\{(?<num>\d+):(?<def>[^}\r\n]*)\}|\$(?<empty>\d+)\$",
        RegexOptions.Compiled);

    /// <summary>
    /// Weak table keyed by editor, so there is at most one live session per editor. AddOrUpdate
    /// replaces an older session, and an entry disappears once its editor is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TextEditor, Session> Sessions = new();
    /// <summary>
    /// Only a marker meaning the key handler is already attached. It keeps HookKeys from
    /// subscribing again on every later expansion in the same editor.
    /// </summary>
    private static readonly ConditionalWeakTable<TextEditor, object> Hooked = new();

    /// <summary>
    /// Returns the static list itself rather than copies, unlike User, which clones each item.
    /// </summary>
    public static IReadOnlyList<SqlSnippet> BuiltIn => BuiltInList;

    // Własne ze snippets.json (kopie), z odczytanym BuiltIn=false
    public static IReadOnlyList<SqlSnippet> User
        { get { lock (Lock) return [.. EnsureLoaded().Select(Clone)]; } }

    // Lista prezentacji: wbudowane (bez przesłoniętych własnymi) + własne,
    // posortowane po kluczu bez względu na wielkość liter
    private static List<SqlSnippet>? _all;
    /// <summary>
    /// Ordinal key-to-snippet map, built in the same step as _all and cleared with it by SaveUser.
    /// </summary>
    private static Dictionary<string, SqlSnippet>? _byKey;

    /// <summary>
    /// Built once under Lock and then reused until SaveUser clears it. Shadowing is ordinal: a user
    /// "sel" hides the built-in "sel", but a user "SEL" does not, and both are then listed.
    /// </summary>
    public static IReadOnlyList<SqlSnippet> All {
        get {
            lock (Lock) {
                // Fast path: the cached instance is returned as is, so every caller shares one
                // list object until the next SaveUser.
                if (_all is not null) return _all;
                var user = EnsureLoaded();
                var shadowed = user.Select(u => u.Key).ToHashSet(StringComparer.Ordinal);

                // The ordinal tiebreak makes the order deterministic for keys that differ only in
                // case. For example, "tmp", "sel" and "Sel" sort to "Sel", "sel", "tmp", because
                // 'S' has a lower code than 's'.
                _all = [.. BuiltInList.Where(b => !shadowed.Contains(b.Key))
                           .Concat(user)
                           .OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                           .ThenBy(s => s.Key, StringComparer.Ordinal)];
                // The indexer assigns rather than adds, so a key that appears twice in _all
                // (possible when the file itself holds duplicates) maps to the later copy instead
                // of throwing.
                _byKey = new(StringComparer.Ordinal);
                foreach (var s in _all) _byKey[s.Key] = s;
                return _all;
            }
        }
    }

    // Pary (klucz, opis) do podpowiedzi – w kolejności All
    public static IEnumerable<(string Key, string Description)> Keys()
        => All.Select(s => (s.Key, s.Description));

    // Wyszukiwanie po kluczu (wielkość liter ma znaczenie)
    public static SqlSnippet? Find(string key) {
        _ = All;                                              // buduje _byKey przy pierwszym użyciu
        // All releases Lock before this second lock is taken. If SaveUser cleared _byKey in
        // between, the null check makes the lookup return null.
        lock (Lock) return _byKey is not null && _byKey.TryGetValue(key, out var s) ? s : null;
    }

    // Zapis całego zestawu własnych: puste klucze pominięte, klucze przycięte, brakujące
    // opis/body jako puste, powtórzenia klucza – wygrywa ostatni, posortowane po kluczu;
    // zapis przez plik tymczasowy, potem Changed
    public static void SaveUser(IEnumerable<SqlSnippet> userSnippets) {
        // Keys are trimmed before grouping, so " sel" and "sel" collide and the later entry in the
        // input wins. GroupBy keeps groups in first-seen order and Last picks the final item of
        // each group. Keys are not checked against KeyPattern here; EnsureLoaded applies that
        // filter only when the file is read back.
        var list = userSnippets
            .Where(s => !string.IsNullOrWhiteSpace(s.Key))
            .Select(s => new SqlSnippet {
                Key = s.Key.Trim(),
                Description = s.Description ?? "",
                Body = s.Body ?? ""
            })
            .GroupBy(s => s.Key, StringComparer.Ordinal)
            .Select(g => g.Last())
            .OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Writing the file and swapping the caches happen under one lock, so no reader can rebuild
        // All from the old _user after the new file exists.
        lock (Lock) {
            Directory.CreateDirectory(ConnectionStore.Folder);
            // The JSON is written to a side file and then moved over snippets.json, so the real
            // file is replaced in one step. If writing throws, the old file and all caches are
            // left as they were, because the cache assignments come later.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, JsonOptions), Encoding.UTF8);
            File.Move(tmp, FilePath, overwrite: true);
            // Stores the new list objects directly. Later User calls clone them and All rebuilds
            // from them.
            _user = list;
            _all = null;                                      // kolejne odczyty przeliczą listę prezentacji
            _byKey = null;
        }

        // Raised after Lock is released, so handlers that read All or User see the rebuilt data,
        // and other threads waiting on Lock are not held up while handlers run.
        Changed?.Invoke();
    }

    // Odczyt listy z pliku JSON: klucze przycięte, brakujące opis/body jako puste, BuiltIn zawsze false
    public static List<SqlSnippet> ReadFile(string path) {
        // A file containing only the JSON literal null gives an empty list. Read or parse errors
        // are not caught here and propagate to the caller; EnsureLoaded catches them for
        // snippets.json.
        var list = JsonSerializer.Deserialize<List<SqlSnippet>>(File.ReadAllText(path, Encoding.UTF8), JsonOptions)
                ?? [];
        // Only normalizes fields; it filters nothing. A blank or malformed key survives as "" or
        // as trimmed text, and EnsureLoaded drops such entries with KeyPattern.
        foreach (var s in list) {
            s.Key = (s.Key ?? "").Trim();
            s.Description = s.Description ?? "";
            s.Body = s.Body ?? "";
            s.BuiltIn = false;                                // a nuż w pliku napisano
        }
        return list;
    }

    // Eksport: same klucz/opis/body (BuiltIn nie jest przepisywany)
    public static void WriteFile(string path, IEnumerable<SqlSnippet> snippets) {
        var list = snippets.Select(s => new SqlSnippet {
            Key = s.Key, Description = s.Description, Body = s.Body
        }).ToList();
        // Unlike SaveUser, this writes straight to the target path with no temp file, and it
        // neither touches the caches nor raises Changed.
        File.WriteAllText(path, JsonSerializer.Serialize(list, JsonOptions), Encoding.UTF8);
    }

    // Wywoływane pod lockiem: brak pliku → pusta lista; plik uszkodzony → kopia .bad
    // i start jak bez pliku (kolejny zapis go nadpisze)
    private static List<SqlSnippet> EnsureLoaded() {
        // The result is cached even when it is empty because of an error, so a broken file is read
        // only once until SaveUser replaces the list.
        if (_user is not null) return _user;
        var loaded = new List<SqlSnippet>();
        try {
            // No file leaves the list empty. Entries whose trimmed key does not match KeyPattern,
            // including empty keys, are dropped silently.
            if (File.Exists(FilePath))
                loaded = [.. ReadFile(FilePath).Where(s => KeyPattern.IsMatch(s.Key))];
        } catch {
            try {
                // Saves the unreadable file next to the original before a later SaveUser
                // overwrites it. A failure to copy is swallowed, so loading still continues with
                // an empty list.
                File.Copy(FilePath, FilePath + ".bad", overwrite: true);
            } catch {
            }
        }
        _user = loaded;
        return loaded;
    }

    /// <summary>
    /// Copies each field into a new object, so callers of User can edit what they get without
    /// altering the cached snippets.
    /// </summary>
    private static SqlSnippet Clone(SqlSnippet s)
        => new() {
            Key = s.Key,
            Description = s.Description,
            Body = s.Body,
            BuiltIn = s.BuiltIn
        };

    // --- Rozwinięcie treści ---

    // Body → tekst do wstawienia: wcięcie linii 2+ wg linii klucza, wcięcie 4 spacji zamienione
    // na jednostkę edytora, zmienne podstawione, punkty wstawienia i kursor jako offsety w wyniku
    public static SnippetExpansion Expand(string body, string indent = "", string newLine = "\n",
                                          string indentUnit = "    ", DateTime? now = null) {
        // Callers can pass a fixed time, for example to get repeatable output. One timestamp
        // serves every variable in the expansion, so $DATE$ and $TIME$ always agree.
        var time = now ?? DateTime.Now;
        // CRLF and lone CR both become LF before splitting. A null or empty body gives one empty
        // line and therefore an empty result.
        var lines = (body ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        var joined = new StringBuilder();
        for (int i = 0; i < lines.Length; i++) {
            var line = lines[i];
            // Conversion is skipped when the editor unit already equals four spaces. With a unit
            // of "\t", the line "        SELECT" has two levels and becomes "\t\tSELECT". Six
            // leading spaces count as one level and become "\t" plus two spaces.
            if (indentUnit != "    ") {
                int levels = 0;
                // Counts only complete groups of four spaces at the very start of the line. A tab
                // or a partial group stops the count.
                while (line.Length >= (levels + 1) * 4 && line.AsSpan(levels * 4, 4).SequenceEqual("    ".AsSpan()))
                    levels++;
                if (levels > 0)
                    line = string.Concat(Enumerable.Repeat(indentUnit, levels)) + line[(levels * 4)..];
            }
            // Line one needs no prefix, because it replaces the key, which already sits after the
            // line's indentation. Empty lines get no prefix, so they carry no trailing whitespace.
            if (i > 0) {
                joined.Append(newLine);
                if (line.Length > 0) joined.Append(indent);
            }
            joined.Append(line);
        }

        // Tokens are resolved only after joining, so every field offset and the cursor offset
        // already include the inserted indents and the editor's newline lengths.
        var text = joined.ToString();
        var result = new StringBuilder(text.Length);
        var fields = new List<SnippetField>();
        int? cursor = null;
        int pos = 0;
        // Matches are scanned left to right without overlapping. The literal text between tokens
        // is copied as is, and only the token itself is rewritten.
        foreach (Match m in TokenRx.Matches(text)) {
            result.Append(text, pos, m.Index - pos);
            pos = m.Index + m.Length;
            // Because $$ is tried first at each position, "$$1$" gives "$" followed by the literal
            // "1$" rather than an empty field.
            if (m.Value == "$$") {
                result.Append('$');
            } else if (m.Groups["var"].Success) {
                // $CURSOR$ adds no text; it only records its offset in the result.
                if (m.Groups["var"].Value == "CURSOR")
                    cursor ??= result.Length;                 // liczy się pierwszy
                else
                    result.Append(Variable(m.Groups["var"].Value, time));
            } else if (m.Groups["num"].Success) {
                // domyślna: zmienne podstawione, $CURSOR$ i punkty wycięte
                var def = TokenRx.Replace(m.Groups["def"].Value,
                    v => v.Value == "$$" ? "$"
                       : v.Groups["var"].Success && v.Groups["var"].Value != "CURSOR" ? Variable(v.Groups["var"].Value, time)
                       : "");
                // Records the field number, its start offset in the result, and the length of the
                // processed default. For example, in "FROM ${1:dbo.Tabela} AS t" the field starts
                // at 5 with length 10.
                fields.Add(new SnippetField(int.Parse(m.Groups["num"].Value), result.Length, def.Length));
                result.Append(def);
            } else if (m.Groups["empty"].Success) {
                // An empty field is a zero-length range at the current offset, so it places the
                // caret there without selecting anything.
                fields.Add(new SnippetField(int.Parse(m.Groups["empty"].Value), result.Length, 0));
            }
        }
        // Copies the text after the last token. When there are no tokens at all, pos is 0 and the
        // whole text is copied.
        result.Append(text, pos, text.Length - pos);
        // Cursor stays null when the body has no $CURSOR$ token. Callers then fall back to the end
        // of the text or the last field.
        return new SnippetExpansion(result.ToString(), cursor, fields);
    }

    /// <summary>
    /// In the time pattern, ':' is the .NET time-separator placeholder, so that output follows the
    /// current culture. XLDATE is the whole-day difference from XlTypes.DateBase, using only the
    /// date part. TS is whole seconds since XlTypes.TimestampBase, truncated toward zero by the
    /// cast. Any other name gives "".
    /// </summary>
    private static string Variable(string name, DateTime now) => name switch {
        "DATE"   => now.ToString("yyyy-MM-dd"),
        "TIME"   => now.ToString("HH:mm:ss"),
        "XLDATE" => (now.Date - XlTypes.DateBase).Days.ToString(),
        "TS"     => ((long)(now - XlTypes.TimestampBase).TotalSeconds).ToString(),
        "USER"   => Environment.UserName,
        _        => ""
    };

    /// <summary>
    /// Uses Unicode letters and digits, which is wider than the ASCII-only KeyPattern. The scan can
    /// therefore collect a non-ASCII word, and Find then decides whether it is a key.
    /// </summary>
    private static bool IsKeyChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    // --- Edytor ---

    // Tab: rozwinięcie klucza tuż przed kursorem, a w trakcie sesji – następny punkt
    public static bool TryExpand(TextEditor editor) {
        // Returning false lets the caller handle Tab normally, for example by inserting
        // indentation.
        if (editor is null || editor.IsReadOnly) return false;
        // Expansion is tried only when nothing is selected. Otherwise, or when no key is found,
        // the call tries to advance a running session; with no session NextField returns false.
        if (editor.SelectionLength == 0 && ExpandAtCaret(editor)) return true;
        return NextField(editor, false);
    }

    private static bool ExpandAtCaret(TextEditor editor) {
        var doc = editor.Document;
        if (doc is null) return false;

        int caret = editor.CaretOffset;
        // A key character right after the caret means the caret is inside a word, as in "se|l", so
        // nothing is expanded.
        if (caret < doc.TextLength && IsKeyChar(doc.GetCharAt(caret))) return false;   // środek słowa

        // The key is scanned backwards only as far as the start of the current line, so a key
        // never spans lines.
        var line = doc.GetLineByOffset(caret);
        int start = caret;
        while (start > line.Offset && IsKeyChar(doc.GetCharAt(start - 1))) start--;
        if (start == caret) return false;

        // #tmp, @zmienna, [nazwa], schemat.obiekt, "nazwa", $…, etykieta: – to nie klucz
        if (start > line.Offset && doc.GetCharAt(start - 1) is '"' or '#' or '$' or '.' or ':' or '@' or '[')
            return false;

        // The key is taken exactly as typed, and Find matches it case-sensitively.
        var key = doc.GetText(start, caret - start);
        var snippet = Find(key);
        if (snippet is null) return false;

        var before = doc.GetText(line.Offset, start - line.Offset);
        // Looks for the last letters-only word followed by whitespace at the end of the text
        // before the key. For "BEGIN try" the prefix is "BEGIN ", so "try" stays as typed.
        var prev = Regex.Match(before, @"([A-Za-z]+)\s+$");
        if (prev.Success && BlockingPrevWords.Contains(prev.Groups[1].Value)) return false;
        // Passes all document text up to the key's start. When the check reports a comment or
        // string, the key is left as typed.
        if (SqlCompletionProvider.IsInCommentOrString(doc.GetText(0, start), start)) return false;

        int ws = 0;
        while (ws < before.Length && before[ws] is '\t' or ' ') ws++;
        var indent = before[..ws];
        // Uses the line ending already present at this line, so an expansion does not mix CRLF and
        // LF in one document.
        var newLine = TextUtilities.GetNewLineFromDocument(doc, line.LineNumber);

        var expansion = Expand(snippet.Body, indent, newLine, editor.Options.IndentationString);
        // Any earlier session in this editor is dropped before the edit, so its anchors can no
        // longer steer Tab.
        EndSession(editor);
        // Field and cursor offsets from Expand are relative to the expanded text, so adding start
        // converts them into document offsets.
        doc.Replace(start, key.Length, expansion.Text);

        var area = editor.TextArea;
        if (expansion.Fields.Count > 0) {
            var session = new Session(doc);
            // punkty wg numeru, $0$ na końcu; ten sam numer = lustra
            foreach (var group in expansion.Fields.GroupBy(f => f.Number).OrderBy(g => g.Key == 0 ? int.MaxValue : g.Key)) {
                // The start anchor stays before text inserted at it and the end anchor moves after
                // it, so typing at either edge of a field, or into a zero-length field, grows the
                // range.
                session.Stops.Add([.. group.Select(f => (
                    Anchor(doc, start + f.Offset, AnchorMovementType.BeforeInsertion),
                    Anchor(doc, start + f.Offset + f.Length, AnchorMovementType.AfterInsertion)))]);
            }
            if (expansion.Cursor is int cursor)
                session.Final = Anchor(doc, start + cursor, AnchorMovementType.AfterInsertion);
            // The session is stored before the selection is made, so the key handler already sees
            // it on the very next key press.
            Sessions.AddOrUpdate(editor, session);
            HookKeys(editor);
            SelectStop(editor, session, 0);
        } else {
            // With no fields there is no session. For "sel", the caret goes to start plus 24,
            // right after "FROM ", where $CURSOR$ was.
            area.ClearSelection();
            editor.CaretOffset = start + (expansion.Cursor ?? expansion.Text.Length);
        }
        area.Caret.BringCaretToView();
        return true;
    }

    /// <summary>
    /// With SurviveDeletion set, deleting text around an anchor moves it to the deletion point
    /// instead of invalidating it, so emptying a field keeps its stop usable.
    /// </summary>
    private static TextAnchor Anchor(TextDocument doc, int offset, AnchorMovementType type) {
        var anchor = doc.CreateAnchor(offset);
        anchor.MovementType = type;
        anchor.SurviveDeletion = true;
        return anchor;
    }

    /// <summary>
    /// Only the table entry is removed. The anchors stay in the document but nothing refers to them
    /// any more.
    /// </summary>
    private static void EndSession(TextEditor editor) => Sessions.Remove(editor);

    // Raz na edytor: Tab / Shift+Tab między punktami, Esc kończy sesję
    private static void HookKeys(TextEditor editor) {
        // The marker makes the subscription happen once per editor. A second subscription would
        // run NextField twice for each Tab.
        if (Hooked.TryGetValue(editor, out _)) return;
        Hooked.Add(editor, new object());

        editor.TextArea.PreviewKeyDown += (_, e) => {
            // Keys already handled by others are ignored, and the handler does nothing while the
            // editor has no session.
            if (e.Handled || !Sessions.TryGetValue(editor, out var _)) return;

            // With a completion list open, Esc is left to the list and the session goes on. Esc
            // with any modifier is ignored.
            if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None) {
                if (CompletionOpen(editor)) return;
                EndSession(editor);
                return;
            }

            // Only plain Tab or Shift+Tab is handled; Ctrl+Tab and others pass through. The event
            // is marked handled only when NextField moved, so otherwise Tab keeps its normal
            // effect.
            if (e.Key == Key.Tab && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift) {
                if (CompletionOpen(editor)) return;
                if (NextField(editor, Keyboard.Modifiers == ModifierKeys.Shift))
                    e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Looks through every open window of the application for a visible completion window bound to
    /// this editor's TextArea. Without an application object the answer is false.
    /// </summary>
    private static bool CompletionOpen(TextEditor editor) {
        if (Application.Current is null) return false;
        foreach (Window window in Application.Current.Windows) {
            if (window is CompletionWindowBase completion && completion.IsVisible && completion.TextArea == editor.TextArea)
                return true;
        }
        return false;
    }

    private static bool NextField(TextEditor editor, bool backward) {
        if (!Sessions.TryGetValue(editor, out var session)) return false;

        // A session ends if the editor now shows another document or if any anchor reports itself
        // deleted.
        if (session.Document != editor.Document
            || session.Stops.Any(stop => stop.Any(a => a.Start.IsDeleted || a.End.IsDeleted))) {
            EndSession(editor);
            return false;
        }

        // kursor/zaznaczenie poza bieżącym punktem → sesja się kończy
        var (start, end) = session.Stops[session.Current][0];
        int caret = editor.CaretOffset;
        int selStart = editor.SelectionLength > 0 ? editor.SelectionStart : caret;
        int selEnd = editor.SelectionLength > 0 ? editor.SelectionStart + editor.SelectionLength : caret;
        // Both the caret and the whole selection must stay inside the stop. With a stop at 10..20
        // and the caret at 25, the session ends and false lets Tab act normally.
        if (caret < start.Offset || caret > end.Offset || selStart < start.Offset || selEnd > end.Offset) {
            EndSession(editor);
            return false;
        }

        // Mirrors are updated only here, when leaving a stop, so text typed into the primary range
        // appears in its copies on the next Tab or Shift+Tab.
        SyncMirrors(editor, session, session.Current);

        int next = session.Current + (backward ? -1 : 1);
        // Shift+Tab on the first stop selects that stop again rather than ending the session.
        if (next < 0) next = 0;
        if (next < session.Stops.Count) {
            SelectStop(editor, session, next);
        } else {
            editor.TextArea.ClearSelection();
            var final = session.Final;
            // Past the last stop, the caret goes to the $CURSOR$ anchor when it is still valid;
            // otherwise it goes to the end of the stop just left.
            editor.CaretOffset = final is not null && !final.IsDeleted
                ? final.Offset
                : session.Stops[session.Current][0].End.Offset;
            EndSession(editor);
        }
        editor.TextArea.Caret.BringCaretToView();
        return true;
    }

    // Lustra punktu dostają tekst pierwszego wystąpienia
    private static void SyncMirrors(TextEditor editor, Session s, int stop) {
        var ranges = s.Stops[stop];
        // A stop with a single range has no mirrors and needs no work.
        if (ranges.Count < 2) return;

        var doc = editor.Document;
        // Math.Max keeps the length from going negative if edits have pushed the end anchor before
        // the start anchor.
        var value = doc.GetText(ranges[0].Start.Offset, Math.Max(0, ranges[0].End.Offset - ranges[0].Start.Offset));
        // Nothing is written when all copies already match, so no empty edit is added.
        if (ranges.Skip(1).All(a => doc.GetText(a.Start.Offset, Math.Max(0, a.End.Offset - a.Start.Offset)) == value))
            return;

        // RunUpdate groups all mirror replacements into one document update.
        using (doc.RunUpdate()) {
            // Replacing from the highest offset down keeps the offsets of ranges not yet replaced
            // valid. The primary range is the first occurrence, so it lies before every mirror and
            // is not shifted.
            foreach (var (start, end) in ranges.Skip(1).OrderByDescending(a => a.Start.Offset))
                doc.Replace(start.Offset, Math.Max(0, end.Offset - start.Offset), value);
        }
    }

    /// <summary>
    /// Current is set first, so NextField measures the next Tab against this stop. The caret goes
    /// to the range end, and a zero-length range gets only a caret, with no selection.
    /// </summary>
    private static void SelectStop(TextEditor editor, Session s, int stop) {
        s.Current = stop;
        var (start, end) = s.Stops[stop][0];
        var area = editor.TextArea;
        if (end.Offset > start.Offset)
            area.Selection = Selection.Create(area, start.Offset, end.Offset);
        else
            area.ClearSelection();
        editor.CaretOffset = end.Offset;
    }

    /// <summary>
    /// State of one expansion. Stops holds one list of ranges per field number in visiting order,
    /// with the primary range first. Final is the optional $CURSOR$ spot, and Current indexes
    /// Stops.
    /// </summary>
    private sealed class Session {
        public readonly TextDocument Document;
        public readonly List<List<(TextAnchor Start, TextAnchor End)>> Stops;
        public TextAnchor? Final;
        public int Current;

        public Session(TextDocument doc) {
            Document = doc;
            Stops = [];
        }
    }

    // --- Wbudowane ---

    private static SqlSnippet B(string key, string description, string body)
        => new() {
            Key = key,
            Description = description,
            Body = body.Replace("\r\n", "\n").Trim('\n'),
            BuiltIn = true
        };

    /// <summary>
    /// Each entry goes through B, which turns CRLF into LF, trims leading and trailing newlines and
    /// marks the snippet as built in; raw string literals already drop their common indentation.
    /// Every key here is lowercase ASCII and matches KeyPattern. Repeated numbers, as in "cte" or
    /// "cur", become mirrored ranges that are synced on Tab.
    /// </summary>
    private static readonly List<SqlSnippet> BuiltInList = [
        B("sel", "SELECT TOP (100) * FROM …", "SELECT TOP (100) * FROM $CURSOR$"),
        B("selw", "SELECT z aliasem i warunkiem WHERE", """
            SELECT TOP (100) t.*
            FROM ${1:dbo.Tabela} AS t
            WHERE ${2:1 = 1}$CURSOR$
            """),
        B("selc", "Liczba wierszy: SELECT COUNT(*) FROM …", "SELECT COUNT(*) AS Liczba FROM $CURSOR$"),
        B("ins", "INSERT INTO … VALUES", """
            INSERT INTO ${1:dbo.Tabela} (${2:Kolumna1, Kolumna2})
            VALUES (${3:Wartosc1, Wartosc2});$CURSOR$
            """),
        B("inss", "INSERT INTO … SELECT", """
            INSERT INTO ${1:dbo.Tabela} (${2:Kolumna1, Kolumna2})
            SELECT ${3:Kolumna1, Kolumna2}
            FROM ${4:dbo.Zrodlo}
            WHERE ${5:1 = 1};$CURSOR$
            """),
        B("upd", "UPDATE … SET … WHERE (z warunkiem!)", """
            UPDATE t
            SET ${2:t.Kolumna = NULL}
            FROM ${1:dbo.Tabela} AS t
            WHERE ${3:t.Id = 0};$CURSOR$
            """),
        B("del", "DELETE … WHERE (z warunkiem!)", """
            DELETE t
            FROM ${1:dbo.Tabela} AS t
            WHERE ${2:t.Id = 0};$CURSOR$
            """),
        B("tran", "Transakcja z ROLLBACK / COMMIT do wyboru", """
            SET XACT_ABORT ON;
            BEGIN TRAN;

            $CURSOR$

            -- sprawdź wynik, potem uruchom jedno z poniższych:
            ROLLBACK;
            -- COMMIT;
            """),
        B("try", "BEGIN TRY … BEGIN CATCH z ROLLBACK i THROW", """
            BEGIN TRY
                BEGIN TRAN;

                $CURSOR$

                COMMIT;
            END TRY
            BEGIN CATCH
                IF @@TRANCOUNT > 0 ROLLBACK;
                THROW;
            END CATCH;
            """),
        B("cte", "Wyrażenie WITH (CTE)", """
            WITH ${1:dane} AS
            (
                SELECT $CURSOR$
            )
            SELECT *
            FROM ${1:dane};
            """),
        B("tmp", "Tabela tymczasowa #: DROP IF EXISTS + CREATE + DROP", """
            DROP TABLE IF EXISTS #${1:tmp};
            CREATE TABLE #${1:tmp}
            (
                ${2:Id INT NOT NULL PRIMARY KEY}$CURSOR$
            );



            DROP TABLE IF EXISTS #${1:tmp};
            """),
        B("tmps", "SELECT … INTO #tabela", """
            DROP TABLE IF EXISTS #${1:tmp};
            SELECT ${2:t.*}
            INTO #${1:tmp}
            FROM ${3:dbo.Tabela} AS t
            WHERE ${4:1 = 1};$CURSOR$
            """),
        B("tv", "Zmienna tabelowa DECLARE @t TABLE", """
            DECLARE @${1:tab} TABLE
            (
                ${2:Id INT NOT NULL PRIMARY KEY}$CURSOR$
            );
            """),
        B("decl", "DECLARE zmiennej", "DECLARE @${1:Zmienna} ${2:INT} = ${3:0};$CURSOR$"),
        B("cur", "Kursor LOCAL FAST_FORWARD z pętlą", """
            DECLARE @${1:Id} INT;

            DECLARE kur CURSOR LOCAL FAST_FORWARD FOR
                SELECT ${2:t.Id}
                FROM ${3:dbo.Tabela} AS t;

            OPEN kur;
            FETCH NEXT FROM kur INTO @${1:Id};
            WHILE @@FETCH_STATUS = 0
            BEGIN
                $CURSOR$

                FETCH NEXT FROM kur INTO @${1:Id};
            END;
            CLOSE kur;
            DEALLOCATE kur;
            """),
        B("whilecnt", "Pętla WHILE z licznikiem", """
            DECLARE @i INT = 1, @n INT = ${1:10};
            WHILE @i <= @n
            BEGIN
                $CURSOR$

                SET @i += 1;
            END;
            """),
        B("ifex", "IF EXISTS (SELECT 1 …) BEGIN … END", """
            IF EXISTS (SELECT 1 FROM ${1:dbo.Tabela} WHERE ${2:Id = 0})
            BEGIN
                $CURSOR$
            END;
            """),
        B("exi", "Warunek EXISTS (podzapytanie skorelowane)", "EXISTS (SELECT 1 FROM ${1:dbo.Tabela} AS x WHERE ${2:x.Id = t.Id})$CURSOR$"),
        B("casew", "CASE WHEN … THEN … ELSE … END", """
            CASE
                WHEN ${1:warunek} THEN ${2:wynik}
                ELSE ${3:NULL}
            END$CURSOR$
            """),
        B("pvt", "PIVOT – wiersze na kolumny", """
            SELECT *
            FROM
            (
                SELECT ${1:Wiersz}, ${2:Kolumna}, ${3:Wartosc}
                FROM ${4:dbo.Tabela}
            ) AS src
            PIVOT
            (
                SUM(${3:Wartosc}) FOR ${2:Kolumna} IN (${5:[A], [B], [C]})
            ) AS p;$CURSOR$
            """),
        B("rownum", "ROW_NUMBER() OVER (PARTITION BY … ORDER BY …)", "ROW_NUMBER() OVER (PARTITION BY ${1:Kolumna} ORDER BY ${2:Data} DESC) AS Nr$CURSOR$"),
        B("dup", "Duplikaty: GROUP BY … HAVING COUNT(*) > 1", """
            SELECT ${1:Kolumna}, COUNT(*) AS Ile
            FROM ${2:dbo.Tabela}
            GROUP BY ${1:Kolumna}
            HAVING COUNT(*) > 1
            ORDER BY Ile DESC;$CURSOR$
            """),
        B("proc", "CREATE OR ALTER PROCEDURE (konwencja galtevik)", """
            CREATE OR ALTER PROCEDURE galtevik.${1:sp_gc_Nazwa}
            (
                ${2:@DataOd INT}
            )
            AS
            /*
            Uprawnienia:
                grant exec on galtevik.${1:sp_gc_Nazwa} to cdn, cdnraport

            Opis:
                XL
                ${3:co robi procedura i co znaczą parametry}

            Miejsce uruchomienia:
                ${4:np. Lista zamówień / Skrzynka wydruków}

            Wywołanie:
                exec galtevik.${1:sp_gc_Nazwa} $XLDATE$

            Autor: $USER$, $DATE$
            */
            BEGIN
                SET NOCOUNT ON;

                --declare
                -- @DataOd int = $XLDATE$ -- $DATE$

                $CURSOR$
            END;
            GO
            GRANT EXECUTE ON galtevik.${1:sp_gc_Nazwa} TO cdn, cdnraport;
            """),
        B("func", "CREATE OR ALTER FUNCTION skalarna (fs_gc_)", """
            CREATE OR ALTER FUNCTION galtevik.${1:fs_gc_Nazwa}
            (
                ${2:@Parametr INT}
            )
            RETURNS ${3:INT}
            AS
            /*
            Uprawnienia:
                grant exec on galtevik.${1:fs_gc_Nazwa} to cdn, cdnraport

            Opis:
                ${4:co zwraca funkcja}

            Autor: $USER$, $DATE$
            */
            BEGIN
                DECLARE @wynik ${3:INT};

                $CURSOR$

                RETURN @wynik;
            END;
            GO
            GRANT EXECUTE ON galtevik.${1:fs_gc_Nazwa} TO cdn, cdnraport;
            """),
        B("tvf", "CREATE OR ALTER FUNCTION tablicowa inline (ft_gc_)", """
            CREATE OR ALTER FUNCTION galtevik.${1:ft_gc_Nazwa}
            (
                ${2:@Parametr INT}
            )
            RETURNS TABLE
            AS
            RETURN
            (
                SELECT $CURSOR$
            );
            GO
            GRANT SELECT ON galtevik.${1:ft_gc_Nazwa} TO cdn, cdnraport;
            """),
        B("idx", "CREATE INDEX (nie na tabelach CDN.* bez uzgodnienia)", """
            -- uwaga: indeksów na tabelach CDN.* nie zakładaj bez uzgodnienia (aktualizacje XL)
            CREATE NONCLUSTERED INDEX ${1:IX_Tabela_Kolumna}
                ON ${2:dbo.Tabela} (${3:Kolumna})
                INCLUDE (${4:Kolumna2});$CURSOR$
            """),
        B("dropif", "DROP TABLE IF EXISTS", "DROP TABLE IF EXISTS ${1:#tmp};$CURSOR$"),
        B("grant", "GRANT EXECUTE … TO cdn, cdnraport", "GRANT EXECUTE ON ${1:galtevik.sp_gc_Nazwa} TO cdn, cdnraport;$CURSOR$"),
        B("fcol", "Szukaj kolumny po nazwie we wszystkich tabelach", """
            SELECT s.name AS Schemat, t.name AS Tabela, c.name AS Kolumna, ty.name AS Typ, c.max_length AS Dlugosc
            FROM sys.columns AS c
            JOIN sys.tables AS t ON t.object_id = c.object_id
            JOIN sys.schemas AS s ON s.schema_id = t.schema_id
            JOIN sys.types AS ty ON ty.user_type_id = c.user_type_id
            WHERE c.name LIKE '%${1:Akronim}%'
            ORDER BY s.name, t.name, c.column_id;$CURSOR$
            """),
        B("fobj", "Szukaj tekstu w procedurach, funkcjach, widokach, triggerach", """
            SELECT s.name AS Schemat, o.name AS Obiekt, o.type_desc AS Typ, o.modify_date AS Zmieniony
            FROM sys.sql_modules AS m
            JOIN sys.objects AS o ON o.object_id = m.object_id
            JOIN sys.schemas AS s ON s.schema_id = o.schema_id
            WHERE m.definition LIKE '%${1:szukany tekst}%'
            ORDER BY s.name, o.name;$CURSOR$
            """),
        B("blk", "Bieżące zapytania i blokady (sys.dm_exec_requests)", """
            SELECT r.session_id, r.blocking_session_id, r.status, r.command, r.wait_type, r.wait_time,
                r.cpu_time, r.total_elapsed_time, DB_NAME(r.database_id) AS Baza,
                s.login_name, s.host_name, s.program_name, q.text AS Zapytanie
            FROM sys.dm_exec_requests AS r
            JOIN sys.dm_exec_sessions AS s ON s.session_id = r.session_id
            CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) AS q
            WHERE r.session_id <> @@SPID
            ORDER BY r.blocking_session_id DESC, r.total_elapsed_time DESC;$CURSOR$
            """),
        B("trn", "XL: dokumenty handlowe/magazynowe (TraNag) z zakresu dat", """
            DECLARE @DataOd INT = $XLDATE$ - ${1:30},  -- daty XL = dni od 1800-12-28 ($XLDATE$ = $DATE$)
                    @DataDo INT = $XLDATE$;

            SELECT TOP (500)
                n.TrN_GIDTyp, n.TrN_GIDNumer,
                CDN.NazwaObiektu(n.TrN_GIDTyp, n.TrN_GIDNumer, 0, 2) AS Dokument,
                CAST(DATEADD(DAY, n.TrN_Data2, '18001228') AS date) AS DataWystawienia,
                CAST(DATEADD(DAY, n.TrN_Data3, '18001228') AS date) AS DataOperacji,
                k.Knt_Akronim,
                n.TrN_NettoR, n.TrN_VatR, n.TrN_NettoP, n.TrN_VatP, n.TrN_Waluta, n.TrN_Stan,
                DATEADD(SECOND, n.TrN_LastMod, '19900101') AS OstatniaZmiana
            FROM CDN.TraNag AS n
            LEFT JOIN CDN.KntKarty AS k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
            WHERE n.TrN_Data2 BETWEEN @DataOd AND @DataDo
              AND n.TrN_GIDTyp = ${2:2033}  -- 2033 FS, 2041 FSK, 2001 WZ, 2034 PA, 1521 FZ, 1489 PZ, 1616 RW, 1617 PW, 1603 MMW
            ORDER BY n.TrN_Data2 DESC, n.TrN_GIDNumer DESC;$CURSOR$
            """),
        B("tre", "XL: pozycje dokumentu (TraElem) po GID nagłówka", """
            SELECT e.TrE_GIDLp, e.TrE_TwrKod, e.TrE_TwrNazwa, e.TrE_Ilosc, t.Twr_Jm,
                e.TrE_Cena, e.TrE_Rabat, e.TrE_CenaPoRabacie, e.TrE_WartoscPoRabacie,
                e.TrE_KsiegowaNetto, e.TrE_KsiegowaBrutto
            FROM CDN.TraElem AS e
            LEFT JOIN CDN.TwrKarty AS t ON t.Twr_GIDTyp = e.TrE_TwrTyp AND t.Twr_GIDNumer = e.TrE_TwrNumer
            WHERE e.TrE_GIDTyp = ${1:2033}
              AND e.TrE_GIDNumer = ${2:0}
            ORDER BY e.TrE_GIDLp;$CURSOR$
            """),
        B("knt", "XL: kontrahent (KntKarty) po akronimie", """
            SELECT k.Knt_GIDTyp, k.Knt_GIDNumer, k.Knt_Akronim, k.Knt_Nazwa1, k.Knt_Nip,
                k.Knt_KodP, k.Knt_Miasto, k.Knt_Ulica, k.Knt_Telefon1, k.Knt_EMail, k.Knt_Archiwalny
            FROM CDN.KntKarty AS k
            WHERE k.Knt_Akronim LIKE '${1:AKRONIM}%'
            ORDER BY k.Knt_Akronim;$CURSOR$
            """),
        B("twr", "XL: towar (TwrKarty) po kodzie", """
            SELECT t.Twr_GIDTyp, t.Twr_GIDNumer, t.Twr_Kod, t.Twr_Nazwa, t.Twr_Typ, t.Twr_Jm, t.Twr_Ean, t.Twr_Archiwalny
            FROM CDN.TwrKarty AS t
            WHERE t.Twr_Kod LIKE '${1:KOD}%'
            ORDER BY t.Twr_Kod;$CURSOR$
            """),
        B("stan", "XL: stan towaru na magazynach (TwrZasoby)", """
            SELECT m.MAG_Kod, t.Twr_Kod, t.Twr_Nazwa,
                SUM(z.TwZ_Ilosc) AS Ilosc, SUM(z.TwZ_IlSpr) AS IloscDoSprzedazy, SUM(z.TwZ_IlMag) AS IloscMag,
                SUM(z.TwZ_KsiegowaNetto) AS WartoscNetto
            FROM CDN.TwrZasoby AS z
            JOIN CDN.TwrKarty AS t ON t.Twr_GIDTyp = z.TwZ_TwrTyp AND t.Twr_GIDNumer = z.TwZ_TwrNumer
            JOIN CDN.Magazyny AS m ON m.MAG_GIDTyp = z.TwZ_MagTyp AND m.MAG_GIDNumer = z.TwZ_MagNumer
            WHERE t.Twr_Kod LIKE '${1:KOD}%'
            GROUP BY m.MAG_Kod, t.Twr_Kod, t.Twr_Nazwa
            ORDER BY t.Twr_Kod, m.MAG_Kod;$CURSOR$
            """),
        B("zan", "XL: zamówienia (ZamNag) z numerem i datami", """
            SELECT TOP (500)
                z.ZaN_GIDNumer,
                CDN.NumerDokumentu(CDN.DokMapTypDokumentu(z.ZaN_GIDTyp, z.ZaN_ZamTyp, z.ZaN_Rodzaj), 0, 0,
                    z.ZaN_ZamNumer, z.ZaN_ZamRok, z.ZaN_ZamSeria, z.ZaN_ZamMiesiac) AS Numer,
                z.ZaN_ZamTyp, z.ZaN_Stan,
                CAST(DATEADD(DAY, z.ZaN_DataWystawienia, '18001228') AS date) AS DataWystawienia,
                CAST(DATEADD(DAY, NULLIF(z.ZaN_DataRealizacji, 0), '18001228') AS date) AS DataRealizacji,
                k.Knt_Akronim, z.ZaN_Waluta, z.ZaN_CechaOpis
            FROM CDN.ZamNag AS z
            LEFT JOIN CDN.KntKarty AS k ON k.Knt_GIDTyp = z.ZaN_KntTyp AND k.Knt_GIDNumer = z.ZaN_KntNumer
            WHERE z.ZaN_ZamTyp = ${1:1280}  -- 1280 ZS, 1152 ZZ (ZaN_GIDTyp = 960 dla wszystkich)
              AND z.ZaN_DataWystawienia >= $XLDATE$ - ${2:30}
            ORDER BY z.ZaN_DataWystawienia DESC, z.ZaN_GIDNumer DESC;$CURSOR$
            """),
        B("zae", "XL: pozycje zamówienia (ZamElem) po GID", """
            SELECT e.ZaE_GIDLp, e.ZaE_TwrKod, e.ZaE_TwrNazwa, e.ZaE_Ilosc, t.Twr_Jm,
                e.ZaE_CenaUzgodniona, e.ZaE_WartoscPoRabacie
            FROM CDN.ZamElem AS e
            LEFT JOIN CDN.TwrKarty AS t ON t.Twr_GIDTyp = e.ZaE_TwrTyp AND t.Twr_GIDNumer = e.ZaE_TwrNumer
            WHERE e.ZaE_GIDTyp = 960
              AND e.ZaE_GIDNumer = ${1:0}
            ORDER BY e.ZaE_GIDLp;$CURSOR$
            """),
        B("xld", "XL: data int → date (dni od 1800-12-28)", "CAST(DATEADD(DAY, ${1:kolumna}, '18001228') AS date)$CURSOR$"),
        B("xldi", "XL: date → data int (dni od 1800-12-28)", "DATEDIFF(DAY, '18001228', ${1:'$DATE$'})$CURSOR$"),
        B("xlts", "XL: TimeStamp int → datetime (sekundy od 1990-01-01)", "DATEADD(SECOND, ${1:kolumna}, '19900101')$CURSOR$"),
        B("xltsi", "XL: datetime → TimeStamp int", "DATEDIFF(SECOND, '19900101', ${1:GETDATE()})$CURSOR$"),
        B("gid", "XL: nazwa obiektu po GID – CDN.NazwaObiektu", "CDN.NazwaObiektu(${1:TrN_GIDTyp}, ${2:TrN_GIDNumer}, 0, 2)$CURSOR$"),
        B("atr", "XL: atrybuty obiektu (Atrybuty + AtrybutyKlasy)", """
            SELECT k.AtK_Nazwa, a.Atr_Wartosc, a.Atr_ObiTyp, a.Atr_ObiNumer, a.Atr_ObiLp, a.Atr_ObiSubLp
            FROM CDN.Atrybuty AS a
            JOIN CDN.AtrybutyKlasy AS k ON k.AtK_ID = a.Atr_AtkId
            WHERE a.Atr_ObiTyp = ${1:32}  -- 32 kontrahent, 16 towar, 2033 FS, 960 zamówienie
              AND a.Atr_ObiNumer = ${2:0}
              AND a.Atr_ObiLp = 0
            ORDER BY k.AtK_Nazwa;$CURSOR$
            """),
        B("sesje", "XL: aktywne sesje (CDN.Sesje) z połączeniem SQL", """
            SELECT s.SES_SesjaID, s.SES_OpeIdent, s.SES_Modul, s.SES_Komputer, s.SES_NrWersji,
                DATEADD(SECOND, s.SES_Start, '19900101') AS Start,
                s.SES_ClarionSPID, s.SES_ADOSPID,
                x.login_name, x.host_name, x.program_name, x.last_request_end_time
            FROM CDN.Sesje AS s
            LEFT JOIN sys.dm_exec_sessions AS x ON x.session_id = s.SES_ADOSPID
            WHERE s.SES_Aktywna = 0  -- 0 = aktywna, 1 = zakończona, 2 = zakończona błędnie
            ORDER BY s.SES_Start DESC;$CURSOR$
            """)
    ];
}
