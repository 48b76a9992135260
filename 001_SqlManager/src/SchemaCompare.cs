/*
 * Compares two schema snapshots and turns their differences into summaries, preview diffs, DDL
 * statements and a text report; the source is the model and the target is the database to change.
 * Compare walks the tables and modules of both snapshots. It uses CompareTables and CompareSet for
 * table parts, and NormalizeDefinition plus LineDiff for module bodies, then returns the items
 * sorted. DetailLines rebuilds table scripts through CreateTableScript and TableText, or
 * normalizes module definitions, and passes both sides to LineDiff, whose middle section is solved
 * by MyersMiddle. In every pairwise text the target side comes first and the source side second.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>
/// Porównuje dwie migawki struktury (źródło wzorcowe vs cel do edycji),
/// generuje raport różnic i instrukcje DDL dla obiektów.
/// </summary>
public static class SchemaCompare
{
    /// <summary>
    /// Brackets an identifier and doubles any closing bracket inside it, so "a]b" becomes "[a]]b]".
    /// </summary>
    public static string Q(string name) => "[" + name.Replace("]", "]]") + "]";
    public static string Key(string schema, string name) => schema + "\u0001" + name;
    /// <summary>
    /// Any status other than the two one-sided ones is labelled as different.
    /// </summary>
    public static string StatusLabel(SchemaDiffStatus s) => s switch
    {
        SchemaDiffStatus.OnlyInSource => "Tylko w źródle",
        SchemaDiffStatus.OnlyInTarget => "Tylko w celu",
        _ => "Różni się",
    };

    /// <summary>
    /// The default arm labels triggers and any other unmatched type.
    /// </summary>
    public static string TypeLabel(SchemaObjectType t) => t switch
    {
        SchemaObjectType.Table => "Tabela",
        SchemaObjectType.View => "Widok",
        SchemaObjectType.Procedure => "Procedura",
        SchemaObjectType.ScalarFunction => "Funkcja skalarna",
        SchemaObjectType.TableFunction => "Funkcja tabelaryczna",
        _ => "Wyzwalacz",
    };

    /// <summary>Słowo kluczowe typu obiektu w instrukcjach CREATE / ALTER.</summary>
    public static string SqlKeyword(SchemaObjectType t) => t switch
    {
        SchemaObjectType.Table => "TABLE",
        SchemaObjectType.View => "VIEW",
        SchemaObjectType.Procedure => "PROCEDURE",
        SchemaObjectType.Trigger => "TRIGGER",
        _ => "FUNCTION",
    };

    /// <summary>Typ kolumny jak w definicji CREATE TABLE (długości, precyzja).</summary>
    public static string FormatType(string type, int maxLength, int precision, int scale)
    {
        // max_length comes in bytes, and -1 means max. For nvarchar and nchar it is halved because
        // each character takes two bytes, so 100 becomes nvarchar(50). A float precision of 53 and
        // a time scale of 7 are left out, so they match DDL written without them.
        return type.ToLowerInvariant() switch
        {
            "varchar" or "char" or "varbinary" or "binary" => type + "(" + (maxLength == -1 ? "max" : maxLength.ToString()) + ")",
            "nvarchar" or "nchar" => type + "(" + (maxLength == -1 ? "max" : (maxLength / 2).ToString()) + ")",
            "decimal" or "numeric" => $"{type}({precision},{scale})",
            "float" when precision != 53 => $"{type}({precision})",
            "datetime2" or "time" or "datetimeoffset" => scale == 7 ? type : $"{type}({scale})",
            _ => type,
        };
    }

    /// <summary>Linie definicji bez końcowych spacji; puste linie na początku i na końcu odcinane.</summary>
    public static List<string> Lines(string? text)
    {
        // Null or empty text gives an empty list rather than one blank line.
        if (string.IsNullOrEmpty(text))
            return [];
        // CRLF and lone CR are turned into LF before splitting, so the same text saved with
        // different line endings yields equal lines.
        var all = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd()).ToList();
        // Only blank lines at the edges are removed; blank lines inside the body stay, so inner
        // lines keep their relative positions.
        while (all.Count > 0 && all[0].Length == 0)
            all.RemoveAt(0);
        while (all.Count > 0 && all[^1].Length == 0)
            all.RemoveAt(all.Count - 1);
        return all;
    }

    /// <summary>
    /// Początkowe CREATE (lub CREATE OR ALTER) wraz z poprzedzającymi je białymi znakami i komentarzami.
    /// </summary>
    private static readonly Regex LeadingCreate =
        new(@"\A((?:\s+|--[^\n]*\n|/\*.*?\*/)*)CREATE(?:\s+OR\s+ALTER)?\b", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches any run of whitespace, line breaks included; it is used both to collapse whitespace
    /// and to remove it.
    /// </summary>
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches one punctuation character together with the spaces around it. Punctuation here
    /// excludes word characters, whitespace, @, #, $, brackets and quotes, so variables and
    /// bracketed or quoted names keep their neighbouring spaces; "a = b" becomes "a=b".
    /// </summary>
    private static readonly Regex SpacesAroundPunct = new(@"\s*([^\w\s@#$\[\]""'])\s*", RegexOptions.Compiled);

    /// <summary>Definicja do porównania — CREATE OR ALTER ujednolicone do CREATE; w trybie mocnym białe znaki zwinięte i bez rozróżniania wielkości liter.</summary>
    public static string NormalizeDefinition(string text, bool strong)
    {
        // Null yields an empty string, so two missing definitions compare equal.
        if (text is null) return "";
        // Only the first leading CREATE is rewritten, and $1 puts back the whitespace and comments
        // before it. This makes "CREATE OR ALTER VIEW" and "CREATE VIEW" normalize the same. Text
        // that does not start with CREATE after its comments is left unchanged.
        text = LeadingCreate.Replace(text, "$1CREATE", count: 1);
        // Weak mode only strips trailing spaces and blank edge lines through Lines, then joins the
        // lines with LF.
        if (!strong) return string.Join("\n", Lines(text));
        return NormalizeStrong(text);
    }

    private static string NormalizeStrong(string text)
    {
        text = Spaces.Replace(text, " ").Trim();
        text = SpacesAroundPunct.Replace(text, "$1");
        return text.ToLowerInvariant();
    }
    /// <summary>Klucz porównania wierszy — wiersz bez zmian lub znormalizowany (tryb mocny).</summary>
    public static Func<string, string> LineKey(bool strong) => strong ? NormalizeStrong : s => s;
    /// <summary>Wyrażenie obliczane / CHECK / DEFAULT — bez spacji.</summary>
    public static string NormalizeExpr(string? expr) => expr is null ? "" : Spaces.Replace(expr, "").ToLowerInvariant();

    /// <summary>Definicja do wdrożenia — CREATE na OR ALTER.</summary>
    public static string ToCreateOrAlter(string definition)
        => LeadingCreate.Replace(definition.Trim('\r', '\n'), "$1CREATE OR ALTER", count: 1);

    // ------------- porównanie migawek -------------

    public static SchemaCompareResult Compare(SchemaSnapshot src, SchemaSnapshot tgt, SchemaCompareOptions opt)
    {
        // Pairs that match fully only increase r.Identical; only differing or one-sided objects
        // become items.
        var r = new SchemaCompareResult();

        // Every source table is either new (OnlyInSource) or compared with the target table of the
        // same key. Lookups ignore case because the snapshot dictionaries use OrdinalIgnoreCase.
        foreach (var (key, t) in src.Tables)
        {
            if (!tgt.Tables.TryGetValue(key, out var u))
                r.Items.Add(new SchemaDiffItem
                {
                    Status = SchemaDiffStatus.OnlyInSource,
                    Type = SchemaObjectType.Table,
                    Schema = t.Schema,
                    Name = t.Name,
                    SourceTable = t,
                    Include = true,
                    Summary = $"kolumny: {t.Columns.Count}, indeksy: {t.Indexes.Count}, FK: {t.ForeignKeys.Count}",
                });
            else
            {
                // An empty change list means the tables match under the chosen options.
                var changes = CompareTables(t, u, opt);
                if (changes.Count == 0)
                {
                    r.Identical++;
                    continue;
                }
                var item = new SchemaDiffItem
                {
                    Status = SchemaDiffStatus.Different,
                    Type = SchemaObjectType.Table,
                    Schema = t.Schema,
                    Name = t.Name,
                    SourceTable = t,
                    TargetTable = u,
                    Include = true,
                    Summary = TableSummary(changes),
                };
                // The item keeps the individual changes for DetailLines and Report; Summary only
                // holds the grouped counts.
                item.Changes.AddRange(changes);
                r.Items.Add(item);
            }
        }

        // Target-only tables start with Include false, while the other items start with Include
        // true.
        foreach (var (key, u) in tgt.Tables)
            if (!src.Tables.ContainsKey(key))
                r.Items.Add(new SchemaDiffItem
                {
                    Status = SchemaDiffStatus.OnlyInTarget,
                    Type = SchemaObjectType.Table,
                    Schema = u.Schema,
                    Name = u.Name,
                    TargetTable = u,
                    Include = false,
                    Summary = $"kolumny: {u.Columns.Count}, indeksy: {u.Indexes.Count}, FK: {u.ForeignKeys.Count}",
                });

        // Modules are handled like tables, but the comparison produces a single reason string
        // instead of a change list.
        foreach (var (key, s) in src.Modules)
        {
            if (!tgt.Modules.TryGetValue(key, out var u))
            {
                r.Items.Add(new SchemaDiffItem
                {
                    Status = SchemaDiffStatus.OnlyInSource,
                    Type = s.Type,
                    Schema = s.Schema,
                    Name = s.Name,
                    SourceModule = s,
                    Include = true,
                    Summary = ModuleSize(s),
                });
                continue;
            }

            // Reasons are checked in this order: type change, then definition text, then SET
            // options, then a definition missing on only one side. The first one that applies
            // becomes the summary, and a null reason means identical.
            string? reason = null;
            if (s.Type != u.Type)
                reason = "zmiana typu: " + TypeLabel(u.Type).ToLowerInvariant() + " → " + TypeLabel(s.Type).ToLowerInvariant();
            else if (s.Definition is not null && u.Definition is not null)
            {
                var cs = NormalizeDefinition(s.Definition, opt.IgnoreWhitespaceAndCase);
                var ct = NormalizeDefinition(u.Definition, opt.IgnoreWhitespaceAndCase);
                if (cs != ct)
                {
                    // The line diff here only counts lines for the summary. Both sides are split
                    // after weak normalization and compared with the line key of the chosen mode.
                    var dl = LineDiff(NormalizeDefinition(u.Definition, false).Split('\n'),
                        NormalizeDefinition(s.Definition, false).Split('\n'), LineKey(opt.IgnoreWhitespaceAndCase));
                    int add = dl.Count(d => d.Kind == DiffKind.Added), del = dl.Count(d => d.Kind == DiffKind.Removed);
                    // Zero added and removed lines while the normalized texts differ means the
                    // difference is invisible per line under the key, so it is reported as
                    // whitespace.
                    reason = (add + del == 0) ? "różnice w białych znakach" : $"linie: +{add}, −{del}";
                }
                else if (s.AnsiNulls != u.AnsiNulls || s.QuotedIdentifier != u.QuotedIdentifier)
                    reason = "ustawienia ANSI_NULLS / QUOTED_IDENTIFIER";
            }
            else if (s.Definition != u.Definition)
                reason = "brak dostępu do definicji / zaszyfrowany";

            // Two null definitions of the same type end up here with a null reason and count as
            // identical.
            if (reason is null)
                r.Identical++;
            else
                r.Items.Add(new SchemaDiffItem
                {
                    Status = SchemaDiffStatus.Different,
                    Type = s.Type,
                    Schema = s.Schema,
                    Name = s.Name,
                    SourceModule = s,
                    TargetModule = u,
                    Include = true,
                    Summary = reason,
                });
        }

        foreach (var (key, u) in tgt.Modules)
            if (!src.Modules.ContainsKey(key))
                r.Items.Add(new SchemaDiffItem
                {
                    Status = SchemaDiffStatus.OnlyInTarget,
                    Type = u.Type,
                    Schema = u.Schema,
                    Name = u.Name,
                    TargetModule = u,
                    Include = false,
                    Summary = ModuleSize(u),
                });

        // Items are sorted by status, then by type (both by enum value), then by display name
        // ignoring case.
        r.Items.Sort((a, b) =>
        {
            var c = a.Status.CompareTo(b.Status);
            if (c is 0) c = a.Type.CompareTo(b.Type);
            if (c is 0) c = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            return c;
        });
        return r;
    }

    /// <summary>
    /// The line count uses Lines, so blank edge lines are not counted.
    /// </summary>
    private static string ModuleSize(SchemaModule m) =>
        m.Definition is null ? "definicja niedostępna" : $"linie: {Lines(m.Definition).Count}";

    /// <summary>
    /// Groups changes by part in TablePart order. For example, two added columns and one changed
    /// index give "kolumny: +2; indeksy: ~1".
    /// </summary>
    private static string TableSummary(List<TableChange> changes)
    {
        var parts = new List<string>();
        foreach (var g in changes.GroupBy(c => c.Part).OrderBy(g => g.Key))
        {
            var name = g.Key switch
            {
                TablePart.Column => "kolumny",
                TablePart.PrimaryKey => "klucz główny",
                TablePart.Index => "indeksy",
                TablePart.ForeignKey => "FK",
                TablePart.Check => "CHECK",
                _ => "kolejność kolumn",
            };
            // A column order change has no count and shows just its label.
            if (g.Key is TablePart.ColumnOrder) parts.Add(name);
            else
            {
                var add = g.Count(c => c.Kind == '+');
                var mod = g.Count(c => c.Kind == '~');
                var del = g.Count(c => c.Kind == '-');
                var bits = new List<string>();
                if (add > 0) bits.Add("+" + add);
                if (mod > 0) bits.Add("~" + mod);
                if (del > 0) bits.Add("−" + del);
                // The primary key text has no colon, for example "klucz główny ~1", while other
                // parts read "indeksy: +1, −2".
                parts.Add(g.Key == TablePart.PrimaryKey ? name + " " + string.Join(", ", bits) : name + ": " + string.Join(", ", bits));
            }
        }
        return string.Join("; ", parts);
    }

    /// <summary>Opis różnic dla kolumn mających tę samą nazwę (lista gotowych do wyświetlenia części).</summary>
    public static List<string> ColumnDifferences(SchemaColumn s, SchemaColumn t)
    {
        // Each entry reads target → source, and an empty list means the columns match.
        var diffs = new List<string>();
        bool sComputed = s.Computed is not null, tComputed = t.Computed is not null;
        // For computed columns only the expression and PERSISTED are compared. The early return
        // skips the type, nullability, identity, default and collation checks.
        if (sComputed || tComputed)
        {
            if (sComputed != tComputed)
                diffs.Add(sComputed ? "zwykła → obliczana" : "obliczana → zwykła");
            else
            {
                // Expressions are compared without whitespace and case, but they are shown as
                // stored.
                if (NormalizeExpr(s.Computed) != NormalizeExpr(t.Computed))
                    diffs.Add("wyrażenie: " + t.Computed + " → " + s.Computed);
                if (s.IsPersisted != t.IsPersisted)
                    diffs.Add(s.IsPersisted ? "→ PERSISTED" : "PERSISTED → zwykła");
            }
            return diffs;
        }

        // TypeText comes from FormatType or a schema-qualified user type, so the lengths and
        // precision are part of this comparison.
        if (!s.TypeText.Equals(t.TypeText, StringComparison.OrdinalIgnoreCase))
            diffs.Add("typ: " + t.TypeText + " → " + s.TypeText);
        if (s.IsNullable != t.IsNullable)
            diffs.Add(s.IsNullable ? "NOT NULL → NULL" : "NULL → NOT NULL");
        // Seed and increment only matter when both columns are identity columns. A change of the
        // identity flag alone is already caught by the first condition.
        if (s.IsIdentity != t.IsIdentity ||
            (s.IsIdentity && (s.Seed != t.Seed || s.Increment != t.Increment)))
            diffs.Add("IDENTITY: " + (t.IsIdentity ? $"({t.Seed},{t.Increment})" : "brak") + " → " + (s.IsIdentity ? $"({s.Seed},{s.Increment})" : "brak"));
        if (NormalizeExpr(s.DefaultDefinition) != NormalizeExpr(t.DefaultDefinition))
            diffs.Add("domyślna: " + (t.DefaultDefinition ?? "brak") + " → " + (s.DefaultDefinition ?? "brak"));
        // A null collation means the database default, as set by the loader.
        if (!string.Equals(s.Collation, t.Collation, StringComparison.OrdinalIgnoreCase))
            diffs.Add("collation: " + (t.Collation ?? "domyślna") + " → " + (s.Collation ?? "domyślna"));
        return diffs;
    }

    /// <summary>
    /// Returns every difference between two same-named tables as TableChange entries, with the
    /// source as s and the target as t.
    /// </summary>
    public static List<TableChange> CompareTables(SchemaTable s, SchemaTable t, SchemaCompareOptions opt)
    {
        var changes = new List<TableChange>();

        // Columns are matched by name ignoring case through SchemaTable.Column, so a renamed
        // column shows as one removal and one addition.
        foreach (var sc in s.Columns)
        {
            var tc = t.Column(sc.Name);
            if (tc is null)
                changes.Add(new TableChange(TablePart.Column, '+', sc.Name, "kolumna " + ColumnDefinition(sc, false), sc, null));
            else
            {
                var d = ColumnDifferences(sc, tc);
                if (d.Count > 0)
                    changes.Add(new TableChange(TablePart.Column, '~', sc.Name, "kolumna " + Q(sc.Name) + ": " + string.Join("; ", d), sc, tc));
            }
        }
        foreach (var tc in t.Columns)
            if (s.Column(tc.Name) is null)
                changes.Add(new TableChange(TablePart.Column, '-', tc.Name, "kolumna " + ColumnDefinition(tc, false), null, tc));

        // Only columns present in both tables are compared, lowercased, so added or dropped
        // columns alone never count as a reordering. For example, source a,b,c against target b,a
        // compares a,b with b,a and is reported.
        if (opt.ColumnOrder)
        {
            var srcOrder = s.Columns.Where(c => t.Column(c.Name) is not null).Select(c => c.Name.ToLowerInvariant()).ToList();
            var tgtOrder = t.Columns.Where(c => s.Column(c.Name) is not null).Select(c => c.Name.ToLowerInvariant()).ToList();
            if (!srcOrder.SequenceEqual(tgtOrder))
                changes.Add(new TableChange(TablePart.ColumnOrder, '~', "", "kolejność kolumn różni się", null, null));
        }

        // Indexes are split into the PrimaryKey and Index parts by IsPrimaryKey. They are paired
        // by SchemaIndex.Key and count as changed when their Signature differs.
        CompareSet(changes, s.Indexes, t.Indexes, i => i.Key, i => i.Signature,
            i => i.IsPrimaryKey ? TablePart.PrimaryKey : TablePart.Index, IndexDescription);
        // Foreign keys are compared on CompareText, which covers the columns, the referenced table
        // and the actions but not IsDisabled.
        CompareSet(changes, s.ForeignKeys, t.ForeignKeys, f => f.Key, f => f.CompareText, _ => TablePart.ForeignKey,
            f => $"FK {Q(f.Name)} ({string.Join(", ", f.Columns.Select(Q))}) → {f.RefFullName} ({string.Join(", ", f.RefColumns.Select(Q))})"
                + (f.DeleteAction != "NO ACTION" ? " ON DELETE " + f.DeleteAction : "")
                + (f.UpdateAction != "NO ACTION" ? " ON UPDATE " + f.UpdateAction : ""));
        // Check constraints are compared by their definition with whitespace removed and
        // lowercased.
        CompareSet(changes, s.Checks, t.Checks, c => c.Key, c => NormalizeExpr(c.Definition), _ => TablePart.Check,
            c => "CHECK " + Q(c.Name) + " " + c.Definition);

        return changes;
    }

    /// <summary>
    /// Pairs the source and target objects by key (ignoring case) and appends '+' for source-only
    /// objects, '~' for pairs whose signatures differ, and '-' for target-only objects.
    /// </summary>
    private static void CompareSet<T>(List<TableChange> list, List<T> src, List<T> tgt, Func<T, string> key, Func<T, string> signature, Func<T, TablePart> part, Func<T, string> describe)
        where T : class
    {
        // When the target has duplicate keys, only the first object is kept for pairing.
        var tgtMap = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tgt)
            tgtMap.TryAdd(key(t), t);

        var srcKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in src)
        {
            var k = key(s);
            srcKeys.Add(k);
            // A '~' description puts the target text first, then the source text.
            if (!tgtMap.TryGetValue(k, out var tObj))
                list.Add(new TableChange(part(s), '+', k, describe(s), s, null));
            else if (signature(s) != signature(tObj))
                list.Add(new TableChange(part(s), '~', k, describe(tObj) + "  →  " + describe(s), s, tObj));
        }

        // A target object whose key never appeared in the source becomes a removal that carries
        // only the target object.
        foreach (var t in tgt)
            if (!srcKeys.Contains(key(t)))
                list.Add(new TableChange(part(t), '-', key(t), describe(t), null, t));
    }

    /// <summary>
    /// Builds a one-line description. Unique constraints read "UNIQUE", unique indexes read "UNIQUE
    /// INDEX", and TypeDesc is the catalog's type description.
    /// </summary>
    public static string IndexDescription(SchemaIndex i)
    {
        var kind = i.IsPrimaryKey ? "PRIMARY KEY"
            : i.IsUniqueConstraint ? "UNIQUE"
            : (i.IsUnique ? "UNIQUE " : "") + "INDEX";
        var cols = string.Join(", ", i.KeyColumns.Select(c => Q(c.Name) + (c.Desc ? " DESC" : "")));
        var s = $"{kind} {Q(i.Name)} {i.TypeDesc} ({cols})";
        if (i.Included.Count > 0)
            s += " INCLUDE (" + string.Join(", ", i.Included.Select(Q)) + ")";
        if (i.Filter is not null)
            s += " WHERE " + i.Filter;
        return s;
    }

    /// <summary>Fragment kolumny w definicji CREATE TABLE (do ALTER ... ADD).</summary>
    public static string ColumnDefinition(SchemaColumn c, bool withDefault = true)
    {
        // Builds the column clause starting from its quoted name.
        var sb = new StringBuilder(Q(c.Name));
        // A computed column gets only its AS expression, and NOT NULL is added only when the
        // column is persisted.
        if (c.Computed is not null)
        {
            sb.Append(" AS ").Append(c.Computed);
            if (c.IsPersisted) sb.Append(" PERSISTED").Append(c.IsNullable ? "" : " NOT NULL");
            return sb.ToString();
        }
        sb.Append(' ').Append(c.TypeText);
        if (c.Collation is not null) sb.Append(" COLLATE ").Append(c.Collation);
        // A missing seed or increment falls back to 1.
        if (c.IsIdentity) sb.Append($" IDENTITY({c.Seed ?? "1"},{c.Increment ?? "1"})");
        sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
        if (c.DefaultDefinition is not null)
        {
            // With withDefault false, as used in change descriptions, the constraint name is
            // dropped but the DEFAULT expression stays. System-named defaults never get a name, so
            // the server generates one.
            if (withDefault && !c.DefaultSystemNamed && c.DefaultName is not null)
                sb.Append(" CONSTRAINT ").Append(Q(c.DefaultName));
            sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Always writes ASC or DESC, unlike IndexDescription, which only writes DESC.
    /// </summary>
    private static string KeyList(SchemaIndex i) =>
        string.Join(", ", i.KeyColumns.Select(c => Q(c.Name) + (c.Desc ? " DESC" : " ASC")));

    /// <summary>Definicja ograniczenia PK / UNIQUE w CREATE TABLE.</summary>
    public static string ConstraintDefinition(SchemaIndex i)
    {
        // System-named constraints are written without CONSTRAINT, so the server assigns a new
        // name.
        var named = i.IsSystemNamed ? "" : "CONSTRAINT " + Q(i.Name) + " ";
        var kind = i.IsPrimaryKey ? "PRIMARY KEY" : "UNIQUE";
        // Index type 1 is written CLUSTERED; every other type is written NONCLUSTERED.
        var type = i.Type == 1 ? "CLUSTERED" : "NONCLUSTERED";
        return $"{named}{kind} {type} ({KeyList(i)})";
    }

    /// <summary>Tworzenie indeksu lub dodanie ograniczenia.</summary>
    public static string CreateIndexStatement(SchemaTable table, SchemaIndex i)
    {
        // PRIMARY KEY and UNIQUE constraints are added through ALTER TABLE, not CREATE INDEX.
        if (i.IsConstraint)
            return $"ALTER TABLE {table.FullName} ADD {ConstraintDefinition(i)};";

        if (i.IsColumnstore)
        {
            // Columnstore columns are listed without ASC or DESC.
            var cols = string.Join(", ", i.KeyColumns.Select(c => Q(c.Name)));
            return i.Type != 5 // typ 5 to CLUSTERED COLUMNSTORE; NONCLUSTERED ma listę kolumn i może mieć WHERE
                ? $"CREATE NONCLUSTERED COLUMNSTORE INDEX {Q(i.Name)} ON {table.FullName} ({cols})" + (i.Filter is not null ? " WHERE " + i.Filter : "") + ";"
                : $"CREATE CLUSTERED COLUMNSTORE INDEX {Q(i.Name)} ON {table.FullName};";
        }

        // For rowstore indexes, the key columns go through KeyList, followed by the INCLUDE list
        // and the filter when present.
        var sb = new StringBuilder("CREATE ");
        if (i.IsUnique)
            sb.Append("UNIQUE ");
        sb.Append(i.Type == 1 ? "CLUSTERED " : "NONCLUSTERED ");
        sb.Append($"INDEX {Q(i.Name)} ON {table.FullName} ({KeyList(i)})");
        if (i.Included.Count > 0)
            sb.Append($" INCLUDE ({string.Join(", ", i.Included.Select(Q))})");
        if (i.Filter is not null)
            sb.Append(" WHERE ").Append(i.Filter);
        return sb.Append(';').ToString();
    }

    /// <summary>
    /// Constraints are dropped by name through ALTER TABLE, and plain indexes through DROP INDEX.
    /// </summary>
    public static string DropIndexStatement(SchemaTable table, SchemaIndex i) =>
        i.IsConstraint
            ? $"ALTER TABLE {table.FullName} DROP CONSTRAINT {Q(i.Name)};"
            : $"DROP INDEX {Q(i.Name)} ON {table.FullName};";

    /// <summary>
    /// The statement uses WITH CHECK, so existing rows are validated when the key is added.
    /// </summary>
    public static string CreateForeignKeyStatement(SchemaTable table, SchemaForeignKey f)
    {
        var named = f.IsSystemNamed ? "" : "CONSTRAINT " + Q(f.Name) + " ";
        var sb = new StringBuilder(
            $"ALTER TABLE {table.FullName} WITH CHECK ADD {named}FOREIGN KEY ({string.Join(", ", f.Columns.Select(Q))}) " +
            $"REFERENCES {f.RefFullName} ({string.Join(", ", f.RefColumns.Select(Q))})");
        if (f.DeleteAction != "NO ACTION")
            sb.Append(" ON DELETE ").Append(f.DeleteAction);
        if (f.UpdateAction != "NO ACTION")
            sb.Append(" ON UPDATE ").Append(f.UpdateAction);
        sb.Append(';');
        // NOCHECK is reapplied only for named keys, because the statement needs the name and a
        // system-named key gets a newly generated one.
        if (f.IsDisabled && !f.IsSystemNamed)
            sb.Append(Environment.NewLine).Append($"ALTER TABLE {table.FullName} NOCHECK CONSTRAINT {Q(f.Name)};");
        return sb.ToString();
    }

    public static string CreateCheckStatement(SchemaTable table, SchemaCheck c)
    {
        var named = c.IsSystemNamed ? "" : "CONSTRAINT " + Q(c.Name) + " ";
        // c.Definition already includes its parentheses, so none are added here.
        var sb = new StringBuilder($"ALTER TABLE {table.FullName} WITH CHECK ADD {named}CHECK {c.Definition};");
        if (c.IsDisabled && !c.IsSystemNamed)
            sb.Append(Environment.NewLine).Append($"ALTER TABLE {table.FullName} NOCHECK CONSTRAINT {Q(c.Name)};");
        return sb.ToString();
    }

    /// <summary>
    /// Builds CREATE TABLE with the column clauses, then the PK and UNIQUE constraints, then the
    /// checks, followed by separate statements for the non-constraint indexes.
    /// </summary>
    public static string CreateTableScript(SchemaTable t, IReadOnlyList<SchemaColumn>? columnOrder = null)
    {
        var nl = Environment.NewLine;
        // When columnOrder is given, it replaces the table's own column order; DetailLines passes
        // the target's columns in source order.
        var lines = (columnOrder ?? t.Columns).Select(c => "    " + ColumnDefinition(c)).ToList();
        // The primary key comes before the unique constraints, because OrderByDescending puts true
        // first.
        foreach (var i in t.Indexes.Where(i => i.IsConstraint).OrderByDescending(i => i.IsPrimaryKey))
            lines.Add("    " + ConstraintDefinition(i));
        foreach (var c in t.Checks)
            lines.Add("    " + (c.IsSystemNamed ? "" : "CONSTRAINT " + Q(c.Name) + " ") + "CHECK " + c.Definition);

        var sb = new StringBuilder();
        sb.Append($"CREATE TABLE {t.FullName}{nl}({nl}{string.Join("," + nl, lines)}{nl});{nl}");
        // Disabled checks are switched off after the table is created, and only if they are named.
        foreach (var c in t.Checks.Where(c => c.IsDisabled && !c.IsSystemNamed))
            sb.Append($"ALTER TABLE {t.FullName} NOCHECK CONSTRAINT {Q(c.Name)};{nl}");
        // The clustered kinds (types 1 and 5) come first and the rest follow by name, so the
        // script order is stable across snapshots.
        foreach (var i in t.Indexes.Where(i => !i.IsConstraint).OrderBy(i => i.Type is 1 or 5 ? 0 : 1).ThenBy(i => i.Name))
            sb.Append(CreateIndexStatement(t, i)).Append(nl);
        return sb.ToString();
    }

    /// <summary>Cały tekst tabeli do porównania — definicja + indeksy + FK (wg nazwy FK).</summary>
    public static string TableText(SchemaTable t, IReadOnlyList<SchemaColumn>? columnOrder = null)
    {
        // Foreign keys follow the table script ordered by name, so both sides of a preview line
        // up.
        var sb = new StringBuilder(CreateTableScript(t, columnOrder));
        foreach (var f in t.ForeignKeys.OrderBy(f => f.Name))
            sb.Append(CreateForeignKeyStatement(t, f)).Append(Environment.NewLine);
        return sb.ToString();
    }

    // ------------- diff wierszowy (Myers) dla definicji modułów -------------

    /// <summary>
    /// Porównuje linie tekstu (algorytm Myersa) po odcięciu wspólnego początku i końca.
    /// Gdy liczba zmian przekroczy maxD, środek zwracany jest jako blok usunięć i blok dodań.
    /// key — klucz porównania linii (np. normalizacja w trybie mocnym).
    /// </summary>
    public static List<DiffLine> LineDiff(IReadOnlyList<string> target, IReadOnlyList<string> source, Func<string, string>? key = null, int maxD = 2500)
    {
        // Example: target A,B,C against source A,X,C gives pre=1, post=1 and a middle of one line
        // per side. The result is Same(1,1) A, Removed(2) B, Added(2) X, Same(3,3) C. The key is
        // applied to both sides before any comparison.
        key ??= s => s;
        var a = target.Select(key).ToArray();
        var b = source.Select(key).ToArray();
        var result = new List<DiffLine>();

        // pre counts the equal lines at the start. post counts the equal lines at the end, capped
        // so that prefix and suffix never overlap; target A,A against source A gives pre=1 and
        // post=0.
        int pre = 0;
        while (pre < a.Length && pre < b.Length && a[pre] == b[pre]) pre++;
        int post = 0;
        while (post < a.Length - pre && post < b.Length - pre && a[^(post + 1)] == b[^(post + 1)]) post++;
        // Line numbers are 1-based, and lines equal under the key show the source text.
        for (int i = 0; i < pre; i++)
            result.Add(new DiffLine(DiffKind.Same, i + 1, i + 1, source[i]));

        // n and m are the lengths of the unmatched middle on the target side and the source side.
        int n = a.Length - pre - post;
        int m = b.Length - pre - post;
        // A null result means more than maxD edits were needed; the middle is then shown as one
        // removed block followed by one added block.
        var ops = MyersMiddle(a, b, pre, n, m, maxD);
        if (ops is null)
        {
            // środek jako jeden blok usunięć i jeden blok dodań
            for (int i = 0; i < n; i++)
                result.Add(new DiffLine(DiffKind.Removed, pre + i + 1, null, target[pre + i]));
            for (int i = 0; i < m; i++)
                result.Add(new DiffLine(DiffKind.Added, null, pre + i + 1, source[pre + i]));
        }
        else
            foreach (var (k, x, y) in ops)
                result.Add(k switch
                {
                    DiffKind.Same => new DiffLine(DiffKind.Same, pre + x + 1, pre + y + 1, source[pre + y]),
                    DiffKind.Removed => new DiffLine(DiffKind.Removed, pre + x + 1, null, target[pre + x]),
                    _ => new DiffLine(DiffKind.Added, null, pre + y + 1, source[pre + y]),
                });

        // p and q count back from the end of each side. With target length 5, source length 4 and
        // post 2, i=0 gives p=3 and q=2, numbered 4 and 3.
        for (int i = 0; i < post; i++)
        {
            int p = a.Length - post + i, q = b.Length - post + i;
            result.Add(new DiffLine(DiffKind.Same, p + 1, q + 1, source[q]));
        }
        return result;
    }

    /// <summary>Myers dla środkowej części (od pozycji off, n linii celu i m linii źródła).
    /// null = przekroczono maxD.</summary>
    private static List<(DiffKind, int, int)>? MyersMiddle(string[] a, string[] b, int off, int n, int m, int maxD)
    {
        // Finds a shortest edit script between a[off..off+n) and b[off..off+m) as ops of Same,
        // Removed and Added with middle-relative x and y. For one-line middles B and X it returns
        // Removed(0,0) and Added(1,0) with D=2.
        var result = new List<(DiffKind, int, int)>();
        // Two empty middles need no edits.
        if (n == 0 && m == 0) return result;

        // n+m edits always suffice (delete everything, insert everything), so the search depth is
        // capped at the smaller of that and maxD.
        int maxViaKlimit = n + m;
        int k = Math.Min(maxViaKlimit, maxD);
        // v[center+k] holds the furthest x reached on diagonal k = x−y. The extra slot at each end
        // keeps the k±1 reads at the edges in range.
        var v = new int[2 * maxViaKlimit + 3];   // przekątne -(n+m)-1 .. (n+m)+1
        int center = maxViaKlimit + 1;
        var trace = new List<int[]>();
        int D = -1;

        // d is the number of edits so far. The loop stops at the first d that reaches (n,m), which
        // is the minimal edit count.
        for (int d = 0; d <= k && D < 0; d++)
        {
            // Before step d, diagonals −d−1..d+1 of v are copied. The backtrack reads this copy to
            // learn which neighbour step d extended.
            var snapshot = new int[2 * d + 3];   // przekątne -d-1 .. d+1
            Array.Copy(v, center - d - 1, snapshot, 0, 2 * d + 3);
            trace.Add(snapshot);

            for (int kDiag = -d; kDiag <= d; kDiag += 2)
            {
                // The step comes down from diagonal k+1 (an insertion, same x) on the lower edge
                // or when k+1 reached further. Otherwise it comes right from k−1 (a deletion,
                // x+1).
                int x = kDiag == -d || (kDiag != d && v[center + kDiag - 1] < v[center + kDiag + 1])
                    ? v[center + kDiag + 1]       // w dół — linia z b
                    : v[center + kDiag - 1] + 1;  // w prawo — linia z a
                int y = x - kDiag;
                // Equal lines are followed diagonally at no cost (the snake).
                while (x < n && y < m && a[off + x] == b[off + y])
                {
                    x++;
                    y++;
                }
                v[center + kDiag] = x;

                // Reaching both ends finishes the search; D records the edit count.
                if (x >= n && y >= m)
                {
                    D = d;
                    break;
                }
            }
        }
        // No path within k edits means the limit was exceeded.
        if (D < 0) return null;

        // Walks back from (n,m) through the saved snapshots and emits the ops in reverse.
        int px = n, py = m;
        for (int d = D; d > 0; d--)
        {
            var v1 = trace[d];
            // Get maps a diagonal to its index in the step-d snapshot, which starts at diagonal
            // −d−1.
            int Get(int diag) => v1[diag + d + 1];
            int kDiag = px - py;
            // Uses the same rule as the forward pass to find the diagonal this step came from.
            int pred = (kDiag == -d || (kDiag != d && Get(kDiag - 1) < Get(kDiag + 1)))
                ? kDiag + 1 : kDiag - 1;
            int preX = Get(pred), preY = preX - pred;
            // Steps back along the snake of equal lines before undoing the edit itself.
            while (px > preX && py > preY)
            {
                result.Add((DiffKind.Same, px - 1, py - 1));   // przekątna — linie równe
                px--;
                py--;
            }
            // An unchanged x means the step inserted b[py−1]; otherwise it deleted a[px−1].
            if (px == preX)
                result.Add((DiffKind.Added, px, py - 1));      // linia z b
            else
                result.Add((DiffKind.Removed, px - 1, py));
            px = preX;
            py = preY;
        }
        // Whatever remains is the initial snake from (0,0), made only of equal lines.
        while (px > 0 && py > 0)
        {
            result.Add((DiffKind.Same, px - 1, py - 1));
            px--;
            py--;
        }
        // The ops were collected end-first, so they are reversed into document order.
        result.Reverse();
        return result;
    }

    // ------------- szczegóły pozycji rozszerzone -------------

    /// <summary>
    /// Diff do podglądu. Dla tabel — lista RÓŻNIC (cel → źródło), a pod nią diff
    /// DEFINICJI obu tabel (tabela, indeksy i FK).
    /// Dla modułów — diff definicji plus ostrzeżenia (zaszyfrowanie, dostęp, SET).
    /// </summary>
    public static List<DiffLine> DetailLines(SchemaDiffItem item, bool strong)
    {
        // Builds the preview lines. Info lines carry no line numbers, and diff lines carry target
        // and source numbers from LineDiff.
        var lines = new List<DiffLine>();

        if (item.IsTable)
        {
            if (item.Changes.Count > 0)
            {
                // The change list comes first, with '+', '-' and anything else mapped to Added,
                // Removed and Changed; each text is already oriented target → source.
                lines.Add(new DiffLine(DiffKind.Info, null, null, "RÓŻNICE (cel → źródło)"));
                foreach (var c in item.Changes)
                    lines.Add(new DiffLine(c.Kind switch { '+' => DiffKind.Added, '-' => DiffKind.Removed, _ => DiffKind.Changed }, null, null, c.Text));
                lines.Add(new DiffLine(DiffKind.Info, null, null, ""));
                lines.Add(new DiffLine(DiffKind.Info, null, null, "DEFINICJA (− cel, + źródło)"));
            }

            // Gdy kolejność kolumn nie jest zgłoszona jako różnica, kolumny celu
            // ustawiane są w kolejności źródła.
            List<SchemaColumn>? orderHint = null;
            if (item.SourceTable is not null && item.TargetTable is not null)
            {
                // Maps each source column name to its position, ignoring case.
                var srcIdx = item.SourceTable.Columns.Select((c, i) => (c.Name, i)).ToDictionary(x => x.Name, x => x.i, StringComparer.OrdinalIgnoreCase);
                if (!item.Changes.Any(c => c.Part == TablePart.ColumnOrder))
                    orderHint = item.TargetTable.Columns.OrderBy(c => srcIdx.TryGetValue(c.Name, out var i) ? i : int.MaxValue).ThenBy(c => c.ColumnId).ToList();
            }
            // A one-sided table is diffed against an empty list, so all its lines appear as added
            // or removed.
            var targetDef = item.TargetTable is null ? new List<string>() : Lines(TableText(item.TargetTable, orderHint));
            var sourceDef = item.SourceTable is null ? new List<string>() : Lines(TableText(item.SourceTable));
            // Table definitions are diffed with no key, so lines must match exactly.
            lines.AddRange(LineDiff(targetDef, sourceDef));
            return lines;
        }

        // Missing modules or null definitions give empty line lists.
        var tLines = Lines(item.TargetModule?.Definition);
        var sLines = Lines(item.SourceModule?.Definition);
        if (item.SourceModule is not null && item.TargetModule is not null
            && (item.SourceModule.AnsiNulls != item.TargetModule.AnsiNulls || item.SourceModule.QuotedIdentifier != item.TargetModule.QuotedIdentifier))
            lines.Add(new DiffLine(DiffKind.Info, null, null,
                $"SET ANSI_NULLS {OnOff(item.TargetModule.AnsiNulls)} → {OnOff(item.SourceModule.AnsiNulls)}; " +
                $"SET QUOTED_IDENTIFIER {OnOff(item.TargetModule.QuotedIdentifier)} → {OnOff(item.SourceModule.QuotedIdentifier)}"));
        if ((item.SourceModule is not null && item.SourceModule.Definition is null)
            || (item.TargetModule is not null && item.TargetModule.Definition is null))
            lines.Add(new DiffLine(DiffKind.Info, null, null, "Definicja niedostępna (zaszyfrowana lub brak uprawnienia VIEW DEFINITION)."));
        if (tLines.Count > 0 && sLines.Count > 0)
        {
            // Both sides are normalized weakly, turning CREATE OR ALTER into CREATE, before
            // diffing; ns comes from the target lines and nt from the source lines.
            var ns = NormalizeDefinition(string.Join("\n", tLines), false).Split('\n');
            var nt = NormalizeDefinition(string.Join("\n", sLines), false).Split('\n');
            var key = LineKey(strong);
            // tylko gdy normalizacja nie zmienia liczby linii — w przeciwnym razie numery nie odpowiadałyby oryginalnym liniom
            if (ns.Length == tLines.Count && nt.Length == sLines.Count)
            {
                // The key of the chosen mode is applied to each normalized line.
                var normTgt = ns.Select(key).ToList();
                var normSrc = nt.Select(key).ToList();
                // Each diff line gets back the original line with the same number, source first,
                // so matching uses normalized keys while the display shows the stored text.
                foreach (var l in LineDiff(normTgt, normSrc))
                    lines.Add(l with { Text = l.SourceNo is { } a ? sLines[a - 1] : l.TargetNo is { } b ? tLines[b - 1] : l.Text });
                return lines;
            }
        }
        // Fallback when normalization changed the line count, for example when CREATE and OR ALTER
        // sit on separate lines. The raw lines are diffed with the key instead.
        lines.AddRange(LineDiff(tLines, sLines, LineKey(strong)));
        return lines;
    }

    private static string OnOff(bool b) => b ? "ON" : "OFF";

    // ------------- raport -------------

    public static string Report(SchemaSnapshot src, SchemaSnapshot tgt, IEnumerable<SchemaDiffItem> items)
    {
        // The header stamps local time, and each item is one tab-separated row with its changes
        // indented below; '-' is printed as '−'.
        var sb = new StringBuilder();
        sb.AppendLine($"Porównanie struktury baz – {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Źródło (wzorzec): {src.Server} / {src.Database}");
        sb.AppendLine($"Cel (do zmiany):  {tgt.Server} / {tgt.Database}");
        sb.AppendLine();
        sb.AppendLine("Status\tTyp\tObiekt\tSzczegóły");
        foreach (var it in items)
        {
            sb.AppendLine($"{it.StatusText}\t{it.TypeText}\t{it.DisplayName}\t{it.Summary}");
            foreach (var c in it.Changes)
                sb.AppendLine($"\t\t  {(c.Kind == '-' ? '−' : c.Kind)} {c.Text}");
        }
        return sb.ToString();
    }
}
