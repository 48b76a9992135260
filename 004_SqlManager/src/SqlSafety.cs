/*
 * Splits a T-SQL script into batches at GO lines, tokenizes each batch and records its effects in
 * one SqlAnalysis: DDL, module definitions, transaction control, data changes, statements with no
 * filter, and backup plans. Analyze drives AnalyzeBatch, which hands each UPDATE or DELETE to
 * AnalyzeDml. AnalyzeDml builds a SELECT TOP (BackupRowLimit + 1) that re-reads the rows the
 * statement would touch, or gives a reason why no such query can be built. Tokenize, ReadName,
 * ResolveAlias, SkipParens and LineOf serve all of these. IsSingleSelect and Flatten are separate
 * public helpers built on the same lexing rules, and all shared state is static read-only lookup
 * sets.
 */
namespace SqlManager;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;


public static class SqlSafety
{
    /// <summary>
    /// Backup queries ask for one row more than this limit, so TOP (100001) is emitted. Getting
    /// that extra row shows the affected set is larger than the limit.
    /// </summary>
    public const int BackupRowLimit = 100000;

    /// <summary>
    /// Matches a line holding only GO, in any case and with optional spaces and a trailing --
    /// comment. Multiline makes ^ and $ work per line.
    /// </summary>
    private static readonly Regex GoLine = new(@"^\s*GO\s*(?:--.*)?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// When a batch begins with CREATE or ALTER of one of these kinds, the batch is a module
    /// definition and its body is not analysed for DML.
    /// </summary>
    private static readonly HashSet<string> ModuleKinds = new(StringComparer.OrdinalIgnoreCase)
        { "PROC", "PROCEDURE", "FUNCTION", "TRIGGER", "VIEW" };

    // Słowa kończące wyliczanie instrukcji DML i szukanie aliasu.
    private static readonly HashSet<string> Terminators = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE", "EXEC", "EXECUTE", "IF", "ELSE",
          "WHILE", "BEGIN", "END", "DECLARE", "PRINT", "RAISERROR", "THROW", "RETURN", "COMMIT", "ROLLBACK",
          "SAVE", "CREATE", "ALTER", "DROP", "USE", "OPEN", "FETCH", "CLOSE", "DEALLOCATE", "WAITFOR", "GOTO",
          "BREAK", "CONTINUE", "GRANT", "DENY", "REVOKE", "DBCC", "BACKUP", "RESTORE" };

    // Słowa, po których DML NIE jest samodzielną instrukcją:
    // ON / FOR / AFTER / OF (wyzwalacz, kursor), THEN, przecinek, GRANT/DENY/REVOKE, BULK.
    private static readonly HashSet<string> NotStatementAfter = new(StringComparer.OrdinalIgnoreCase)
        { "ON", "FOR", "AFTER", "OF", "THEN", ",", "GRANT", "DENY", "REVOKE", "BULK" };

    // Tokeny, które zwykle zaczynają instrukcję.
    private static readonly HashSet<string> StatementStarters = new(StringComparer.OrdinalIgnoreCase)
        { "INSERT", "UPDATE", "DELETE", "MERGE", "EXEC", "EXECUTE", "DECLARE", "SET", "IF", "WHILE",
          "BEGIN", "CREATE", "ALTER", "DROP", "TRUNCATE", "PRINT", "USE", "RAISERROR", "THROW",
          "RETURN", "GOTO", "COMMIT", "ROLLBACK", "SAVE", "OPEN", "FETCH", "CLOSE", "DEALLOCATE",
          "WAITFOR", "DBCC", "BACKUP", "RESTORE", "GRANT", "DENY", "REVOKE" };

    #region Analiza

    /// <summary>
    /// firstLine is the line number of the first character of sql, and every reported line is
    /// counted from it. All batches write into the same result. Token offsets stay relative to the
    /// whole string, so slices of sql work in every batch.
    /// </summary>
    public static SqlAnalysis Analyze(string sql, int firstLine = 1)
    {
        var a = new SqlAnalysis();
        // Start offset of the current batch; after each GO match it moves past the matched line.
        var last = 0;
        foreach (Match m in GoLine.Matches(sql))
        {
            AnalyzeBatch(sql, last, m.Index, firstLine, a);
            last = m.Index + m.Length;
        }
        // Text after the last GO, or the whole script when there is none, forms the final batch.
        // An empty tail yields no tokens and returns at once.
        AnalyzeBatch(sql, last, sql.Length, firstLine, a);
        return a;
    }

    /// <summary>
    /// Runs three passes over the tokens: a control-flow check that sets inline, a DDL scan, and a
    /// statement scan that records effects and starts AnalyzeDml.
    /// </summary>
    private static void AnalyzeBatch(string sql, int from, int to, int firstLine, SqlAnalysis result)
    {
        var tokens = Tokenize(sql, from, to);
        if (tokens.Count == 0)
        {
            return;
        }

        // Czy batch jest liniowy – bez IF / WHILE / BEGIN…END / TRY…CATCH itp. (CASE…END się nie liczy).
        var inline = true;
        // Counts open CASE expressions so that their END and ELSE are not taken for block or IF
        // syntax.
        var caseDepth = 0;
        for (var i = 0; i < tokens.Count && inline; i++)
        {
            var t = tokens[i];
            if (t.Type is not T.Word)
            {
                continue;
            }

            // Past the last token, next is the default Token, whose Upper and Text are null. A
            // trailing BEGIN or WITH therefore still marks the batch as not inline.
            var next = i + 1 < tokens.Count ? tokens[i + 1] : default;
            if (t.Upper == "CASE")
            {
                caseDepth++;
                continue;
            }

            if (t.Upper == "END" && caseDepth > 0)
            {
                caseDepth--;
                continue;
            }

            if (t.Upper == "ELSE" && caseDepth > 0)
            {
                continue;
            }

            // The first control-flow word found makes the batch non-linear and stops the loop.
            // Variable-based backups depend on this flag.
            if (t.Upper is "IF" or "ELSE" or "GOTO" or "WHILE" or "CATCH" or "BREAK" or "END" or "TRY"
                or "RETURN" or "CONTINUE")
            {
                inline = false;
            }
            else if (t.Upper == "BEGIN" && next.Upper is not ("TRAN" or "TRANSACTION" or "DISTRIBUTED"))
            {
                // BEGIN TRAN, BEGIN TRANSACTION and BEGIN DISTRIBUTED are transaction statements,
                // not blocks, so they leave the batch linear.
                inline = false;
            }
            else if (t.Upper == "WITH" && next.Text != "(" && next.Upper is not ("ROLLUP" or "CUBE" or "TIES"))
            {
                inline = false; // nie jest to „WITH (HOLDLOCK)/(TABLOCK)”
            }
        }

        foreach (var t in tokens)
        {
            // Any CREATE, ALTER or DROP word anywhere in the batch sets HasDdl, not only one at
            // the start. Bracketed identifiers do not count.
            if (t.Type == T.Word && t.Upper is "CREATE" or "ALTER" or "DROP")
            {
                result.HasDdl = true;
                break;
            }
        }

        // CREATE / ALTER / CREATE OR ALTER modułu – dalszej analizy batcha nie ma.
        var i0 = 0;
        // For example, "CREATE OR ALTER PROCEDURE p" moves i0 to 3, where PROCEDURE is a module
        // kind, so the batch is flagged and left. "CREATE TABLE" falls through to the statement
        // scan.
        if (tokens[0].Upper is "CREATE" or "ALTER")
        {
            i0 = 1;
            if (i0 + 1 < tokens.Count && tokens[i0].Upper == "OR" && tokens[i0 + 1].Upper == "ALTER")
            {
                i0 += 2;
            }
            if (i0 < tokens.Count && ModuleKinds.Contains(tokens[i0].Upper))
            {
                result.HasModuleDdl = true;
                return;
            }
        }

        for (var i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (t.Type is not T.Word)
            {
                continue;
            }

            var next = i + 1 < tokens.Count ? tokens[i + 1] : default;
            // prev is empty at the batch start. For punctuation Upper is the character itself, so
            // a preceding comma matches NotStatementAfter.
            var prev = i > 0 ? tokens[i - 1].Upper : "";
            switch (t.Upper)
            {
                // These labels share one body. BEGIN and SAVE count only when followed by TRAN or
                // TRANSACTION, or BEGIN by DISTRIBUTED.
                case "BEGIN" when next.Upper is "TRAN" or "TRANSACTION" or "DISTRIBUTED":
                case "COMMIT":
                case "ROLLBACK":
                case "SAVE" when next.Upper is "TRAN" or "TRANSACTION":
                    result.HasTransactionControl = true;
                    break;

                // DML words after these tokens belong to another construct and are ignored.
                // Examples are "AFTER INSERT, UPDATE" in a trigger, "FOR UPDATE OF" in a cursor,
                // and "THEN UPDATE" in MERGE.
                case "MERGE" or "INSERT" when NotStatementAfter.Contains(prev):
                case "UPDATE" or "DELETE" when NotStatementAfter.Contains(prev):
                    break;

                // INSERT and MERGE only set ModifiesData; no risk entry or backup plan is recorded
                // for them.
                case "MERGE" or "INSERT":
                    result.ModifiesData = true;
                    break;

                case "UPDATE" or "DELETE":
                    // UPDATE(column) in a trigger test and UPDATE STATISTICS do not change data.
                    if (t.Upper == "UPDATE" && (next.Text == "(" || next.Upper == "STATISTICS"))
                    {
                        break;
                    }
                    result.ModifiesData = true;
                    AnalyzeDml(sql, tokens, i, to, firstLine, inline, result);
                    break;

                // TRUNCATE TABLE has no filter, so any non-temporary target is always listed as
                // unfiltered. Its backup re-reads the whole table, up to the row limit plus one.
                case "TRUNCATE" when next.Upper == "TABLE":
                    result.ModifiesData = true;
                    var truncName = ReadName(tokens, i + 2, out var truncNameEnd);
                    if (IsTemp(truncName))
                    {
                        break;
                    }
                    var truncLine = LineOf(sql, t.Offset, firstLine);
                    result.Unfiltered.Add(new SqlRisk("TRUNCATE TABLE", truncName, truncLine));
                    // The statement text runs from TRUNCATE to the token after the name, or to the
                    // batch end. "TRUNCATE TABLE dbo.T" gives truncName "dbo.T".
                    var truncEnd = truncNameEnd < tokens.Count ? tokens[truncNameEnd].Offset : to;
                    result.Backups.Add(new BackupPlan("TRUNCATE", truncName, truncName, truncLine,
                        sql[t.Offset..truncEnd].Trim(), $"SELECT TOP ({BackupRowLimit + 1}) * FROM {truncName}",
                        null, t.Offset, inline, false));
                    break;
            }
        }
    }

    /// <summary>Analiza jednej instrukcji DML – UPDATE / DELETE.</summary>
    private static void AnalyzeDml(string sql, List<Token> tokens, int i, int batchEnd, int firstLine,
        bool inline, SqlAnalysis result)
    {
        // i points at the UPDATE or DELETE token. j walks past TOP, FROM and the target name.
        var kind = tokens[i].Upper;                     // UPDATE / DELETE
        var n = tokens.Count;
        var j = i + 1;

        var hasTop = false;
        if (j < n && tokens[j].Upper == "TOP")
        {
            hasTop = true;
            // SkipParens moves past "(n)" for TOP (n), or past a single token for the bare form
            // TOP n.
            j = SkipParens(tokens, j + 1);
        }
        if (kind == "DELETE" && j < n && tokens[j].Upper == "FROM")
        {
            j++;                                        // DELETE FROM t
        }

        // With no name token the target is "?". That is not treated as temporary, so analysis goes
        // on with it.
        var target = ReadName(tokens, j, out j);
        if (IsTemp(target))
        {
            return;
        }

        // Tokens inside parentheses are skipped, so WHERE or FROM inside subqueries does not
        // count. A ")" that drops depth below zero means the statement itself sat inside
        // parentheses, and the scan stops there.
        var depth = 0;
        var caseDepth = 0;
        var fromIdx = -1;                           // FROM na głównym poziomie
        var whereIdx = -1;
        var k = j;
        var expectSetList = false;   // po pierwszym SET w UPDATE kolejny SET kończy instrukcję
        var cursor = false;          // WHERE CURRENT OF kursor – nie da się odtworzyć SELECT-em

        // Czy instrukcja ma filtr (TOP, WHERE, JOIN, APPLY) – bez niego dotyczy całej tabeli.
        var qualifies = hasTop;
        // Positions of @variables, leaving out @@ system functions. Only those after the FROM or
        // WHERE clause matter later.
        var varRefs = new List<int>();
        while (k < n)
        {
            var t = tokens[k];
            if (t.Type is T.Word && t.Text.StartsWith('@') && !t.Text.StartsWith("@@"))
            {
                varRefs.Add(k);
            }

            if (t.Text == "(") { depth++; k++; continue; }
            if (t.Text == ")")
            {
                if (--depth < 0) { break; }
                k++;
                continue;
            }
            if (depth > 0) { k++; continue; }
            if (t.Text == ";") { break; }
            if (t.Type is not T.Word) { k++; continue; }

            // Words inside CASE…END are skipped, so a WHEN or END there cannot end the statement.
            if (t.Upper == "CASE") { caseDepth++; }
            else if (caseDepth > 0)
            {
                if (t.Upper == "END") { caseDepth--; }
            }
            else if (t.Upper == "WHERE")
            {
                qualifies = true;
                if (whereIdx < 0)
                {
                    whereIdx = k;
                }
                // A WHERE CURRENT OF filter targets a cursor row, which no standalone SELECT can
                // reproduce.
                if (k + 2 < n && tokens[k + 1].Upper == "CURRENT" && tokens[k + 2].Upper == "OF")
                {
                    cursor = true;
                }
            }
            else if (t.Upper is "JOIN" or "APPLY")
            {
                qualifies = true;
            }
            else if (t.Upper == "FROM" && fromIdx < 0 && whereIdx < 0)
            {
                // Only the first FROM before WHERE is kept. In "DELETE FROM t FROM t JOIN u …" the
                // first FROM was already consumed, so this records the second FROM.
                fromIdx = k;
            }
            else if (t.Upper == "SET" && kind == "UPDATE" && !expectSetList)
            {
                // The first SET of an UPDATE opens its assignment list. A later top-level SET, or
                // any SET inside a DELETE, starts a new statement such as SET NOCOUNT.
                expectSetList = true;
            }
            else if (t.Upper == "SET")
            {
                break;
            }
            else if (t.Upper == "WITH" && (k + 1 >= n || tokens[k + 1].Text != "("))
            {
                // WITH followed by "(" is a table hint; any other WITH starts a CTE for the next
                // statement.
                break;
            }
            else if (Terminators.Contains(t.Upper))
            {
                // Without a semicolon, the next statement keyword ends this statement.
                break;
            }

            k++;
        }

        var line = LineOf(sql, tokens[i].Offset, firstLine);
        if (!qualifies)
        {
            result.Unfiltered.Add(new SqlRisk(kind, target, line));
        }

        // end is the offset of the stop token, or the batch end when the scan ran out of tokens.
        // The stop token is not part of dml.
        var end = k < n ? tokens[k].Offset : batchEnd;
        var dml = sql[tokens[i].Offset..end].Trim();

        var clauseStart = fromIdx >= 0 ? fromIdx : whereIdx;
        // Variables in the SET list do not count. "UPDATE t SET a = @x WHERE id = 1" gives
        // refersToVariable false, because @x comes before whereIdx.
        var refersToVariable = clauseStart >= 0 && varRefs.Any(v => v > clauseStart);

        // In these cases no pre-built SELECT can name the affected rows, so the plan has a null
        // query and this reason. Variables only count this way when the batch is not inline.
        var inBatchReason = hasTop ? "TOP (n) – nie wiadomo, które wiersze zostaną zmienione"
                          : cursor ? "WHERE CURRENT OF (kursor)"
                          : refersToVariable && !inline ? "instrukcja używa zmiennych (@…) w skrypcie z IF / WHILE / BEGIN…END – kopia sprzed skryptu nie zna ich wartości"
                          : null;
        if (inBatchReason is not null)
        {
            result.Backups.Add(new BackupPlan(kind, target, null, line, dml, null, inBatchReason,
                tokens[i].Offset, inline, refersToVariable));
            return;
        }

        string select;
        string? sourceName;
        if (fromIdx >= 0)
        {
            // UPDATE t/DELETE t/‹źródło› JOIN: kopia = SELECT * na predykacie, kolumnami główna tabela.
            var pred = sql[tokens[fromIdx].Offset..end].TrimEnd().TrimEnd(';');
            // The predicate starts at FROM and target may be an alias. "UPDATE a SET x = 1 FROM
            // dbo.T a JOIN U ON …" gives "SELECT TOP (100001) a.* FROM dbo.T a JOIN U ON …".
            select = $"SELECT TOP ({BackupRowLimit + 1}) {target}.* {pred}";
            // A dotted target is already a table name. Otherwise the alias is looked up between
            // FROM and WHERE, or the statement end.
            sourceName = target.Contains('.') ? target : ResolveAlias(tokens, fromIdx + 1, whereIdx >= 0 ? whereIdx : k, target);
        }
        else
        {
            // "DELETE FROM dbo.T WHERE id = 5" gives "SELECT TOP (100001) * FROM dbo.T WHERE id =
            // 5". Without WHERE the query reads the whole table.
            var pred = whereIdx >= 0 ? sql[tokens[whereIdx].Offset..end].TrimEnd().TrimEnd(';') : "";
            select = $"SELECT TOP ({BackupRowLimit + 1}) * FROM {target} {pred}".TrimEnd();
            sourceName = target;
        }
        result.Backups.Add(new BackupPlan(kind, target, sourceName, line, dml, select,
            sourceName is null ? ("nie rozpoznano tabeli dla aliasu " + target) : null,
            tokens[i].Offset, inline, refersToVariable));
    }

    /// <summary>Prosty SELECT albo WITH … SELECT bez INTO (po usunięciu komentarzy i literałów).</summary>
    public static bool IsSingleSelect(string batch)
    {
        // Any exception while tokenizing or scanning counts as not a single SELECT.
        try
        {
            var tokens = Tokenize(batch, 0, batch.Length);
            if (tokens.Count == 0 || tokens[0].Upper is not ("SELECT" or "WITH"))
            {
                return false;
            }

            var depth = 0;
            var selects = 0;
            var prev = "";
            foreach (var t in tokens)
            {
                // Only top-level words are checked. Parenthesised subqueries and CTE bodies are
                // skipped.
                if (t.Text == "(") { depth++; prev = "("; continue; }
                if (t.Text == ")") { depth--; prev = ")"; continue; }
                if (depth != 0 || t.Type is not T.Word)
                {
                    prev = t.Upper;
                    continue;
                }

                // A statement keyword at top level means a second statement follows. The exception
                // is one after FOR, as in FOR UPDATE.
                if (StatementStarters.Contains(t.Upper) && prev != "FOR")
                {
                    return false;                   // po CTE/zapytaniu zaczyna się inna instrukcja
                }
                if (t.Upper == "INTO")
                {
                    return false;
                }
                // A SELECT after a set operator or ")" continues the same query. "SELECT 1 UNION
                // SELECT 2" counts once, while "SELECT 1 SELECT 2" counts twice and fails.
                if (t.Upper == "SELECT" && prev is not ("UNION" or "ALL" or "EXCEPT" or "INTERSECT" or ")"))
                {
                    if (++selects > 1)
                    {
                        return false;
                    }
                }
                prev = t.Upper;
            }
            // A CTE's main SELECT follows ")" and so is not counted, which is why zero also
            // passes.
            return selects <= 1;
        }
        catch
        {
            return false;
        }
    }

    #endregion

    #region Tokenizer i ustalanie nazw

    /// <summary>
    /// Upper is the upper-cased text for words and identifiers, "'" for string literals, "0" for
    /// numbers, and the character for punctuation. Offset indexes the full source string.
    /// </summary>
    private readonly record struct Token(T Type, string Upper, string Text, int Offset);
    private enum T { Word, Ident, Punct, Other }

    /// <summary>
    /// Finds the table behind alias in tokens [from, to). A name matches when its last part equals
    /// the alias and no "(" follows, or when it is followed by [AS] alias. Returns null when
    /// nothing matches. For "FROM dbo.T a JOIN …" with alias "a", ReadName gives "dbo.T" and the
    /// next token "a" matches.
    /// </summary>
    private static string ResolveAlias(List<Token> tokens, int from, int to, string alias)
    {
        // Brackets and double quotes are stripped so that [a] and a compare equal.
        string Bare(string s) => s.Trim('[', ']', '"');

        for (var i = from; i < to && i < tokens.Count; i++)
        {
            if (tokens[i].Type is not (T.Word or T.Ident))
            {
                continue;
            }

            if (Terminators.Contains(tokens[i].Upper))
            {
                continue;
            }
            if (tokens[i].Upper is "JOIN" or "LEFT" or "FULL" or "WITH" or "INNER" or "RIGHT" or "OUTER"
                or "CROSS" or "APPLY" or "ON" or "OR" or "AS" or "AND" or "NOLOCK")
            {
                continue;
            }
            // A word after "." is part of a dotted column such as a.id, not the start of a name.
            if (i > from && tokens[i - 1].Text == ".")
            {
                continue;
            }

            var name = ReadName(tokens, i, out var end);
            if (name == "?")
            {
                continue;
            }

            var parts = name.Split('.');
            if (Bare(parts[^1]).Equals(Bare(alias), StringComparison.OrdinalIgnoreCase)
                && (end >= tokens.Count || tokens[end].Text != "("))
            {
                return name;                                // tabela bez aliasu
            }

            // nazwa = alias
            var j = end;
            if (j < tokens.Count && tokens[j].Upper == "AS")
            {
                j++;
            }

            if (j < tokens.Count && tokens[j].Type is T.Word or T.Ident &&
                Bare(tokens[j].Text).Equals(Bare(alias), StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }

            // Jumps past all parts of the name just read; the loop's i++ lands on end.
            i = end - 1;
        }
        return null;
    }

    /// <summary>
    /// Returns the index after the matching ")". When j is not at "(" it skips one token, as in TOP
    /// 10. Unbalanced parentheses give tokens.Count.
    /// </summary>
    private static int SkipParens(List<Token> tokens, int j)
    {
        if (j >= tokens.Count || tokens[j].Text != "(")
        {
            return j + 1;
        }
        var depth = 0;
        for (; j < tokens.Count; j++)
        {
            if (tokens[j].Text == "(") { depth++; }
            else if (tokens[j].Text == ")" && --depth == 0) { return j + 1; }
        }
        return j;
    }

    /// <summary>[db].[schema].[tabela] – zwraca złożoną nazwę w postaci z tekstu i indeks za nią.</summary>
    private static string ReadName(List<Token> tokens, int j, out int end)
    {
        var parts = new List<string>();
        while (j < tokens.Count && tokens[j].Type is T.Word or T.Ident)
        {
            parts.Add(tokens[j].Text);
            j++;
            if (j >= tokens.Count || tokens[j].Text != ".")
            {
                break;
            }
            j++;
        }
        end = j;
        return parts.Count == 0 ? "?" : string.Join(".", parts);
    }

    /// <summary>
    /// Names starting with # are temp tables and @ marks table variables; changes to these are not
    /// analysed.
    /// </summary>
    private static bool IsTemp(string name) => name.StartsWith('#') || name.StartsWith('@') || name.StartsWith("[#");

    /// <summary>
    /// Counts newlines before offset, scanning from the string start on every call.
    /// </summary>
    private static int LineOf(string sql, int offset, int firstLine)
    {
        var line = firstLine;
        for (var i = 0; i < offset && i < sql.Length; i++)
        {
            if (sql[i] == '\n') { line++; }
        }
        return line;
    }

    /// <summary>
    /// Lexes only s[from..to). Comments are dropped, with block comments nested. Literals and
    /// bracketed or quoted identifiers handle doubled closing characters. An unterminated literal
    /// runs to `to`. N'x' becomes the word N followed by a literal.
    /// </summary>
    private static List<Token> Tokenize(string s, int from, int to)
    {
        var list = new List<Token>();
        var i = from;
        while (i < to)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }

            // A line comment runs to the newline, which is then skipped as whitespace.
            if (c == '-' && i + 1 < to && s[i + 1] == '-') { while (i < to && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < to && s[i + 1] == '*')
            {
                var depth = 0;
                while (i < to)
                {
                    if (s[i] == '/' && i + 1 < to && s[i + 1] == '*') { depth++; i += 2; continue; }
                    if (s[i] == '*' && i + 1 < to && s[i + 1] == '/')
                    {
                        i += 2;
                        if (--depth == 0) { break; }
                        continue;
                    }
                    i++;
                }
                continue;
            }

            if (c == '\'')
            {
                var start = i++;
                while (i < to)
                {
                    if (s[i] == '\'')
                    {
                        if (i + 1 < to && s[i + 1] == '\'') { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                list.Add(new Token(T.Other, "'", s[start..i], start));
                continue;
            }

            if (c == '"' || c == '[')
            {
                var close = c == '[' ? ']' : '"';
                var start = i++;
                while (i < to)
                {
                    if (s[i] == close)
                    {
                        if (i + 1 < to && s[i + 1] == close) { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                var text = s[start..i];
                list.Add(new Token(T.Ident, text.ToUpperInvariant(), text, start));
                continue;
            }

            if (char.IsLetter(c) || c == '#' || c == '@' || c == '_')
            {
                var start = i++;
                // Words may contain $, # and @ after the first character, so @var and #tmp are
                // single tokens.
                while (i < to && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#' or '@'))
                {
                    i++;
                }
                var text = s[start..i];
                list.Add(new Token(T.Word, text.ToUpperInvariant(), text, start));
                continue;
            }

            if (char.IsDigit(c))
            {
                var start = i;
                // Letters and dots stay with the number, so 1.5 and 1e5 are one token each.
                while (i < to && (char.IsLetterOrDigit(s[i]) || s[i] == '.'))
                {
                    i++;
                }
                list.Add(new Token(T.Other, "0", s[start..i], start));
                continue;
            }

            // Every other character is its own token, so "<=" becomes two tokens.
            list.Add(new Token(T.Punct, c.ToString(), c.ToString(), i));
            i++;
        }
        return list;
    }

    /// <summary>
    /// Produces one line: each comment becomes a single space, and tab, CR and LF outside literals
    /// become spaces. Literals and identifiers are copied as they are, even with newlines inside.
    /// "SELECT 1 -- x\nFROM t" becomes "SELECT 1  FROM t".
    /// </summary>
    public static string Flatten(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                // The loop stops on the newline, and the for loop's i++ then skips it.
                while (i < s.Length && s[i] != '\n')
                {
                    i++;
                }
                sb.Append(' ');
                continue;
            }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                var depth = 0;
                // Ends with i on the closing "/", which the for loop's i++ steps past.
                while (i < s.Length)
                {
                    if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { depth++; i++; }
                    else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '/')
                    {
                        i++;
                        if (--depth == 0) { break; }
                    }
                    i++;
                }
                sb.Append(' ');
                continue;
            }
            if (c == '\'' || c == '"' || c == '[')
            {
                var close = c == '[' ? ']' : c;
                sb.Append(c);
                i++;
                while (i < s.Length)
                {
                    sb.Append(s[i]);
                    if (s[i] == close)
                    {
                        // A doubled closing character is copied in full and the literal goes on.
                        if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(s[++i]); i++; continue; }
                        break;
                    }
                    i++;
                }
            }
            else
            {
                sb.Append(c is '\t' or '\n' or '\r' ? ' ' : c);
            }
        }
        return sb.ToString();
    }

    #endregion
}
