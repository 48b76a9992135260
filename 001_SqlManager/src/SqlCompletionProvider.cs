using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>
/// Completion list for the T-SQL editor: keywords, functions, data types, objects, columns,
/// aliases and variables, depending on the context at the caret.
/// </summary>
public sealed class SqlCompletionProvider
{
    /// <summary>
    /// One name part: a bracketed name in which "]]" stands for a literal ']', a double-quoted
    /// name, or a plain word that may start with '_', '@' or '#'.
    /// </summary>
    private const string Ident = @"(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)";

    private const double JoinPriority = 10.0;

    private readonly Func<DbMetadata?> _meta;

    public SqlCompletionProvider(Func<DbMetadata?> meta)
    {
        _meta = meta;
    }

    /// <summary>
    /// References to tables/views in the FROM/JOIN/UPDATE/INTO/APPLY clauses of a batch.
    /// Alias: AS alias or just alias (word that follows the object name).
    /// </summary>
    private static readonly Regex TableRefRegex = new(
        @"\b(?<kw>FROM|JOIN|UPDATE|INTO|APPLY|MERGE|USING)\s+" +
        @"(?<name>(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)(?:\s*\.\s*(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)){0,2})" +
        @"(?:\s*\([^)]*\))?" + // TVF arguments
        @"(?:\s+(?:AS\s+)?(?<alias>(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)))?" +
        @"|,\s*(?<name>(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)(?:\s*\.\s*(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)){0,2})(?:\s+(?:AS\s+)?(?<alias>(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>FROM, SELECT or ';': a name after a comma is a table only when the nearest of these
    /// before it is FROM.</summary>
    private static readonly Regex ClauseMark = new(@"\b(?:FROM|SELECT)\b|;", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex VariableRegex = new(
        @"(?<![\w@])@[A-Za-z_][\w@#$]*", RegexOptions.Compiled);

    /// <summary>
    /// GO splits batches only when it stands alone on its line, optionally followed by a "--"
    /// comment. "GO" inside a statement line does not split the text.
    /// </summary>
    private static readonly Regex GoLine =
        new(@"^\s*GO\s*(?:--.*)?$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Part of a (possibly bracketed/quoted) name: [a]]b], "x", plain.</summary>
    private static readonly Regex IdentPart = new(Ident, RegexOptions.Compiled);

    /// <summary>
    /// Names starting with "@@" are left out here. They are offered only after the user types '@',
    /// through SystemFunctionItems.
    /// </summary>
    private static readonly Lazy<SqlCompletionData[]> FunctionItems = new(() =>
        SqlKeywords.Functions.Where(f => !f.StartsWith("@@"))
            .Select(f => new SqlCompletionData(f, CompletionKind.Function, "funkcja", null, 0.8)).ToArray());

    private static readonly Lazy<SqlCompletionData[]> SystemFunctionItems = new(() =>
        SqlKeywords.Functions.Where(f => f.StartsWith("@@"))
            .Select(f => new SqlCompletionData(f, CompletionKind.Function, "funkcja systemowa", null, 0.0)).ToArray());

    private static readonly Lazy<SqlCompletionData[]> DataTypeItems = new(() =>
        SqlKeywords.DataTypes.Select(t => new SqlCompletionData(t, CompletionKind.DataType, "typ danych", null, 0.2)).ToArray());

    private static readonly Lazy<SqlCompletionData[]> KeywordItems = new(() =>
        SqlKeywords.Keywords.Distinct().Select(k => new SqlCompletionData(k, CompletionKind.Keyword, null, null, 0.9)).ToArray());

    /// <summary>Object completions per metadata (schemas, tables, views, procedures, functions):
    /// mode 0 = all objects, 1 = FROM/JOIN/UPDATE/INTO (tables and views only),
    /// 2 = EXEC/PROCEDURE (procedures only).</summary>
    private static readonly ConditionalWeakTable<DbMetadata, SqlCompletionData[][]> ObjectItemsCache = new();

    /// <summary>"... JOIN name [alias] [WITH (...)] ON" at the end of the statement head.</summary>
    private static readonly Regex JoinOnTail = new(
        @"\bJOIN\s+(?<name>(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)(?:\s*\.\s*(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)){0,2})" +
        @"(?:\s+(?:AS\s+)?(?<alias>(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][\w@#$]*)))?" +
        @"(?:\s+WITH\s*\([^)]*\))?\s+ON\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.RightToLeft);

    private static readonly ConditionalWeakTable<DbObject, HashSet<string>> ColumnSets = new();

    private static readonly ISet<string> EmptySet = new HashSet<string>();

    private static SqlCompletionData[] ObjectItems(DbMetadata meta, int mode)
    {
        var cached = ObjectItemsCache.GetValue(meta, _ => new SqlCompletionData[3][]);
        // Each metadata instance gets three lazily filled slots, one per mode. The
        // ConditionalWeakTable drops the slots when that metadata object is no longer referenced,
        // so reloaded metadata builds new lists.
        return cached[mode] ??= BuildObjectItems(meta, mode == 1, mode == 2);
    }

    private static SqlCompletionData[] BuildObjectItems(DbMetadata meta, bool wantsTable, bool wantsProc)
    {
        var items = new List<SqlCompletionData>(meta.Objects.Count + 8);
        foreach (var schema in meta.Schemas)
            items.Add(new SqlCompletionData(schema, CompletionKind.Schema, "schemat", DbObject.QuoteIfNeeded(schema), 0.5));

        foreach (var obj in meta.Objects)
        {
            if (obj.Kind == DbObjectKind.Database) continue;
            // Restricted contexts: tables and views vs. stored procedures.
            var isTableOrView = obj.Kind is DbObjectKind.Table or DbObjectKind.View or DbObjectKind.SystemTable;
            if (wantsTable && !isTableOrView) continue;
            if (wantsProc && obj.Kind != DbObjectKind.Procedure) continue;
            // Objects in dbo are inserted without a schema prefix. Objects in other schemas get
            // "schema.name", with each part quoted as needed.
            var insert = obj.Schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)
                ? DbObject.QuoteIfNeeded(obj.Name)
                : DbObject.QuoteIfNeeded(obj.Schema) + "." + DbObject.QuoteIfNeeded(obj.Name);
            // In a FROM/JOIN or EXEC context objects rank at 2.0 instead of 1.0, so they sort
            // above keywords (0.9) and functions (0.8).
            items.Add(new SqlCompletionData(obj.Name, KindOf(obj), $"{obj.Schema} · {obj.KindLabel}", insert,
                (wantsTable || wantsProc) ? 2.0 : 1.0, ObjectTooltip(obj)));
        }

        return [.. items];
    }

    public static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$';

    public List<SqlCompletionData> GetItems(string text, int caret, out int wordStart, out string typed)
    {
        var result = new List<SqlCompletionData>();

        wordStart = caret;
        while (wordStart > 0 && IsIdentChar(text[wordStart - 1])) wordStart--;
        typed = text[wordStart..caret];

        // Inside a comment or string: no hints.
        if (IsInCommentOrString(text, wordStart)) return result;

        // A word starting with a digit is a number, for example "1" or the "5" in "1.5", so
        // nothing is suggested for it.
        if (typed.Length > 0 && char.IsDigit(typed[0])) return result; // a number is not an identifier

        var batch = CurrentBatch(text, caret);
        var refs = ParseTableRefs(batch);
        var meta = _meta();

        var qualifier = ReadQualifier(text, wordStart);
        if (qualifier is { Count: > 0 })
        {
            if (meta is null) return result;
            AddQualified(result, qualifier, refs, meta);
            // "JOIN schema." - related tables of that schema as well.
            int qualifierStart = wordStart - 1 - qualifier[0].Length;
            if (qualifier.Count == 1 && meta.IsSchema(qualifier[0]) && PreviousWord(text, qualifierStart) == "JOIN")
                AddJoinTables(result, text, caret, qualifierStart, meta, false);
            return result;
        }

        if (typed.StartsWith('@'))
        {
            // The exact word being typed is skipped so that a half-typed variable does not suggest
            // itself.
            foreach (var v in VariableRegex.Matches(batch).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!v.Equals(typed, StringComparison.OrdinalIgnoreCase))
                    result.Add(new SqlCompletionData(v, CompletionKind.Variable, "zmienna", null, 3.0));
            result.AddRange(SystemFunctionItems.Value);
            return result;
        }

        var prevWord = PreviousWord(text, wordStart);
        bool wantsObject = prevWord is "FROM" or "JOIN" or "INTO" or "UPDATE" or "APPLY" or "TABLE" or "MERGE" or "USING";
        bool wantsProc = prevWord is "EXEC" or "EXECUTE" or "PROCEDURE" or "PROC";

        bool conditionCtx = false;
        if (prevWord == "ON")
        {
            conditionCtx = AddJoinConditions(result, text, caret, wordStart, typed, meta);
            // Right after "ON " only join conditions are shown. Once the user types something, the
            // general list is added as well.
            if (conditionCtx && typed.Length == 0)
                return result; // "ON " - only the join conditions until the user starts typing
        }
        else if (prevWord == "JOIN")
        {
            AddJoinTables(result, text, caret, wordStart, meta, true);
        }

        if (meta is not null)
            result.AddRange(ObjectItems(meta, wantsProc ? 2 : wantsObject ? 1 : 0));

        // EXEC/EXECUTE: only procedures.
        if (wantsProc)
            return result;

        if (!wantsObject)
        {
            // Aliases and columns of tables referenced in the batch; the first one wins for a repeated column name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in refs)
            {
                // In an ON condition aliases are not offered separately, because the join
                // conditions already contain them.
                if (r.Alias is not null && !conditionCtx)
                {
                    result.Add(new SqlCompletionData(DbMetadata.Unquote(r.Alias), CompletionKind.Alias,
                        "alias → " + r.Name, r.Alias, 3.0));
                }
                DbObject? obj = meta is null ? null : ResolveObject(meta, r.Name);
                if (obj is not null)
                {
                    var doc = XlDocumentation.GetTableDoc(obj);
                    foreach (var c in obj.Columns)
                        if (seen.Add(c.Name))
                            result.Add(ColumnItem(obj, c, doc, c.Type + " · " + obj.Name, 4.0));
                }
            }

            foreach (var v in VariableRegex.Matches(batch).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
                result.Add(new SqlCompletionData(v, CompletionKind.Variable, "zmienna", null, 2.0));

            result.AddRange(FunctionItems.Value);
            result.AddRange(DataTypeItems.Value);
        }

        result.AddRange(KeywordItems.Value);
        return result;
    }

    /// <summary>Suggestions for the ON condition: equality of columns from the last table
    /// with a column of already listed tables (matching a name pair), then a universal basic condition.</summary>
    private static bool AddJoinConditions(List<SqlCompletionData> result, string text, int caret, int wordStart, string typed, DbMetadata? meta)
    {
        try
        {
            var head = StatementHead(text, caret, wordStart);
            var m = JoinOnTail.Match(head);
            if (!m.Success) return false;
            string? alias = m.Groups["alias"].Success ? m.Groups["alias"].Value : null;
            // A reserved word caught in the alias position is a keyword, not an alias, so the
            // table's own name is used as the qualifier instead.
            if (alias is not null && SqlKeywords.IsReserved(DbMetadata.Unquote(alias))) alias = null;
            var joinTable = ToJoinTable(m.Groups["name"].Value, alias);
            if (joinTable is null) return false;
            // Only references before the matched JOIN are compared with the joined table, so the
            // table is never paired with itself.
            var refs = XlRefs(ParseTableRefs(head[..m.Index]));
            if (refs.Count == 0) return false;

            // This flag is true when nothing is typed yet, when the typed text matches the joined
            // table's qualifier, or when it matches none of the earlier qualifiers. For "ON o"
            // with the joined alias "o", it is true.
            bool firstItemPhase = typed.Length == 0 ||
                DbMetadata.Unquote(joinTable.Qualifier).StartsWith(typed, StringComparison.OrdinalIgnoreCase) ||
                !refs.Any(e => DbMetadata.Unquote(e.Qualifier).StartsWith(typed, StringComparison.OrdinalIgnoreCase));

            var suggestions = XlJoinHints.ConditionsFor(joinTable, refs, ColumnsProvider(meta), firstItemPhase);
            for (int i = 0; i < suggestions.Count; i++)
            {
                string? tip = suggestions[i].Tooltip;
                result.Add(new SqlCompletionData(suggestions[i].Condition, CompletionKind.Join,
                    suggestions[i].Detail, suggestions[i].Condition, JoinPriority - i / 1000.0,
                    () => tip));
            }
            return suggestions.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Suggestions after JOIN: tables related to those already in the statement by a matching
    /// column name pair, placed above the main list.</summary>
    private static void AddJoinTables(List<SqlCompletionData> result, string text, int caret, int joinEnd,
        DbMetadata? meta, bool withSchema)
    {
        try
        {
            var refs = ParseTableRefs(StatementHead(text, caret, joinEnd));
            var tables = XlRefs(refs);
            if (tables.Count == 0)
                return;

            var usedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in refs)
            {
                // Table names and aliases already used in the statement go into this set, which is
                // passed to RelatedTables.
                usedColumns.Add(DbMetadata.Unquote(LastPart(r.Name)));
                if (r.Alias is not null) usedColumns.Add(DbMetadata.Unquote(r.Alias));
            }

            var related = XlJoinHints.RelatedTables(tables, usedColumns, ColumnsProvider(meta), 300);
            for (int i = 0; i < related.Count; i++)
            {
                var suggestion = related[i];
                string? tip = suggestion.Tooltip;
                // Without withSchema the insert text has no schema, because after "JOIN schema."
                // the user has already typed it.
                result.Add(new SqlCompletionData(suggestion.Text, CompletionKind.TableName, suggestion.Detail,
                    suggestion.InsertText(withSchema ? suggestion.Other.Schema ?? XlDocumentation.DocSchema : null),
                    JoinPriority - i / 1000.0, () => tip));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The statement before <paramref name="end"/> (from the last ';' in the current batch),
    /// with comments and strings stripped.
    /// </summary>
    private static string StatementHead(string text, int caret, int end)
    {
        var (batch, start) = CurrentBatchWithStart(text, caret);
        // The end position is made relative to the batch and clamped, so a position outside the
        // batch still gives a valid slice.
        var body = StripCommentsAndStrings(batch[..Math.Clamp(end - start, 0, batch.Length)]);
        // Comments and strings are stripped first, so a ';' inside them does not cut the
        // statement.
        int semicolon = body.LastIndexOf(';');
        return semicolon >= 0 ? body[(semicolon + 1)..] : body;
    }

    /// <summary>Join-hint tables for the table references; a reference that cannot be converted
    /// or repeats a qualifier is omitted.</summary>
    private static List<XlJoinTable> XlRefs(List<TableRef> refs)
    {
        var result = new List<XlJoinTable>();
        foreach (var r in refs)
        {
            if (ToJoinTable(r.Name, r.Alias) is not { } jt) continue;
            if (result.Any(x => Same(x.Qualifier, jt.Qualifier))) continue;
            result.Add(jt);
        }
        return result;
    }

    private static XlJoinTable? ToJoinTable(string name, string? alias)
    {
        var parts = SplitName(name);
        if (parts.Count == 0) return null;
        string? schema = parts.Count > 1 ? DbMetadata.Unquote(parts[^2]) : null;
        // A schema-qualified name from any schema other than the documented one gives no join-hint
        // table.
        if (schema is not null && !schema.Equals(XlDocumentation.DocSchema, StringComparison.OrdinalIgnoreCase))
            return null; // only the documented schema
        string card = DbMetadata.Unquote(parts[^1]);
        // Temporary tables ("#x") and table variables ("@x") have no documentation and are
        // skipped.
        if (card.Length == 0 || card[0] is '#' or '@') return null;
        // The qualifier is the alias if there is one, otherwise the bare table name part as
        // written.
        return new XlJoinTable(card, parts.Count > 1 ? parts[^2] : null, alias ?? parts[^1]);
    }

    private static XlJoinHints.ColumnsProvider ColumnsProvider(DbMetadata? meta) => table =>
    {
        if (meta is null) return null;
        var obj = meta.Find(XlDocumentation.DocSchema, table);
        // Without metadata the provider returns null. For an object that is unknown or is not a
        // table it returns an empty set.
        if (obj is null || obj.Kind != DbObjectKind.Table) return EmptySet;
        // The column set of each object is built once and case-insensitive, and it is kept only as
        // long as the object lives.
        return ColumnSets.GetValue(obj, o => new HashSet<string>(o.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase));
    };

    /// <summary>Completions after a qualifier: columns of an alias/table, objects of a schema,
    /// or columns of a multi-part name.</summary>
    private static void AddQualified(List<SqlCompletionData> result, List<string> parts, List<TableRef> refs, DbMetadata meta)
    {
        if (parts.Count == 1)
        {
            string q = parts[0];
            // An alias match takes precedence over a match on a table's last name part.
            var r = refs.FirstOrDefault(x => x.Alias is not null && Same(x.Alias, q))
                    ?? refs.FirstOrDefault(x => Same(LastPart(x.Name), q));
            DbObject? obj = r is not null ? ResolveObject(meta, r.Name) : null;
            // When no reference matches and q is not a schema, q is looked up directly as an
            // object name without a schema.
            if (obj is null && !meta.IsSchema(q))
                obj = meta.Find(null, q);
            if (obj is not null)
                AddColumns(result, obj);
            if (meta.IsSchema(q))
            {
                foreach (var o in meta.Objects.Where(o => Same(o.Schema, q) && o.Kind != DbObjectKind.Database))
                    result.Add(new SqlCompletionData(o.Name, KindOf(o), o.KindLabel, DbObject.QuoteIfNeeded(o.Name), 1.0, ObjectTooltip(o)));
            }
        }
        else
        {
            var obj = meta.Find(parts[^2], parts[^1]);
            if (obj is not null)
                AddColumns(result, obj);
        }
    }

    /// <summary>Columns of <paramref name="obj"/> in their table order.</summary>
    private static void AddColumns(List<SqlCompletionData> result, DbObject obj)
    {
        var doc = XlDocumentation.GetTableDoc(obj);
        for (int i = 0; i < obj.Columns.Count; i++)
            result.Add(ColumnItem(obj, obj.Columns[i], doc, obj.Columns[i].Type, 5d - i / 10000d));
    }

    private static SqlCompletionData ColumnItem(DbObject? obj, DbColumn c, XlTableDoc? doc, string detail, double priority)
    {
        string? docText = doc?.ColumnText(c.Name);
        // The detail line shows at most the first 60 characters of the documentation. The full
        // text is shown only in the tooltip.
        if (docText is not null) detail += " – " + (docText.Length > 60 ? docText[..60] + "…" : docText);
        return new SqlCompletionData(c.Name, CompletionKind.Column, detail, DbObject.QuoteIfNeeded(c.Name), priority,
            doc is null ? null : () => doc.ColumnText(c.Name, full: true));
    }

    /// <summary>Documentation tooltip for documented tables; null for other objects.</summary>
    private static Func<string?>? ObjectTooltip(DbObject o)
    {
        // The tooltip text is read only when the tooltip is shown, and only documented tables get
        // one.
        if (!XlDocumentation.IsXlObject(o) || o.Kind != DbObjectKind.Table)
            return null;
        return () =>
        {
            var doc = XlDocumentation.GetTableDoc(o);
            if (doc is null) return null;
            return doc.LongDescription.Length > 0 ? doc.LongDescription : doc.Description;
        };
    }

    private static CompletionKind KindOf(DbObject o) => o.Kind switch
    {
        DbObjectKind.Table => CompletionKind.Table,
        DbObjectKind.View => CompletionKind.View,
        DbObjectKind.Procedure => CompletionKind.Procedure,
        _ => CompletionKind.Function2,
    };

    private static bool Same(string a, string b) => DbMetadata.Unquote(a).Equals(DbMetadata.Unquote(b), StringComparison.OrdinalIgnoreCase);

    private static string LastPart(string name) => SplitName(name)[^1];

    private static List<string> SplitName(string name) => [.. IdentPart.Matches(name).Select(m => m.Value)];

    private static DbObject? ResolveObject(DbMetadata meta, string name)
    {
        var parts = SplitName(name);
        return parts.Count switch
        {
            0 => null,
            1 => meta.Find(null, parts[0]),
            _ => meta.Find(parts[^2], parts[^1]),
        };
    }

    private static List<TableRef> ParseTableRefs(string batch)
    {
        var result = new List<TableRef>();
        // Comments and strings are stripped first so that FROM or JOIN inside them is not read as
        // a table reference.
        foreach (Match m in TableRefMatches(StripCommentsAndStrings(batch)))
        {
            var name = m.Groups["name"].Value;
            // Table variables, derived tables and reserved words caught after FROM/INTO and
            // similar keywords are not object references.
            if (name.StartsWith('@') || name.StartsWith('(') || SqlKeywords.IsReserved(DbMetadata.Unquote(name)))
                continue;
            string? alias = m.Groups["alias"].Success ? m.Groups["alias"].Value : null;
            if (alias is not null && SqlKeywords.IsReserved(DbMetadata.Unquote(alias))) alias = null;
            result.Add(new(name, alias));
        }
        return result;
    }

    /// <summary>
    /// TableRefRegex matches, but a comma outside a FROM list, as in a select list, starts no table
    /// reference; the text after such a comma is read again.
    /// </summary>
    private static IEnumerable<Match> TableRefMatches(string code)
    {
        var marks = ClauseMark.Matches(code);
        int k = -1;
        for (var m = TableRefRegex.Match(code); m.Success;)
        {
            while (k + 1 < marks.Count && marks[k + 1].Index < m.Index) k++;
            if (m.Groups["kw"].Success || k >= 0 && marks[k].Value.Equals("FROM", StringComparison.OrdinalIgnoreCase))
            {
                yield return m;
                m = m.NextMatch();
            }
            else m = TableRefRegex.Match(code, m.Index + 1);
        }
    }

    /// <summary>
    /// If the caret is after a period, the text is read back as a multi-part name:
    /// "a.b.c." → ["a", "b", "c"], otherwise (no dot directly before the word) null.
    /// </summary>
    private static List<string>? ReadQualifier(string text, int wordStart)
    {
        int p = wordStart;
        // Without a dot directly before the word there is no qualifier, and the caller falls
        // through to the unqualified list.
        if (p == 0 || text[p - 1] != '.') return null;

        var parts = new List<string>();
        while (p > 0 && text[p - 1] == '.')
        {
            p--; // the dot; p points at the end of the preceding part
            int partEnd = p;
            if (p > 0 && text[p - 1] == ']') // [xxx] part
            {
                p--;
                while (p > 0 && text[p - 1] != '[') p--;
                // A ']' without a matching '[' before it means no qualifier can be read.
                if (p == 0) return null;
                p--; // include the '['
            }
            else
            {
                while (p > 0 && IsIdentChar(text[p - 1])) p--;
            }
            // If a dot has nothing before it, as in ".x", the parts read so far are kept. When
            // there are none, the result is null.
            if (p == partEnd) return parts.Count > 0 ? parts : null; // no part before the dot
            parts.Insert(0, text[p..partEnd]);
        }
        return parts;
    }

    private static string? PreviousWord(string text, int pos)
    {
        int end = pos;
        while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
        int start = end;
        while (start > 0 && IsIdentChar(text[start - 1])) start--;
        // The word is upper-cased so that callers can compare it with keywords such as "JOIN"
        // regardless of case.
        return start < end ? text[start..end].ToUpperInvariant() : null;
    }

    /// <summary>Fragment between GO lines that contains the caret; other batches do not see table names.</summary>
    private static string CurrentBatch(string text, int caret) => CurrentBatchWithStart(text, caret).Item1;

    private static (string Batch, int Start) CurrentBatchWithStart(string text, int caret)
    {
        int start = 0, end = text.Length;
        foreach (Match m in GoLine.Matches(text))
        {
            // A GO line ending at or before the caret moves the start past it. The first GO line
            // starting at or after the caret ends the batch.
            if (m.Index + m.Length <= caret) start = m.Index + m.Length;
            else if (m.Index >= caret) { end = m.Index; break; }
        }
        return (text[start..end], start);
    }

    /// <summary>
    /// Is the position <paramref name="pos"/> inside a comment (-- / /* */) or a string ('...')?
    /// An unterminated comment or string reaches to the end of the text.
    /// </summary>
    public static bool IsInCommentOrString(string text, int pos)
    {
        int i = 0;
        while (i < pos)
        {
            char ch = text[i];
            if (ch == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                int nl = text.IndexOf('\n', i);
                // A "--" comment with no newline before the caret reaches the caret.
                if (nl < 0 || nl >= pos) return true;
                i = nl + 1;
            }
            else if (ch == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0 || end + 2 > pos) return true;
                i = end + 2;
            }
            else if (ch == '\'')
            {
                int j = i + 1;
                while (true)
                {
                    j = text.IndexOf('\'', j);
                    if (j < 0 || j >= pos) return true;
                    // A doubled quote ("''") is an escaped quote, so the string continues past it.
                    if (j + 1 < text.Length && text[j + 1] == '\'') { j += 2; continue; } // '' inside a string
                    break;
                }
                i = j + 1;
            }
            else i++;
        }
        return false;
    }

    /// <summary>Comments are replaced with a space and strings with '' so that they are not parsed as names.</summary>
    private static string StripCommentsAndStrings(string s) =>
        Regex.Replace(s, @"--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'", m => m.Value.StartsWith('\'') ? "''" : " ",
            RegexOptions.Singleline);

    private sealed record TableRef(string Name, string? Alias);
}
