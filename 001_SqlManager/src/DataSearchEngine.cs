/*
 * Finds which user tables and columns of a database hold a typed value, in three stages.
 * LoadTablesAsync reads the catalog into DataSearchTable objects. BuildPredicates turns the parsed
 * DataSearchValue into one predicate per column that can hold it. SearchTableAsync runs one
 * counting query per table on a connection opened by OpenAsync. Each predicate has a parameterized
 * form, run with the full set from CreateParameters, and a literal form that BuildRowsSql uses
 * only for the preview SELECT. Parameter names emitted by BuildPredicate (@i8 … @ln) must match
 * those CreateParameters creates, so both sides must change together.
 */
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Szukaj wartości w danych – w których tabelach i kolumnach bazy występuje
/// podana wartość. Najpierw katalog tabel i kolumn (filtr schematu i nazw tabel),
/// potem per tabela zapytanie liczące trafienia z predykatami dopasowanymi do
/// typów kolumn, na koniec SELECT z [NOLOCK] do podglądu trafień.
/// </summary>
public static class DataSearchEngine
{
    /// <summary>
    /// Ustawienia sesji wyszukiwania: odczyt bez blokad, limit czekania na
    /// blokadę, niski priorytet przy deadlockach i ARITHABORT ON.
    /// </summary>
    public const string SessionSetup =
        "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; SET LOCK_TIMEOUT 10000; "
      + "SET DEADLOCK_PRIORITY LOW; SET ARITHABORT ON;";

    /// <summary>
    /// Wraps a name in brackets and doubles any closing bracket, so a]b becomes [a]]b]; every
    /// schema, table, column and database name put into generated SQL goes through it.
    /// </summary>
    public static string Q(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// The caller owns the returned connection; the session settings stay in force for every later
    /// command on it, so SearchTableAsync should get its connection from here.
    /// </summary>
    public static async Task<SqlConnection> OpenAsync(string connectionString, CancellationToken ct)
    {
        var cn = new SqlConnection(connectionString);
        try
        {
            // If opening or the session setup fails, the catch disposes the connection before
            // rethrowing, so nothing half-open is handed out.
            await cn.OpenAsync(ct);
            await using var cmd = new SqlCommand(SessionSetup, cn);
            await cmd.ExecuteNonQueryAsync(ct);
            return cn;
        }
        catch
        {
            await cn.DisposeAsync();
            throw;
        }
    }

    // ---------- etap 1: kandydaci ----------

    /// <summary>
    /// Tabele użytkownika z kolumnami i liczbą wierszy. Katalogowo, żadnych
    /// skanów danych. Kolumny wyliczane odpadają, chyba że są utrwalone.
    /// </summary>
    public static async Task<List<DataSearchTable>> LoadTablesAsync(string connectionString, string db,
        DataSearchTableFilter filter, CancellationToken ct)
    {
        // One row per column. Row counts are summed from partitions with index_id 0 or 1 (heap or
        // clustered index) without reading data, and ISNULL turns a table with no partition rows
        // into 0.
        var sql = new System.Text.StringBuilder("""
            SELECT s.name, t.name, ISNULL(p.rows, 0), c.name, TYPE_NAME(c.system_type_id), c.max_length, c.precision, c.scale
            FROM sys.tables t
            JOIN sys.schemas s ON s.schema_id = t.schema_id
            JOIN sys.columns c ON c.object_id = t.object_id
            LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
            OUTER APPLY (SELECT SUM(pp.rows) AS rows FROM sys.partitions pp WHERE pp.object_id = t.object_id AND pp.index_id IN (0, 1)) p
            WHERE t.is_ms_shipped = 0 AND (c.is_computed = 0 OR cc.is_persisted = 1)
            """);
        var pars = new List<SqlParameter>();
        // An empty schema text means no schema filter. With SchemaExact it is compared by
        // equality; otherwise NamePattern without wrapping gives an exact match for "dbo" and "d%"
        // for "d*".
        if (filter.Schema.Length > 0)
        {
            sql.Append(filter.SchemaExact ? "\n  AND s.name = @s" : "\n  AND s.name LIKE @s ESCAPE '\\'");
            pars.Add(new SqlParameter("@s", System.Data.SqlDbType.NVarChar, 256)
            {
                Value = filter.SchemaExact ? filter.Schema : NamePattern(filter.Schema, false),
            });
        }
        // Table masks are split on comma or semicolon with blanks dropped; "Kli*; Zam" yields @t0
        // = "Kli%" and @t1 = "%Zam%", joined by OR inside one parenthesis.
        var globs = filter.Tables.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (globs.Length > 0)
        {
            sql.Append("\n  AND (");
            for (var i = 0; i < globs.Length; i++)
            {
                if (i > 0) sql.Append(" OR ");
                sql.Append($"t.name LIKE @t{i} ESCAPE '\\'");
                pars.Add(new SqlParameter($"@t{i}", System.Data.SqlDbType.NVarChar, 256) { Value = NamePattern(globs[i], true) });
            }
            sql.Append(')');
        }
        // Sorting by schema, table and column_id keeps each table's rows together, which the
        // grouping loop below depends on.
        sql.Append("\nORDER BY s.name, t.name, c.column_id;");

        var result = new List<DataSearchTable>();
        // This connection is opened directly, not through OpenAsync, so the session settings are
        // not applied to the catalog query.
        await using var cn = new SqlConnection(connectionString);
        await cn.OpenAsync(ct);
        await using var cmd = new SqlCommand(sql.ToString(), cn) { CommandTimeout = 120 };
        cmd.Parameters.AddRange(pars.ToArray());
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        DataSearchTable? cur = null;
        while (await rd.ReadAsync(ct))
        {
            var schema = rd.GetString(0); var name = rd.GetString(1);
            // A new table object starts whenever schema or name differs from the previous row;
            // without the ORDER BY one table could be split into several entries.
            if (cur is null || cur.Schema != schema || cur.Name != name)
            {
                cur = new DataSearchTable { Database = db, Schema = schema, Name = name, Rows = Convert.ToInt64(rd.GetValue(2)) };
                result.Add(cur);
            }
            // A NULL type name becomes an empty string, which matches none of the type checks, so
            // such a column never gets a predicate; max_length is -1 for MAX columns.
            cur.Columns.Add(new DataSearchColumn(rd.GetString(3),
                rd.IsDBNull(4) ? "" : rd.GetString(4),
                rd.GetInt16(5), rd.GetByte(6), rd.GetByte(7)));
        }
        return result;
    }

    /// <summary>Wzorzec z maski: z gwiazdkami wprost, inaczej podciąg albo
    /// (bez <paramref name="wrap"/>) dokładnie.</summary>
    private static string NamePattern(string s, bool wrap) =>
        s.Contains('%') || s.Contains('*')
            ? s.Replace('*', '%')
            : wrap ? "%" + EscapeLike(s) + "%" : EscapeLike(s);

    /// <summary>Znaki specjalne LIKE escapowane backslashem (z ESCAPE '\') –
    /// fraza "50%" szuka procentu, nie wszystkiego.</summary>
    public static string EscapeLike(string s)
    {
        // Puts a backslash before each %, _, [ and \, so "a_b%" becomes "a\_b\%"; the result only
        // means this when used with ESCAPE '\', as every generated LIKE here does.
        var sb = new System.Text.StringBuilder(s.Length + 8);
        foreach (var ch in s)
        {
            if (ch is '%' or '_' or '[' or '\\') sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    // ---------- etap 2: rozpoznawanie wpisanej wartości ----------

    private static bool IsIntType(string t) => t is "tinyint" or "smallint" or "int" or "bigint";
    /// <summary>
    /// The money types have no catalog-based precision here; DecFits gives them fixed limits.
    /// </summary>
    private static bool IsDecType(string t) => t is "decimal" or "numeric" or "money" or "smallmoney";
    /// <summary>
    /// Only these four types count as character columns; text and ntext are handled separately in
    /// TextPredicate.
    /// </summary>
    private static bool IsCharType(string t) => t is "char" or "varchar" or "nchar" or "nvarchar";

    /// <summary>
    /// Any other integer type, i.e. bigint, accepts every long.
    /// </summary>
    private static bool IntFits(string type, long v) => type switch
    {
        "tinyint" => v is >= 0 and <= 255,
        "smallint" => v is >= -32768 and <= 32767,
        "int" => v is >= -2147483648 and <= 2147483647,
        _ => true,
    };

    /// <summary>liczba cyfr całkowitych i ułamkowych wartości (bez zer nieistotnych)</summary>
    private static (int Int, int Frac) Digits(decimal d)
    {
        // Invariant culture guarantees '.' as the separator; Math.Abs drops the sign so -12.5 and
        // 12.5 give the same (2, 1).
        var s = Math.Abs(d).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var dot = s.IndexOf('.');
        if (dot < 0) return (s == "0" ? 0 : s.Length, 0);      // "42" -> 2, "0" -> 0
        // A decimal keeps its scale, so 1.50m prints as "1.50"; trimming leaves one fractional
        // digit.
        var frac = s[(dot + 1)..].TrimEnd('0');
        var intPart = s[..dot];
        return (intPart == "0" ? 0 : intPart.Length, frac.Length);  // "0.5" -> (0, 1)
    }

    /// <summary>decimal(p,s) trzyma p-s cyfr całkowitych i max s ułamkowych –
    /// wartość większa (np. 12345678901.23 przy decimal(10,2)) nie pasuje do
    /// kolumny i do predykatu nie wchodzi, mimo że typ "decimal" się zgadza.</summary>
    private static bool DecFits(DataSearchColumn c, decimal v)
    {
        // money and smallmoney use fixed (19,4) and (10,4); every other type uses the catalog
        // precision and scale.
        var (p, s) = c.Type switch
        {
            "money" => (19, 4),
            "smallmoney" => (10, 4),
            _ => (c.Precision, c.Scale),
        };
        // Example for decimal(10,2): 1234.5 gives (4,1), and 4 ≤ 8 and 1 ≤ 2, so it fits; 0.125
        // gives (0,3), and 3 > 2, so it is rejected.
        var (i, f) = Digits(v);
        return i <= p - s && f <= s;
    }

    /// <summary>
    /// Invariant culture keeps '.' in SQL literals regardless of the UI culture.
    /// </summary>
    private static string Num(decimal d) => d.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Doubles single quotes and adds the N prefix for Unicode columns: O'Brien becomes
    /// N'O''Brien'. Used only for LiteralSql.
    /// </summary>
    private static string Str(string s, bool unicode) => (unicode ? "N'" : "'") + s.Replace("'", "''") + "'";

    public static List<DataSearchPredicate> BuildPredicates(DataSearchTable table, DataSearchValue v, DataSearchOptions o)
    {
        // Columns that cannot hold the value are skipped; an empty list makes SearchTableAsync
        // return null without querying the table.
        var preds = new List<DataSearchPredicate>();
        foreach (var c in table.Columns)
        {
            var p = BuildPredicate(c, v, o);
            if (p is not null) preds.Add(p);
        }
        return preds;
    }

    private static DataSearchPredicate? BuildPredicate(DataSearchColumn c, DataSearchValue v, DataSearchOptions o)
    {
        var col = Q(c.Name);
        var t = c.Type;
        // The value's Kind is chosen first, then the column type; null means this column cannot
        // contain the value in that form.
        switch (v.Kind)
        {
            case DataSearchKind.Integer:
            {
                var n = v.Integer!.Value;
                if (IsIntType(t) && IntFits(t, n))
                {
                    // The parameter matches the column type, so the comparison needs no conversion
                    // of the column. IntFits uses the same ranges CreateParameters uses, so the
                    // chosen parameter exists: 300 uses @i16 in a smallint column, and a tinyint
                    // column is rejected before @i8 is needed.
                    var par = t switch { "tinyint" => "@i8", "smallint" => "@i16", "int" => "@i32", _ => "@i64" };
                    return new DataSearchPredicate(c, $"{col} = {par}", $"{col} = {n}");
                }
                // An integer can also match decimal and money columns through @dec; 42 in
                // decimal(5,2) gives (2,0), which fits 3 integer digits.
                if (IsDecType(t) && DecFits(c, n))
                    return new DataSearchPredicate(c, $"{col} = @dec", $"{col} = {n}");
                // Only when no numeric column type fits is the raw text tried, and only with
                // NumbersInText on.
                return o.NumbersInText ? TextPredicate(c, v.Raw, o) : null;
            }
            case DataSearchKind.Decimal:
            {
                var n = v.Decimal!.Value;
                if (IsDecType(t) && DecFits(c, n))
                    return new DataSearchPredicate(c, $"{col} = @dec", $"{col} = {Num(n)}");
                return o.NumbersInText ? TextPredicate(c, v.Raw, o) : null;
            }
            case DataSearchKind.Date:
            {
                // The time part is dropped, so every date predicate matches a whole day.
                var d = v.Date!.Value.Date;
                switch (t)
                {
                    case "date":
                        return new DataSearchPredicate(c, $"{col} = @d", $"{col} = '{d:yyyy-MM-dd}'");
                    case "datetime" or "smalldatetime":
                        // zakres półotwarty zamiast CAST(...) – cast kolumny blokowałby indeks
                        return new DataSearchPredicate(c, $"({col} >= @d0 AND {col} < @d1)",
                            $"({col} >= '{d:yyyyMMdd}' AND {col} < '{d.AddDays(1):yyyyMMdd}')");
                    // datetime2 gets its own @e0/@e1 parameters typed DateTime2, kept apart from
                    // the DateTime-typed @d0/@d1.
                    case "datetime2":
                        return new DataSearchPredicate(c, $"({col} >= @e0 AND {col} < @e1)",
                            $"({col} >= '{d:yyyy-MM-dd}' AND {col} < '{d.AddDays(1):yyyy-MM-dd}')");
                    // Integer columns qualify only with the XlDates option on, a positive day
                    // count, and a column name that XlTypes classifies as a date or timestamp.
                    case "int" or "bigint" when o.XlDates && v.XlDays > 0
                        && XlTypes.GetDateKind(c.Name) is XlDateKind.Date or XlDateKind.Timestamp:
                    {
                        // data ERP XL zapisana jako liczba dni; przy zakresie TimeStamp
                        // (data z godziną) dochodzi odcinek obok równości
                        if (v.XlTimestampRange is { } ts)
                            return new DataSearchPredicate(c, $"({col} = @xd OR {col} BETWEEN @x0 AND @x1)",
                                $"({col} = {v.XlDays} OR {col} BETWEEN {ts.Lo} AND {ts.Hi})", $"data XL {d:yyyy-MM-dd} (dni / TimeStamp)");
                        // Without a timestamp range only equality with the day count is tested.
                        return new DataSearchPredicate(c, $"{col} = @xd",
                            $"{col} = {v.XlDays}", $"data XL {d:yyyy-MM-dd}");
                    }
                    default:
                        return null;
                }
            }
            // A GUID is compared as uniqueidentifier; any other column is tried with the raw text.
            case DataSearchKind.Guid:
                return t == "uniqueidentifier"
                    ? new DataSearchPredicate(c, $"{col} = @g", $"{col} = '{v.Guid!.Value:D}'")
                    : TextPredicate(c, v.Raw, o);
            // Text kind, i.e. input that was recognized as nothing else.
            default:
                return TextPredicate(c, v.Raw, o);
        }
    }

    private static DataSearchPredicate? TextPredicate(DataSearchColumn c, string s, DataSearchOptions o)
    {
        var col = Q(c.Name);
        if (c.Type is "text" or "ntext")
        {
            // text/ntext tylko przy opcji "także pola MAX", zawsze przez LIKE
            if (!o.IncludeMax) return null;
            var u = c.Type == "ntext";
            return new DataSearchPredicate(c, $"{col} LIKE {(u ? "@ln" : "@la")} ESCAPE '\\'",
                $"{col} LIKE {Str(LikePattern(s, o.Mode), u)} ESCAPE '\\'");
        }
        if (!IsCharType(c.Type)) return null;
        // Types starting with n (nchar, nvarchar) get N literals and the NVarChar parameters
        // @sn/@ln.
        var unicode = c.Type[0] == 'n';
        if (c.IsMax)
        {
            if (!o.IncludeMax) return null;                 // nvarchar(max)/varchar(max) – opcja "także pola MAX"
        }
        else
        {
            // Example: nvarchar(50) reports max_length 100, so cap is 50 and a 51-character phrase
            // skips the column.
            var cap = unicode ? c.MaxLength / 2 : c.MaxLength;  // max_length nvarchar jest w bajtach
            if (s.Length > cap) return null;                // fraza nie zmieści się w kolumnie – żaden wiersz nie pasuje
        }
        // Exact mode uses equality with the raw value; Contains and StartsWith use LIKE with the
        // pattern from LikePattern.
        return o.Mode == DataSearchMode.Exact
            ? new DataSearchPredicate(c, $"{col} = {(unicode ? "@sn" : "@sa")}", $"{col} = {Str(s, unicode)}")
            : new DataSearchPredicate(c, $"{col} LIKE {(unicode ? "@ln" : "@la")} ESCAPE '\\'",
                $"{col} LIKE {Str(LikePattern(s, o.Mode), unicode)} ESCAPE '\\'");
    }

    /// <summary>
    /// Example: "50%" in Contains mode becomes "%50\%%". The escaped-only form serves Exact mode
    /// for text/ntext, which always use LIKE.
    /// </summary>
    public static string LikePattern(string s, DataSearchMode mode) => mode switch
    {
        DataSearchMode.Contains => "%" + EscapeLike(s) + "%",
        DataSearchMode.StartsWith => EscapeLike(s) + "%",
        _ => EscapeLike(s),
    };

    /// <summary>Komplet parametrów dla każdej tabeli, niezależnie od tego, które
    /// predykaty z nich korzystają. Predykaty są sparametryzowane (literały
    /// zostają w LiteralSql jedynie do pokazania SELECT-a użytkownikowi).</summary>
    public static List<SqlParameter> CreateParameters(DataSearchValue v, DataSearchMode mode)
    {
        // One shared set per value and mode, covering every name BuildPredicate may emit; unused
        // parameters do no harm, while a missing one would make the command fail.
        var l = new List<SqlParameter>();
        // A size of 0 means the constructor without size is used.
        void ok(string name, System.Data.SqlDbType type, object value, int size = 0)
        {
            l.Add(size == 0 ? new SqlParameter(name, type) { Value = value }
                            : new SqlParameter(name, type, size) { Value = value });
        }
        if (v.Integer is { } n)
        {
            // The ranges mirror IntFits: 70000 creates only @i32 and @i64.
            if (n is >= 0 and <= 255) ok("@i8", System.Data.SqlDbType.TinyInt, (byte)n);
            if (n is >= -32768 and <= 32767) ok("@i16", System.Data.SqlDbType.SmallInt, (short)n);
            if (n is >= -2147483648 and <= 2147483647) ok("@i32", System.Data.SqlDbType.Int, (int)n);
            ok("@i64", System.Data.SqlDbType.BigInt, n);
        }
        // The scale comes from the value's own significant fractional digits (12.50 gives scale 1)
        // with precision 38.
        if (v.Decimal is { } dec && v.Kind is DataSearchKind.Integer or DataSearchKind.Decimal)
        {
            var scale = Digits(dec).Frac;                   // decimal(38,scale): wartość "42" też się konwertuje
            l.Add(new SqlParameter("@dec", System.Data.SqlDbType.Decimal) { Precision = 38, Scale = (byte)scale, Value = dec });
        }
        if (v.Date is { } dt)
        {
            var d = dt.Date;
            ok("@d", System.Data.SqlDbType.Date, d);
            // The upper bounds are the next midnight, matching the half-open ranges in the
            // datetime predicates.
            ok("@d0", System.Data.SqlDbType.DateTime, d);
            ok("@d1", System.Data.SqlDbType.DateTime, d.AddDays(1));
            ok("@e0", System.Data.SqlDbType.DateTime2, d);
            ok("@e1", System.Data.SqlDbType.DateTime2, d.AddDays(1));
            ok("@xd", System.Data.SqlDbType.Int, v.XlDays);
            if (v.XlTimestampRange is { } ts) { ok("@x0", System.Data.SqlDbType.Int, ts.Lo); ok("@x1", System.Data.SqlDbType.Int, ts.Hi); }
        }
        if (v.Guid is { } g) ok("@g", System.Data.SqlDbType.UniqueIdentifier, g);
        if (v.Kind is not DataSearchKind.Date)              // data nie trafia do kolumn tekstowych
        {
            // The pattern depends on mode; 8000 and 4000 are the largest non-MAX varchar and
            // nvarchar sizes.
            var p = LikePattern(v.Raw, mode);
            ok("@sa", System.Data.SqlDbType.VarChar, v.Raw, 8000);
            ok("@sn", System.Data.SqlDbType.NVarChar, v.Raw, 4000);
            ok("@la", System.Data.SqlDbType.VarChar, p, 8000);
            ok("@ln", System.Data.SqlDbType.NVarChar, p, 4000);
        }
        return l;
    }

    // ---------- wykonanie: pojedyncze zapytanie wszystkich predykatów ----------

    /// <summary>
    /// Jeden skan tabeli zamiast osobnego przebiegu per kolumna: COUNT_BIG(*)
    /// wierszy spełniających którykolwiek predykat, a przy kilku predykatach
    /// dodatkowo COUNT_BIG(CASE WHEN pred THEN 1 END) per kolumna.
    /// OPTION (MAXDOP 2), żeby pojedyncze zapytanie nie zajęło wszystkich rdzeni serwera.
    /// </summary>
    public static string BuildCountSql(DataSearchTable t, IReadOnlyList<DataSearchPredicate> preds)
    {
        // With two predicates the query is SELECT COUNT_BIG(*), COUNT_BIG(CASE WHEN p0 THEN 1
        // END), COUNT_BIG(CASE WHEN p1 THEN 1 END) … WHERE p0 OR p1; reader column i+1 belongs to
        // preds[i]. With one predicate only the total is selected.
        var sb = new System.Text.StringBuilder("SELECT COUNT_BIG(*)");
        if (preds.Count > 1)
            for (var i = 0; i < preds.Count; i++)
                sb.Append(", COUNT_BIG(CASE WHEN ").Append(preds[i].ParamSql).Append(" THEN 1 END)");
        // A two-part name, so the query runs in whatever database the connection is in.
        sb.Append(" FROM ").Append(Q(t.Schema)).Append('.').Append(Q(t.Name)).Append(" WITH (NOLOCK) WHERE ");
        for (var i = 0; i < preds.Count; i++)
        {
            if (i > 0) sb.Append(" OR ");
            sb.Append(preds[i].ParamSql);
        }
        sb.Append(" OPTION (MAXDOP 2);");
        return sb.ToString();
    }

    /// <summary>
    /// Ile wierszy tabeli pasuje do wartości – łącznie (wiersze spełniające
    /// którykolwiek predykat) i osobno per kolumna; null, gdy nic nie pasuje.
    /// </summary>
    public static async Task<DataSearchTableHit?> SearchTableAsync(SqlConnection cn, DataSearchTable t,
        IReadOnlyList<DataSearchPredicate> preds, DataSearchValue v, DataSearchMode mode,
        int timeoutSeconds, CancellationToken ct)
    {
        // No predicates means the table is not queried at all.
        if (preds.Count == 0) return null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await using var cmd = new SqlCommand(BuildCountSql(t, preds), cn) { CommandTimeout = timeoutSeconds };
        // A fresh parameter list per command, since a SqlParameter cannot belong to two commands'
        // collections.
        cmd.Parameters.AddRange(CreateParameters(v, mode).ToArray());
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        if (!await rd.ReadAsync(ct)) return null;
        var total = rd.GetInt64(0);
        // Tables with no matching row yield null, so callers keep only tables with hits.
        if (total == 0) return null;
        var cols = new List<DataSearchColumnHit>();
        for (var i = 0; i < preds.Count; i++)
        {
            var n = preds.Count == 1 ? total : rd.GetInt64(i + 1);  // jedna kolumna: suma = wynik sam
            // One row can satisfy several predicates, so the per-column counts can add up to more
            // than the total; columns with zero hits are dropped.
            if (n > 0) cols.Add(new DataSearchColumnHit { Column = preds[i].Column.Name, TypeText = preds[i].Column.TypeText, Count = n, Predicate = preds[i] });
        }
        return new DataSearchTableHit
        {
            Database = t.Database,
            Schema = t.Schema,
            Table = t.Name,
            Hits = total,
            Rows = t.Rows,
            Columns = cols,
            ElapsedMs = sw.ElapsedMilliseconds,
        };
    }

    // ---------- etap 3: podgląd trafień ----------

    /// <summary>
    /// SELECT TOP (1000) z NOLOCK i literałami zamiast parametrów, z nagłówkiem
    /// opisującym wyszukiwanie. Uwaga w nagłówku, co NOLOCK oznacza: wynik może
    /// zawierać niezatwierdzone (a potem wycofane) zmiany.
    /// </summary>
    public static string BuildRowsSql(DataSearchTableHit hit, IReadOnlyList<DataSearchColumnHit> cols,
        DataSearchValue v, DataSearchOptions o)
    {
        // Newlines in the raw value are flattened so it cannot leave the -- comment line and
        // become SQL.
        static string OneLine(string s) => s.Replace("\r", " ").Replace("\n", " ");
        // Hit and row counts are formatted with Polish digit grouping.
        var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        // The match mode is shown only when text matching could have been used.
        var modeText = v.Kind is DataSearchKind.Text or DataSearchKind.Guid || o.NumbersInText
            ? o.Mode switch { DataSearchMode.Contains => ", zawiera", DataSearchMode.StartsWith => ", zaczyna się od", _ => ", dokładnie" }
            : "";
        var sb = new System.Text.StringBuilder();
        sb.Append("-- Szukaj wartości w danych: ").Append(OneLine(v.Raw)).Append(" (").Append(v.KindText).Append(modeText).Append(')').AppendLine();
        sb.Append("-- Tabela ").Append(hit.Database).Append('.').Append(hit.TableDisplay)
          .Append(" – trafień: ").Append(hit.Hits.ToString("N0", pl)).Append(", wierszy w tabeli: ").Append(hit.Rows.ToString("N0", pl)).AppendLine();
        sb.Append("-- Kolumny: ").Append(string.Join(", ", cols.Select(c => c.Column + " (" + c.Count.ToString("N0", pl) + ")"))).AppendLine();
        sb.AppendLine("-- WITH (NOLOCK): odczyt bez blokad – wynik może zawierać niezatwierdzone zmiany");
        sb.Append("SELECT TOP (1000) *").AppendLine();
        // A three-part name, so the preview runs from any database context.
        sb.Append("FROM ").Append(Q(hit.Database)).Append('.').Append(Q(hit.Schema)).Append('.').Append(Q(hit.Table)).Append(" WITH (NOLOCK)").AppendLine();
        // Only columns with hits appear, joined by OR, with their literal predicates and any note
        // as a trailing comment.
        for (var i = 0; i < cols.Count; i++)
        {
            sb.Append(i == 0 ? "WHERE " : "   OR ").Append(cols[i].Predicate.LiteralSql);
            if (cols[i].Predicate.Note is not null) sb.Append("  -- ").Append(cols[i].Predicate.Note);
            sb.AppendLine();
        }
        // TrimEnd removes the final line break so the semicolon ends the last predicate line.
        return sb.ToString().TrimEnd() + ";";
    }
}
