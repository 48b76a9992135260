/*
 * Reformats T-SQL text by splitting it into tokens and then running a layout engine over that
 * list, which writes every token again with new line breaks, indentation, spacing and optional
 * keyword upper-casing. The tokenizer records how many source newlines came before each token, and
 * the engine uses these counts to place comments and keep blank lines. Format runs the engine
 * twice over the same token list. The first pass fills a per-token array of statements whose
 * output took more than one line, and the second pass reads that array to put blank lines around
 * such statements. Inside the engine, a stack of blocks (BEGIN…END bodies and pending
 * IF/WHILE/ELSE bodies) and a stack of frames for the current statement (statement level,
 * subqueries, parentheses, lists, CASE) decide the indent for each queued line break. The result
 * is kept only if tokenizing it again gives the same tokens, allowing case changes in keywords;
 * otherwise the input comes back unchanged.
 */
namespace SqlManager;

using System;
using System.Collections.Generic;
using System.Text;

/*
  ═══════════════════════════════════════════════════════════════════════════════
  SqlFormatter — token‑stream formatter for Transact‑SQL (T‑SQL)
  ═══════════════════════════════════════════════════════════════════════════════

  STRUCTURE
  ─────────
      Format()              entry point; falls back to the original text on failure
      Tokenize()            char loop; emits tokens with newline counts
      Engine                formatter (nested class — shares the token graph);
                            Format() runs it twice, the first run records which
                            statements ended up on several lines
           .Run()           dispatch loop + end-of-input comment flush
           .Process()       statement vs token routing
      Engine.Emit()         write token + whitespace; interleave comments
        Break()               queue a line break, merging consecutive requests
        Write()               width-checked single space (MaxLineLength)
        FlushComments()       own-line comments at their block's indent
      SpaceBetween()        token-adjacency table (glue rules)
      Engine.Handle*()      per-construct handlers (SELECT/FROM/INSERT/…)
*/
public static class SqlFormatter
{
    /// <summary>
    /// Reason the latest Format call on this thread returned its input unchanged: either the token
    /// check failed or an exception was caught. It is reset to null at the start of every call, so
    /// it stays null after success or for blank input.
    /// </summary>
    [ThreadStatic]
    internal static string LastFailure;

    // frame kinds
    private const int FSTMT = 0;
    /// <summary>
    /// Subquery frame: opened by a parenthesis whose next significant token is SELECT; it is a
    /// query frame with its own clause state and an indent base one level deeper than the
    /// parenthesis.
    /// </summary>
    private const int FSUB = 1;
    /// <summary>
    /// Any other parenthesis; CondBreak is set on it when it holds top-level AND/OR inside a
    /// condition and does not fit on the line.
    /// </summary>
    private const int FPAREN = 2;
    /// <summary>
    /// Parenthesized list whose items go one per line: a list after TABLE, the parameter list of a
    /// procedure or function header, or the first parenthesis of CREATE TABLE.
    /// </summary>
    private const int FLIST = 3;
    /// <summary>
    /// CASE expression frame; its WHEN/ELSE/END get their own lines only when the CASE has more
    /// than one WHEN.
    /// </summary>
    private const int FCASE = 4;

    // block kinds
    private const int BROOT = 0;
    /// <summary>
    /// BEGIN…END body; statements inside sit at Content, which is one level deeper than the BEGIN.
    /// </summary>
    private const int BBLOCK = 1;
    /// <summary>
    /// Pending body of IF, WHILE or ELSE: it takes exactly one statement (which may be a BEGIN
    /// block), is marked Consumed when that statement starts, and is popped before the next
    /// statement.
    /// </summary>
    private const int BCOND = 2;

    /// <summary>
    /// Formats sql and returns the result, or returns the input itself when tokenizing fails, an
    /// exception is thrown, or the formatted text does not tokenize back to the same tokens;
    /// LastFailure tells which case applied.
    /// </summary>
    public static string Format(string sql, SqlFormatOptions options = null)
    {
        // Cleared first so that a reason left by an earlier call on this thread does not carry
        // over to this one.
        LastFailure = null;
        // A null input gives an empty string; empty or whitespace-only input is returned as it is,
        // without any formatting.
        if (string.IsNullOrWhiteSpace(sql))
            return sql ?? "";
        try
        {
            SqlFormatOptions opts = options ?? new SqlFormatOptions();
            // A corrected copy is made only when a value is out of range, so the caller's options
            // object is never changed.
            if (opts.IndentSize < 0 || opts.IndentSize > 16 || opts.MaxLineLength < 20)
                opts = Sanitize(opts);
            // Tokenize throws FormatException for an unterminated comment, string or quoted
            // identifier; the catch below then returns the input.
            List<Token> tokens = Tokenize(sql);
            if (tokens.Count == 0)
                return sql;
            // The output line ending copies the input: CRLF if any CRLF is present, else LF if any
            // LF is present, else the platform default (for one-line input).
            string nl = sql.Contains("\r\n") ? "\r\n" : sql.Contains('\n') ? "\n" : Environment.NewLine;
            // The first pass gets no prevMulti, so it never adds blank lines between statements;
            // it only serves to fill probe.Multi.
            var probe = new Engine(tokens, opts, nl, null);
            probe.Run();
            // The second pass uses the first pass's record of multi-line statements to decide
            // where to put blank lines between statements.
            var engine = new Engine(tokens, opts, nl, probe.Multi);
            string result = engine.Run();
            // Queued breaks are never written after the last token, so the output ends at its last
            // token; a final newline is added only when the input ended with a line break,
            // possibly followed by spaces or tabs. Example: "SELECT 1\n  " gives a result that
            // ends with nl.
            int last = sql.Length - 1;
            while (last >= 0 && (sql[last] == ' ' || sql[last] == '\t'))
                last--;
            if (last >= 0 && (sql[last] == '\n' || sql[last] == '\r'))
                result += nl;
            // Check that layout only changed whitespace and keyword case: for example, two tokens
            // glued into one word would change the token count and fail this test.
            if (!SameTokens(tokens, Tokenize(result)))
            {
                LastFailure = "weryfikacja tokenów";
                return sql;
            }
            return result;
        }
        catch (Exception ex)
        {
            // The exception type name and message are kept for the caller; formatting errors never
            // reach the caller as exceptions.
            LastFailure = ex.GetType().Name + ": " + ex.Message;
            return sql;
        }
    }

    /// <summary>
    /// Copies all five options, clamping IndentSize to 0..16 and raising MaxLineLength to at least
    /// 20. Example: IndentSize 20 and MaxLineLength 5 become 16 and 20.
    /// </summary>
    private static SqlFormatOptions Sanitize(SqlFormatOptions o)
    {
        return new SqlFormatOptions
        {
            UppercaseKeywords = o.UppercaseKeywords,
            CommaFirst = o.CommaFirst,
            OneColumnPerLine = o.OneColumnPerLine,
            IndentSize = Math.Clamp(o.IndentSize, 0, 16),
            MaxLineLength = Math.Max(o.MaxLineLength, 20)
        };
    }

    /// <summary>
    /// Compares two token lists by count, kind and text, ignoring Nl because layout changes
    /// newlines. Text may differ only for Word tokens that are equal ignoring case and whose
    /// upper-case form is in one of the keyword sets, which matches the case changes Display can
    /// make.
    /// </summary>
    internal static bool SameTokens(List<Token> a, List<Token> b)
    {
        if (a.Count != b.Count)
            return false;
        for (int k = 0; k < a.Count; k++)
        {
            Token x = a[k];
            Token y = b[k];
            if (x.Kind != y.Kind)
                return false;
            if (x.Text != y.Text)
            {
                if (x.Kind != TK.Word || !string.Equals(x.Text, y.Text, StringComparison.OrdinalIgnoreCase) || !IsCaseChangeable(x.Up))
                    return false;
            }
        }
        return true;
    }

    internal static bool IsCaseChangeable(string up)
    {
        // up is expected to be the upper-invariant form stored in Token.Up, since the sets compare
        // ordinally.
        return Reserved.Contains(up) || Builtins.Contains(up) || Contextual.Contains(up);
    }

    private static HashSet<string> Set(string s)
    {
        // Builds a word set from a space-separated list with ordinal comparison, so lookups must
        // use the exact case stored: upper case for keyword sets, lower case for SqlCmd.
        return new HashSet<string>(s.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
    }

    private static bool IsWordStart(char c)
    {
        // '@' covers variables and '@@' names, and '#' covers temporary table names. A leading '$'
        // is handled separately in Tokenize.
        return char.IsLetter(c) || c == '_' || c == '@' || c == '#';
    }

    private static bool IsWordChar(char c)
    {
        // '$' may occur inside a word but starts one only when a letter follows it, because "$1"
        // and "$.5" are numbers.
        return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
    }

    /// <summary>
    /// Splits text into tokens, skipping whitespace and storing in Nl how many line breaks came
    /// before each token. lineStart stays true only until the first token on a line, so GO and
    /// sqlcmd commands are recognized only when they are the first thing on a line. It throws
    /// FormatException on an unterminated block comment, string or quoted identifier.
    /// </summary>
    internal static List<Token> Tokenize(string s)
    {
        var tokens = new List<Token>(s.Length / 4 + 16);
        int pos = 0;
        int len = s.Length;
        int newlines = 0;
        bool lineStart = true;
        while (pos < len)
        {
            char ch = s[pos];
            if (ch == '\r')
            {
                // CR LF counts as a single newline, and a lone CR counts as one too.
                if (pos + 1 < len && s[pos + 1] == '\n')
                    pos++;
                pos++;
                newlines++;
                lineStart = true;
            }
            else if (ch == '\n')
            {
                pos++;
                newlines++;
                lineStart = true;
            }
            else if (char.IsWhiteSpace(ch))
            {
                pos++;
            }
            else
            {
                int start = pos;
                TK kind;
                // Batch separator GO, possibly followed by a repeat count and a trailing line
                // comment, becomes one Go token.
                if (lineStart && (ch == 'G' || ch == 'g') && TryGo(s, pos, out int goEnd))
                {
                    kind = TK.Go;
                    pos = goEnd;
                }
                else if (lineStart && ch == ':' && TrySqlCmd(s, pos, out int cmdEnd))
                {
                    // A sqlcmd line such as ":setvar" also becomes a Go token, so the engine
                    // treats it as a batch boundary and writes the whole line as it stands.
                    kind = TK.Go;
                    pos = cmdEnd;
                }
                else if (ch == '-' && pos + 1 < len && s[pos + 1] == '-')
                {
                    // A line comment stops before the line break, so that break is counted in the
                    // next token's Nl.
                    while (pos < len && s[pos] != '\r' && s[pos] != '\n')
                        pos++;
                    kind = TK.LineComment;
                }
                else if (ch == '/' && pos + 1 < len && s[pos + 1] == '*')
                {
                    int depth = 0;
                    while (true)
                    {
                        if (pos + 1 >= len)
                            throw new FormatException("Niezamknięty komentarz");
                        if (s[pos] == '/' && s[pos + 1] == '*')
                        {
                            depth++;
                            pos += 2;
                        }
                        else if (s[pos] == '*' && s[pos + 1] == '/')
                        {
                            depth--;
                            pos += 2;
                            if (depth == 0)
                                break;
                        }
                        else
                        {
                            pos++;
                        }
                    }
                    kind = TK.BlockComment;
                }
                else if (ch == '\'' || ((ch == 'N' || ch == 'n') && pos + 1 < len && s[pos + 1] == '\''))
                {
                    // String literal with an optional N prefix; a doubled quote stays inside, so
                    // 'it''s' is one token.
                    pos = ch == '\'' ? pos + 1 : pos + 2;
                    while (true)
                    {
                        if (pos >= len)
                            throw new FormatException("Niezamknięty napis");
                        if (s[pos] == '\'')
                        {
                            if (pos + 1 < len && s[pos + 1] == '\'')
                            {
                                pos += 2;
                                continue;
                            }
                            pos++;
                            break;
                        }
                        pos++;
                    }
                    kind = TK.String;
                }
                else if (ch == '[' || ch == '"')
                {
                    // Bracketed or double-quoted identifier; a doubled closing character stays
                    // inside, so [a]]b] is one token.
                    char close = ch == '[' ? ']' : '"';
                    pos++;
                    while (true)
                    {
                        if (pos >= len)
                            throw new FormatException("Niezamknięty identyfikator");
                        if (s[pos] == close)
                        {
                            if (pos + 1 < len && s[pos + 1] == close)
                            {
                                pos += 2;
                                continue;
                            }
                            pos++;
                            break;
                        }
                        pos++;
                    }
                    kind = TK.QIdent;
                }
                else if (char.IsAsciiDigit(ch)
                         || (ch == '.' && pos + 1 < len && char.IsAsciiDigit(s[pos + 1]))
                         || (ch == '$' && pos + 1 < len && (char.IsAsciiDigit(s[pos + 1]) || s[pos + 1] == '.')))
                {
                    // Numbers cover digits, a leading dot (".5"), a money prefix ("$12.5"), hex
                    // ("0x1F"), a fraction and an exponent. The exponent sign is taken only when a
                    // digit follows it: "1e+5" is one number, while "1e+" gives the number "1e"
                    // and the operator "+".
                    if (ch == '$')
                        pos++;
                    if (s[pos] == '0' && pos + 1 < len && (s[pos + 1] == 'x' || s[pos + 1] == 'X'))
                    {
                        pos += 2;
                        while (pos < len && char.IsAsciiHexDigit(s[pos]))
                            pos++;
                    }
                    else
                    {
                        while (pos < len && char.IsAsciiDigit(s[pos]))
                            pos++;
                        if (pos < len && s[pos] == '.')
                        {
                            pos++;
                            while (pos < len && char.IsAsciiDigit(s[pos]))
                                pos++;
                        }
                        if (pos < len && (s[pos] == 'e' || s[pos] == 'E'))
                        {
                            pos++;
                            if (pos + 1 < len && (s[pos] == '+' || s[pos] == '-') && char.IsAsciiDigit(s[pos + 1]))
                                pos++;
                            while (pos < len && char.IsAsciiDigit(s[pos]))
                                pos++;
                        }
                    }
                    kind = TK.Number;
                }
                else if (IsWordStart(ch) || (ch == '$' && pos + 1 < len && char.IsLetter(s[pos + 1])))
                {
                    // Words take letters, digits, '_', '@', '#' and '$' after their first
                    // character.
                    pos++;
                    while (pos < len && IsWordChar(s[pos]))
                        pos++;
                    kind = TK.Word;
                }
                else if (ch == '.')
                {
                    pos++;
                    kind = TK.Dot;
                }
                else if (ch == ',')
                {
                    pos++;
                    kind = TK.Comma;
                }
                else if (ch == ';')
                {
                    pos++;
                    kind = TK.Semi;
                }
                else if (ch == '(')
                {
                    pos++;
                    kind = TK.LParen;
                }
                else if (ch == ')')
                {
                    pos++;
                    kind = TK.RParen;
                }
                else
                {
                    // Any other character is a one-character operator, or a two-character one when
                    // it and the next character make an entry of TwoCharOps. A surrogate pair is
                    // kept together so the token never splits a character.
                    kind = TK.Op;
                    pos++;
                    if (pos < len)
                    {
                        foreach (string op in TwoCharOps)
                        {
                            if (op[0] == ch && op[1] == s[pos])
                            {
                                pos++;
                                break;
                            }
                        }
                    }
                    if (char.IsHighSurrogate(ch) && pos < len && char.IsLowSurrogate(s[pos]))
                        pos++;
                }

                // Up is upper-cased only for words; other tokens keep their text, so tests such as
                // NU(i) == "(" can compare punctuation through Up.
                string text = s.Substring(start, pos - start);
                tokens.Add(new Token
                {
                    Kind = kind,
                    Text = text,
                    Up = kind == TK.Word ? text.ToUpperInvariant() : text,
                    Nl = newlines
                });
                // Nl counts only the newlines since the previous token, and any token ends the
                // start of the line.
                newlines = 0;
                lineStart = false;
            }
        }
        return tokens;
    }

    private static bool TryGo(string s, int i, out int end)
    {
        // Accepts "GO" only as a whole word (so GOTO is rejected), optionally followed by a count
        // and a line comment, and then the end of the line or input. Example: "GO 5 -- x" is one
        // token, while "GO;" is rejected because ';' does not end the line. Trailing blanks are
        // left out of the token.
        end = i;
        int len = s.Length;
        if (i + 1 >= len || (s[i + 1] != 'O' && s[i + 1] != 'o'))
            return false;
        int pos = i + 2;
        if (pos < len && IsWordChar(s[pos]))
            return false;
        while (pos < len && (s[pos] == ' ' || s[pos] == '\t'))
            pos++;
        while (pos < len && char.IsAsciiDigit(s[pos]))
            pos++;
        while (pos < len && (s[pos] == ' ' || s[pos] == '\t'))
            pos++;
        if (pos + 1 < len && s[pos] == '-' && s[pos + 1] == '-')
        {
            while (pos < len && s[pos] != '\r' && s[pos] != '\n')
                pos++;
        }
        if (pos < len && s[pos] != '\r' && s[pos] != '\n')
            return false;
        int stop = pos;
        while (stop > i && (s[stop - 1] == ' ' || s[stop - 1] == '\t'))
            stop--;
        end = stop;
        return true;
    }

    private static bool TrySqlCmd(string s, int i, out int end)
    {
        // Accepts ':' followed by letters that form a known sqlcmd command (lower-cased) and then
        // whitespace or the end of input; the token takes the rest of the line minus trailing
        // blanks, for example ":r file.sql".
        end = i;
        int pos = i + 1;
        while (pos < s.Length && char.IsLetter(s[pos]))
            pos++;
        if (pos == i + 1 || !SqlCmd.Contains(s.Substring(i + 1, pos - i - 1).ToLowerInvariant()))
            return false;
        if (pos < s.Length && !char.IsWhiteSpace(s[pos]))
            return false;
        while (pos < s.Length && s[pos] != '\r' && s[pos] != '\n')
            pos++;
        while (pos > i && (s[pos - 1] == ' ' || s[pos - 1] == '\t'))
            pos--;
        end = pos;
        return true;
    }

    private static HashSet<string> Union(HashSet<string> a, string b)
    {
        // A copy of a with the words of b added; a itself is not changed.
        var result = new HashSet<string>(a, StringComparer.Ordinal);
        result.UnionWith(Set(b));
        return result;
    }

    /// <summary>
    /// Reserved words are upper-cased wherever they appear outside dotted names. They also drive
    /// spacing before "(" and the unary test for + and -.
    /// </summary>
    internal static readonly HashSet<string> Reserved = Set("ADD ALL ALTER AND ANY AS ASC AUTHORIZATION BACKUP BEGIN BETWEEN BREAK BROWSE BULK BY CASCADE CASE CHECK CHECKPOINT CLOSE CLUSTERED COALESCE COLLATE COLUMN COMMIT COMPUTE CONSTRAINT CONTAINS CONTAINSTABLE CONTINUE CONVERT CREATE CROSS CURRENT CURRENT_DATE CURRENT_TIME CURRENT_TIMESTAMP CURRENT_USER CURSOR DATABASE DBCC DEALLOCATE DECLARE DEFAULT DELETE DENY DESC DISK DISTINCT DISTRIBUTED DOUBLE DROP DUMP ELSE END ERRLVL ESCAPE EXCEPT EXEC EXECUTE EXISTS EXIT EXTERNAL FETCH FILE FILLFACTOR FOR FOREIGN FREETEXT FREETEXTTABLE FROM FULL FUNCTION GOTO GRANT GROUP HAVING HOLDLOCK IDENTITY IDENTITY_INSERT IDENTITYCOL IF IN INDEX INNER INSERT INTERSECT INTO IS JOIN KEY KILL LEFT LIKE LINENO LOAD MERGE NATIONAL NOCHECK NONCLUSTERED NOT NULL NULLIF OF OFF OFFSETS ON OPEN OPENDATASOURCE OPENQUERY OPENROWSET OPENXML OPTION OR ORDER OUTER OVER PERCENT PIVOT PLAN PRECISION PRIMARY PRINT PROC PROCEDURE PUBLIC RAISERROR READ READTEXT RECONFIGURE REFERENCES REPLICATION RESTORE RESTRICT RETURN REVERT REVOKE RIGHT ROLLBACK ROWCOUNT ROWGUIDCOL RULE SAVE SCHEMA SECURITYAUDIT SELECT SEMANTICKEYPHRASETABLE SEMANTICSIMILARITYDETAILSTABLE SEMANTICSIMILARITYTABLE SESSION_USER SET SETUSER SHUTDOWN SOME STATISTICS SYSTEM_USER TABLE TABLESAMPLE TEXTSIZE THEN TO TOP TRAN TRANSACTION TRIGGER TRUNCATE TRY_CONVERT TSEQUAL UNION UNIQUE UNPIVOT UPDATE UPDATETEXT USE USER VALUES VARYING VIEW WAITFOR WHEN WHERE WHILE WITH WITHIN WRITETEXT");
    /// <summary>
    /// Built-in function names are upper-cased only when a "(" follows them.
    /// </summary>
    internal static readonly HashSet<string> Builtins = Set("COUNT COUNT_BIG SUM MIN MAX AVG STDEV STDEVP VAR VARP ISNULL CAST LEN DATALENGTH SUBSTRING LTRIM RTRIM TRIM UPPER LOWER REPLACE CHARINDEX PATINDEX STUFF REPLICATE REVERSE SPACE STR GETDATE GETUTCDATE SYSDATETIME SYSUTCDATETIME SYSDATETIMEOFFSET DATEADD DATEDIFF DATEDIFF_BIG DATEPART DATENAME DATEFROMPARTS DATETIMEFROMPARTS EOMONTH YEAR MONTH DAY ROUND FLOOR CEILING ABS POWER SQRT SQUARE SIGN LOG LOG10 EXP PI RAND ROW_NUMBER RANK DENSE_RANK NTILE LAG LEAD FIRST_VALUE LAST_VALUE STRING_AGG STRING_SPLIT CONCAT CONCAT_WS FORMAT IIF CHOOSE OBJECT_ID OBJECT_NAME OBJECT_SCHEMA_NAME SCHEMA_NAME DB_NAME DB_ID SCOPE_IDENTITY IDENT_CURRENT NEWID NEWSEQUENTIALID ISNUMERIC ISDATE TRY_CAST TRY_PARSE PARSE ERROR_MESSAGE ERROR_NUMBER ERROR_LINE ERROR_SEVERITY ERROR_STATE ERROR_PROCEDURE XACT_STATE CHAR NCHAR ASCII UNICODE QUOTENAME SUSER_SNAME SUSER_NAME USER_NAME HOST_NAME APP_NAME CURSOR_STATUS COL_LENGTH COL_NAME ISJSON JSON_VALUE JSON_QUERY JSON_MODIFY OPENJSON GROUPING GROUPING_ID CHECKSUM BINARY_CHECKSUM CHECKSUM_AGG HASHBYTES TRANSLATE SOUNDEX DIFFERENCE TODATETIMEOFFSET SWITCHOFFSET EXISTS FORMATMESSAGE TRIGGER_NESTLEVEL CONTEXT_INFO SESSION_CONTEXT PERCENTILE_CONT PERCENTILE_DISC CUME_DIST PERCENT_RANK GREATEST LEAST DATETRUNC DATE_BUCKET STRING_ESCAPE COMPRESS DECOMPRESS");
    /// <summary>
    /// Words upper-cased only when IsContextual finds the right neighbours or statement state for
    /// them, since outside those places they can be ordinary identifiers.
    /// </summary>
    internal static readonly HashSet<string> Contextual = Set("TRY CATCH APPLY MATCHED TARGET SOURCE NOCOUNT XACT_ABORT ANSI_NULLS QUOTED_IDENTIFIER ANSI_WARNINGS ANSI_PADDING ARITHABORT CONCAT_NULL_YIELDS_NULL NUMERIC_ROUNDABORT DATEFIRST DATEFORMAT LANGUAGE DEADLOCK_PRIORITY LOCK_TIMEOUT IMPLICIT_TRANSACTIONS ANSI_NULL_DFLT_ON ANSI_DEFAULTS FMTONLY NOEXEC PARSEONLY SHOWPLAN_XML SHOWPLAN_TEXT STATISTICS ISOLATION LEVEL COMMITTED UNCOMMITTED REPEATABLE SERIALIZABLE SNAPSHOT NEXT PRIOR FIRST LAST ABSOLUTE RELATIVE NOLOCK READUNCOMMITTED READCOMMITTED UPDLOCK ROWLOCK READPAST TABLOCK TABLOCKX PAGLOCK XLOCK NOWAIT FORCESEEK FORCESCAN NOEXPAND RECOMPILE MAXDOP OPTIMIZE UNKNOWN FORCE LOOP HASH FAST MAXRECURSION KEEPFIXED KEEP ROBUST EXPAND VIEWS QUERYTRACEON LOG SETERROR TIES ROLLUP CUBE SCHEMABINDING ENCRYPTION OUTPUT OUT READONLY RETURNS AFTER INSTEAD PARTITION ROWS RANGE UNBOUNDED PRECEDING FOLLOWING ROW XML JSON PATH RAW AUTO EXPLICIT LOCAL GLOBAL FAST_FORWARD FORWARD_ONLY STATIC KEYSET DYNAMIC READ_ONLY SCROLL SCROLL_LOCKS OPTIMISTIC TYPE_WARNING DELAY TIME THROW CALLER OWNER SELF OFFSET ONLY USING INCLUDE TYPE ROOT ELEMENTS XSINIL ABSENT BASE64 INCLUDE_NULL_VALUES WITHOUT_ARRAY_WRAPPER XMLSCHEMA XMLDATA");
    /// <summary>
    /// Words that can begin a new statement; IsStmtStart decides whether a given occurrence really
    /// does.
    /// </summary>
    internal static readonly HashSet<string> StmtWords = Set("SELECT INSERT UPDATE DELETE MERGE DECLARE SET IF WHILE BEGIN RETURN EXEC EXECUTE PRINT RAISERROR THROW CREATE ALTER DROP TRUNCATE GOTO BREAK CONTINUE OPEN FETCH CLOSE DEALLOCATE USE COMMIT ROLLBACK SAVE GRANT DENY REVOKE WAITFOR DBCC CHECKPOINT KILL RECONFIGURE BACKUP RESTORE REVERT BULK SETUSER SHUTDOWN READTEXT WRITETEXT UPDATETEXT ENABLE DISABLE");
    /// <summary>
    /// Tried in order, and the first pair that matches the two characters is used.
    /// </summary>
    private static readonly string[] TwoCharOps = { "<=", ">=", "<>", "!=", "!<", "!>", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "::" };
    private static readonly HashSet<string> SqlCmd = Set("setvar r on connect out error exit quit reset list listvar help serverlist xml ed perftrace");
    /// <summary>
    /// Each stop set ends the top-level comma count for one statement or clause kind in
    /// CountCommas, and is also used by the EXEC scan and OnLen.
    /// </summary>
    private static readonly HashSet<string> SelectStops = Union(StmtWords, "FROM INTO WHERE GROUP ORDER HAVING UNION EXCEPT INTERSECT OPTION FOR ELSE END");
    private static readonly HashSet<string> SetStops = Union(StmtWords, "FROM WHERE OUTPUT OPTION WHEN ELSE END");
    private static readonly HashSet<string> DeclStops = Union(StmtWords, "ELSE END");
    private static readonly HashSet<string> ExecStops = Union(StmtWords, "WITH ELSE END");
    private static readonly HashSet<string> OnStops = Union(StmtWords, "AND OR WHERE GROUP ORDER HAVING UNION EXCEPT INTERSECT OPTION FOR INNER LEFT RIGHT FULL CROSS OUTER JOIN ELSE END WHEN");
    /// <summary>
    /// A statement word right after one of these words belongs to the current statement; for
    /// example SELECT in "GRANT SELECT ON t TO u" follows GRANT.
    /// </summary>
    private static readonly HashSet<string> NoStartAfter = Set("WITH GRANT DENY REVOKE BULK FOR OF AFTER INSTEAD THEN INNER LEFT RIGHT FULL OUTER CROSS AND OR NOT IS IN LIKE BETWEEN BY TO CASE WHEN INTO FROM JOIN WHERE TOP DISTINCT EXISTS");
    /// <summary>
    /// Object words after which IF is part of DDL syntax, as in "DROP TABLE IF EXISTS", rather than
    /// a new IF statement.
    /// </summary>
    private static readonly HashSet<string> DdlObjects = Set("TABLE VIEW PROCEDURE PROC FUNCTION TRIGGER INDEX SCHEMA TYPE SEQUENCE SYNONYM DATABASE COLUMN CONSTRAINT USER ROLE LOGIN STATISTICS DEFAULT RULE ASSEMBLY");
    /// <summary>
    /// Reserved words written like functions, which get no space before "(": "COALESCE(a, b)",
    /// "LEFT(s, 2)".
    /// </summary>
    private static readonly HashSet<string> FuncLikeReserved = Set("COALESCE CONVERT NULLIF LEFT RIGHT IDENTITY CONTAINS FREETEXT CONTAINSTABLE FREETEXTTABLE OPENQUERY OPENROWSET OPENDATASOURCE OPENXML TRY_CONVERT UPDATE USER SESSION_USER SYSTEM_USER CURRENT_USER");
    /// <summary>
    /// Reserved words that end an operand, so a following + or - is binary: "END - 1" keeps its
    /// spaces.
    /// </summary>
    private static readonly HashSet<string> NonOperandKw = Set("NULL END CURRENT_TIMESTAMP CURRENT_USER SESSION_USER SYSTEM_USER USER CURRENT_DATE CURRENT_TIME");
    /// <summary>
    /// Keywords that keep a space before "(" even though they are not reserved.
    /// </summary>
    private static readonly HashSet<string> SpaceParenKw = Set("APPLY USING INCLUDE");
    private static readonly HashSet<string> ForXmlWords = Set("PATH RAW AUTO EXPLICIT TYPE ROOT ELEMENTS XSINIL ABSENT BINARY BASE64 INCLUDE_NULL_VALUES WITHOUT_ARRAY_WRAPPER XMLSCHEMA XMLDATA");
    /// <summary>
    /// Words that may come before JOIN; a JOIN after one of them continues that join instead of
    /// starting a new join line.
    /// </summary>
    private static readonly HashSet<string> JoinPrefix = Set("INNER LEFT RIGHT FULL OUTER CROSS LOOP HASH MERGE REMOTE");
    /// <summary>
    /// BEGIN followed by one of these is a transaction statement, not a BEGIN…END block.
    /// </summary>
    private static readonly HashSet<string> TranWords = Set("TRAN TRANSACTION DISTRIBUTED DIALOG CONVERSATION");
    private static readonly HashSet<string> SetOptions = Set("NOCOUNT XACT_ABORT ANSI_NULLS QUOTED_IDENTIFIER ANSI_WARNINGS ANSI_PADDING ARITHABORT CONCAT_NULL_YIELDS_NULL NUMERIC_ROUNDABORT DATEFIRST DATEFORMAT LANGUAGE DEADLOCK_PRIORITY LOCK_TIMEOUT IMPLICIT_TRANSACTIONS ANSI_NULL_DFLT_ON ANSI_DEFAULTS FMTONLY NOEXEC PARSEONLY SHOWPLAN_XML SHOWPLAN_TEXT");
    private static readonly HashSet<string> HintWords = Set("NOLOCK READUNCOMMITTED READCOMMITTED UPDLOCK ROWLOCK READPAST TABLOCK TABLOCKX PAGLOCK XLOCK NOWAIT FORCESEEK FORCESCAN NOEXPAND SERIALIZABLE");
    private static readonly HashSet<string> OptionWords = Set("RECOMPILE MAXDOP OPTIMIZE UNKNOWN FORCE LOOP HASH FAST MAXRECURSION KEEPFIXED KEEP ROBUST EXPAND VIEWS QUERYTRACEON");
    private static readonly HashSet<string> CursorOptions = Set("LOCAL GLOBAL FAST_FORWARD FORWARD_ONLY STATIC KEYSET DYNAMIC READ_ONLY SCROLL SCROLL_LOCKS OPTIMISTIC TYPE_WARNING");
    private static readonly HashSet<string> DmlKinds = Set("INSERT UPDATE DELETE MERGE");
    private static readonly HashSet<string> QueryKinds = Set("SELECT INSERT UPDATE DELETE MERGE");

    /// <summary>
    /// One source token. Nl is the number of line breaks in the source before it (0 means it was on
    /// the same line as the previous token). Text is the exact source text, and Up is the
    /// upper-case form for words or the same text for other kinds.
    /// </summary>
    internal sealed class Token
    {
        public TK Kind;
        public int Nl;
        public string Text = "";
        public string Up = "";

        public bool IsComment => Kind == TK.LineComment || Kind == TK.BlockComment;

        /// <summary>
        /// True for '@' names, which covers variables, parameters and '@@' system names.
        /// </summary>
        public bool IsVar => Kind == TK.Word && Text.Length > 0 && Text[0] == '@';

        public override string ToString()
        {
            return Kind.ToString() + ":" + Text;
        }
    }

    /// <summary>
    /// Layout state for one nesting level of the current statement; the statement level is always
    /// fr[0], and parentheses and CASE push more frames on top.
    /// </summary>
    private sealed class Frame
    {
        public int Kind;
        /// <summary>
        /// Indent level at which the clause keywords of this frame start; list items and
        /// continuation lines go one or two levels deeper.
        /// </summary>
        public int Base;
        /// <summary>
        /// Indent level in effect when the parenthesis was opened; a multi-line subquery or list
        /// closes at this level.
        /// </summary>
        public int OpenIndent;
        public int SetIndent;
        public int ListIndent;
        public bool IsQuery;
        /// <summary>
        /// For CASE: more than one WHEN. For query frames: the current SELECT or SET list goes one
        /// item per line.
        /// </summary>
        public bool Multi;
        /// <summary>
        /// Set after a multi-line SELECT until the first column is reached, so that DISTINCT, TOP n
        /// and similar words stay on the SELECT line.
        /// </summary>
        public bool ListPending;
        /// <summary>
        /// The word just seen was TOP, so one following number, parenthesis or variable stays on
        /// the SELECT line.
        /// </summary>
        public bool TopPending;
        /// <summary>
        /// A BETWEEN is open, so the next AND belongs to it and does not break the line.
        /// </summary>
        public bool Between;
        /// <summary>
        /// Subquery laid out on one line; while any such frame is open, the engine's inline counter
        /// suppresses all breaks.
        /// </summary>
        public bool Inline;
        /// <summary>
        /// Parenthesis after WITH (table hints) or after OPTION (query hints); IsContextual uses
        /// these flags to upper-case hint words inside.
        /// </summary>
        public bool Hint;
        public bool Option;
        /// <summary>
        /// Index of the matching closing token, or -1 when it has none.
        /// </summary>
        public int Close = -1;
        /// <summary>
        /// Indent for AND/OR lines inside this parenthesis, or -1 to keep them inline.
        /// </summary>
        public int CondBreak = -1;
        /// <summary>
        /// Current clause of a query frame ("SELECT", "FROM", "ON", "WHERE", "MERGEON", "ACTION"
        /// and so on), which decides how commas, AND/OR and joins are broken.
        /// </summary>
        public string Clause = "";
    }

    /// <summary>
    /// One level of statement nesting in the block stack; the root block is always at index 0 and
    /// has Content 0.
    /// </summary>
    private sealed class Blk
    {
        public int Kind;
        /// <summary>
        /// Indent level of the line that opened the block (BEGIN, IF, WHILE or ELSE).
        /// </summary>
        public int Indent;
        /// <summary>
        /// Indent level of statements directly inside a BEGIN block, or of top-level statements for
        /// the root block.
        /// </summary>
        public int Content;
        /// <summary>
        /// Number of statements started in the block; zero marks the next one as first, so no blank
        /// line goes before it.
        /// </summary>
        public int Count;
        /// <summary>
        /// Output line count just after the first token of the latest statement was written; Record
        /// compares the current line with it.
        /// </summary>
        public int LastLine;
        /// <summary>
        /// Set on a conditional body once its single statement has started; the next statement
        /// start or END pops it.
        /// </summary>
        public bool Consumed;
        public bool IsIf;
        public bool IsElse;
        /// <summary>
        /// Token index where the latest statement in this block started, or -1 when none has
        /// started since the block opened or since a header's AS.
        /// </summary>
        public int LastStart = -1;
    }

    /// <summary>
    /// State for the statement being laid out. Kind starts as KindOf's result and may change:
    /// CREATE/ALTER/DROP/TRUNCATE become HEADER or DDL, and a CTE takes the kind of its main query.
    /// </summary>
    private sealed class Stmt
    {
        public int Indent;
        /// <summary>
        /// EXEC progress: 0 before the procedure name, 1 inside a possibly dotted name, 2 in the
        /// arguments, 3 for an EXEC of a parenthesized expression.
        /// </summary>
        public int ExecPhase;
        public bool SetSeen;
        /// <summary>
        /// INSERT has reached its data source (SELECT, VALUES or EXEC), so a column list or SELECT
        /// before it is treated as part of the target.
        /// </summary>
        public bool InsertBody;
        /// <summary>
        /// A CTE's definitions are done and the main query has started.
        /// </summary>
        public bool CteMain;
        public bool Cursor;
        public bool ParamsStarted;
        public bool CreateTable;
        /// <summary>
        /// The first parenthesis of CREATE TABLE has been seen; only that one is laid out as a
        /// column list.
        /// </summary>
        public bool ListDone;
        public bool Multi;
        public bool IsAlter;
        /// <summary>
        /// A GRANT/DENY/REVOKE has reached TO or FROM, after which statement words may start a new
        /// statement again.
        /// </summary>
        public bool GrantTarget;
        public string Kind = "";
        public string HeaderType = "";
    }

    /// <summary>
    /// One layout pass over the shared token list; a new Engine is needed for each pass, since its
    /// state is not reset by Run.
    /// </summary>
    private sealed class Engine
    {
        private readonly List<Token> T;
        private readonly SqlFormatOptions O;
        private readonly string NL;
        /// <summary>
        /// Multi array from the first pass, or null during that pass.
        /// </summary>
        private readonly bool[] prevMulti;
        /// <summary>
        /// Filled by Record: true at a statement's first token when that statement's output went
        /// past the line its first token ended on.
        /// </summary>
        public readonly bool[] Multi;
        private readonly int n;
        private readonly int IS;
        /// <summary>
        /// Index of the matching partner for each "(" and ")" and each CASE and its END, or -1 when
        /// none.
        /// </summary>
        private readonly int[] match;
        /// <summary>
        /// Index of the next token that is not a comment, or n after the last one; prevSig is the
        /// same backwards, with -1 before the first.
        /// </summary>
        private readonly int[] nextSig;
        private readonly int[] prevSig;
        private int col;
        private int curLine;
        /// <summary>
        /// Indent level of the latest structural line; wrapped lines and continuation comment lines
        /// do not change it, so the base for wraps stays the same.
        /// </summary>
        private int logical;
        /// <summary>
        /// Queued line breaks not yet written: 0 none, 1 a new line, 2 a new line plus one blank
        /// line. They are written only when the next text arrives.
        /// </summary>
        private int pend;
        private int pendIndent;
        private bool pendStruct;
        /// <summary>
        /// Depth of open inline subqueries; while above zero, Break does nothing.
        /// </summary>
        private int inline;
        private Token lastWritten;
        private bool lastWasComment;
        /// <summary>
        /// Index the Run loop is at; handlers that emit two tokens together move it forward through
        /// ConsumeNext.
        /// </summary>
        private int cur;
        /// <summary>
        /// Current statement, or null between statements, which makes Process start a new statement
        /// at the next token.
        /// </summary>
        private Stmt st;
        private readonly StringBuilder sb = new StringBuilder();
        private bool lineEmpty = true;
        /// <summary>
        /// Nothing has been written yet, so a queued break writes only indentation and the output
        /// never begins with a newline.
        /// </summary>
        private bool outEmpty = true;
        /// <summary>
        /// Token that must follow the previous output with no break and no space, set after a
        /// standalone semicolon.
        /// </summary>
        private int glueTok = -1;
        private int lastSig = -1;
        /// <summary>
        /// First token of the current statement, used so THROW is upper-cased only when it starts a
        /// statement.
        /// </summary>
        private int startTok = -1;
        /// <summary>
        /// Indices of comments passed over but not yet written; they are written just before the
        /// next emitted token, or at END, GO or the end.
        /// </summary>
        private readonly List<int> comments = new List<int>();
        private readonly List<Blk> blocks = new List<Blk>();
        private readonly List<Frame> fr = new List<Frame>();

        /// <summary>
        /// Builds the prevSig and nextSig indexes and the match table once, before any layout, so
        /// handlers can look ahead and jump to closing tokens.
        /// </summary>
        public Engine(List<Token> toks, SqlFormatOptions o, string nl, bool[] prev)
        {
            T = toks;
            O = o;
            NL = nl;
            prevMulti = prev;
            n = toks.Count;
            IS = o.IndentSize;
            Multi = new bool[n];
            match = new int[n];
            nextSig = new int[n];
            prevSig = new int[n];
            Array.Fill(match, -1);

            int last = -1;
            for (int k = 0; k < n; k++)
            {
                prevSig[k] = last;
                if (!T[k].IsComment)
                    last = k;
            }
            last = n;
            for (int k = n - 1; k >= 0; k--)
            {
                nextSig[k] = last;
                if (!T[k].IsComment)
                    last = k;
            }

            // Parentheses are paired with a stack. A CASE is paired with an END met at the same
            // parenthesis depth. GO clears both stacks, so nothing is paired across batches.
            var parens = new Stack<int>();
            var cases = new Stack<(int Pos, int Depth)>();
            for (int k = 0; k < n; k++)
            {
                Token tok = T[k];
                switch (tok.Kind)
                {
                    case TK.Go:
                        parens.Clear();
                        cases.Clear();
                        break;
                    case TK.LParen:
                        parens.Push(k);
                        break;
                    case TK.RParen:
                        // A ")" with no open "(" stays unmatched and leaves the stack alone.
                        if (parens.Count > 0)
                        {
                            int open = parens.Pop();
                            match[open] = k;
                            match[k] = open;
                        }
                        // CASEs opened inside the parenthesis that just closed are dropped, so an
                        // END after the ")" cannot pair with them.
                        while (cases.Count > 0 && cases.Peek().Depth > parens.Count)
                            cases.Pop();
                        break;
                    case TK.Word:
                        if (tok.Up == "CASE")
                        {
                            // Remembers the CASE together with its parenthesis depth; only an END
                            // at the same depth can close it.
                            cases.Push((k, parens.Count));
                        }
                        else if (tok.Up == "END" && cases.Count > 0 && cases.Peek().Depth == parens.Count)
                        {
                            // An END with no waiting CASE at its depth, such as the END of a BEGIN
                            // block, stays -1.
                            int start = cases.Pop().Pos;
                            match[start] = k;
                            match[k] = start;
                        }
                        break;
                }
            }
        }

        private Token Prev(int i) => prevSig[i] < 0 ? null : T[prevSig[i]];

        private string PU(int i) => prevSig[i] < 0 ? "" : T[prevSig[i]].Up;

        /// <summary>
        /// Returns "" past the end. Since Up equals Text for punctuation, NU(i) == "(" tests for a
        /// following parenthesis.
        /// </summary>
        private string NU(int i) => nextSig[i] >= n ? "" : T[nextSig[i]].Up;

        private string NU2(int i)
        {
            // The second significant token after i, used for "OFFSET n ROWS".
            int next = nextSig[i];
            if (next >= n || nextSig[next] >= n)
                return "";
            return T[nextSig[next]].Up;
        }

        private Frame Top => fr[fr.Count - 1];

        private Blk TopB => blocks[blocks.Count - 1];

        /// <summary>
        /// Indent level the next token will get: the queued indent when a break is pending,
        /// otherwise the current structural level.
        /// </summary>
        private int EffIndent => pend <= 0 ? logical : pendIndent;

        /// <summary>
        /// Column the next token would start at, used in width checks before the token is written.
        /// </summary>
        private int CurCol => pend <= 0 ? col : pendIndent * IS;

        /// <summary>
        /// Queues a break instead of writing it, so several requests before the next token merge:
        /// the count keeps the largest (a blank line wins), while indent and structural come from
        /// the last request. Example: Break(2, true) and then Break(1) give one blank line before a
        /// line at level 1. Nothing is queued inside an inline subquery or before the glue token.
        /// </summary>
        private void Break(int indent, bool blank = false, bool structural = true)
        {
            if (inline > 0 || cur == glueTok)
                return;
            if (indent < 0)
                indent = 0;
            pend = Math.Max(pend, blank ? 2 : 1);
            pendIndent = indent;
            pendStruct = structural;
        }

        /// <summary>
        /// Only structural lines move logical; a wrapped line at logical + 1 leaves it as it was,
        /// so later wraps do not indent further.
        /// </summary>
        private void NewLine(int count, int indent, bool structural)
        {
            for (int k = 0; k < count; k++)
            {
                sb.Append(NL);
                curLine++;
            }
            sb.Append(' ', indent * IS);
            col = indent * IS;
            lineEmpty = true;
            if (structural)
                logical = indent;
        }

        /// <summary>
        /// Writes one token's text with what goes before it: a queued break (at the very start of
        /// output only the indentation), or a space when needed in the middle of a line, or nothing
        /// at the start of a line. Then it updates col and curLine from the text written.
        /// </summary>
        private void Write(string text, bool space, Token tok, bool isComment = false)
        {
            if (pend > 0)
            {
                if (outEmpty)
                {
                    sb.Append(' ', pendIndent * IS);
                    col = pendIndent * IS;
                    if (pendStruct)
                        logical = pendIndent;
                }
                else
                {
                    NewLine(pend, pendIndent, pendStruct);
                }
                pend = 0;
            }
            else if (!lineEmpty)
            {
                // After a block comment on the same line, the next token gets a space unless it is
                // a comma, semicolon or ")", which attach to the comment.
                bool closesAfterComment = tok != null && (tok.Kind == TK.Comma || tok.Kind == TK.Semi || tok.Kind == TK.RParen);
                bool needSpace = space || (lastWasComment && !closesAfterComment);
                // A space is also forced when the two texts would tokenize differently once
                // joined, for example a word followed by another word.
                if (!needSpace && tok != null && lastWritten != null && !CanGlue(lastWritten.Text, tok))
                    needSpace = true;
                if (needSpace)
                {
                    // Only the first line of a multi-line token, such as a block comment or a
                    // string with line breaks, counts toward the width.
                    int nlPos = text.IndexOf('\n');
                    int firstLen = nlPos < 0 ? text.Length : nlPos;
                    bool mayWrap = inline == 0 && !isComment && tok != null
                        && !(tok.Kind == TK.Comma || tok.Kind == TK.Dot || tok.Kind == TK.Semi || tok.Kind == TK.RParen);
                    // Wraps only when the line would go past MaxLineLength and the column is more
                    // than 10 past the continuation indent. Example: IndentSize 4 and logical 1
                    // allow a wrap only when col is above 18. Punctuation is never wrapped, so no
                    // line starts with it.
                    if (mayWrap && col + 1 + firstLen > O.MaxLineLength && col > (logical + 1) * IS + 10)
                    {
                        NewLine(1, logical + 1, false);
                    }
                    else
                    {
                        sb.Append(' ');
                        col++;
                    }
                }
            }

            sb.Append(text);
            // For text containing newlines, curLine counts each '\n', and col becomes the length
            // after the last one.
            int lastNl = text.LastIndexOf('\n');
            if (lastNl < 0)
            {
                col += text.Length;
            }
            else
            {
                foreach (char ch in text)
                {
                    if (ch == '\n')
                        curLine++;
                }
                col = text.Length - lastNl - 1;
            }
            lineEmpty = false;
            outEmpty = false;
            lastWritten = tok;
            lastWasComment = isComment;
        }

        /// <summary>
        /// Decides whether two texts may touch. Punctuation always may. Other pairs are joined and
        /// tokenized again, and gluing is allowed only if the same two tokens come back. Example:
        /// "N" and "'x'" join into the one string N'x', so they need a space; an exception also
        /// means a space.
        /// </summary>
        private static bool CanGlue(string prevText, Token next)
        {
            if (next.Kind == TK.Comma || next.Kind == TK.Semi || next.Kind == TK.LParen || next.Kind == TK.RParen)
                return true;
            if (prevText == "(" || prevText == ",")
                return true;
            try
            {
                List<Token> probe = Tokenize(prevText + next.Text);
                return probe.Count == 2 && probe[0].Text == prevText && probe[1].Text == next.Text;
            }
            catch
            {
                return false;
            }
        }

        private bool NlAfter(int c)
        {
            // True when no token follows or the next token starts a new line in the source.
            return c + 1 >= n || T[c + 1].Nl > 0;
        }

        /// <summary>
        /// Writes pending comments. A comment that shared a source line with the previous token
        /// stays at the end of the current output line. Others go on their own line at ownIndent
        /// (structural) or at logical + 1 (continuation). A line comment always queues a break
        /// after itself, since the next token would otherwise become part of the comment.
        /// </summary>
        private void FlushComments(int ownIndent = -1)
        {
            if (comments.Count == 0)
                return;
            foreach (int idx in comments)
            {
                Token c = T[idx];
                if (c.Nl == 0 && !outEmpty)
                {
                    // trailing comment stays on the current line
                    int saved = pend;
                    pend = 0;
                    Write(c.Text, true, null, true);
                    pend = saved;
                    // If no break was queued, one at continuation indent is added after a line
                    // comment, or after a block comment followed by a newline in the source.
                    if ((c.Kind == TK.LineComment || NlAfter(idx)) && pend == 0)
                    {
                        pend = 1;
                        pendIndent = logical + 1;
                        pendStruct = false;
                    }
                }
                else
                {
                    if (pend == 0)
                    {
                        pend = 1;
                        // At the start of output the comment goes at column 0; otherwise at the
                        // given indent or one level past the current line.
                        pendIndent = outEmpty ? 0 : ownIndent >= 0 ? ownIndent : logical + 1;
                        pendStruct = ownIndent >= 0;
                    }
                    // A blank line before the comment in the source is kept.
                    if (c.Nl >= 2)
                        pend = 2;
                    // The indent is saved before writing, so the code after the comment is queued
                    // at the same level as the comment line.
                    int indent = pendIndent;
                    bool structural = pendStruct;
                    Write(c.Text, false, null, true);
                    if (c.Kind == TK.LineComment || NlAfter(idx))
                    {
                        pend = 1;
                        pendIndent = indent;
                        pendStruct = structural;
                    }
                }
            }
            comments.Clear();
        }

        /// <summary>
        /// Writes token i with its spacing. Comments passed over before it are written first, so
        /// they keep their place in front of it.
        /// </summary>
        private void Emit(int i, bool? space = null)
        {
            FlushComments();
            Token tok = T[i];
            // A blank line in the source before the token is kept only where a break is queued
            // already; it never creates a break by itself.
            if (pend > 0 && tok.Nl >= 2)
                pend = 2;
            // A space argument from the caller wins over the spacing table; the glue token always
            // attaches directly.
            bool useSpace = space ?? SpaceBetween(lastSig, i);
            if (i == glueTok)
                useSpace = false;
            Write(Display(i), useSpace, tok);
            lastSig = i;
        }

        private int ConsumeNext()
        {
            // Comments between the current token and the next significant one are queued so Emit
            // writes them before it. The Run loop then continues after the consumed token.
            int next = nextSig[cur];
            for (int k = cur + 1; k < next; k++)
                comments.Add(k);
            cur = next;
            return next;
        }

        /// <summary>
        /// True when + or - at i is a sign: at the start, after an operator, comma, semicolon, "(",
        /// GO, or a reserved word that does not end an operand. Example: "SELECT -1" writes "-1",
        /// while "x - 1" and "END - 1" keep spaces.
        /// </summary>
        private bool IsUnary(int i)
        {
            int p = prevSig[i];
            if (p < 0)
                return true;
            Token prev = T[p];
            switch (prev.Kind)
            {
                case TK.Op:
                case TK.Comma:
                case TK.Semi:
                case TK.LParen:
                case TK.Go:
                    return true;
            }
            return prev.Kind == TK.Word && !prev.IsVar && Reserved.Contains(prev.Up) && !NonOperandKw.Contains(prev.Up);
        }

        private bool SpaceBetween(int a, int b)
        {
            if (a < 0)
                return false;
            Token left = T[a];
            Token right = T[b];
            if (right.Kind == TK.Comma || right.Kind == TK.Dot || right.Kind == TK.Semi || right.Kind == TK.RParen)
                return false;
            if (left.Kind == TK.Dot || left.Kind == TK.LParen)
                return false;
            if ((left.Kind == TK.Op && left.Text == "::") || (right.Kind == TK.Op && right.Text == "::"))
                return false;
            // A colon right after a word is written tight, as in a label "Retry:".
            if (right.Kind == TK.Op && right.Text == ":" && left.Kind == TK.Word)
                return false;
            if (left.Kind == TK.Op)
            {
                if (left.Text == "~" || ((left.Text == "-" || left.Text == "+") && IsUnary(a)))
                    return false;
            }
            if (right.Kind == TK.LParen)
            {
                if (left.Kind == TK.QIdent)
                    return false;
                if (left.Kind == TK.Word)
                {
                    if (left.IsVar || SpaceParenKw.Contains(left.Up))
                        return true;
                    // A non-reserved word before "(" is a function call and gets no space; a
                    // reserved word gets one unless it is function-like.
                    return Reserved.Contains(left.Up) && !FuncLikeReserved.Contains(left.Up);
                }
            }
            return true;
        }

        /// <summary>
        /// Width of tokens from..to when written on one line with the normal spacing. Returns -1 if
        /// a comment, a GO or a token containing a newline is in the range, since those cannot be
        /// kept on one line. It stops once the width passes limit, so the result is then only known
        /// to be over the limit.
        /// </summary>
        private int InlineLen(int from, int to, int limit)
        {
            int len = 0;
            int prev = -1;
            for (int k = from; k <= to && k < n; k++)
            {
                Token tok = T[k];
                if (tok.IsComment || tok.Kind == TK.Go || tok.Text.IndexOf('\n') >= 0)
                    return -1;
                if (prev >= 0 && SpaceBetween(prev, k))
                    len++;
                len += tok.Text.Length;
                prev = k;
                if (len > limit)
                    return len;
            }
            return len;
        }

        /// <summary>
        /// Counts commas after i at the statement's own level: commas inside parentheses or CASE
        /// are skipped. Counting stops at ";", GO, a ")" that closes an outer parenthesis, an END
        /// not closing a counted CASE, or a top-level stop word. Example: "SELECT a, f(b, c), d
        /// FROM t" gives 2.
        /// </summary>
        private int CountCommas(int i, HashSet<string> stops)
        {
            int depth = 0;
            int caseDepth = 0;
            int count = 0;
            for (int k = i + 1; k < n; k++)
            {
                Token tok = T[k];
                if (tok.IsComment)
                    continue;
                if (tok.Kind == TK.Go)
                    break;
                if (tok.Kind == TK.LParen)
                {
                    depth++;
                }
                else if (tok.Kind == TK.RParen)
                {
                    if (depth == 0)
                        break;
                    depth--;
                }
                else if (depth <= 0)
                {
                    if (tok.Kind == TK.Semi)
                        break;
                    if (tok.Kind == TK.Comma)
                    {
                        if (caseDepth == 0)
                            count++;
                    }
                    else if (tok.Kind == TK.Word)
                    {
                        if (tok.Up == "CASE")
                        {
                            caseDepth++;
                        }
                        else if (tok.Up == "END")
                        {
                            if (caseDepth <= 0)
                                break;
                            caseDepth--;
                        }
                        else if (caseDepth == 0 && stops.Contains(tok.Up))
                        {
                            break;
                        }
                    }
                }
            }
            return count;
        }

        private int CountWhens(int open, int close)
        {
            int count = 0;
            // Counts WHENs that belong to this CASE only, jumping over nested CASE…END ranges
            // through match. Example: "CASE WHEN a THEN CASE WHEN b THEN 1 END END" gives 1.
            for (int k = open + 1; k < close; k++)
            {
                Token tok = T[k];
                if (tok.Kind != TK.Word)
                    continue;
                if (tok.Up == "CASE" && match[k] > k)
                    k = match[k];
                else if (tok.Up == "WHEN")
                    count++;
            }
            return count;
        }

        /// <summary>
        /// True when the parenthesis has AND or OR at its own depth, excluding the AND of a BETWEEN
        /// and anything inside a nested CASE. Example: "(a BETWEEN 1 AND 2)" gives false, "(a = 1
        /// OR b = 2)" gives true.
        /// </summary>
        private bool HasTopAndOr(int open, int close)
        {
            int depth = 0;
            bool between = false;
            for (int k = open + 1; k < close; k++)
            {
                Token tok = T[k];
                if (tok.Kind == TK.LParen)
                {
                    depth++;
                }
                else if (tok.Kind == TK.RParen)
                {
                    depth--;
                }
                else if (depth == 0 && tok.Kind == TK.Word)
                {
                    if (tok.Up == "CASE" && match[k] > k)
                        k = match[k];
                    else if (tok.Up == "BETWEEN")
                        between = true;
                    else if (tok.Up == "AND" && between)
                        between = false;
                    else if (tok.Up == "AND" || tok.Up == "OR")
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One-line width of a join's ON condition from i up to its first top-level stop (AND, OR,
        /// another join, a clause word), ";", GO, a comment or an unmatched ")". The width is
        /// capped near four line widths.
        /// </summary>
        private int OnLen(int i)
        {
            int depth = 0;
            int len = 0;
            int prev = -1;
            for (int k = i; k < n; k++)
            {
                Token tok = T[k];
                if (tok.IsComment || tok.Kind == TK.Semi || tok.Kind == TK.Go)
                    break;
                if (tok.Kind == TK.LParen)
                {
                    depth++;
                }
                else if (tok.Kind == TK.RParen)
                {
                    if (depth == 0)
                        break;
                    depth--;
                }
                else if (k > i && depth == 0 && tok.Kind == TK.Word && OnStops.Contains(tok.Up))
                {
                    break;
                }
                if (prev >= 0 && SpaceBetween(prev, k))
                    len++;
                len += tok.Text.Length;
                prev = k;
                if (len > 4 * O.MaxLineLength)
                    break;
            }
            return len;
        }

        private void Record(Blk b)
        {
            // Records whether the block's latest statement took more than one line, by comparing
            // the current line with the line just after its first token. It is called when the
            // next statement starts, when the block is popped, at GO, and at the end of Run.
            if (b.LastStart >= 0)
                Multi[b.LastStart] = curLine > b.LastLine;
        }

        private void EndStmt()
        {
            st = null;
            fr.Clear();
        }

        private int PeekStmtIndent()
        {
            // Indent a statement starting now would get. Conditional bodies already filled will be
            // popped first, so they are skipped. An unfilled IF/WHILE/ELSE body puts the statement
            // one level past its keyword; otherwise the block's Content is used.
            int k = blocks.Count - 1;
            while (k > 0 && blocks[k].Kind == BCOND && blocks[k].Consumed)
                k--;
            Blk b = blocks[k];
            return b.Kind != BCOND ? b.Content : b.Indent + 1;
        }

        private void ListComma(int i, int indent)
        {
            // With CommaFirst the comma starts the next item's line; otherwise it ends the current
            // line.
            if (O.CommaFirst)
            {
                Break(indent);
                Emit(i, false);
                return;
            }
            Emit(i, false);
            Break(indent);
        }

        public string Run()
        {
            // The root block gives top-level statements indent 0.
            blocks.Add(new Blk { Kind = BROOT });
            cur = 0;
            while (cur < n)
            {
                Token tok = T[cur];
                // Comments are only queued here, so they come out just before the next written
                // token at that token's position.
                if (tok.IsComment)
                    comments.Add(cur);
                else if (tok.Kind == TK.Go)
                    HandleGo(cur);
                else
                    Process(cur);
                cur++;
            }
            // Comments at the end of input go at the indent the next statement would have. Then
            // every open block records its last statement, so Multi is complete for the second
            // pass.
            FlushComments(PeekStmtIndent());
            foreach (Blk b in blocks)
                Record(b);
            return sb.ToString();
        }

        /// <summary>
        /// Routes one significant token: a semicolon first; then END and ELSE, which close blocks
        /// unless a CASE frame is on top; then a new statement when none is open, or when at
        /// statement level a statement word really starts one; everything else to HandleToken.
        /// </summary>
        private void Process(int i)
        {
            Token tok = T[i];
            if (tok.Kind == TK.Semi)
            {
                HandleSemi(i);
                return;
            }
            bool inCase = fr.Count > 0 && Top.Kind == FCASE;
            if (tok.Kind == TK.Word && !inCase)
            {
                if (tok.Up == "END")
                {
                    HandleEnd(i);
                    return;
                }
                if (tok.Up == "ELSE")
                {
                    HandleElse(i);
                    return;
                }
            }
            if (st == null || (fr.Count == 1 && IsStmtStart(i)))
            {
                StartStatement(i);
                return;
            }
            HandleToken(i, false);
        }

        private void HandleGo(int i)
        {
            // GO closes everything: the statement, all blocks (after recording them), inline
            // layout and any glue. It sits alone at column 0, with a source blank line before it
            // kept, and is followed by a new line.
            FlushComments();
            EndStmt();
            foreach (Blk b in blocks)
                Record(b);
            blocks.Clear();
            blocks.Add(new Blk { Kind = BROOT });
            inline = 0;
            glueTok = -1;
            if (!outEmpty)
            {
                pend = Math.Max(pend, 1);
                pendIndent = 0;
                pendStruct = true;
            }
            if (pend > 0 && T[i].Nl >= 2)
                pend = 2;
            Write(T[i].Text, false, T[i]);
            lastSig = i;
            pend = 1;
            pendIndent = 0;
            pendStruct = true;
        }

        private void HandleSemi(int i)
        {
            // At statement level or between statements the semicolon ends the statement; inside
            // parentheses it is written and the statement goes on.
            if (st == null || fr.Count <= 1)
            {
                Token last = lastSig >= 0 ? T[lastSig] : null;
                // A semicolon with no statement text before it in the source (at the start or
                // after ;, GO, BEGIN, AS, ELSE, THEN, TRY or CATCH) goes on its own line at
                // statement indent, and the next token is glued to it. Example: ";WITH cte AS
                // (...)" stays ";WITH".
                bool standalone = last == null
                    || last.Kind == TK.Semi || last.Kind == TK.Go
                    || (last.Kind == TK.Word && (last.Up == "BEGIN" || last.Up == "AS" || last.Up == "ELSE" || last.Up == "THEN" || last.Up == "TRY" || last.Up == "CATCH"));
                if (standalone && nextSig[i] < n)
                {
                    Break(PeekStmtIndent());
                    Emit(i, false);
                    glueTok = nextSig[i];
                }
                else
                {
                    Emit(i, false);
                }
                EndStmt();
                return;
            }
            Emit(i, false);
        }

        private void HandleEnd(int i)
        {
            int k = blocks.Count - 1;
            // Finds the innermost BEGIN block, so comments just before END line up with that
            // block's contents.
            while (k > 0 && blocks[k].Kind != BBLOCK)
                k--;
            FlushComments(blocks[k].Kind == BBLOCK ? blocks[k].Content : PeekStmtIndent());
            EndStmt();
            // IF/WHILE/ELSE bodies still open end together with the block that holds them, so they
            // are popped before the BEGIN block.
            while (TopB.Kind == BCOND)
            {
                Record(TopB);
                blocks.RemoveAt(blocks.Count - 1);
            }
            if (TopB.Kind == BBLOCK)
            {
                Blk blk = TopB;
                Record(blk);
                blocks.RemoveAt(blocks.Count - 1);
                Break(blk.Indent);
                Emit(i);
                // "END TRY" and "END CATCH" are written together as one unit.
                string next = NU(i);
                if (next == "TRY" || next == "CATCH")
                    Emit(ConsumeNext());
            }
            else
            {
                // An END with no open BEGIN block is placed at the current block's content indent.
                Break(TopB.Content);
                Emit(i);
            }
        }

        private void HandleElse(int i)
        {
            EndStmt();
            // Pops conditional bodies until it finds an IF whose body is already filled; ELSE is
            // lined up with that IF and opens its own body. Example: in "IF a IF b x ELSE y" the
            // inner IF b is popped first and gets the ELSE.
            while (TopB.Kind == BCOND)
            {
                Blk blk = TopB;
                Record(blk);
                blocks.RemoveAt(blocks.Count - 1);
                if (blk.IsIf && blk.Consumed)
                {
                    Break(blk.Indent);
                    Emit(i);
                    blocks.Add(new Blk { Kind = BCOND, Indent = blk.Indent, IsElse = true });
                    return;
                }
            }
            // An ELSE with no matching IF stays at the current block's content indent.
            Break(TopB.Content);
            Emit(i);
        }

        private bool IsCte(int i)
        {
            int k = nextSig[i];
            // A WITH starts a CTE only in the form WITH name [(columns)] AS (…, where name is a
            // non-reserved word or quoted identifier. This keeps "WITH (NOLOCK)" and "WITH TIES"
            // inside the current statement.
            if (k >= n || ((T[k].Kind != TK.Word || T[k].IsVar || Reserved.Contains(T[k].Up)) && T[k].Kind != TK.QIdent))
                return false;
            k = nextSig[k];
            if (k < n && T[k].Kind == TK.LParen)
            {
                if (match[k] < 0)
                    return false;
                k = nextSig[match[k]];
            }
            if (k >= n || T[k].Up != "AS")
                return false;
            k = nextSig[k];
            return k < n && T[k].Kind == TK.LParen;
        }

        /// <summary>
        /// Decides whether a statement keyword at statement level starts a new statement or is part
        /// of the current statement's syntax, using the previous and next tokens and the state of
        /// the current statement.
        /// </summary>
        private bool IsStmtStart(int i)
        {
            Token tok = T[i];
            if (tok.Kind != TK.Word || st == null)
                return false;
            string u = tok.Up;
            // Inside object headers, MERGE statements and the permission list of GRANT statements,
            // statement keywords are part of the statement's own syntax.
            if (st.Kind == "GRANT" && (u == "TO" || u == "FROM"))
                st.GrantTarget = true;
            if (st.Kind == "HEADER" || st.Kind == "MERGE" || (st.Kind == "GRANT" && !st.GrantTarget))
                return false;
            if (u == "WITH")
                return IsCte(i);
            if (!StmtWords.Contains(u))
                return false;
            Token prev = Prev(i);
            if (prev != null)
            {
                // A keyword after a comma, dot, "(" or operator continues an expression; only the
                // ':' after a label allows a new statement.
                if (prev.Kind == TK.Comma || prev.Kind == TK.Dot || prev.Kind == TK.LParen)
                    return false;
                if (prev.Kind == TK.Op && prev.Text != ":")
                    return false;
                if (prev.Kind == TK.Word && NoStartAfter.Contains(prev.Up))
                    return false;
            }
            string pu = prev?.Up ?? "";
            string nu = NU(i);
            switch (u)
            {
                case "SELECT":
                    // SELECT continues a statement after a set operator, before INSERT's data
                    // source, inside CTE definitions, and in DECLARE … CURSOR FOR SELECT.
                    if (pu == "UNION" || pu == "ALL" || pu == "EXCEPT" || pu == "INTERSECT")
                        return false;
                    if (st.Kind == "INSERT" && !st.InsertBody)
                        return false;
                    if (st.Kind == "CTE" && !st.CteMain)
                        return false;
                    if (st.Kind == "DECLARE" && st.Cursor)
                        return false;
                    break;
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                case "MERGE":
                    // "UPDATE(" is the trigger column function, not a statement.
                    if (u == "UPDATE" && nu == "(")
                        return false;
                    if (st.Kind == "CTE" && !st.CteMain)
                        return false;
                    // Lets DDL referential actions such as "ON DELETE CASCADE" stay inside the
                    // statement.
                    if (st.Kind == "DDL" && pu == "ON")
                        return false;
                    break;
                case "SET":
                    // UPDATE's first SET is its clause; a later SET is a new statement. "ON DELETE
                    // SET NULL" and "ALTER … SET" also stay inside.
                    if (st.Kind == "UPDATE" && !st.SetSeen)
                        return false;
                    if (pu == "UPDATE" || pu == "DELETE")
                        return false;
                    if (st.Kind == "DDL" && st.IsAlter)
                        return false;
                    break;
                case "EXEC":
                case "EXECUTE":
                    // "INSERT … EXEC proc" uses EXEC as INSERT's data source.
                    if (st.Kind == "INSERT" && !st.InsertBody)
                        return false;
                    break;
                case "IF":
                    if (DdlObjects.Contains(pu))
                        return false;
                    break;
                case "ALTER":
                case "DROP":
                    // "ALTER TABLE t ALTER COLUMN" and "DROP CONSTRAINT" continue the DDL
                    // statement.
                    if (st.Kind == "DDL" && (nu == "COLUMN" || nu == "CONSTRAINT" || nu == "PERIOD"))
                        return false;
                    break;
                case "ENABLE":
                case "DISABLE":
                    if (st.Kind == "DDL")
                        return false;
                    break;
                case "FETCH":
                    // FETCH after ROWS or ROW belongs to "OFFSET … ROWS FETCH NEXT".
                    if (pu == "ROWS" || pu == "ROW")
                        return false;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Opens a statement at token i. It finds the statement's indent and whether a blank line
        /// goes before it, fixes its kind, resets the frame stack, and handles the first token:
        /// BEGIN opens a block, IF/WHILE open a conditional body, DECLARE and EXEC pick their list
        /// layout, and other tokens go to HandleToken.
        /// </summary>
        private void StartStatement(int i)
        {
            Token tok = T[i];
            string u = tok.Kind == TK.Word ? tok.Up : "";
            // Conditional bodies that already hold their statement are finished, so after "IF a x"
            // the next statement goes back to the IF's level.
            while (TopB.Kind == BCOND && TopB.Consumed)
            {
                Record(TopB);
                blocks.RemoveAt(blocks.Count - 1);
            }
            Blk blk = TopB;
            // "BEGIN TRAN" and similar are ordinary statements, not blocks.
            bool isBlockBegin = u == "BEGIN" && !TranWords.Contains(NU(i));
            int indent;
            bool elseIf = false;
            bool firstInBlock;
            // The first statement of an IF/WHILE/ELSE body fills that body and is indented one
            // level, except BEGIN, which lines up with the IF. ELSE IF keeps the IF on the ELSE
            // line at the same level.
            if (blk.Kind == BCOND)
            {
                blk.Consumed = true;
                firstInBlock = true;
                if (blk.IsElse && u == "IF")
                {
                    elseIf = true;
                    indent = blk.Indent;
                }
                else
                {
                    indent = isBlockBegin ? blk.Indent : blk.Indent + 1;
                }
            }
            else
            {
                indent = blk.Content;
                firstInBlock = blk.Count == 0;
            }
            // The previous statement in this block is recorded now that it is complete.
            Record(blk);

            bool blank = false;
            // A blank line goes before a statement when the first pass found it, or the previous
            // statement in the block, spanning several lines. None goes before the first statement
            // of a block, an ELSE IF, or a BEGIN CATCH following END TRY.
            if (!firstInBlock && !elseIf && prevMulti != null)
            {
                blank = (blk.LastStart >= 0 && prevMulti[blk.LastStart]) || prevMulti[i];
                if (u == "BEGIN" && NU(i) == "CATCH")
                    blank = false;
            }

            st = new Stmt { Indent = indent, Kind = KindOf(i) };
            if (st.Kind == "HEADER" || st.Kind == "DDL")
            {
                // "CREATE OR ALTER" skips OR and the word after it, so the object word read next
                // is PROCEDURE, TABLE and so on.
                int k = nextSig[i];
                if (k < n && T[k].Up == "OR")
                    k = nextSig[nextSig[k]];
                string obj = k < n ? T[k].Up : "";
                st.IsAlter = u == "ALTER";
                // A statement on a procedure, function, view or trigger is laid out as a header;
                // anything else is plain DDL, and only CREATE TABLE gets a column list.
                if (obj == "PROC" || obj == "PROCEDURE" || obj == "FUNCTION" || obj == "VIEW" || obj == "TRIGGER")
                {
                    st.Kind = "HEADER";
                    st.HeaderType = obj == "PROC" ? "PROCEDURE" : obj;
                }
                else
                {
                    st.Kind = "DDL";
                    st.CreateTable = u == "CREATE" && obj == "TABLE";
                }
            }

            fr.Clear();
            // The statement frame uses the statement indent as its base, and is a query frame for
            // SELECT, INSERT, UPDATE, DELETE and MERGE; a CTE becomes one when its main query
            // starts.
            fr.Add(new Frame { Kind = FSTMT, Base = indent, IsQuery = QueryKinds.Contains(st.Kind) });
            // ELSE IF gets no break, so IF follows ELSE on the same line.
            if (!elseIf)
                Break(indent, blank);
            blk.Count++;
            blk.LastStart = i;
            startTok = i;

            switch (u)
            {
                case "BEGIN":
                    Emit(i);
                    // A block BEGIN is written with TRY or CATCH attached, pushes a block whose
                    // contents go one level deeper, and ends the statement at once so the body
                    // starts fresh statements.
                    if (isBlockBegin)
                    {
                        string next = NU(i);
                        if (next == "TRY" || next == "CATCH")
                            Emit(ConsumeNext());
                        blocks.Add(new Blk { Kind = BBLOCK, Indent = indent, Content = indent + 1 });
                        EndStmt();
                    }
                    break;
                case "IF":
                case "WHILE":
                    Emit(i);
                    // The condition stays in this statement; the next statement start fills the
                    // pushed body.
                    blocks.Add(new Blk { Kind = BCOND, Indent = indent, IsIf = u == "IF" });
                    break;
                case "DECLARE":
                    // DECLARE with any top-level comma puts each variable on its own line.
                    st.Multi = CountCommas(i, DeclStops) > 0;
                    Emit(i);
                    break;
                case "EXEC":
                case "EXECUTE":
                    // For EXEC with arguments, finds where the argument list ends and measures it
                    // on one line. Arguments go one per line when there are three or more commas,
                    // the list cannot fit on one line, or it would pass MaxLineLength at this
                    // indent. Example: "EXEC p @a = 1, @b = 2" has one comma and stays on one line
                    // if short.
                    int commas = CountCommas(i, ExecStops);
                    if (commas > 0)
                    {
                        int end = i;
                        int depth = 0;
                        for (int k = nextSig[i]; k < n; k = nextSig[k])
                        {
                            Token t = T[k];
                            if (t.Kind == TK.Semi || t.Kind == TK.Go)
                                break;
                            if (t.Kind == TK.LParen)
                            {
                                depth++;
                            }
                            else if (t.Kind == TK.RParen)
                            {
                                if (depth == 0)
                                    break;
                                depth--;
                            }
                            else if (depth == 0 && t.Kind == TK.Word && ExecStops.Contains(t.Up))
                            {
                                break;
                            }
                            end = k;
                        }
                        int len = InlineLen(i, end, 4 * O.MaxLineLength);
                        st.Multi = commas >= 3 || len < 0 || indent * IS + len > O.MaxLineLength;
                    }
                    Emit(i);
                    break;
                default:
                    // first = true keeps HandleToken from treating the statement's own first token
                    // as a list item or EXEC step, while clause handling still runs for SELECT,
                    // UPDATE and so on.
                    HandleToken(i, true);
                    break;
            }
            // Marks the line where the statement's first token ended, for Record.
            blk.LastLine = curLine;
        }

        private string KindOf(int i)
        {
            Token tok = T[i];
            // A statement starting with "(" is a parenthesized query.
            if (tok.Kind == TK.LParen)
                return "SELECT";
            if (tok.Kind != TK.Word)
                return "OTHER";
            switch (tok.Up)
            {
                case "SELECT":
                case "INSERT":
                case "UPDATE":
                case "DELETE":
                case "MERGE":
                case "WHILE":
                case "BEGIN":
                case "FETCH":
                case "DECLARE":
                case "SET":
                case "IF":
                    return tok.Up;
                case "WITH":
                    return "CTE";
                case "EXECUTE":
                case "EXEC":
                    return "EXEC";
                case "REVOKE":
                case "GRANT":
                case "DENY":
                    return "GRANT";
                case "CREATE":
                case "ALTER":
                    return "HEADER";
                case "DROP":
                case "TRUNCATE":
                    return "DDL";
                default:
                    return "OTHER";
            }
        }

        private bool IsJoinStart(int i, string u)
        {
            string pu = PU(i);
            string nu = NU(i);
            switch (u)
            {
                case "JOIN":
                    // Picks the first word of a join. JOIN starts one only without a prefix;
                    // LEFT/RIGHT only when not the LEFT( function; CROSS only before JOIN or
                    // APPLY; OUTER only as OUTER APPLY. Example: in "LEFT OUTER JOIN" only LEFT
                    // starts the line.
                    return !JoinPrefix.Contains(pu);
                case "FULL":
                case "INNER":
                    return true;
                case "LEFT":
                case "RIGHT":
                    return nu != "(";
                case "CROSS":
                    return nu == "JOIN" || nu == "APPLY";
                case "OUTER":
                    return nu == "APPLY" && !JoinPrefix.Contains(pu);
                default:
                    return false;
            }
        }

        private int CondIndent(Frame f)
        {
            // Indent for AND/OR lines: the parenthesis's CondBreak, else Base + 1 in WHERE, HAVING
            // and MERGE ON, else Base + 2 in a join ON; -1 leaves AND/OR inline, as in IF
            // conditions.
            if (f.Kind == FPAREN && f.CondBreak >= 0)
                return f.CondBreak;
            if (f.IsQuery)
            {
                switch (f.Clause)
                {
                    case "WHERE":
                    case "HAVING":
                    case "MERGEON":
                        return f.Base + 1;
                    case "ON":
                        return f.Base + 2;
                }
            }
            return -1;
        }

        private bool IsCondContext(Frame f)
        {
            // Places where a parenthesis holding AND/OR may be broken across lines: broken
            // parentheses, WHERE, HAVING, join or MERGE ON clauses, and the condition of IF/WHILE.
            return (f.Kind == FPAREN && f.CondBreak >= 0)
                || (f.IsQuery && (f.Clause == "WHERE" || f.Clause == "HAVING" || f.Clause == "ON" || f.Clause == "MERGEON"))
                || (f.Kind == FSTMT && st != null && (st.Kind == "IF" || st.Kind == "WHILE"));
        }

        /// <summary>
        /// Lays out a token inside a statement. It runs the SELECT modifier and statement-level
        /// steps first, then handles CASE, AND/OR and BETWEEN, then clause and header keywords, and
        /// then commas and parentheses; all other tokens are simply written.
        /// </summary>
        private void HandleToken(int i, bool first)
        {
            Token tok = T[i];
            string u = tok.Up;
            Frame f = Top;

            // In a multi-line SELECT, DISTINCT, ALL, TOP with its argument, PERCENT and WITH TIES
            // stay on the SELECT line, and the first column goes on a new line at Base + 1.
            // Example: "SELECT TOP 10 a, b" writes "SELECT TOP 10" and then a on the next line.
            if (f.ListPending && !first)
            {
                bool keep = false;
                if (f.TopPending)
                {
                    f.TopPending = false;
                    if (tok.Kind == TK.Number || tok.Kind == TK.LParen || tok.IsVar)
                        keep = true;
                }
                if (!keep && tok.Kind == TK.Word)
                {
                    if (u == "DISTINCT" || u == "ALL" || u == "PERCENT" || u == "TIES" || (u == "WITH" && NU(i) == "TIES"))
                    {
                        keep = true;
                    }
                    else if (u == "TOP")
                    {
                        f.TopPending = true;
                        keep = true;
                    }
                }
                if (!keep)
                {
                    f.ListPending = false;
                    Break(f.Base + 1);
                }
            }

            if (st != null && fr.Count == 1 && !first)
            {
                // EXEC phase 0 passes over the "@r =" return assignment and then picks either a
                // dynamic parenthesized EXEC (phase 3) or a procedure name (phase 1).
                if (st.Kind == "EXEC")
                {
                    switch (st.ExecPhase)
                    {
                        case 0:
                            bool isAssign = (tok.IsVar && nextSig[i] < n && T[nextSig[i]].Text == "=") || (tok.Kind == TK.Op && tok.Text == "=");
                            if (!isAssign)
                            {
                                if (tok.Kind == TK.LParen)
                                    st.ExecPhase = 3;
                                else if (tok.Kind == TK.Word || tok.Kind == TK.QIdent)
                                    st.ExecPhase = 1;
                            }
                            break;
                        case 1:
                            // The first token that is not part of the dotted name starts the
                            // arguments; in a multi-line EXEC they begin on a new line.
                            if (tok.Kind != TK.Dot && Prev(i)?.Kind != TK.Dot)
                            {
                                st.ExecPhase = 2;
                                if (st.Multi && tok.Kind != TK.Semi)
                                    Break(st.Indent + 1);
                            }
                            break;
                    }
                }
                else if (st.Kind == "HEADER" && st.HeaderType == "PROCEDURE" && tok.IsVar && !st.ParamsStarted)
                {
                    // A procedure parameter list without parentheses starts on a new line at its
                    // first variable.
                    st.ParamsStarted = true;
                    Break(st.Indent + 1);
                }
            }

            if (tok.Kind == TK.Word && !tok.IsVar)
            {
                // Inside CASE, WHEN and ELSE go one level deeper and END goes back to the CASE
                // level, but only when the CASE has more than one WHEN; END pops the CASE frame.
                if (f.Kind == FCASE)
                {
                    if (u == "WHEN" || u == "ELSE")
                    {
                        if (f.Multi)
                            Break(f.Base + 1);
                        Emit(i);
                        return;
                    }
                    if (u == "END")
                    {
                        if (f.Multi)
                            Break(f.Base);
                        Emit(i);
                        fr.RemoveAt(fr.Count - 1);
                        return;
                    }
                }

                switch (u)
                {
                    case "CASE":
                    {
                        // The CASE level is the level of the line it appears on; a CASE without a
                        // matching END stays on one line.
                        int close = match[i];
                        var frame = new Frame { Kind = FCASE, Base = EffIndent, Close = close };
                        frame.Multi = close > i && CountWhens(i, close) > 1;
                        Emit(i);
                        fr.Add(frame);
                        return;
                    }
                    case "AND":
                    case "OR":
                    {
                        // The AND that completes a BETWEEN stays inline and closes the BETWEEN.
                        if (u == "AND" && f.Between)
                        {
                            f.Between = false;
                            Emit(i);
                            return;
                        }
                        // Other AND/OR start a new line only where CondIndent gives a level.
                        int condIndent = CondIndent(f);
                        if (condIndent >= 0)
                            Break(condIndent);
                        Emit(i);
                        return;
                    }
                    case "BETWEEN":
                        f.Between = true;
                        Emit(i);
                        return;
                }

                // The first query keyword at statement level after the CTE definitions starts the
                // main query on its own line, and the statement takes that query's kind.
                if (st != null && st.Kind == "CTE" && !st.CteMain && fr.Count == 1 && QueryKinds.Contains(u))
                {
                    st.CteMain = true;
                    st.Kind = u;
                    f.IsQuery = true;
                    Break(st.Indent);
                }
                // The SELECT of a cursor declaration is laid out as a query one level deeper than
                // DECLARE.
                if (st != null && u == "SELECT" && !f.IsQuery && st.Kind == "DECLARE" && st.Cursor && fr.Count == 1)
                {
                    f.IsQuery = true;
                    f.Base = st.Indent + 1;
                }
                // Clause keywords are handled only in query frames; HandleClause returns false for
                // words it leaves to normal writing.
                if (f.IsQuery && HandleClause(i, u, f))
                    return;
                if (st != null && fr.Count == 1)
                {
                    // After CURSOR the DECLARE's commas and its SELECT are not handled as a
                    // variable list.
                    if (st.Kind == "DECLARE" && u == "CURSOR")
                        st.Cursor = true;
                    if (st.Kind == "HEADER" && HandleHeader(i, u))
                        return;
                }
                Emit(i);
                return;
            }

            switch (tok.Kind)
            {
                case TK.Comma:
                    HandleComma(i, f);
                    return;
                case TK.LParen:
                    HandleOpen(i, f);
                    return;
                case TK.RParen:
                    HandleClose(i);
                    return;
                default:
                    Emit(i);
                    return;
            }
        }

        private bool HandleClause(int i, string u, Frame f)
        {
            // Puts a query clause keyword on its own line at the frame's base, updates the frame's
            // clause state, and returns true when it wrote the token. It returns false when the
            // word is not acting as a clause here, and the caller writes it normally.
            bool atTop = fr.Count == 1;
            switch (u)
            {
                case "SELECT":
                    Break(f.Base);
                    // A SELECT at INSERT's statement level is INSERT's data source.
                    if (st != null && st.Kind == "INSERT" && atTop)
                        st.InsertBody = true;
                    f.Clause = "SELECT";
                    f.Between = false;
                    // Columns go one per line only with OneColumnPerLine and at least one
                    // top-level comma before the next clause.
                    f.Multi = O.OneColumnPerLine && CountCommas(i, SelectStops) > 0;
                    f.ListPending = f.Multi;
                    f.TopPending = false;
                    Emit(i);
                    return true;
                case "FROM":
                    // "IS DISTINCT FROM" is not a FROM clause.
                    if (PU(i) == "DISTINCT")
                        return false;
                    // "DELETE FROM t" stays on one line.
                    if (PU(i) != "DELETE")
                        Break(f.Base);
                    f.Clause = "FROM";
                    Emit(i);
                    return true;
                case "HAVING":
                case "WHERE":
                    Break(f.Base);
                    f.Clause = u;
                    f.Between = false;
                    Emit(i);
                    return true;
                case "GROUP":
                case "ORDER":
                    // GROUP and ORDER act as clauses only before BY.
                    if (NU(i) != "BY")
                        return false;
                    Break(f.Base);
                    f.Clause = u;
                    Emit(i);
                    return true;
                case "EXCEPT":
                case "UNION":
                case "INTERSECT":
                    Break(f.Base);
                    f.Clause = "";
                    Emit(i);
                    return true;
                case "INTO":
                    // INTO is a clause only in "SELECT … INTO".
                    if (f.Clause != "SELECT")
                        return false;
                    Break(f.Base);
                    f.Clause = "INTO";
                    Emit(i);
                    return true;
                case "OPTION":
                    // OPTION is a clause only when "(" follows.
                    if (NU(i) != "(")
                        return false;
                    Break(f.Base);
                    f.Clause = "OPTION";
                    Emit(i);
                    return true;
                case "FOR":
                {
                    string next = NU(i);
                    // FOR starts a clause only for XML, JSON and BROWSE.
                    if (next != "XML" && next != "JSON" && next != "BROWSE")
                        return false;
                    Break(f.Base);
                    f.Clause = "FOR";
                    Emit(i);
                    return true;
                }
                case "VALUES":
                    // VALUES is INSERT's source except in "DEFAULT VALUES".
                    if (st == null || st.Kind != "INSERT" || !atTop || PU(i) == "DEFAULT")
                        return false;
                    Break(f.Base);
                    st.InsertBody = true;
                    f.Clause = "VALUES";
                    Emit(i);
                    return true;
                case "EXEC":
                case "EXECUTE":
                    if (st == null || st.Kind != "INSERT" || st.InsertBody || !atTop)
                        return false;
                    Break(f.Base);
                    st.InsertBody = true;
                    Emit(i);
                    return true;
                case "SET":
                    // UPDATE's first SET starts a line with assignments at Base + 1. A MERGE
                    // "UPDATE SET" stays on the action line, with assignments at Base + 2 under
                    // the action.
                    if (st != null && st.Kind == "UPDATE" && !st.SetSeen && atTop)
                    {
                        st.SetSeen = true;
                        Break(f.Base);
                        f.SetIndent = f.Base + 1;
                    }
                    else if (st != null && st.Kind == "MERGE" && PU(i) == "UPDATE")
                    {
                        f.SetIndent = f.Base + 2;
                    }
                    else
                    {
                        return false;
                    }
                    f.Clause = "SET";
                    f.Multi = O.OneColumnPerLine && CountCommas(i, SetStops) > 0;
                    Emit(i);
                    return true;
                case "OUTPUT":
                    // OUTPUT is a clause only at statement level of INSERT, UPDATE, DELETE or
                    // MERGE.
                    if (st == null || !DmlKinds.Contains(st.Kind) || !atTop)
                        return false;
                    Break(f.Base);
                    f.Clause = "OUTPUT";
                    Emit(i);
                    return true;
                // MERGE's USING, WHEN and THEN are handled only at statement level.
                case "USING":
                    if (st == null || st.Kind != "MERGE" || !atTop)
                        return false;
                    Break(f.Base);
                    f.Clause = "USING";
                    Emit(i);
                    return true;
                case "WHEN":
                    if (st == null || st.Kind != "MERGE" || !atTop)
                        return false;
                    Break(f.Base);
                    f.Clause = "WHEN";
                    Emit(i);
                    return true;
                case "THEN":
                    // THEN ends a MERGE WHEN line, and the action that follows goes on the next
                    // line at Base + 1.
                    if (st == null || st.Kind != "MERGE" || !atTop || f.Clause != "WHEN")
                        return false;
                    Emit(i);
                    Break(f.Base + 1);
                    f.Clause = "ACTION";
                    return true;
                case "ON":
                    // A join's ON moves to its own line at Base + 2 only when the condition up to
                    // its first AND/OR does not fit. Example: MaxLineLength 80, column 60 and an
                    // ON width of 25 give 86, so ON breaks.
                    if (f.Clause == "FROM")
                    {
                        f.Clause = "ON";
                        f.Between = false;
                        if (inline == 0 && CurCol + 1 + OnLen(i) > O.MaxLineLength)
                            Break(f.Base + 2);
                        Emit(i);
                        return true;
                    }
                    // MERGE's ON stays on the USING line; the MERGEON clause lets its AND/OR break
                    // at Base + 1.
                    if (f.Clause == "USING")
                    {
                        f.Clause = "MERGEON";
                        Emit(i);
                        return true;
                    }
                    return false;
                default:
                    // A join starts a line at Base + 1 and sets the clause back to FROM, so its ON
                    // is treated as a join condition.
                    if ((f.Clause == "FROM" || f.Clause == "ON") && IsJoinStart(i, u))
                    {
                        Break(f.Base + 1);
                        f.Clause = "FROM";
                        Emit(i);
                        return true;
                    }
                    return false;
            }
        }

        private bool HandleHeader(int i, string u)
        {
            switch (u)
            {
                case "WITH":
                case "RETURNS":
                case "FOR":
                case "AFTER":
                case "INSTEAD":
                    // Header parts (WITH options, RETURNS, FOR, and AFTER/INSTEAD for triggers)
                    // start lines at the statement indent.
                    if ((u == "AFTER" || u == "INSTEAD") && st.HeaderType != "TRIGGER")
                        return false;
                    Break(st.Indent);
                    Emit(i);
                    return true;
                case "AS":
                {
                    Token prev = Prev(i);
                    // AS after a parameter variable or EXECUTE is a type or EXECUTE AS clause, not
                    // the start of the body.
                    if (prev != null && (prev.IsVar || prev.Up == "EXECUTE" || prev.Up == "EXEC"))
                        return false;
                    Break(st.Indent);
                    Emit(i);
                    // The body's statements start with a fresh count, so the first one after AS
                    // gets no blank line, and the header statement ends here.
                    Blk blk = TopB;
                    Record(blk);
                    blk.Count = 0;
                    blk.LastStart = -1;
                    EndStmt();
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes a comma, going to a new line as the frame and statement require. Lists always
        /// break; SELECT and SET lists break only when Multi; VALUES rows and FROM sources always
        /// break. Commas between CTE definitions, DECLARE variables, EXEC arguments and procedure
        /// parameters break as well.
        /// </summary>
        private void HandleComma(int i, Frame f)
        {
            if (f.Kind == FLIST)
            {
                ListComma(i, f.ListIndent);
                return;
            }
            if (f.IsQuery)
            {
                switch (f.Clause)
                {
                    case "SELECT":
                        if (f.Multi)
                        {
                            ListComma(i, f.Base + 1);
                            return;
                        }
                        break;
                    case "SET":
                        if (f.Multi)
                        {
                            ListComma(i, f.SetIndent);
                            return;
                        }
                        break;
                    case "VALUES":
                    case "FROM":
                        ListComma(i, f.Base + 1);
                        return;
                }
            }
            if (f.Kind == FSTMT && st != null)
            {
                // Each CTE definition starts a new line at the statement indent, and the comma
                // stays at the end of the line whatever CommaFirst says.
                if (st.Kind == "CTE" && !st.CteMain)
                {
                    Emit(i, false);
                    Break(st.Indent);
                    return;
                }
                if (st.Kind == "DECLARE" && st.Multi && !st.Cursor)
                {
                    ListComma(i, st.Indent + 1);
                    return;
                }
                if (st.Kind == "EXEC" && st.Multi && st.ExecPhase == 2)
                {
                    ListComma(i, st.Indent + 1);
                    return;
                }
                if (st.Kind == "HEADER" && st.HeaderType == "PROCEDURE" && st.ParamsStarted)
                {
                    ListComma(i, st.Indent + 1);
                    return;
                }
            }
            // Commas in any other place stay inline, attached to the previous token.
            Emit(i, false);
        }

        private void HandleOpen(int i, Frame f)
        {
            int close = match[i];
            Token prev = Prev(i);
            string pu = prev?.Up ?? "";
            bool atTop = fr.Count == 1 && st != null;
            bool? space = null;
            // A non-reserved name before "(" would be written like a function call, so a space is
            // forced where the parenthesis is a column or parameter list: INSERT's target columns,
            // CTE columns, CREATE TABLE, and a header's parameters.
            if (atTop && prev != null)
            {
                if ((prev.Kind == TK.Word && !prev.IsVar && !Reserved.Contains(prev.Up)) || prev.Kind == TK.QIdent)
                {
                    if ((st.Kind == "INSERT" && !st.InsertBody)
                        || (st.Kind == "CTE" && !st.CteMain)
                        || (st.CreateTable && !st.ListDone)
                        || (st.Kind == "HEADER" && !st.ParamsStarted))
                        space = true;
                }
            }

            int kind;
            // A parenthesis starting with SELECT is a subquery; otherwise it is a list only if
            // non-empty and in a list position.
            if (NU(i) == "SELECT")
            {
                kind = FSUB;
            }
            else
            {
                bool isList = close > i + 1
                    && (pu == "TABLE"
                        || (atTop && st.Kind == "HEADER" && !st.ParamsStarted && (st.HeaderType == "PROCEDURE" || st.HeaderType == "FUNCTION"))
                        || (atTop && st.CreateTable && !st.ListDone));
                kind = isList ? FLIST : FPAREN;
            }

            int openIndent = EffIndent;
            var frame = new Frame { Kind = kind, Close = close, OpenIndent = openIndent };
            if (kind == FSUB)
            {
                frame.IsQuery = true;
                frame.Base = openIndent + 1;
                // Table-source subqueries (after FROM, JOIN, APPLY or USING, after a comma in
                // FROM, or a CTE body) are always laid out on several lines. Others stay on one
                // line when they fit in half the line width and on the current line. Example:
                // width 80, column 30 and a 35-character subquery give 35 ≤ 40 and 66 ≤ 80, so it
                // stays inline.
                bool tableSource = pu == "FROM" || pu == "JOIN" || pu == "APPLY" || pu == "USING"
                    || (prev != null && prev.Kind == TK.Comma && f.IsQuery && f.Clause == "FROM")
                    || (atTop && st.Kind == "CTE" && !st.CteMain);
                // Inside an inline subquery every nested subquery is inline too.
                if (inline > 0)
                {
                    frame.Inline = true;
                }
                else if (!tableSource && close > i)
                {
                    int len = InlineLen(i, close, O.MaxLineLength);
                    if (len >= 0 && len <= O.MaxLineLength / 2 && CurCol + 1 + len <= O.MaxLineLength)
                        frame.Inline = true;
                }
            }
            else if (kind == FLIST)
            {
                frame.ListIndent = openIndent + 1;
            }
            else
            {
                frame.Hint = pu == "WITH";
                frame.Option = pu == "OPTION";
                // A condition parenthesis with top-level AND/OR that does not fit on the line gets
                // its AND/OR on lines one level past the opening indent.
                if (inline == 0 && close > i && IsCondContext(f) && HasTopAndOr(i, close))
                {
                    int len = InlineLen(i, close, 4 * O.MaxLineLength);
                    if (len < 0 || CurCol + 1 + len > O.MaxLineLength)
                        frame.CondBreak = openIndent + 1;
                }
            }

            // A header's parameters count as started at its first list or an empty "()", after
            // which parentheses are ordinary.
            if (atTop && st.Kind == "HEADER" && !st.ParamsStarted)
            {
                if (kind == FLIST || close == i + 1)
                    st.ParamsStarted = true;
            }
            // Only the first parenthesis of CREATE TABLE is its column list.
            if (atTop && st.CreateTable)
                st.ListDone = true;

            Emit(i, space);
            fr.Add(frame);
            // The inline counter rises only after the "(" is written, so the parenthesis itself
            // follows the normal layout.
            if (kind == FSUB && frame.Inline)
                inline++;
            // List items start on a new line one level past the opening indent.
            if (kind == FLIST)
                Break(frame.ListIndent);
        }

        private void HandleClose(int i)
        {
            // Finds the frame this ")" closes, looking down to index 1. A ")" with no frame
            // (unmatched, or the frame already gone) is simply written.
            int k = fr.Count - 1;
            while (k > 0 && fr[k].Close != i)
                k--;
            if (k <= 0)
            {
                Emit(i);
                return;
            }
            // Frames opened inside and never closed are dropped with the parenthesis, and their
            // inline counts are undone.
            for (int d = fr.Count - 1; d > k; d--)
            {
                if (fr[d].Kind == FSUB && fr[d].Inline)
                    inline--;
                fr.RemoveAt(d);
            }
            Frame frame = fr[k];
            // A multi-line subquery or list closes on its own line at the level where it was
            // opened.
            if ((frame.Kind == FSUB && !frame.Inline) || frame.Kind == FLIST)
                Break(frame.OpenIndent);
            Emit(i);
            fr.RemoveAt(k);
            if (frame.Kind == FSUB && frame.Inline)
                inline--;
        }

        /// <summary>
        /// Text to write for token i. When UppercaseKeywords is on, reserved words are upper-cased,
        /// built-ins only before "(", and contextual words only where IsContextual agrees.
        /// Variables, temp names, '$' words and parts of dotted names keep their case; these are
        /// exactly the changes SameTokens accepts.
        /// </summary>
        private string Display(int i)
        {
            Token tok = T[i];
            if (tok.Kind != TK.Word || !O.UppercaseKeywords)
                return tok.Text;
            char first = tok.Text[0];
            if (first == '#' || first == '$' || first == '@')
                return tok.Text;
            int p = prevSig[i];
            int next = nextSig[i];
            // A word next to a dot is part of an object name such as "dbo.user", so it keeps its
            // case.
            if ((p >= 0 && T[p].Kind == TK.Dot) || (next < n && T[next].Kind == TK.Dot))
                return tok.Text;
            string u = tok.Up;
            if (Reserved.Contains(u))
                return u;
            if (next < n && T[next].Kind == TK.LParen && Builtins.Contains(u))
                return u;
            if (Contextual.Contains(u))
            {
                if (IsContextual(i, u, p >= 0 ? T[p] : null, next < n ? T[next].Up : ""))
                    return u;
            }
            return tok.Text;
        }

        /// <summary>
        /// Decides whether a contextual word is acting as a keyword here, from the previous word,
        /// the next word and the current statement and frame. Example: TRY only after BEGIN or END,
        /// LEVEL only after ISOLATION, NOLOCK only inside a WITH (…) hint list.
        /// </summary>
        private bool IsContextual(int i, string u, Token p, string nu)
        {
            string pu = p?.Up ?? "";
            Frame top = fr.Count > 0 ? Top : null;
            switch (u)
            {
                case "TRY":
                case "CATCH":
                    return pu == "BEGIN" || pu == "END";
                case "APPLY":
                    return pu == "CROSS" || pu == "OUTER";
                case "MATCHED":
                    return pu == "WHEN" || pu == "NOT";
                case "TARGET":
                case "SOURCE":
                    if (pu == "BY")
                        return st?.Kind == "MERGE";
                    return false;
                case "USING":
                    return st?.Kind == "MERGE" && fr.Count == 1;
                case "INCLUDE":
                    return st?.Kind == "DDL" && nu == "(";
                case "THROW":
                    // THROW is a keyword only as the first token of a statement.
                    return i == startTok;
                case "OUT":
                case "OUTPUT":
                    if ((p != null && p.IsVar) || st?.Kind == "HEADER")
                        return true;
                    return st != null && DmlKinds.Contains(st.Kind) && fr.Count == 1;
                case "RETURNS":
                case "READONLY":
                    return st?.Kind == "HEADER";
                case "AFTER":
                case "INSTEAD":
                    return st?.Kind == "HEADER" && st.HeaderType == "TRIGGER";
                case "LOG":
                case "NOWAIT":
                case "ROLLUP":
                case "SETERROR":
                case "SCHEMABINDING":
                case "ENCRYPTION":
                case "TIES":
                case "CUBE":
                    if (pu == "WITH" || (pu == "," && st?.Kind == "HEADER"))
                        return true;
                    break;
                case "OWNER":
                case "CALLER":
                case "SELF":
                    if (pu == "AS")
                        return st?.Kind == "HEADER";
                    return false;
                case "ISOLATION":
                    return pu == "TRANSACTION";
                case "LEVEL":
                    return pu == "ISOLATION";
                case "COMMITTED":
                case "UNCOMMITTED":
                    return pu == "READ";
                case "SNAPSHOT":
                case "REPEATABLE":
                    return pu == "LEVEL";
                case "PRIOR":
                case "FIRST":
                case "ABSOLUTE":
                case "RELATIVE":
                case "NEXT":
                case "LAST":
                    return pu == "FETCH";
                case "ROW":
                case "ROWS":
                    switch (nu)
                    {
                        case "BETWEEN":
                        case "CURRENT":
                        case "UNBOUNDED":
                        case "PRECEDING":
                        case "FOLLOWING":
                        case "FETCH":
                        case "ONLY":
                            return true;
                    }
                    if (pu == "CURRENT")
                        return true;
                    break;
                case "ONLY":
                    return pu == "ROWS" || pu == "ROW";
                case "OFFSET":
                {
                    // OFFSET is a keyword only in "OFFSET n ROWS", so the second token after it is
                    // checked.
                    string after = NU2(i);
                    return after == "ROWS" || after == "ROW";
                }
                case "PARTITION":
                    return nu == "BY";
                case "RANGE":
                    return nu == "BETWEEN" || nu == "UNBOUNDED" || nu == "CURRENT";
                case "UNBOUNDED":
                    return nu == "PRECEDING" || nu == "FOLLOWING";
                case "PRECEDING":
                case "FOLLOWING":
                    if (pu == "UNBOUNDED" || pu == "ROW")
                        return true;
                    return p != null && p.Kind == TK.Number;
                case "XML":
                case "JSON":
                    return pu == "FOR";
                case "RAW":
                case "EXPLICIT":
                case "PATH":
                case "AUTO":
                    return pu == "XML" || pu == "JSON";
                case "DELAY":
                case "TIME":
                    return pu == "WAITFOR";
            }

            // SET options such as NOCOUNT count only right after SET, or after a comma in a SET
            // statement.
            if (SetOptions.Contains(u))
            {
                if (pu == "SET" || (pu == "," && st?.Kind == "SET"))
                    return true;
            }
            if (u == "SERIALIZABLE" && pu == "LEVEL")
                return true;
            // Hint and option words count only right after "(" or "," inside a WITH (…) or OPTION
            // (…) parenthesis.
            if (top != null && (pu == "(" || pu == ","))
            {
                if (top.Hint && HintWords.Contains(u))
                    return true;
                if (top.Option && OptionWords.Contains(u))
                    return true;
            }
            if ((u == "LOOP" || u == "HASH") && nu == "JOIN")
                return true;
            if (top != null && top.Clause == "FOR" && ForXmlWords.Contains(u))
                return true;
            if (u == "RECOMPILE" && pu == "WITH")
                return true;
            // Cursor options count only in DECLARE … CURSOR before its query begins.
            if (CursorOptions.Contains(u) && st != null && st.Kind == "DECLARE" && st.Cursor && top != null && !top.IsQuery)
                return true;
            return false;
        }
    }

    internal enum TK
    {
        Word = 0,
        QIdent = 1,
        String = 2,
        Number = 3,
        Op = 4,
        Comma = 5,
        Dot = 6,
        Semi = 7,
        LParen = 8,
        RParen = 9,
        LineComment = 10,
        BlockComment = 11,
        /// <summary>
        /// Used both for GO batch separators and for sqlcmd lines; the engine treats both as batch
        /// boundaries.
        /// </summary>
        Go = 12,
    }
}
