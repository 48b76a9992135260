/*
 * Compares the data of one table in two SQL Server databases and turns the differences into a
 * T-SQL script and a text report. LoadTablesAsync lists tables. LoadTableAsync reads one table's
 * columns, unique keys and statistics. CompareTable lines up the columns of both sides, decides
 * which are compared and hands over to Merge. Merge runs one SideReader per database, each
 * executing the key-sorted SELECT from BuildSelect, and walks both ordered streams in step; this
 * relies on CompareKeyValue ordering keys exactly as the server's ORDER BY does. Differences
 * stored in DcTableResult.Rows feed BuildScript and Report, and a diff budget passed by reference
 * is shared by the tables compared in turn.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Porównywanie danych dwóch baz SQL Server (wzorzec → cel) i generowanie skryptu synchronizacji.
///
/// Każda tabela porównywana jest w całości, posortowanej po kluczu głównym
/// (a gdy go brak – po indeksie unikalnym). Źródło i cel czytane są dwoma strumieniami
/// równolegle i scalane metodą zamka (merge), więc pamięć zużywana jest na jeden wiersz
/// z każdej strony, niezależnie od rozmiaru tabel.
/// </summary>
public static class DataCompare
{
    /// <summary>Nawias kwadratowy dla identyfikatora T-SQL.</summary>
    public static string Q(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Used by DcTableEntry for thousands separators in row counts; SQL text and displayed values
    /// in this class use the invariant culture instead.
    /// </summary>
    internal static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    /// <summary>
    /// Keeps generated literals and displayed numbers independent of the machine's regional
    /// settings, so 1.5 is never written as "1,5".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Case-sensitive, since no IgnoreCase option is given; IsTechnical matches it against both the
    /// whole column name and its last underscore-separated part, e.g. "LastModified", "RowVersion"
    /// or "Klient_DataMod".
    /// </summary>
    private static readonly Regex TechnicalName = new(
        @"^(LastMod\w*|\w*TS|\w*TStamp\w*|TimeStamp|RowVersion|CzasModyfikacji|DataModyfikacji|DataMod|SSMA_TimeStamp)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Kolumna techniczna: wersja wiersza lub „czas modyfikacji" – nie podlega synchronizacji.</summary>
    public static bool IsTechnical(DcColumn c)
    {
        // rowversion and computed columns count as technical whatever their name.
        if (c.IsRowVersion || c.IsComputed) return true;
        int dot = c.Name.LastIndexOf('_');
        // Takes the text after the last underscore; a name without an underscore, or ending in
        // one, is used whole. Example: "Klient_LastModified" gives "LastModified", which matches
        // LastMod\w*.
        string last = dot >= 0 && dot < c.Name.Length - 1 ? c.Name[(dot + 1)..] : c.Name;
        // The full name is tested as well, because \w also matches underscores: "Data_TStamp_X"
        // has suffix "X", but the whole name matches \w*TStamp\w*.
        return TechnicalName.IsMatch(last) || TechnicalName.IsMatch(c.Name);
    }

    /// <summary>
    /// Returns the user tables with row counts, ordered by schema and then by name.
    /// </summary>
    public static async Task<List<(string Schema, string Name, long Rows)>> LoadTablesAsync(string cs, CancellationToken ct)
    {
        var list = new List<(string, string, long)>();
        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync(ct);
        // Counts only partitions of index_id 0 (heap) or 1 (clustered index), so nonclustered
        // indexes do not add to the total; a table with no such partitions gets 0 through ISNULL.
        await using var cmd = new SqlCommand(@"SELECT s.name, t.name, ISNULL(p.rows, 0)
FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id
OUTER APPLY (SELECT SUM(p.rows) AS rows FROM sys.partitions p WHERE p.object_id = t.object_id AND p.index_id IN (0, 1)) p
WHERE t.is_ms_shipped = 0
ORDER BY s.name, t.name", conn) { CommandTimeout = 120 };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add((r.GetString(0), r.GetString(1), Convert.ToInt64(r.GetValue(2))));
        return list;
    }

    /// <summary>Struktura tabeli: kolumny w kolejności definicji + indeksy unikalne (od najlepszego kandydata na klucz).</summary>
    public static async Task<DcTableInfo?> LoadTableAsync(string cs, string schema, string name, CancellationToken ct)
    {
        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync(ct);
        // One batch, three result sets, all keyed on the object id resolved once: columns in
        // column_id order; key columns of usable unique indexes; then trigger, foreign key and row
        // counts. Assembly (CLR) types keep their own name, while other columns report the system
        // base type, so an alias type shows as its underlying type. key_ordinal > 0 drops included
        // columns, filtered and disabled indexes are ignored, and the primary key comes first.
        await using var cmd = new SqlCommand(@"DECLARE @id int = OBJECT_ID(@n);
SELECT c.name, CASE WHEN ty.is_assembly_type = 1 THEN ty.name ELSE TYPE_NAME(c.system_type_id) END,
       c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, c.is_computed, ty.is_assembly_type
FROM sys.columns c JOIN sys.types ty ON ty.user_type_id = c.user_type_id
WHERE c.object_id = @id ORDER BY c.column_id;
SELECT i.name, i.is_primary_key, c.name, c.is_nullable
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal > 0
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = @id AND (i.is_primary_key = 1 OR i.is_unique = 1) AND i.has_filter = 0 AND i.is_disabled = 0
ORDER BY i.is_primary_key DESC, i.index_id, ic.key_ordinal;
SELECT (SELECT COUNT(*) FROM sys.triggers WHERE parent_id = @id),
       (SELECT COUNT(*) FROM sys.foreign_keys WHERE parent_object_id = @id),
       (SELECT ISNULL(SUM(rows), 0) FROM sys.partitions WHERE object_id = @id AND index_id IN (0, 1));", conn) { CommandTimeout = 120 };
        // Both parts are bracket-quoted so OBJECT_ID resolves names containing dots, spaces or
        // brackets; for an unknown table @id is NULL and the column query returns no rows.
        cmd.Parameters.Add("@n", System.Data.SqlDbType.NVarChar, 600).Value = Q(schema) + "." + Q(name);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        var t = new DcTableInfo { Schema = schema, Name = name };
        while (await r.ReadAsync(ct))
        {
            // "sql_variant" is used when the type name comes back NULL; MaxLength is -1 for max
            // types, which IsOrderableKey relies on.
            t.Columns.Add(new DcColumn
            {
                Name = r.GetString(0),
                Type = r.IsDBNull(1) ? "sql_variant" : r.GetString(1),
                MaxLength = r.GetInt16(2),
                Precision = r.GetByte(3),
                Scale = r.GetByte(4),
                IsNullable = r.GetBoolean(5),
                IsIdentity = r.GetBoolean(6),
                IsComputed = r.GetBoolean(7),
                IsClrType = r.GetBoolean(8),
            });
        }
        // No columns means the table was not found, and CompareTable treats null as a missing
        // table.
        if (t.Columns.Count == 0) return null;

        // indeksy
        await r.NextResultAsync(ct);
        // Grouping state for index rows, which arrive with all columns of one index together: the
        // current index name, its primary-key flag, its columns so far and whether any of them is
        // nullable.
        string? cur = null;
        bool pk = false, nullable = false;
        var cols = new List<string>();
        void flush()
        {
            // Stores a copy of cols because the list is reused for the next index; on the first
            // call cur is null and nothing is added.
            if (cur != null) t.Keys.Add(new DcUniqueKey(cur, pk, cols.ToList(), nullable));
            cols.Clear();
            nullable = false;
        }
        while (await r.ReadAsync(ct))
        {
            string n = r.GetString(0);
            // A new index name closes the previous index. Example: rows (PK_T, Id), (UX_T, A),
            // (UX_T, B nullable) give PK_T [Id] and UX_T [A, B] with HasNullable true.
            if (n != cur) { flush(); cur = n; pk = r.GetBoolean(1); }
            cols.Add(r.GetString(2));
            // HasNullable becomes true as soon as any key column of the index allows NULL.
            nullable |= r.GetBoolean(3);
        }
        // Closes the last index once the rows run out.
        flush();

        // statystyki
        await r.NextResultAsync(ct);
        // If the statistics row is absent, the counts stay at 0.
        if (await r.ReadAsync(ct))
        {
            t.TriggerCount = r.GetInt32(0);
            t.ForeignKeyCount = r.GetInt32(1);
            t.RowEstimate = Convert.ToInt64(r.GetValue(2));
        }
        return t;
    }

    /// <summary>Klucz porównania użyty dla tabeli i jego źródło (nazwa indeksu / „ręczny").</summary>
    public static IReadOnlyList<string>? ResolveKey(DcTableSpec spec, DcTableInfo src, out string keyName)
    {
        // A manually chosen key takes precedence over detected indexes, and its label lists the
        // columns, e.g. "ręczny (A, B)".
        if (spec.KeyColumns is { Count: > 0 })
        {
            keyName = "ręczny (" + string.Join(", ", spec.KeyColumns) + ")";
            return spec.KeyColumns;
        }
        // DefaultKey picks the primary key first, then a unique index without nullable columns,
        // then any unique index.
        var key = src.DefaultKey;
        // With no usable index, keyName is empty and null is returned, which CompareTable reports
        // as an error.
        keyName = key == null ? "" : (key.IsPrimaryKey ? "PK " : "indeks unikalny ") + key.Name;
        return key?.Columns;
    }

    /// <summary>
    /// Errors, exceptions and cancellation are recorded in the returned result rather than thrown.
    /// storedBudget is the number of differences still allowed in memory: it is reduced by the rows
    /// this table stores, and the next table reads the remainder.
    /// </summary>
    public static DcTableResult CompareTable(string srcCs, string tgtCs, DcTableSpec spec,
        DcOptions opt, Action<long, long, long, long, long>? progress, ref int storedBudget, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var res = new DcTableResult { Spec = spec };
        try
        {
            var src = LoadTableAsync(srcCs, spec.Schema, spec.Name, ct).GetAwaiter().GetResult();
            var tgt = LoadTableAsync(tgtCs, spec.Schema, spec.Name, ct).GetAwaiter().GetResult();
            res.SourceInfo = src;
            res.TargetInfo = tgt;
            // A missing table ends the comparison with just the error and whatever structure was
            // loaded.
            if (src == null) { res.Error = "brak tabeli w źródle"; return res; }
            if (tgt == null) { res.Error = "brak tabeli w celu"; return res; }

            var key = ResolveKey(spec, src, out string keyName);
            res.KeyName = keyName;
            if (key == null || key.Count == 0)
            { res.Error = "brak klucza głównego i indeksu unikalnego – wybierz kolumny klucza ręcznie"; return res; }

            // Every key column must exist on both sides; the lookup ignores case.
            foreach (var k in key)
            {
                if (src.Column(k) == null) { res.Error = $"kolumna klucza {k} nie istnieje w źródle"; return res; }
                if (tgt.Column(k) == null) { res.Error = $"kolumna klucza {k} nie istnieje w celu"; return res; }
            }
            // Key types must sort and compare the same way on the server and in CompareKeyValue.
            var badKey = key.Select(k => src.Column(k)!).FirstOrDefault(c => !IsOrderableKey(c));
            if (badKey != null)
            { res.Error = $"kolumna {badKey.Name} ({badKey.TypeText}) nie może być kluczem porównania"; return res; }

            // Builds the layout used by every row array: key columns first, in key order, then the
            // other source columns that also exist in the target, in source order. Columns[i] and
            // TargetColumns[i] are the same column on each side. Example: key Id, source (Id,
            // Name, Extra) and target (Id, Name, Note) give [Id, Name], with Extra recorded as
            // source-only and Note as target-only.
            foreach (var k in key) { res.Columns.Add(src.Column(k)!); res.TargetColumns.Add(tgt.Column(k)!); }
            foreach (var c in src.Columns)
            {
                // Key columns were already added above.
                if (key.Any(k => k.Equals(c.Name, StringComparison.OrdinalIgnoreCase))) continue;
                var tc = tgt.Column(c.Name);
                if (tc == null) { res.SourceOnlyColumns.Add(c.Name); continue; }
                res.Columns.Add(c);
                res.TargetColumns.Add(tc);
            }
            foreach (var c in tgt.Columns)
                if (src.Column(c.Name) == null) res.TargetOnlyColumns.Add(c.Name);

            // KeyCount marks where the key columns end in the layout.
            res.KeyCount = key.Count;
            res.Compared = new bool[res.Columns.Count];
            for (int i = 0; i < res.Columns.Count; i++)
            {
                // Key columns are never excluded. Any other column is excluded if either side's
                // definition is excluded or technical, e.g. a column that is rowversion only in
                // the target.
                bool excluded = i >= res.KeyCount && (spec.IsExcluded(res.Columns[i], opt.SkipTechnical)
                                                  || spec.IsExcluded(res.TargetColumns[i], opt.SkipTechnical));
                res.Compared[i] = !excluded;
                if (excluded) res.ExcludedColumns.Add(res.Columns[i].Name);
            }

            Merge(srcCs, tgtCs, res, src, tgt, opt, progress, ref storedBudget, ct);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Cancellation raised at any step marks the result as cancelled; counts and rows
            // gathered so far are kept.
            res.Cancelled = true;
        }
        catch (Exception ex)
        {
            // Only the first line of the message is kept, for one-line display.
            res.Error = FirstLine(ex.Message);
            // Any budget Merge consumed has already been written back, so adding the discarded
            // rows restores it for other tables; the counts are reset because they would describe
            // an incomplete pass.
            storedBudget += res.Rows.Count;
            res.Rows.Clear(); res.OnlyInSource = res.OnlyInTarget = res.Different = res.Identical = 0;
        }
        finally { res.Elapsed = sw.Elapsed; }
        return res;
    }

    /// <summary>Typ nadaje się na porządek scalania (klucz – sortowanie i równość byłby niejednoznaczna).</summary>
    private static bool IsOrderableKey(DcColumn c)
        => !c.IsClrType && c.Type is not ("sql_variant" or "xml" or "text" or "ntext" or "image" or "geography" or "geometry")
           && c.MaxLength != -1;

    /// <summary>SELECT po stronie jednej bazy: klucz + porównywane kolumny, w kolejności klucza.</summary>
    public static string BuildSelect(DcTableResult res, DcTableInfo side, string where, bool noLock)
    {
        // Example for key Id on [dbo].[T] with a Name column: SELECT [Id], [Name] FROM [dbo].[T]
        // ORDER BY [Id].
        var sb = new StringBuilder();
        // The isolation level is set in the same batch, so this query's reads take no shared
        // locks.
        if (noLock) sb.Append("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;\n");
        sb.Append("SELECT ");
        for (int i = 0; i < res.Columns.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            // Each column is looked up by name on the side being read, so the target query uses
            // the target's definitions.
            var c = side.Column(res.Columns[i].Name)!;
            // CLR-typed columns are read as varbinary(max), so their values arrive as byte[]; they
            // are compared bytewise and written back by Literal with a CAST to the target type.
            sb.Append(c.IsClrType ? "CAST(" + Q(c.Name) + " AS varbinary(max)) AS " + Q(c.Name) : Q(c.Name));
        }
        sb.Append("\nFROM ").Append(side.FullName);
        // The filter is wrapped in parentheses so that an OR inside it combines correctly. The
        // closing bracket goes on a new line so that a trailing -- comment cannot swallow it.
        if (!string.IsNullOrWhiteSpace(where)) sb.Append("\nWHERE (").Append(where.Trim()).Append("\n)");
        sb.Append("\nORDER BY ");
        for (int i = 0; i < res.KeyCount; i++)
        {
            if (i > 0) sb.Append(", ");
            var c = side.Column(res.Columns[i].Name)!;
            // Character keys sort by binary code point (BIN2) rather than by the column collation,
            // to match ComparePadded's comparison of raw UTF-16 units. Otherwise checkSort would
            // see keys out of order and stop with an error.
            sb.Append(c.IsCharacter ? "CAST(" + Q(c.Name) + " AS nvarchar(4000)) COLLATE Latin1_General_100_BIN2" : Q(c.Name));
        }
        return sb.ToString();
    }

    private static void Merge(string srcCs, string tgtCs, DcTableResult res, DcTableInfo src, DcTableInfo tgt,
        DcOptions opt, Action<long, long, long, long, long>? progress, ref int storedBudget, CancellationToken ct)
    {
        // Two connections stream in parallel with the same filter and row limit; the using
        // declarations close both when Merge returns or throws.
        using var s = new SideReader(srcCs, BuildSelect(res, src, res.Spec.Where, opt.NoLock), opt.RowLimit, ct);
        using var d = new SideReader(tgtCs, BuildSelect(res, tgt, res.Spec.Where, opt.NoLock), opt.RowLimit, ct);
        // kc is the number of key columns; n is the number of values in each row.
        int kc = res.KeyCount, n = res.Columns.Count;
        // Reused list of changed column indexes, copied into each stored row.
        var changed = new List<int>();
        // Last key read on each side, used to check that keys strictly ascend.
        object[]? prevS = null, prevT = null;
        long lastReport = Environment.TickCount64;
        // Works on a local copy because a ref parameter cannot be captured by the local function
        // store; finally writes the copy back, even on error.
        int budget = storedBudget; // shadow-kopia licznika wspólnego dla wszystkich tabel

        void store(DcDiffRow row)
        {
            // Differences beyond the budget are still counted but not kept, and RowsTruncated
            // marks the script as incomplete.
            if (budget > 0) { res.Rows.Add(row); budget--; }
            else res.RowsTruncated = true;
        }
        // Each new row must have a greater key than the previous row on its side. An equal key
        // means the key is not unique; a smaller key means the server sorted differently from
        // CompareKeyValue. Either would pair the wrong rows, so the table stops with an error.
        void checkSort(object[] cur, ref object[]? prev, string side)
        {
            if (prev != null)
            {
                int c = CompareKey(prev, cur, kc);
                if (c == 0) throw new InvalidOperationException($"klucz nie jest unikalny w {side} (wartość {KeyString(cur, kc)}) – wybierz inny klucz");
                if (c > 0) throw new InvalidOperationException($"nieobsługiwana kolejność sortowania klucza w {side} (przy wartości {KeyString(cur, kc)})");
            }
            prev = cur;
        }

        try
        {
            // Reads the first row of each side; an empty side leaves Row null.
            s.Next(); d.Next();
            if (s.Row != null) checkSort(s.Row, ref prevS, "źródle");
            if (d.Row != null) checkSort(d.Row, ref prevT, "celu");

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var rs = s.Row; var rd = d.Row;
                // && binds tighter than ||. A side that stopped because of the row limit, not at
                // the end of its data, makes later keys unknown, so the loop stops. The result
                // reports the source's last key if the source hit the limit, otherwise the
                // target's.
                if (rs == null && s.HitLimit || rd == null && d.HitLimit)
                {
                    // jedna strona ucięta limitem wierszy: porównanie częściowe do ostatniego odczytanego klucza
                    res.Partial = true;
                    object[]? last = s.HitLimit ? prevS : prevT;
                    res.PartialAtKey = last == null ? "?" : KeyString(last, kc);
                    break;
                }
                // Both sides reached the end of their data.
                if (rs == null && rd == null) break;
                // An exhausted side counts as having the greater key, so the other side's
                // remaining rows come out one-sided. Example: source keys 1, 2, 4 and target keys
                // 2, 3, 4 give 1 only in source, 2 compared, 3 only in target and 4 compared.
                int c = rs == null ? 1 : rd == null ? -1 : CompareKey(rs, rd, kc);

                // The smaller key exists only on its own side, so only that side advances.
                if (c < 0) { res.OnlyInSource++; store(new DcDiffRow { Status = DcRowStatus.OnlyInSource, Source = rs! }); if (s.Next()) checkSort(s.Row!, ref prevS, "źródle"); }
                else if (c > 0) { res.OnlyInTarget++; store(new DcDiffRow { Status = DcRowStatus.OnlyInTarget, Target = rd! }); if (d.Next()) checkSort(d.Row!, ref prevT, "celu"); }
                else
                {
                    // Keys match: only non-key columns marked as compared are checked.
                    changed.Clear();
                    for (int i = kc; i < n; i++)
                        if (res.Compared![i] && !ValuesEqual(rs![i], rd![i], opt.IgnoreCaseAndTrailingSpaces))
                            changed.Add(i);
                    if (changed.Count == 0) res.Identical++;
                    else { res.Different++; store(new DcDiffRow { Status = DcRowStatus.Different, Source = rs!, Target = rd!, Changed = changed.ToArray() }); }
                    // Both sides advance after a matched pair.
                    if (s.Next()) checkSort(s.Row!, ref prevS, "źródle");
                    if (d.Next()) checkSort(d.Row!, ref prevT, "celu");
                }

                // Reports at most once per 200 ms: rows read on each side, estimated rows on each
                // side, and differences found so far.
                if (progress != null && Environment.TickCount64 - lastReport > 200)
                {
                    lastReport = Environment.TickCount64;
                    progress(s.Count, d.Count, src.RowEstimate, tgt.RowEstimate, res.OnlyInSource + res.OnlyInTarget + res.Different);
                }
            }
        }
        finally { storedBudget = budget; }
        // These are the rows actually read, which can be fewer than the table holds under a filter
        // or limit.
        res.SourceRows = s.Count;
        res.TargetRows = d.Count;
        // A final report, so the caller sees the totals even if the last timed report was skipped.
        progress?.Invoke(s.Count, d.Count, src.RowEstimate, tgt.RowEstimate, res.OnlyInSource + res.OnlyInTarget + res.Different);
    }

    /// <summary>Porównuje same wartości klucza (bez kolumn).</summary>
    public static int CompareKey(object[] a, object[] b, int count)
    {
        // Lexicographic: the first key column that differs decides, so (1, "b") sorts before (2,
        // "a").
        for (int i = 0; i < count; i++)
        {
            int c = CompareKeyValue(a[i], b[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// Porównanie wartości kolumny klucza – musi się zgodzić z ORDER BY po stronie SQL Servera
    /// (BIN2 dla znaków, obcięcie spacji końcowych dla nvarchar/char, liczby liczbowo, data/czas).
    /// </summary>
    public static int CompareKeyValue(object? a, object? b)
    {
        // NULL sorts before any value, as in an ascending ORDER BY on SQL Server.
        if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
        switch (a)
        {
            case string s1 when b is string s2:
                return ComparePadded(s1, s2);
            case Guid g when b is Guid g2:
                // SqlGuid compares in SQL Server's uniqueidentifier order, which differs from
                // Guid.CompareTo.
                return new System.Data.SqlTypes.SqlGuid(g).CompareTo(new System.Data.SqlTypes.SqlGuid(g2));
            case byte[] x when b is byte[] y:
                return CompareBytes(x, y);
            case DateTimeOffset o1 when b is DateTimeOffset o2:
                // Ordered by UTC instant, as SQL Server orders datetimeoffset; the offset itself
                // is ignored.
                return o1.UtcDateTime.CompareTo(o2.UtcDateTime);
        }
        // Mixed numeric types, with bit counted as numeric, are compared by value.
        if (IsNumeric(a) && IsNumeric(b))
        {
            // If either operand is floating-point, both are compared as double.
            if (a is double || a is float || b is double || b is float)
                return Convert.ToDouble(a, Inv).CompareTo(Convert.ToDouble(b, Inv));
            // Values of the same type use their own comparison. Mixed integer or decimal types are
            // widened to decimal: int 5 against long 7 becomes 5m against 7m and returns -1.
            if (a.GetType() == b.GetType() && a is IComparable cmp) return cmp.CompareTo(b);
            return Convert.ToDecimal(a, Inv).CompareTo(Convert.ToDecimal(b, Inv));
        }
        // Fallback order: same-typed comparable values directly, DateTime pairs, then the ordinal
        // order of the invariant text forms.
        if (a.GetType() == b.GetType() && a is IComparable c2) return c2.CompareTo(b);
        if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
        return string.CompareOrdinal(Convert.ToString(a, Inv), Convert.ToString(b, Inv));
    }

    /// <summary>
    /// bool is included so that bit values compare as 0 and 1 against other numbers.
    /// </summary>
    private static bool IsNumeric(object o) => o is byte or short or int or long or decimal or double or float or bool;

    /// <summary>Porównanie jak w SQL Server dla nvarchar/char: obcina spacje końcowe i porównuje bajty UTF-16 (BIN2).</summary>
    private static int ComparePadded(string a, string b)
    {
        // Pads the shorter string with spaces up to the longer length, so trailing spaces do not
        // affect the result. Example: "abc" and "abc  " give 0, but "abc" against "abc\t" gives 1,
        // because the padding space (0x20) is above tab (0x09).
        int n = Math.Max(a.Length, b.Length);
        for (int i = 0; i < n; i++)
        {
            int c1 = i < a.Length ? a[i] : ' ', c2 = i < b.Length ? b[i] : ' ';
            if (c1 != c2)
            {
                // surogaty: wartość punktu kodowego porównywana jak w BIN2
                if (c1 >= 0xD800 && c2 >= 0xD800)
                {
                    // When both units are at least 0xD800, units from 0xE000 up move down by 0x800
                    // and surrogates move up by 0x2000. Surrogates therefore rank above
                    // 0xE000–0xFFFF: 0xD83D becomes 0xF83D, while 0xFF01 becomes 0xF801.
                    c1 = c1 >= 0xE000 ? c1 - 0x800 : c1 + 0x2000;
                    c2 = c2 >= 0xE000 ? c2 - 0x800 : c2 + 0x2000;
                }
                // Any difference returns exactly -1 or 1.
                return c1 < c2 ? -1 : 1;
            }
        }
        return 0;
    }

    private static int CompareBytes(byte[] a, byte[] b)
    {
        // Compares byte by byte, then by length, so a prefix sorts first: 0x01 comes before
        // 0x0100.
        int n = Math.Min(a.Length, b.Length);
        for (int i = 0; i < n; i++)
            if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>Czy dwie wartości są równe. Wartości tego samego typu porównywane wprost; liczby – numerycznie.</summary>
    public static bool ValuesEqual(object? a, object? b, bool ignoreCaseAndTrailing)
    {
        // Two NULLs are equal; NULL against a value is a difference.
        if (a == null || b == null) return a == null && b == null;
        switch (a)
        {
            case string s1 when b is string s2:
                // With the option on, trailing spaces and letter case are ignored, so "Abc "
                // equals "abc"; otherwise the comparison is exact and ordinal.
                return ignoreCaseAndTrailing
                    ? string.Equals(s1.TrimEnd(' '), s2.TrimEnd(' '), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(s1, s2, StringComparison.Ordinal);
            case byte[] x when b is byte[] y:
                // Compares contents, not references.
                return x.AsSpan().SequenceEqual(y);
            case DateTimeOffset o1 when b is DateTimeOffset o2:
                // 10:00 +01:00 and 09:00 +00:00 differ here, although CompareKeyValue sorts them
                // as equal.
                return o1.Equals(o2) && o1.Offset == o2.Offset; // „ten sam czas, inna strefa" to wartość różna
        }
        // Values of the same CLR type use their own Equals; for example, decimals 1.0 and 1.00 are
        // equal.
        if (a.GetType() == b.GetType()) return a.Equals(b);
        if (IsNumeric(a) && IsNumeric(b))
        {
            if (a is double || a is float || b is double || b is float)
                return Convert.ToDouble(a, Inv).Equals(Convert.ToDouble(b, Inv));
            // Mixed integer and decimal types are compared as decimal, so int 1 equals long 1.
            return Convert.ToDecimal(a, Inv) == Convert.ToDecimal(b, Inv);
        }
        // typy spoza CLR (hierarchyid, sql_variant z SqlDecimal...) – porównanie przez tekst
        if (a is System.Data.SqlTypes.SqlDecimal || b is System.Data.SqlTypes.SqlDecimal)
            return Convert.ToString(a, Inv) == Convert.ToString(b, Inv);
        // Last resort: object equality, or the same invariant text.
        return Equals(a, b) || Convert.ToString(a, Inv) == Convert.ToString(b, Inv);
    }

    /// <summary>
    /// Only the key values, each cut to 60 characters and joined with commas; used in error
    /// messages and the partial-comparison key.
    /// </summary>
    public static string KeyString(object[] row, int kc)
        => string.Join(", ", Enumerable.Range(0, kc).Select(i => Display(row[i], 60)));

    /// <summary>Tekst komórki do prezentacji; długie wartości obcinane.</summary>
    public static string Display(object? v, int max = 200)
    {
        // A date at midnight shows only the date. Whole milliseconds (ticks divisible by 10 000,
        // since one millisecond is 10 000 ticks) show three fraction digits; anything else shows
        // seven.
        string s = v switch
        {
            null => "NULL",
            string t => t,
            byte[] b => Hex(b, 32),
            DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", Inv)
                : d.Ticks % 10000 == 0 ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv) : d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv),
            DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv),
            TimeSpan ts => ts.ToString("c", Inv),
            bool b => b ? "1" : "0",
            double dd => dd.ToString("R", Inv),
            float ff => ff.ToString("R", Inv),
            IFormattable f => f.ToString(null, Inv),
            _ => v.ToString() ?? "",
        };
        // Line breaks become ⏎ and tabs become spaces, so each value stays on one line and
        // tab-separated reports keep their columns.
        if (s.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0)
            s = s.Replace("\r\n", "⏎").Replace('\n', '⏎').Replace('\r', '⏎').Replace('\t', ' ');
        // końcowe spacje pokazywane jako kropki – inaczej „abc " i „abc" wyglądają identycznie
        if (v is string && s.Length > 0 && s[^1] == ' ')
        {
            // Example: "abc  " is displayed as "abc··".
            var trimmed = s.TrimEnd(' ');
            s = trimmed + new string('·', s.Length - trimmed.Length);
        }
        // Longer text is cut to max characters plus an ellipsis: 250 characters with max 200 give
        // 200 characters followed by "…".
        return s.Length <= max ? s : s[..max] + "…";
    }

    private static string Hex(byte[] b, int maxBytes)
    {
        // maxBytes of 0 or less shows every byte; otherwise at most maxBytes are shown, and the
        // full size is appended when the value is cut.
        int n = maxBytes > 0 ? Math.Min(b.Length, maxBytes) : b.Length;
        var hex = "0x" + Convert.ToHexString(b, 0, n);
        return n < b.Length ? hex + $"… ({b.Length:N0} B)" : hex;
    }

    internal static string FirstLine(string s)
    {
        // Returns the text up to the first CR or LF, or the whole string if there is none.
        int i = s.IndexOfAny(['\r', '\n']);
        return i < 0 ? s : s[..i];
    }

    /// <summary>Literał SQL dla wartości odczytanej ze źródła.</summary>
    public static string Literal(object? v, DcColumn target)
    {
        if (v == null) return "NULL";
        // Numbers use the invariant culture, so the decimal separator is always a dot. Guids are
        // quoted in upper case, and unmatched types become string literals of their invariant
        // text. After the switch, a byte[] bound for a CLR-typed column is wrapped in a CAST to
        // that column's type.
        string lit = v switch
        {
            string s => StringLiteral(s),
            byte[] b => "0x" + Convert.ToHexString(b),
            bool b => b ? "1" : "0",
            byte or short or int or long => Convert.ToString(v, Inv)!,
            decimal d => d.ToString(Inv),
            System.Data.SqlTypes.SqlDecimal sd => sd.ToString(),
            double d => FloatLiteral(d.ToString("R", Inv)),
            float f => FloatLiteral(f.ToString("R", Inv)),
            Guid g => "'" + g.ToString("D").ToUpperInvariant() + "'",
            DateTime dt => DateLiteral(dt, target.Type),
            DateTimeOffset dto => "'" + dto.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", Inv) + "'",
            TimeSpan ts => "'" + ts.ToString(@"hh\:mm\:ss\.fffffff", Inv) + "'",
            _ => StringLiteral(Convert.ToString(v, Inv) ?? ""),
        };
        // typy CLR (hierarchyid, geography...) – rzut do właściwego typu po stronie serwera
        return target.IsClrType && v is byte[] ? $"CAST({lit} AS {target.Type})" : lit;
    }

    /// <summary>
    /// Adds "E0" to a round-trip double without an exponent, so "1.5" becomes "1.5E0" and the
    /// server types it as float rather than decimal; "1E+20" is left unchanged.
    /// </summary>
    private static string FloatLiteral(string s) => s.Contains('E', StringComparison.OrdinalIgnoreCase) ? s : s + "E0";

    /// <summary>
    /// A date column gets a plain date only when the time is midnight. datetime and smalldatetime
    /// get three fraction digits for whole milliseconds; otherwise a datetime2(7) cast keeps all
    /// seven digits for the server to convert. Example: 12:00:00.1234567 for a datetime column
    /// becomes CAST('…T12:00:00.1234567' AS datetime2(7)).
    /// </summary>
    private static string DateLiteral(DateTime dt, string targetType) => targetType switch
    {
        "date" when dt.TimeOfDay == TimeSpan.Zero => "'" + dt.ToString("yyyy-MM-dd", Inv) + "'",
        "datetime" or "smalldatetime" => dt.Ticks % 10000 == 0
            ? "'" + dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", Inv) + "'"
            : "CAST('" + dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", Inv) + "' AS datetime2(7))",
        _ => "'" + dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", Inv) + "'",
    };

    /// <summary>Literał nvarchar bezpieczny także dla znaków niewydrukowalnych (CHAR(13) CHAR(10) itd.); apostrof zdublowany.</summary>
    public static string StringLiteral(string s)
    {
        // Writes quoted N'…' runs joined with +, with each control character below 0x20 other than
        // tab, CR and LF written as NCHAR(code). Example: "a", U+0001, "b" gives N'a' + NCHAR(1) +
        // N'b', and "O'Brien" gives N'O''Brien'.
        var sb = new StringBuilder(s.Length + 3);
        bool inQuotes = false;
        foreach (char c in s)
        {
            if (c < 0x20 && c != '\t' && c != '\r' && c != '\n')
            {
                // Closes any open quoted run before writing the control character.
                if (inQuotes) { sb.Append('\''); inQuotes = false; }
                if (sb.Length > 0) sb.Append(" + ");
                sb.Append("NCHAR(").Append((int)c).Append(')');
                continue;
            }
            // Starts a new quoted run, joined with + when something comes before it.
            if (!inQuotes) { if (sb.Length > 0) sb.Append(" + "); sb.Append("N'"); inQuotes = true; }
            sb.Append(c == '\'' ? "''" : c.ToString());
        }
        if (inQuotes) sb.Append('\'');
        // An empty input leaves the builder empty, so an explicit empty literal is returned.
        return sb.Length == 0 ? "N''" : sb.ToString();
    }

    /// <summary>Strumieniowy odczyt jednej strony porównania (wiersz po wierszu, z opcjonalnym limitem).</summary>
    private sealed class SideReader : IDisposable
    {
        private readonly SqlConnection _conn;
        private readonly SqlCommand _cmd;
        private readonly SqlDataReader _r;
        /// <summary>
        /// One flag per column whose CLR type is decimal, computed once from the reader's schema.
        /// </summary>
        private readonly bool[] _decimal;
        /// <summary>
        /// Cancels the running command when the token fires; disposed together with the reader.
        /// </summary>
        private readonly CancellationTokenRegistration _reg;
        private readonly long _limit;
        /// <summary>
        /// Row is null after the end of data or the limit, and NULL columns stay null in the array
        /// rather than DBNull. Count is the number of rows returned; HitLimit is set when rows
        /// existed past the limit.
        /// </summary>
        public object[]? Row;
        public long Count;
        public bool HitLimit;

        public SideReader(string cs, string sql, long limit, CancellationToken ct)
        {
            _conn = new SqlConnection(cs);
            _conn.Open();
            // A timeout of 0 means the command never times out, so only the token can stop a long
            // scan.
            _cmd = new SqlCommand(sql, _conn) { CommandTimeout = 0 };
            // Exceptions from Cancel are swallowed because it runs inside the token's callback.
            _reg = ct.Register(() => { try { _cmd.Cancel(); } catch { } });
            _r = _cmd.ExecuteReader();
            _decimal = new bool[_r.FieldCount];
            for (int i = 0; i < _decimal.Length; i++)
                _decimal[i] = _r.GetFieldType(i) == typeof(decimal);
            _limit = limit;
        }

        public bool Next()
        {
            if (_limit > 0 && Count >= _limit)
            {
                // At the limit, one more row is read only to learn whether data was cut off, and
                // that row is dropped. Example: a limit of 1 000 000 on a table with exactly 1 000
                // 000 rows leaves HitLimit false, so the comparison is not marked partial.
                HitLimit = _r.Read();
                Row = null;
                return false;
            }
            if (!_r.Read()) { Row = null; return false; }
            var row = new object[_r.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                if (_r.IsDBNull(i)) continue;
                if (_decimal[i])
                {
                    // decimal poza zakresem .NET zostaje jako SqlDecimal
                    var sd = _r.GetSqlDecimal(i);
                    // SqlDecimal.Value throws OverflowException for values beyond System.Decimal's
                    // range, which SQL Server's 38 digits can exceed; such values are kept as
                    // SqlDecimal.
                    try { row[i] = sd.Value; }
                    catch (OverflowException) { row[i] = sd; }
                }
                else row[i] = _r.GetValue(i);
            }
            Row = row;
            Count++;
            return true;
        }

        public void Dispose()
        {
            // Cancelling first lets the reader close without reading through the rest of an
            // unfinished result when the merge stops early; errors from Cancel are ignored.
            try { _cmd.Cancel(); } catch { }
            _reg.Dispose();
            _r.Dispose();
            _cmd.Dispose();
            _conn.Dispose();
        }
    }

    /// <summary>Opcje generowania skryptu.</summary>
    public sealed class ScriptOptions
    {
        /// <summary>
        /// INSERT and UPDATE statements are generated by default, while DELETE statements are only
        /// written as comments.
        /// </summary>
        public bool Inserts { get; init; } = true;
        public bool Updates { get; init; } = true;
        /// <summary>Rekordy istniejące tylko w bazie docelowej (normalnie wyłączone).</summary>
        public bool Deletes { get; init; } = false;
    }

    /// <summary>Skrypt T-SQL przeprowadzający cel do stanu źródła (INSERT / UPDATE, opcjonalnie DELETE).</summary>
    public static string BuildScript(IReadOnlyList<DcTableResult> tables, string srcServer, string srcDb,
        string tgtServer, string tgtDb, ScriptOptions so, string appName, out int statements)
    {
        // Layout: a comment header with source, target, scope and per-table counts and warnings,
        // then USE, session settings and an open transaction, then each table's statements.
        statements = 0;
        var sb = new StringBuilder();
        sb.AppendLine("/*");
        sb.AppendLine($"  Synchronizacja danych – wygenerowano {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({appName})");
        sb.AppendLine($"  Źródło (wzorzec): {srcServer} / {srcDb}");
        sb.AppendLine($"  Cel (do zmiany):  {tgtServer} / {tgtDb}");
        sb.AppendLine($"  Tabele: {string.Join(", ", tables.Select(t => t.DisplayName))}");
        sb.AppendLine($"  Zakres: INSERT {(so.Inserts ? "tak" : "nie")}, UPDATE {(so.Updates ? "tak" : "nie")}, " +
                      $"DELETE {(so.Deletes ? "tak" : "zakomentowane")}");
        foreach (var t in tables)
        {
            sb.AppendLine($"  {t.DisplayName}: identyczne {t.Identical:N0}, tylko w źródle {t.OnlyInSource:N0}, " +
                          $"tylko w celu {t.OnlyInTarget:N0}, różne {t.Different:N0}");
            if (t.Partial) sb.AppendLine($"    UWAGA: porównanie częściowe (limit wierszy) – do klucza {t.PartialAtKey}");
            if (t.RowsTruncated) sb.AppendLine("    UWAGA: nie zapamiętano wszystkich różnic – skrypt NIEPEŁNY");
            // Target triggers fire for every generated statement, which the header warns about.
            if (t.TargetInfo is { TriggerCount: > 0 } tgtInfo)
                sb.AppendLine($"    UWAGA: tabela w celu ma wyzwalacze ({tgtInfo.TriggerCount}) – zostaną uruchomione");
            if (!string.IsNullOrWhiteSpace(t.Spec.Where)) sb.AppendLine($"    Filtr: WHERE {t.Spec.Where.Trim()}");
        }
        sb.AppendLine("  Sprawdź skrypt przed wykonaniem. Transakcja pozostaje otwarta – zatwierdź ją ręcznie (COMMIT).");
        sb.AppendLine("*/");
        sb.AppendLine($"USE {Q(tgtDb)};");
        // XACT_ABORT ON makes any run-time error roll back the whole open transaction.
        sb.AppendLine("SET XACT_ABORT ON;");
        sb.AppendLine("SET NOCOUNT ON;");
        // The script never commits by itself; COMMIT and ROLLBACK are left commented out at the
        // end.
        sb.AppendLine("BEGIN TRANSACTION;");
        sb.AppendLine();
        foreach (var t in tables)
            statements += AppendTable(sb, t, so);
        sb.AppendLine("-- Sprawdź wynik i zatwierdź:");
        sb.AppendLine("-- COMMIT TRANSACTION;");
        sb.AppendLine("-- ROLLBACK TRANSACTION;");
        return sb.ToString();
    }

    private static int AppendTable(StringBuilder sb, DcTableResult t, ScriptOptions so)
    {
        // Tables that failed before their columns were lined up, or that have no target,
        // contribute nothing.
        if (t.TargetInfo == null || t.Columns.Count == 0) return 0;
        int stmts = 0;
        string tgtName = t.TargetInfo.FullName;
        int kc = t.KeyCount;
        sb.AppendLine("-- " + new string('=', 100));
        sb.AppendLine($"-- {tgtName}  (klucz: {t.KeyName})");
        sb.AppendLine("-- " + new string('=', 100));

        // Builds the key predicate from target column names and literals typed for those columns.
        // A NULL key value becomes IS NULL, because = NULL never matches: key (Id, Kod) with 5 and
        // NULL gives [Id] = 5 AND [Kod] IS NULL.
        string where(object[] row)
        {
            var sbw = new StringBuilder();
            for (int i = 0; i < kc; i++)
            {
                if (i > 0) sbw.Append(" AND ");
                sbw.Append(Q(t.TargetColumns[i].Name));
                sbw.Append(row[i] == null ? " IS NULL" : " = " + Literal(row[i], t.TargetColumns[i]));
            }
            return sbw.ToString();
        }

        // Rows found only in the target are always listed: as DELETE statements when the option is
        // on, otherwise as commented-out DELETEs.
        var only = t.Rows.Where(r => r.Status == DcRowStatus.OnlyInTarget).ToList();
        if (so.Deletes && only.Count > 0)
        {
            sb.AppendLine($"-- Usunięcie wierszy istniejących tylko w celu ({only.Count:N0})");
            foreach (var r in only)
            {
                // The key values come from the target row, as there is no source row.
                sb.Append("DELETE FROM ").Append(tgtName).Append(" WHERE ").Append(where(r.Target!)).AppendLine(";");
                stmts++;
            }
            sb.AppendLine();
        }
        else if (only.Count > 0)
        {
            sb.AppendLine($"-- Wiersze tylko w celu ({only.Count:N0}) – DELETE zakomentowane (zaznacz „Generuj DELETE”)");
            foreach (var r in only)
                sb.Append("-- DELETE FROM ").Append(tgtName).Append(" WHERE ").Append(where(r.Target!)).AppendLine(";");
            sb.AppendLine();
        }

        var diffs = so.Updates ? t.Rows.Where(r => r.Status == DcRowStatus.Different).ToList() : new List<DcDiffRow>();
        if (diffs.Count > 0)
        {
            sb.AppendLine($"-- Aktualizacja wierszy różniących się ({diffs.Count:N0})");
            foreach (var r in diffs)
            {
                var sets = new List<string>();
                var skipped = new List<string>();
                // Only columns found different are set, each to its source value.
                foreach (int i in r.Changed)
                {
                    var c = t.TargetColumns[i];
                    // Non-writable and identity columns cannot be assigned in an UPDATE, so they
                    // are listed as skipped.
                    if (!c.IsWritable || c.IsIdentity) { skipped.Add(c.Name); continue; } // nie da się wpisać w UPDATE
                    sets.Add(Q(c.Name) + " = " + Literal(r.Source![i], c));
                }
                // If every changed column was skipped, a comment is written instead of a
                // statement.
                if (sets.Count == 0)
                {
                    sb.AppendLine($"-- {where(r.Source!)}: różnice tylko w kolumnach niezapisywalnych ({string.Join(", ", skipped)})");
                    continue;
                }
                sb.Append("UPDATE ").Append(tgtName).Append(" SET ").Append(string.Join(", ", sets))
                  .Append(" WHERE ").Append(where(r.Source!)).Append(';');
                if (skipped.Count > 0) sb.Append(" -- pominięto: ").Append(string.Join(", ", skipped));
                sb.AppendLine();
                stmts++;
            }
            sb.AppendLine();
        }

        var onlyS = so.Inserts ? t.Rows.Where(r => r.Status == DcRowStatus.OnlyInSource).ToList() : new List<DcDiffRow>();
        if (onlyS.Count > 0)
        {
            // INSERT uses every writable column in the layout, including columns excluded from
            // comparison, because source rows carry a value for each of them; source-only columns
            // are not in the layout and are left out.
            var writable = Enumerable.Range(0, t.Columns.Count).Where(i => t.TargetColumns[i].IsWritable).ToList();
            // An identity column among them needs IDENTITY_INSERT ON around the inserts, so that
            // the source identity values are kept.
            bool needIdentity = writable.Any(i => t.TargetColumns[i].IsIdentity);
            string colList = string.Join(", ", writable.Select(i => Q(t.TargetColumns[i].Name)));
            sb.AppendLine($"-- Wstawienie wierszy brakujących w celu ({onlyS.Count:N0})");
            if (needIdentity) sb.AppendLine($"SET IDENTITY_INSERT {tgtName} ON;");
            foreach (var r in onlyS)
            {
                sb.Append("INSERT INTO ").Append(tgtName).Append(" (").Append(colList).Append(") VALUES (");
                for (int k = 0; k < writable.Count; k++)
                {
                    if (k > 0) sb.Append(", ");
                    sb.Append(Literal(r.Source![writable[k]], t.TargetColumns[writable[k]]));
                }
                sb.AppendLine(");");
                stmts++;
            }
            if (needIdentity) sb.AppendLine($"SET IDENTITY_INSERT {tgtName} OFF;");
            sb.AppendLine();
        }

        // "brak zmian" is written only when every category is empty; a disabled UPDATE or INSERT
        // list counts as empty.
        if (diffs.Count + onlyS.Count + only.Count == 0)
            sb.AppendLine("-- brak zmian").AppendLine();
        return stmts;
    }

    /// <summary>Raport tekstowy (TSV-podobny) z podsumowaniem i listą różnic; rozdzielany tabulatorami po tabeli.</summary>
    public static string Report(IReadOnlyList<DcTableResult> tables, string srcServer, string srcDb, string tgtServer, string tgtDb, int maxRowsPerTable = 1000)
    {
        // Header, then one tab-separated summary line per table. For tables with stored
        // differences, up to maxRowsPerTable rows follow: status, bracketed key and, for changed
        // rows, each column as source → target with values cut to 100 characters.
        var sb = new StringBuilder();
        sb.AppendLine($"Porównanie danych – {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Źródło: {srcServer} / {srcDb}");
        sb.AppendLine($"Cel:    {tgtServer} / {tgtDb}");
        sb.AppendLine();
        sb.AppendLine("Tabela\tStatus\tWiersze źródło\tWiersze cel\tIdentyczne\tTylko w źródle\tTylko w celu\tRóżne\tUwagi");
        foreach (var t in tables)
            sb.AppendLine($"{t.DisplayName}\t{t.StatusText}\t{t.SourceRows}\t{t.TargetRows}\t{t.Identical}\t{t.OnlyInSource}\t{t.OnlyInTarget}\t{t.Different}\t{t.NoteText}");
        foreach (var t in tables.Where(t => t.Rows.Count > 0))
        {
            sb.AppendLine();
            // Counts only stored rows, which can be fewer than all differences if the budget ran
            // out.
            sb.AppendLine($"== {t.DisplayName} ({t.Rows.Count:N0} różnic" + (t.Rows.Count > maxRowsPerTable ? $", pokazano {maxRowsPerTable:N0}" : "") + ")");
            foreach (var r in t.Rows.Take(maxRowsPerTable))
            {
                sb.Append(r.StatusText).Append("\t[").Append(t.KeyText(r)).Append(']');
                if (r.Status == DcRowStatus.Different)
                    foreach (int i in r.Changed) sb.Append('\t').Append(t.Columns[i].Name).Append(": ").Append(Display(r.Source![i], 100)).Append(" → ").Append(Display(r.Target![i], 100));
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }
}
