/*
 * Checks whether a SQL text only reads data, judging the text alone without running it. Tokenize
 * splits the text into words, variables, bracketed or quoted names, strings, numbers and
 * punctuation, drops comments, and denies unclosed comments, strings or names. Check cuts the
 * tokens into batches at GO lines and runs CheckBatch on each, stopping at the first denial.
 * CheckBatch denies blocked words and certain word pairs anywhere, and passes procedure calls to
 * ProcedureCall, which accepts only names in AllowedProcedures. On success the result carries the
 * trimmed source text of each non-empty batch, sliced from the input by token offsets.
 */
using System.Collections.Frozen;

namespace SqlManager;

/// <summary>
/// Kontroluje, czy SQL wpisany w konsoli to tylko odczyt. Nie wykonuje niczego i nie potrzebuje połączenia –
/// analizuje wyłącznie tekst. Celem jest wychwycenie instrukcji zmieniających bazę, plik lub stan serwera:
/// INSERT/UPDATE/DELETE, CREATE/ALTER/DROP, procedury zapisujące, BULK INSERT, zewnętrzne źródła danych
/// (OPENROWSET, OPENQUERY…). Analiza idzie po tokenach z pominięciem komentarzy i literałów tekstowych.
/// W ramach jednej wiadomości (rozdzielonej GO) działać mogą zmienne (DECLARE/SET/IF/WHILE…), PRINT,
/// SELECT oraz polecenia wyliczone w AllowedProcedures. W każdym batchu pierwsze słowo musi być
/// instrukcją albo na liście; bez tego wykonanie mogłoby zmieniać dane lub strukturę bazy.
/// </summary>
public static class SqlReadOnly
{
    /// <summary>Procedury systemowe dozwolone w konsoli (nie zmieniają stanu).</summary>
    public static readonly IReadOnlySet<string> AllowedProcedures = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // informacje o obiektach bazy
        "sp_help", "sp_helptext", "sp_helpindex", "sp_helpconstraint", "sp_helptrigger", "sp_helpstats",
        "sp_helpdb", "sp_helpfile", "sp_helpfilegroup", "sp_helpuser", "sp_helprole", "sp_helprolemember",
        "sp_helpsrvrole", "sp_helpsort", "sp_helpserver",
        // schemat i metadane
        "sp_columns", "sp_tables", "sp_stored_procedures", "sp_sproc_columns", "sp_fkeys", "sp_pkeys",
        "sp_statistics", "sp_special_columns", "sp_datatype_info", "sp_server_info", "sp_databases", "sp_depends",
        // aktywność i miejsce
        "sp_who", "sp_who2", "sp_lock", "sp_spaceused",
        // opis wyników i parametrów
        "sp_describe_first_result_set", "sp_describe_undeclared_parameters",
    };

    /// <summary>Słowa zablokowane w dowolnym miejscu batcha, z opisem powodu.</summary>
    private static readonly FrozenDictionary<string, string> Blocked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // dane
        ["INSERT"] = "zmiana danych", ["UPDATE"] = "zmiana danych", ["DELETE"] = "zmiana danych", ["MERGE"] = "zmiana danych",
        ["TRUNCATE"] = "zmiana danych", ["WRITETEXT"] = "zmiana danych", ["UPDATETEXT"] = "zmiana danych",
        ["BULK"] = "import danych",
        // struktura bazy
        ["CREATE"] = "zmiana struktury bazy", ["ALTER"] = "zmiana struktury bazy", ["DROP"] = "zmiana struktury bazy",
        // uprawnienia / kontekst użytkownika
        ["GRANT"] = "uprawnienia", ["REVOKE"] = "uprawnienia", ["DENY"] = "uprawnienia",
        ["SETUSER"] = "zmiana kontekstu użytkownika", ["REVERT"] = "zmiana kontekstu użytkownika",
        // stan serwera
        ["BACKUP"] = "administracja serwera", ["RESTORE"] = "administracja serwera", ["DBCC"] = "administracja serwera",
        ["KILL"] = "administracja serwera", ["SHUTDOWN"] = "administracja serwera", ["RECONFIGURE"] = "administracja serwera",
        ["CHECKPOINT"] = "administracja serwera",
        // zewnętrzne źródła danych (MSSQL + PostgreSQL)
        ["OPENROWSET"] = "źródła zewnętrzne", ["OPENQUERY"] = "źródła zewnętrzne", ["OPENDATASOURCE"] = "źródła zewnętrzne",
        ["FN_TRACE_GETTABLE"] = "odczyt plików serwera", ["FN_XE_FILE_TARGET_READ_FILE"] = "odczyt plików serwera",
        ["FN_GET_AUDIT_FILE"] = "odczyt plików serwera", ["FN_DUMP_DBLOG"] = "odczyt plików serwera",
        ["DM_OS_FILE_EXISTS"] = "odczyt plików serwera",
        ["OPENXML"] = "źródła zewnętrzne", ["SP_OACREATE"] = "obiekty COM", ["SP_OAMETHOD"] = "obiekty COM",
        ["PG_READ_FILE"] = "odczyt plików serwera", ["PG_READ_BINARY_FILE"] = "odczyt plików serwera", ["PG_LS_DIR"] = "odczyt plików serwera",
        ["LO_IMPORT"] = "odczyt plików serwera", ["LO_EXPORT"] = "zapis plików serwera",
        ["DBLINK"] = "źródła zewnętrzne",
        // transakcje
        ["COMMIT"] = "sterowanie transakcją", ["ROLLBACK"] = "sterowanie transakcją", ["SAVE"] = "sterowanie transakcją",
        // blokujące / kolejki
        ["WAITFOR"] = "wstrzymanie połączenia", ["RECEIVE"] = "kolejki Service Broker",
        ["CONVERSATION"] = "kolejki Service Broker", ["DIALOG"] = "kolejki Service Broker",
        ["XLOCK"] = "blokujące wskazówki", ["TABLOCKX"] = "blokujące wskazówki", ["TABLOCK"] = "blokujące wskazówki",
        ["UPDLOCK"] = "blokujące wskazówki", ["HOLDLOCK"] = "blokujące wskazówki",
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>Funkcje blokowane także wtedy, gdy ich nazwę ujęto w [ ] lub cudzysłów.</summary>
    private static readonly FrozenSet<string> QuotedFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "OPENROWSET", "OPENQUERY", "OPENDATASOURCE", "OPENXML", "FN_TRACE_GETTABLE", "FN_XE_FILE_TARGET_READ_FILE",
        "FN_GET_AUDIT_FILE", "FN_DUMP_DBLOG", "DM_OS_FILE_EXISTS", "SP_OACREATE", "SP_OAMETHOD",
        "PG_READ_FILE", "PG_READ_BINARY_FILE", "PG_LS_DIR", "LO_IMPORT", "LO_EXPORT", "DBLINK",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Słowa, od których może zaczynać się batch; inne pierwsze słowo jest traktowane jako nazwa procedury.</summary>
    private static readonly FrozenSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "WITH", "DECLARE", "SET", "IF", "WHILE", "BEGIN", "PRINT", "EXEC", "EXECUTE",
        "USE", "RAISERROR", "THROW", "OPEN", "FETCH", "CLOSE", "DEALLOCATE", "RETURN",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Słowa kończące listę argumentów wywołania procedury.</summary>
    private static readonly FrozenSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "WITH", "DECLARE", "SET", "IF", "ELSE", "WHILE", "BEGIN", "END", "PRINT",
        "EXEC", "EXECUTE", "USE", "RAISERROR", "THROW", "OPEN", "FETCH", "CLOSE", "DEALLOCATE", "RETURN",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first denial found, or an allowed result with the batch texts. Tokenizing must
    /// finish before splitting, because the GO test relies on each token's line and LineStart flag.
    /// </summary>
    public static SqlReadOnlyResult Check(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return SqlReadOnlyResult.Deny("Puste polecenie.", null, 1);

        // A non-null value here is a denial for an unclosed comment, string or name; the partial
        // token list is then ignored.
        var tokenized = Tokenize(sql, out var tokens);
        if (tokenized is not null)
            return tokenized;

        // batche rozdzielone GO
        var batches = new List<(List<Token> Tokens, int Start, int End)>();
        var current = new List<Token>();
        // batchStart is a character offset into sql, not a token index.
        int batchStart = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // GO separates batches only when it is the first token on its line and is followed on
            // that line by nothing or by exactly one number. "GO 5" splits, "GO 5 x" does not, and
            // in "SELECT 1 GO" GO is not at line start, so it stays in the batch as a plain word.
            if (t.Type == T.Word && t.LineStart && t.Upper == "GO" 
                // ... także forma `GO 5` (liczba po GO w tej samej linii).
                && (i + 1 == tokens.Count || tokens[i + 1].Line != t.Line 
                    || (tokens[i + 1].Type == T.Number && (i + 2 == tokens.Count || tokens[i + 2].Line != t.Line))))
            {
                // The batch text ends where GO begins; an empty token list, as between two
                // consecutive GO lines, adds no batch.
                if (current.Count > 0) batches.Add((current, batchStart, t.Offset));
                current = [];
                while (i + 1 < tokens.Count && tokens[i + 1].Line == t.Line) i++;
                // After skipping a count such as the 5 in "GO 5", the next batch starts at the
                // next token's offset, or at the end of the text when GO was last.
                batchStart = i + 1 < tokens.Count ? tokens[i + 1].Offset : sql.Length;
            }
            else
            {
                current.Add(t);
            }
        }
        // The last batch runs to the end of the text.
        if (current.Count > 0) batches.Add((current, batchStart, sql.Length));
        // No batches means the text held only comments, whitespace or GO lines.
        if (batches.Count == 0)
            return SqlReadOnlyResult.Deny("Brak polecenia do wykonania (same komentarze).", null, 1);

        // Batches are checked in order, and one denied batch denies the whole text.
        foreach (var b in batches)
        {
            var r = CheckBatch(b.Tokens);
            if (r is not null) return r;
        }
        // Slices keep any comments inside them; Trim and the length filter drop slices that are
        // only whitespace.
        return new SqlReadOnlyResult(true, BatchTexts: [.. batches
            .Select(b => sql[b.Start..b.End].Trim())
            .Where(b => b.Length > 0)]);
    }


    /// <summary>
    /// The message quotes the token's text and line, and both are also passed on as separate fields
    /// of the result.
    /// </summary>
    private static SqlReadOnlyResult Deny(Token t, string what)
        => SqlReadOnlyResult.Deny($"Konsola działa tylko w trybie odczytu – zablokowano „{t.Text}” w linii {t.Line} ({what}).",
            t.Text, t.Line);

    /// <summary>
    /// Returns null when the batch passes, otherwise the first denial met while scanning left to
    /// right.
    /// </summary>
    private static SqlReadOnlyResult? CheckBatch(List<Token> tokens)
    {
        // Leading ";" and "(" are skipped, so ";WITH …" or "(SELECT …)" is judged by its first
        // real token.
        var first = tokens.FirstOrDefault(t => !(t.Type == T.Punct && t.Text is ";" or "("));
        // A default token has null Text, so a batch of only ";" and "(" passes.
        if (first.Text is null) return null;
        // Samą nazwą procedury na początku batcha można ją wywołać bez EXEC.
        if (first.Type == T.Word && !Starters.Contains(first.Text) && !Blocked.ContainsKey(first.Text))
        { var b = tokens.IndexOf(first); var proc = ProcedureCall(tokens, b); if (proc is not null) return proc; }
        // A batch may not open with a variable, bracketed name, string or number. A bare procedure
        // name that ProcedureCall accepted still goes through the scan below, so its arguments are
        // checked for blocked words too.
        if (first.Type is T.Variable or T.Ident or T.String or T.Number)
            return Deny(first, "nierozpoznana instrukcja");
        for (int i = 0; i < tokens.Count; i++)
        {
            var tk = tokens[i];
            // For a bracketed or quoted name the first and last characters are stripped, so
            // [OPENROWSET] or "dblink" is denied; other bracketed names such as [Update] pass,
            // since only plain words are looked up in Blocked.
            if (tk.Type == T.Ident && tk.Text.Length > 2 && QuotedFunctions.Contains(tk.Text[1..^1])
                && Blocked.TryGetValue(tk.Text[1..^1], out var quotedWhat))
                return Deny(tk, quotedWhat);
            // Variables such as @insert are Variable tokens and never match a blocked word.
            if (tk.Type != T.Word) continue;
            // Past the end, next is the default token: its Type is Word (the first enum member)
            // and its Upper is empty, so the pair checks below do not match.
            var next = i + 1 < tokens.Count ? tokens[i + 1] : default;
            var upper = tk.Upper;
            // Lookup is by the word alone, whatever its role in the statement, so a blocked word
            // used as a column name or alias also denies the batch.
            if (Blocked.TryGetValue(upper, out var what))
                return Deny(tk, what);

            switch (upper)
            {
                // INTO followed by a variable, as in FETCH … INTO @x, is allowed; INTO #tmp, INTO
                // a table name or INTO at the end of the batch is denied.
                case "INTO":
                    if (next.Type != T.Variable) return Deny(tk, "zapis wyniku do tabeli (SELECT … INTO)");
                    break;
                // An accepted call does not end the scan; the loop goes on through the call's
                // argument tokens.
                case "EXEC" or "EXECUTE":
                {
                    var execProc = ProcedureCall(tokens, i + 1, tk);
                    if (execProc is not null) return execProc;
                    break;
                }
                case "NEXT":
                    // NEXT VALUE FOR reads the next value of a sequence.
                    if (next.Upper == "VALUE") return Deny(tk, "pobranie wartości sekwencji zmienia jej stan");
                    break;
                case "DISABLE" or "ENABLE":
                    if (next.Upper == "TRIGGER") return Deny(tk, "zmiana struktury bazy");
                    break;
                case "SEND":
                    if (next.Upper == "ON") return Deny(tk, "kolejki Service Broker");
                    break;
                case "OPEN":
                    // OPEN kursora jest dozwolony; blokujemy otwieranie kluczy szyfrowania.
                    if (next.Upper is "MASTER" or "SYMMETRIC") return Deny(tk, "klucze szyfrowania");
                    break;
                case "BEGIN":
                    // A plain BEGIN block or BEGIN TRY passes; only transaction starts are denied.
                    if (next.Upper is "TRAN" or "TRANSACTION" or "DISTRIBUTED") return Deny(tk, "sterowanie transakcją");
                    break;
                // The denial points at the option token, not at SET.
                case "SET":
                    // Ustawienia zarezerwowane dla konsoli.
                    if (next.Upper is "LOCK_TIMEOUT" or "IMPLICIT_TRANSACTIONS" or "REMOTE_PROC_TRANSACTIONS")
                        return Deny(next, "ustawienie zarezerwowane dla konsoli");
                    break;
            }
        }
        // No blocked word or pair was found in the batch.
        return null;
    }

    private static SqlReadOnlyResult? ProcedureCall(List<Token> tokens, int at, Token? exec = null)
    {
        // Without an EXEC token, the name token itself is reported.
        var execToken = exec ?? (at < tokens.Count ? tokens[at] : default);
        // EXEC as the last token of a batch has no procedure to check.
        if (at >= tokens.Count)
            return Deny(execToken, "dynamiczny SQL / nieznana procedura");
        // For "EXEC @r = sp_who" the variable and "=" are skipped; at + 2 < Count ensures
        // tokens[at] still exists after the skip.
        var r = tokens[at];
        // EXEC @wynik = procedura.
        if (r.Type == T.Variable && at + 2 < tokens.Count && tokens[at + 1].Text == "=")
            at += 2;
        r = tokens[at];
        // EXECUTE AS changes the user context rather than calling a procedure.
        if (r.Type == T.Word && r.Upper == "AS")
            return Deny(r, "zmiana kontekstu użytkownika (EXECUTE AS)");
        // A variable, string or parenthesis after EXEC, as in EXEC @sql or EXEC('…'), is treated
        // as dynamic SQL and denied.
        if (r.Type is not (T.Word or T.Ident))
            return Deny(execToken, "dynamiczny SQL – EXEC tylko dla procedur systemowych z listy");

        // The dotted name is collected part by part; Name strips brackets or quotes and undoes
        // doubled closing characters.
        var parts = new List<string> { Name(r) };
        int i = at + 1;
        while (i < tokens.Count && tokens[i].Text == ".")
        {
            if (i + 1 < tokens.Count && tokens[i + 1].Type is T.Word or T.Ident)
            {
                parts.Add(Name(tokens[i + 1]));
                i += 2;
            }
            else
            {
                // An empty part records a skipped qualifier: "master..sp_who" yields parts
                // "master", "" and "sp_who".
                parts.Add("");
                i++;
            }
        }
        // The last part is the procedure; up to two qualifiers are allowed, each empty, sys, dbo
        // or master. So master.sys.sp_who passes, while otherdb.dbo.sp_who or a four-part name is
        // denied.
        string proc = parts[^1];
        var schemaParts = parts.Take(parts.Count - 1).ToList();
        // The message lists the first eight allowed names in case-insensitive order.
        if (!AllowedProcedures.Contains(proc)
            || schemaParts.Count > 2
            || schemaParts.Any(p => p.Length > 0
                && !p.Equals("sys", StringComparison.OrdinalIgnoreCase)
                && !p.Equals("dbo", StringComparison.OrdinalIgnoreCase)
                && !p.Equals("master", StringComparison.OrdinalIgnoreCase)))
            return SqlReadOnlyResult.Deny(
                $"Konsola działa tylko w trybie odczytu – procedura „{string.Join(".", parts)}” (linia {r.Line}) nie jest na liście procedur tylko do odczytu " +
                $"({string.Join(", ", AllowedProcedures.Order(StringComparer.OrdinalIgnoreCase).Take(8))}…).",
                proc, r.Line);

        // sp_spaceused z @updateusage aktualizuje liczniki miejsca; dozwolona jest tylko nazwa obiektu.
        if (proc.Equals("sp_spaceused", StringComparison.OrdinalIgnoreCase))
        {
            // Arguments are scanned from after the name up to a statement word or ";".
            // "sp_spaceused 'dbo.t'" passes, but "sp_spaceused 'dbo.t', 'true'" is denied at the
            // comma, as is any named @updateusage or @oneresultset.
            for (int j = i; j < tokens.Count
                && !(tokens[j].Type == T.Word && StatementWords.Contains(tokens[j].Text))
                && tokens[j].Text != ";"; j++)
                if (tokens[j].Text == ","
                    || tokens[j].Upper is "@UPDATEUSAGE" or "@ONERESULTSET")
                    return Deny(tokens[j], "sp_spaceused tylko z nazwą obiektu (bez @updateusage)");
        }
        // The procedure is on the list and its arguments passed.
        return null;
    }

    /// <summary>
    /// A plain word is returned unchanged; "[a]]b]" becomes "a]b".
    /// </summary>
    private static string Name(Token t)
        => t.Type != T.Ident ? t.Text : t.Text[1..^1].Replace("]]", "]").Replace("\"\"", "\"");

    /// <summary>Dzieli tekst na tokeny; zwraca odmowę przy niezamkniętym komentarzu, tekście lub nazwie.</summary>
    private static SqlReadOnlyResult? Tokenize(string s, out List<Token> result)
    {
        // result is assigned first, so the out parameter is set even when a denial returns early.
        var tokens = new List<Token>();
        result = tokens;
        int i = 0, line = 1;
        // lineHasToken is false until the first token of a line; it drives LineStart, which the GO
        // test in Check needs.
        bool lineHasToken = false;

        // The token text runs from start to the current i, so Emit is called only after i has
        // moved past the token.
        void Emit(T type, int start, int startLine)
        {
            tokens.Add(new Token(type, s[start..i], startLine, start, !lineHasToken));
            lineHasToken = true;
        }

        while (i < s.Length)
        {
            char c = s[i];
            switch (c)
            {
                // nowy wiersz zwiększa numer linii i zeruje znacznik początku linii
                case '\n':
                    // Only '\n' counts a line; the '\r' of "\r\n" is skipped as whitespace.
                    line++; lineHasToken = false; i++; continue;
                case var _ when char.IsWhiteSpace(c):
                    i++; continue;
            }

            int startLine = line;
            // A "--" comment ends before the newline, leaving it to the switch so the line count
            // stays right.
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            { while (i < s.Length && s[i] != '\n') i++; continue; }

            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int depth = 0;
                while (i < s.Length)
                {
                    if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                    else { if (s[i] == '\n') line++; i++; }
                }
                if (depth != 0)
                    return SqlReadOnlyResult.Deny($"Niezamknięty komentarz /* … */ (od linii {startLine}).", "/*", startLine);
                continue;
            }

            int start = i;
            // A string starts at ' or at N'/n'; a doubled apostrophe is an escape, so 'it''s' is
            // one token.
            if (c is '\'' or 'N' or 'n' && (c == '\'' || (i + 1 < s.Length && s[i + 1] == '\'')))
            {
                i += c == '\'' ? 1 : 2;
                bool closed = false;
                while (i < s.Length)
                {
                    if (s[i] == '\'')
                    {
                        if (i + 1 < s.Length && s[i + 1] == '\'') { i += 2; continue; }
                        i++; closed = true; break;
                    }
                    // Newlines inside a string are counted so later tokens carry correct line
                    // numbers.
                    if (s[i] == '\n') line++;
                    i++;
                }
                if (!closed)
                    return SqlReadOnlyResult.Deny($"Niezamknięty tekst w apostrofach (od linii {startLine}).", "'", startLine);
                Emit(T.String, start, startLine);
                continue;
            }

            // A doubled closing character is an escape, as in [a]]b] or "a""b".
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                i++;
                bool closed = false;
                while (i < s.Length)
                {
                    if (s[i] == close)
                    {
                        if (i + 1 < s.Length && s[i + 1] == close) { i += 2; continue; }
                        i++; closed = true; break;
                    }
                    if (s[i] == '\n') line++;
                    i++;
                }
                if (!closed)
                    return SqlReadOnlyResult.Deny($"Niezamknięta nazwa {c}…{close} (od linii {startLine}).", c.ToString(), startLine);
                Emit(T.Ident, start, startLine);
                continue;
            }

            // Words include temp names such as #t; a token starting with @, including @@ROWCOUNT,
            // is a Variable, and $, # and @ may follow the first character.
            if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#' or '@')) i++;
                Emit(c == '@' ? T.Variable : T.Word, start, startLine);
                continue;
            }

            // A number absorbs letters and dots, so 1.5e3 or 0x1F is one token.
            if (char.IsDigit(c))
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                Emit(T.Number, start, startLine);
                continue;
            }

            // Every other character becomes a one-character Punct, so ".", "=", "," and ";" arrive
            // as separate tokens, as ProcedureCall expects.
            i++;
            Emit(T.Punct, start, startLine);
        }
        return null;
    }

    /// <summary>
    /// Word comes first, so a default Token has Type Word.
    /// </summary>
    private enum T
    {
        Word,
        Variable,
        Ident,
        String,
        Number,
        Punct,
    }

    /// <summary>
    /// Offset is the token's character index in the checked text; LineStart is true for the first
    /// token on its line.
    /// </summary>
    private readonly record struct Token(T Type, string Text, int Line, int Offset, bool LineStart)
    {
        /// <summary>
        /// Yields "" for a default token, so comparisons against a missing next token are false.
        /// </summary>
        public string Upper => this.Text?.ToUpperInvariant() ?? "";
    }
}
