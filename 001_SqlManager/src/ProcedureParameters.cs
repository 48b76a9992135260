/*
 * Turns the text of a procedure or function definition into parameter descriptions. ParseHeader
 * runs the private tokenizer over a CREATE/ALTER PROCEDURE or FUNCTION header and returns, for
 * each parameter, its name, type text, default text and OUTPUT/READONLY flags; DefaultConstant
 * then decides whether such a default is a plain constant. ParseXl scans the same text separately,
 * by string search and regexes, for @PAR…PAR@ blocks (through ParsePar), an exec line with
 * placeholders (through ExecPlaceholders), /@ option lines and documentation sections (through
 * Section). KindOf and TypeText classify and format the types of ProcParam, and CleanLabel feeds
 * XlPar.Label. The methods shown work only on their arguments and build each result fresh.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace SqlManager;

/// <summary>
/// Wykonywanie procedur i funkcji ‑ przetwarzanie definicji obiektu:
/// parsowanie parametrów (nazwa, typ, wartość domyślna, OUTPUT, READONLY),
/// konwersja wartości wpisanych w formularzu na literały
/// T‑SQL (z walidacją zakresu i precyzji) oraz zbudowanie skryptu EXEC.
/// Funkcje są czyste (bez dostępu do sieci / UI) ‑ łatwe do testowania.
/// </summary>
public static partial class ProcedureParameters
{
    /// <summary>Kategoria parametru ‑ decyduje o polu edycji i konwersji wartości.</summary>
    public static SqlParamKind KindOf(string systemType)
    {
        // The match is case-insensitive because the name is lowercased first, so "NVARCHAR" gives
        // String; any name not listed, including user type names, falls to Other.
        return systemType.ToLowerInvariant() switch
        {
            "bit" => SqlParamKind.Bit,
            "int" or "tinyint" or "smallint" or "bigint" => SqlParamKind.Integer,
            "decimal" or "numeric" or "money" or "smallmoney" => SqlParamKind.Decimal,
            "float" or "real" => SqlParamKind.Float,
            "date" => SqlParamKind.Date,
            "datetime" or "datetime2" or "smalldatetime" => SqlParamKind.DateTime,
            "datetimeoffset" => SqlParamKind.DateTimeOffset,
            "time" => SqlParamKind.Time,
            "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" or "sysname" => SqlParamKind.String,
            "uniqueidentifier" => SqlParamKind.Guid,
            "binary" or "varbinary" or "image" or "rowversion" or "timestamp" => SqlParamKind.Binary,
            "xml" => SqlParamKind.Xml,
            "table" => SqlParamKind.Table,
            _ => SqlParamKind.Other
        };
    }

    /// <summary>
    /// Builds the SQL type as it would be declared. Length, precision and scale are printed only
    /// where the type takes them and the value differs from the plain form.
    /// </summary>
    public static string TypeText(ProcParam p)
    {
        // User and table types are printed as bracketed names, with the schema only when one is
        // known, for example [dbo].[MyList].
        if (p.IsTableType || p.IsUserType)
            return string.IsNullOrEmpty(p.TypeSchema) ? $"[{p.TypeName}]" : $"[{p.TypeSchema}].[{p.TypeName}]";
        // MaxLength is in bytes and -1 means MAX, so nvarchar with MaxLength 100 prints as
        // nvarchar(50), and varchar with -1 prints as varchar(max).
        var t = p.SystemTypeName.ToLowerInvariant();
        // For time, datetime2 and datetimeoffset a scale of 0 to 6 is printed, while 7 or any
        // other value gives the bare name; float prints its precision only for 1 to 52.
        return t switch
        {
            "varchar" or "char" or "varbinary" or "binary" => p.MaxLength < 0 ? $"{t}(max)" : $"{t}({p.MaxLength})",
            "nvarchar" or "nchar" => p.MaxLength < 0 ? $"{t}(max)" : $"{t}({p.MaxLength / 2})",
            "decimal" or "numeric" => $"{t}({p.Precision},{p.Scale})",
            "time" or "datetime2" or "datetimeoffset" => p.Scale is >= 0 and < 7 ? $"{t}({p.Scale})" : t,
            "float" => p.Precision is > 0 and < 53 ? $"float({p.Precision})" : "float",
            _ => t
        };
    }

    private enum TokKind { Word, Str, Ident, Punct }

    /// <summary>
    /// Start and End are character offsets into the tokenized string, End exclusive, so callers can
    /// copy the original text between tokens with its spacing and case intact.
    /// </summary>
    private readonly record struct Tok(TokKind Kind, string Text, int Start, int End)
    {
        public string Upper => Text.ToUpperInvariant();
        /// <summary>
        /// Only Word tokens can match a keyword, so a quoted identifier such as [AS] or a string
        /// literal never counts as one.
        /// </summary>
        public bool Is(string s) => Kind == TokKind.Word && string.Equals(Text, s, System.StringComparison.OrdinalIgnoreCase);
        public bool IsP(char c) => Kind == TokKind.Punct && Text.Length == 1 && Text[0] == c;
    }

    /// <summary>
    /// Prosty tokenizer SQL ‑ wystarczy do wyizolowania listy parametrów w definicji
    /// procedury/funkcji (nie jest pełnym parserem języka).
    /// </summary>
    private static IEnumerable<Tok> Tokenize(string s, int limit = int.MaxValue)
    {
        // Limit caps how many tokens are yielded; skipped whitespace and comments do not count
        // toward it.
        int i = 0, n = s.Length, count = 0;
        while (i < n && count < limit)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // komentarze
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 1; i += 2;
                while (i < n && depth > 0)
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                }
                continue;
            }
            int start = i;
            // literał znakowy ('...' lub N'...')
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
            {
                // Skips the opening quote, plus the N prefix in N'…'; the token text keeps both.
                i += c == '\'' ? 1 : 2;
                while (i < n)
                {
                    // A doubled quote is an escaped quote and stays inside the literal, so 'it''s'
                    // is one token; an unclosed literal runs to the end of the text.
                    if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { i += 2; continue; } i++; break; }
                    i++;
                }
                count++;
                yield return new Tok(TokKind.Str, s.Substring(start, i - start), start, i);
                continue;
            }
            // identyfikator ujęty w [ ]
            if (c == '[')
            {
                i++;
                while (i < n)
                {
                    // A doubled closing bracket is escaped the same way, so [a]]b] is one
                    // identifier.
                    if (s[i] == ']') { if (i + 1 < n && s[i + 1] == ']') { i += 2; continue; } i++; break; }
                    i++;
                }
                count++;
                yield return new Tok(TokKind.Ident, s.Substring(start, i - start), start, i);
                continue;
            }
            // Double-quoted identifiers have no escape handling: the token ends at the next double
            // quote, or at the end of the text.
            if (c == '"')
            {
                i++;
                while (i < n && s[i] != '"') i++;
                if (i < n) i++;
                count++;
                yield return new Tok(TokKind.Ident, s.Substring(start, i - start), start, i);
                continue;
            }
            // słowo
            if (char.IsLetterOrDigit(c) || c == '#' || c == '@' || c == '_' || c == '$')
            {
                i++;
                // Words include @, #, _ and $, so @param and #temp are single tokens. When the
                // word starts with a digit, a '.' followed by a digit and a sign after E or e are
                // also kept, so 1.5e-3 stays one token, while dbo.proc gives Word, Punct '.',
                // Word.
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '#' || s[i] == '@' || s[i] == '_' || s[i] == '$'
                    || (s[i] == '.' && char.IsDigit(c) && i + 1 < n && char.IsDigit(s[i + 1]))
                    || ((s[i] == '+' || s[i] == '-') && char.IsDigit(c) && (s[i - 1] == 'E' || s[i - 1] == 'e')))) i++;
                count++;
                yield return new Tok(TokKind.Word, s.Substring(start, i - start), start, i);
                continue;
            }
            // Every other character becomes a one-character punctuation token, for example '(',
            // ',', '=' or ';'.
            i++; count++;
            yield return new Tok(TokKind.Punct, c.ToString(), start, i);
        }
    }

    /// <summary>
    /// Parsuje nagłówek definicji CREATE PROCEDURE/FUNCTION wyłącznie tokenizerem
    /// (bez analizy właściwej treści procedury):
    /// nazwa z opcjonalnym numerem po ';', parametry TYLKO z listy parametrów (koniec
    /// listy: RETURNS dla funkcji, AS / WITH / FOR dla procedury, na zerowym poziomie
    /// nawiasów) oraz wartości domyślne (ucięte przed OUT/OUTPUT, READONLY).
    /// </summary>
    public static List<HeaderParam> ParseHeader(string definition)
    {
        var list = new List<HeaderParam>();
        if (string.IsNullOrWhiteSpace(definition)) return list;
        // The header is expected near the start, so tokenizing stops after 20000 tokens; comments
        // are already dropped, so a commented-out CREATE is not found.
        var toks = Tokenize(definition, 20000).ToList();

        // ‑‑ CREATE [OR ALTER] PROC[EDURE]|FUNCTION [schema.]nazwa[;numer]
        int p = 0;
        while (p < toks.Count && !toks[p].Is("CREATE") && !toks[p].Is("ALTER")) p++;
        // Text with no CREATE or ALTER word yields an empty list.
        if (p >= toks.Count) return list;
        p++;
        // Both CREATE and ALTER are accepted, with an optional OR ALTER after CREATE.
        if (p + 1 < toks.Count && toks[p].Is("OR") && toks[p + 1].Is("ALTER")) p += 2;
        if (p >= toks.Count) return list;
        bool isFunc = toks[p].Is("FUNCTION");
        // Any other object kind, such as CREATE TABLE or CREATE VIEW, yields an empty list.
        if (!isFunc && !toks[p].Is("PROC") && !toks[p].Is("PROCEDURE")) return list;
        p++;
        // A word starting with '@' is a parameter and not part of the name, so "CREATE PROC p @a
        // int" stops the name at p.
        static bool NamePart(Tok t) => t.Kind == TokKind.Ident || (t.Kind == TokKind.Word && !t.Text.StartsWith('@'));
        // Consumes the name and then each ".part", so schema.name or a longer dotted name is
        // skipped whole.
        if (p < toks.Count && NamePart(toks[p])) p++;
        while (p + 1 < toks.Count && toks[p].IsP('.') && NamePart(toks[p + 1])) p += 2;
        // Skips a procedure number written as ";1" after the name.
        if (p + 1 < toks.Count && toks[p].IsP(';') && toks[p + 1].Kind == TokKind.Word && char.IsDigit(toks[p + 1].Text[0])) p += 2;

        // ‑‑ lista parametrów: do RETURNS (funkcja) / AS / WITH / FOR (procedura) na zerowym poziomie
        int tokStart = p;
        // Scans to the first keyword that ends the parameter list at parenthesis depth 0: RETURNS
        // for a function, or AS, WITH or FOR for a procedure.
        int listEnd = p, depth = 0;
        for (; listEnd < toks.Count; listEnd++)
        {
            var t = toks[listEnd];
            // An AS that comes right after an @word introduces that parameter's type, as in "@a AS
            // int", so it must not end the list.
            if (t.Is("AS") && listEnd > tokStart && toks[listEnd - 1].Kind == TokKind.Word && toks[listEnd - 1].Text.StartsWith('@')) continue;
            if (t.IsP('(')) depth++;
            else if (t.IsP(')')) depth--;
            else if (depth == 0 && t.Kind == TokKind.Word
                && (isFunc && t.Is("RETURNS") || (!isFunc && (t.Is("AS") || t.Is("WITH") || t.Is("FOR"))))) break;
        }
        // A header with nothing between the name and the ending keyword, such as "CREATE PROC p
        // AS", has no parameters.
        if (listEnd <= tokStart) return list;
        var listToks = toks.GetRange(tokStart, listEnd - tokStart);
        // The outer parentheses are removed only when the first '(' pairs with the last ')', so
        // "(@a int, @b int)" is unwrapped, while a list that only ends with a type such as
        // decimal(5,2) is left as it is.
        if (listToks.Count >= 2 && listToks[0].IsP('(') && listToks[^1].IsP(')')
            && MatchingParen(listToks, 0) == listToks.Count - 1)
            listToks = listToks.GetRange(1, listToks.Count - 2);
        // podział na pozycje po przecinkach na zerowym poziomie nawiasów
        var items = new List<List<Tok>>();
        // Splitting only at depth-0 commas keeps decimal(5,2) inside one item.
        var cur = new List<Tok>(); depth = 0;
        foreach (var t in listToks)
        {
            if (t.IsP('(')) depth++;
            else if (t.IsP(')')) depth--;
            if (depth == 0 && t.IsP(',')) { items.Add(cur); cur = new List<Tok>(); }
            else cur.Add(t);
        }
        // The last item has no trailing comma, so it is added after the loop.
        if (cur.Count > 0) items.Add(cur);

        foreach (var item in items)
        {
            // Items that do not start with an @word are skipped.
            if (item.Count == 0 || item[0].Kind != TokKind.Word || !item[0].Text.StartsWith('@'))
                continue;
            string name = item[0].Text;
            int q = 1;
            if (q < item.Count && item[q].Is("AS")) q++;
            int typeStart = q;
            depth = 0;
            // The type ends at depth 0 on '=' or on OUT, OUTPUT, READONLY, VARYING, NULL or NOT;
            // commas inside parentheses are already kept together.
            for (; q < item.Count; q++)
            {
                var t = item[q];
                if (t.IsP('(')) depth++;
                else if (t.IsP(')')) depth--;
                else if (depth == 0 && (t.IsP('=') || t.Is("OUT") || t.Is("OUTPUT") || t.Is("READONLY")
                    || t.Is("VARYING") || t.Is("NULL") || t.Is("NOT"))) break;
            }
            // The type is copied from the original definition by offsets, so "@a  DECIMAL ( 5 , 2
            // ) = 1" gives "DECIMAL ( 5 , 2 )"; an item with no type tokens gives "".
            string typeText = q > typeStart
                ? definition.Substring(item[typeStart].Start, item[q - 1].End - item[typeStart].Start) : "";
            bool hasDefault = false, output = false, readOnly = false;
            // Stays null when no '=' is found, and HasDefault then stays false.
            string defLit = null;
            for (; q < item.Count; q++)
            {
                var t = item[q];
                if (t.IsP('='))
                {
                    // The default runs from the token after '=' up to an OUT, OUTPUT or READONLY
                    // at its own depth 0, so "= 5 OUTPUT" gives "5".
                    int dStart = q + 1, depth2 = 0, dEnd = -1, r = dStart;
                    for (; r < item.Count; r++)
                    {
                        var u = item[r];
                        if (u.IsP('(')) depth2++;
                        else if (u.IsP(')')) depth2--;
                        else if (depth2 == 0 && (u.Is("OUT") || u.Is("OUTPUT") || u.Is("READONLY"))) break;
                        dEnd = r;
                    }
                    // When '=' is followed directly by OUTPUT or by nothing, dEnd stays -1 and no
                    // default is recorded.
                    if (dEnd >= dStart) { hasDefault = true; defLit = definition.Substring(item[dStart].Start, item[dEnd].End - item[dStart].Start); }
                    q = r - 1; // dalsze słowa (OUT...) obsłużone w kolejnych iteracjach
                }
                else if (t.Is("OUT") || t.Is("OUTPUT")) output = true;
                else if (t.Is("READONLY")) readOnly = true;
            }
            list.Add(new HeaderParam(name, typeText, hasDefault, defLit, output, readOnly));
        }
        return list;
    }

    /// <summary>
    /// Returns the index of the ')' that balances the '(' at index open, or -1 when none does;
    /// list[open] is expected to be '('.
    /// </summary>
    private static int MatchingParen(List<Tok> list, int open)
    {
        int depth = 0;
        for (int i = open; i < list.Count; i++)
        {
            if (list[i].IsP('(')) depth++;
            else if (list[i].IsP(')') && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Rozpoznaje w wartości domyślnej (tekście wyciętym z nagłówka procedury) proste
    /// stałe: liczby, łańcuchy ('...' / N'...'), wartości 0x… oraz NULL.
    /// Zwraca true i wartość (łańcuch bez apostrofów, null dla NULL), gdy jest to stała.
    /// Wyrażenia (funkcje, obliczenia, inne parametry) ‑ (false, null).
    /// </summary>
    public static (bool ok, string literalValue) DefaultConstant(string? defaultText)
    {
        // A null input means there is no default text, and it gives the same (false, null) as a
        // non-constant.
        if (defaultText is null) return (false, null);
        string s = defaultText.Trim();
        while (s.Length > 2 && s[0] == '(' && s[^1] == ')') s = s[1..^1].Trim();
        // NULL returns ok with a null value, which a caller can tell apart from (false, null),
        // meaning "not a constant".
        if (s.Equals("NULL", System.StringComparison.OrdinalIgnoreCase)) return (true, null);
        // For 'abc' or N'abc' only the body is returned, with doubled quotes collapsed: N'it''s'
        // gives it's.
        if (s.Length >= 2 && s[^1] == '\'' && (s[0] == '\'' || ((s[0] == 'N' || s[0] == 'n') && s.Length >= 3 && s[1] == '\'')))
        {
            int start = s[0] == '\'' ? 1 : 2;
            string body = s[start..^1];
            return (true, body.Replace("''", "'"));
        }
        // Accepts an optional sign, an integer or decimal and an exponent, with spaces allowed
        // after the sign; the spaces are removed, so "- 1.5" gives "-1.5".
        if (Regex.IsMatch(s, @"^[+-]?\s*(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$"))
            return (true, s.Replace(" ", ""));
        // Hex binary values are returned unchanged, including a bare "0x".
        if (Regex.IsMatch(s, @"^0x[0-9a-fA-F]*$"))
            return (true, s);
        // Anything else, such as getdate(), an arithmetic expression or another @parameter, is not
        // a constant.
        return (false, null);
    }

    // ‑‑ XL: bloki @PAR, opcje /@, dokumentacja i polecenie exec ‑‑

    /// <summary>
    /// Wyciąga z definicji procedury XL bloki parametrów @PAR ?@…PAR@, szablon polecenia
    /// exec/execute z placeholderami, opcje wykonania /@nazwa=wartość, dokumentację
    /// (sekcje Opis / Miejsce uruchomienia) oraz użycie tabel zaznaczeń.
    /// </summary>
    public static XlProcInfo ParseXl(string definition, string? procName = null)
    {
        // An empty or null definition gives an info object with no parameters, no template and no
        // documentation.
        var info = new XlProcInfo();
        if (string.IsNullOrEmpty(definition)) return info;
        string sql = definition;

        // ‑‑ bloki definicji: @PAR ?@typ|nazwa|etykieta:domyślna@?modyfikatory PAR@
        int pos = 0;
        while (true)
        {
            // Each hit moves pos past "@PAR", so the loop always ends even when a block fails to
            // parse.
            int at = sql.IndexOf("@PAR", pos, System.StringComparison.OrdinalIgnoreCase);
            if (at < 0) break;
            pos = at + 4;
            // pomiń wystąpienia wewnątrz dłuższych nazw
            if (at > 0 && (char.IsLetterOrDigit(sql[at - 1]) || sql[at - 1] == '_')) continue;
            int i = at + 4;
            while (i < sql.Length && (sql[i] == '\t' || sql[i] == ' ')) i++;
            if (i + 1 < sql.Length && sql[i] == '?' && sql[i + 1] == '@')
            {
                var par = ParsePar(sql, i + 2, out int end, at);
                if (par != null)
                {
                    info.Pars.Add(par);
                    // After a parsed block the search resumes past its closing PAR@, so text
                    // inside the block is not scanned again; after a failed one it resumes just
                    // after the @PAR hit.
                    pos = end;
                }
            }
        }

        // ‑‑ exec/execute z placeholderami {…} / ??
        string? best = null, fallback = null;
        // Brackets around the given procedure name are trimmed so it can be compared with the
        // bracket-free called name.
        string? projName = procName?.Trim('[', ']');
        foreach (var raw in sql.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            var m = Regex.Match(line, @"^exec(ute)?\s+(?<name>[^\s(]+)", RegexOptions.IgnoreCase);
            // Only exec or execute lines that hold a "??" placeholder or a {name} or {?name}
            // placeholder are considered.
            if (!m.Success || !(line.Contains("??") || Regex.IsMatch(line, @"\{\??\w+\}"))) continue;
            var called = m.Groups["name"].Value.Replace("[", "").Replace("]", "");
            // The first line that calls a name ending with procName wins, so "dbo.Report" matches
            // "Report"; with no procName the first qualifying line wins. Otherwise the first
            // qualifying line is kept as a fallback.
            if (projName == null || called.EndsWith(projName, System.StringComparison.OrdinalIgnoreCase))
            { best = line; break; }
            fallback ??= line;
        }
        best ??= fallback;
        if (best != null)
        {
            info.ExecTemplate = best;
            info.ExecPlaceholders.AddRange(ExecPlaceholders(best));
        }

        // ‑‑ opcje wykonania /@name=value
        foreach (Match m in Regex.Matches(sql, @"(?m)^\s*/@(\w+)\s*=\s*(\S+)"))
            info.Options.Add("/@" + m.Groups[1].Value + "=" + m.Groups[2].Value);

        // ‑‑ dokumentacja
        var lines = sql.Replace("\r\n", "\n").Split('\n');
        info.Description = Section(lines, "Opis");
        info.RunPlace = Section(lines, "Miejsce uruchomienia");
        // Both flags come from plain case-insensitive substring checks anywhere in the definition,
        // comments included.
        info.UsesRptSelection = sql.Contains("RptZaznaczenia2", System.StringComparison.OrdinalIgnoreCase);
        info.UsesWkrSelection = sql.Contains("WkrZaznaczenia2", System.StringComparison.OrdinalIgnoreCase);
        return info;
    }

    /// <summary>
    /// i points just after "?@". endPos is set past the closing PAR@ once one is found, even if the
    /// block is then rejected; the caller uses endPos only when the result is not null.
    /// </summary>
    private static XlPar ParsePar(string s, int i, out int endPos, int blockStart)
    {
        endPos = i;
        int paa = s.IndexOf("PAR@", i, System.StringComparison.OrdinalIgnoreCase);
        if (paa < 0) return null;
        endPos = paa + 4;
        string head = s[i..paa];
        int p = 0;
        // The block head splits at the first two top-level bars. For
        // "N10.2|Kwota|&Kwota:0@?@RL(0)@RH(100) " this gives type "N10.2", name "Kwota", label
        // "&Kwota", default "0" and modifiers "@RL(0)@RH(100)". A missing bar or an empty name
        // rejects the block.
        string typeSpec = ReadUntilBar(head, ref p);
        if (typeSpec == null) return null;
        string name = ReadUntilBar(head, ref p)?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        string tail = head[p..];
        int marker = tail.IndexOf("@?", System.StringComparison.Ordinal);
        string mainSeg = marker >= 0 ? tail[..marker] : tail;   // etykieta:domyślna@?modyfikatory
        string mods = marker >= 0 ? tail[(marker + 2)..].Trim() : "";
        // The first colon divides label from default, so a label cannot hold a colon but a default
        // can.
        int colon = mainSeg.IndexOf(':');
        string rawLabel = (colon >= 0 ? mainSeg[..colon] : mainSeg).Trim();
        string defSpec = colon >= 0 ? mainSeg[(colon + 1)..].Trim() : "";
        typeSpec = typeSpec.Trim();

        var type = XlParType.Unknown;
        int size = 0, dec = 0;
        var options = new List<XlParOption>();
        string lookupSql = null, lookupFunction = null;
        // The spec is split into letters, an optional size and optional decimals: "N10.2" gives
        // code N, size 10 and 2 decimals. A number too large for int leaves 0.
        var tm = Regex.Match(typeSpec, @"^(?<code>[A-Za-z]+)(?<size>\d+)?(\.(?<dec>\d+))?");
        string code = tm.Groups["code"].Value.ToUpperInvariant();
        if (tm.Groups["size"].Success) int.TryParse(tm.Groups["size"].Value, out size);
        if (tm.Groups["dec"].Success) int.TryParse(tm.Groups["dec"].Value, out dec);
        // Arguments are the text from the first '(' up to a final ')', for example "Tak:1|Nie:0"
        // in "O(Tak:1|Nie:0)"; without a final ')' there are none.
        int pp = typeSpec.IndexOf('(');
        string type_args = pp >= 0 && typeSpec.EndsWith(')') ? typeSpec[(pp + 1)..^1] : null;
        // Codes not listed leave the type as Unknown.
        switch (code)
        {
            case "D": type = XlParType.Date; break;
            case "N": type = XlParType.Number; break;
            case "S": type = XlParType.Text; break;
            case "M": type = XlParType.Memo; break;
            case "X": type = XlParType.Check; break;
            case "HS":       // parametr ukryty
            case "HN":
            case "H": type = XlParType.Hidden; break;
            case "O":        // opcje nazwa:wartość|...
                type = XlParType.Options;
                if (type_args != null)
                    foreach (var opt in SplitTopLevel(type_args, '|'))
                    {
                        // The last colon divides shown text from value, so "A:B:1" shows "A:B"
                        // with value "1"; an option with no colon uses the same text for both, and
                        // fully empty options are dropped.
                        int c = opt.LastIndexOf(':');
                        string disp = c >= 0 ? opt[..c].Trim() : opt.Trim();
                        string val = c >= 0 ? opt[(c + 1)..].Trim() : opt.Trim();
                        if (disp.Length > 0 || val.Length > 0) options.Add(new XlParOption(disp, val));
                    }
                break;
            case "L": case "LN": case "LS":
                // lookup: zapytanie SQL, opcjonalnie z funkcją jako ostatnim członem
                type = XlParType.Lookup;
                if (type_args != null)
                {
                    // For "L(select … | fn(x))" the last piece, fn(x), looks like a call, so it
                    // becomes LookupFunction and the earlier pieces are joined back with '|' as
                    // the query; otherwise all the arguments form the query.
                    var parts = SplitTopLevel(type_args, '|');
                    // „SQL | funkcja(...)": ostatni człon w postaci fn(...) to funkcja
                    if (parts.Count > 1 && Regex.IsMatch(parts[^1].Trim(), @"^[A-Za-z_]\w*\s*\(.*\)$", RegexOptions.Singleline))
                    {
                        lookupFunction = parts[^1].Trim();
                        lookupSql = string.Join("|", parts.Take(parts.Count - 1)).Trim();
                    }
                    else lookupSql = type_args.Trim();
                }
                break;
        }

        decimal? lowerLimit = null, upperLimit = null;
        // Range limits come from @RL(n) and @RH(n) in the modifiers and are parsed with the
        // invariant culture, so '.' is the decimal point; a value that will not parse leaves the
        // limit null.
        var qm = Regex.Match(mods, @"@RL\(\s*([-+]?[\d.]+)\s*\)", RegexOptions.IgnoreCase);
        if (qm.Success && decimal.TryParse(qm.Groups[1].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var qv)) lowerLimit = qv;
        qm = Regex.Match(mods, @"@RH\(\s*([-+]?[\d.]+)\s*\)", RegexOptions.IgnoreCase);
        if (qm.Success && decimal.TryParse(qm.Groups[1].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var qu)) upperLimit = qu;
        return new XlPar
        {
            Raw = s[blockStart..endPos], TypeSpec = typeSpec, Type = type, Size = size, Decimals = dec,
            Name = name, RawLabel = rawLabel, DefaultSpec = defSpec, Options = options,
            LookupSql = lookupSql, LookupFunction = lookupFunction, Modifiers = mods,
            RangeLow = lowerLimit, RangeHigh = upperLimit
        };
    }

    /// <summary>Czyta segment do '|' poza nawiasami; null gdy nie ma separatora.</summary>
    private static string ReadUntilBar(string s, ref int p)
    {
        // An apostrophe toggles string mode, and parentheses raise the depth, so a '|' inside
        // quotes or parentheses does not end the segment. On a match p moves past the bar; with no
        // bar p ends at the end of the string.
        int depth = 0, start = p; bool inStr = false;
        while (p < s.Length)
        {
            char c = s[p];
            if (c == '\'') inStr = !inStr;
            if (!inStr)
            {
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == '|' && depth == 0) { var seg = s[start..p]; p++; return seg; }
            }
            p++;
        }
        return null;
    }

    /// <summary>
    /// Same quote and parenthesis rules as ReadUntilBar, but the whole string is split, and at
    /// least one piece is always returned: "a|b(c|d)" gives "a" and "b(c|d)", and "" gives one
    /// empty piece.
    /// </summary>
    private static List<string> SplitTopLevel(string s, char sep)
    {
        var list = new List<string>();
        int depth = 0, start = 0; bool inStr = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'') inStr = !inStr;
            if (!inStr)
            {
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == sep && depth == 0) { list.Add(s[start..i]); start = i + 1; }
            }
        }
        list.Add(s[start..]);
        return list;
    }

    /// <summary>Nazwy placeholderów kolejnych argumentów exec: ??_Qnazwa, ??nazwa, {?nazwa}, {nazwa}, |nazwa: ; null, gdy argument nie ma placeholdera.</summary>
    public static List<string> ExecPlaceholders(string execLine)
    {
        var result = new List<string>();
        // Everything after the called name is treated as the argument list; a line that does not
        // start with exec or execute gives an empty list.
        var m = Regex.Match(execLine, @"^exec(ute)?\s+[^\s(]+\s*(?<args>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success) return result;
        string args = m.Groups["args"].Value.Trim();
        if (args.Length == 0) return result;
        // podziel argumenty po przecinkach poza nawiasami klamrowymi i apostrofami
        foreach (var piece in SplitTopLevelBraces(args))
        {
            // The first placeholder in each argument is taken, and the alternatives are tried in
            // order at each position, so "??_QKlient" yields "Klient" and not "_QKlient". For
            // "exec dbo.p ??_QKlient, {?Data}, 5" the result is Klient, Data and null.
            var pm = Regex.Match(piece.Trim(),
                @"\?\?_Q(?<n>\w+)|\?\?(?<n>\w+)|\{\?(?<n>\w+)\}|\{(?<n>\w+)\}|\|(?<n>\w+):");
            // A null entry keeps the list aligned by position with the exec arguments.
            result.Add(pm.Success ? pm.Groups["n"].Value : null);
        }
        return result;
    }

    private static List<string> SplitTopLevelBraces(string s)
    {
        // Commas inside braces or inside quotes do not split. Quotes are tracked only outside
        // braces, because the loop moves on before the quote check while depth is above 0.
        var list = new List<string>();
        int depth = 0, start = 0; bool inStr = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '{') depth++;
            else if (c == '}') depth--;
            if (depth > 0) continue;
            if (c == '\'') inStr = !inStr;
            if (!inStr && c == ',') { list.Add(s[start..i]); start = i + 1; }
        }
        list.Add(s[start..]);
        return list;
    }

    private static string Section(string[] lines, string header)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            // A section starts at a line that reads exactly "header:", compared case-insensitively
            // with the surrounding whitespace trimmed.
            if (!lines[i].Trim().Equals(header + ":", System.StringComparison.OrdinalIgnoreCase)) continue;
            var sb = new StringBuilder();
            // At most 24 lines after the header are read.
            for (int j = i + 1; j < lines.Length && j < i + 25; j++)
            {
                var t = lines[j].Trim();
                if (t.StartsWith("*/") || Regex.IsMatch(t, @"^[A-ZĄĆĘŁŃÓŚŹŻ][\w ąćęłńóśźż]{2,40}:$")
                    || t.StartsWith("@PAR", System.StringComparison.OrdinalIgnoreCase) || t.StartsWith("exec", System.StringComparison.OrdinalIgnoreCase)
                    || (t.Length == 0 && sb.Length > 0 && j + 1 < lines.Length && lines[j + 1].Trim().Length == 0)) break;
                if (t.Length > 0) { if (sb.Length > 0) sb.Append('\n'); sb.Append(t); }
            }
            // Null when the header is found but no text follows it; the collected lines are joined
            // with '\n'.
            return sb.Length > 0 ? sb.ToString() : null;
        }
        return null;
    }

    /// <summary>Etykieta z definicji XL: pojedyncze '&' (skrót klawiszowy) usuwane, '&&' zamieniane na '&', '_' na spację.</summary>
    public static string CleanLabel(string raw)
        => raw.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&").Replace('_', ' ').Trim();
}
