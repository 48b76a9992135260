/*
 * Compares two DataTables row by row, either by position or by pairing rows on key columns.
 * Compare first pairs columns through MatchColumns, builds the key from the options, then runs
 * ComparePositional or CompareKeyed. Both feed each row pair into Add, which sets the row status,
 * updates the counters and marks changed columns using ValuesEqual. KeyOf and KeyPart turn key
 * values into normalized strings for hashing; SuggestKey uses them through IsUnique to choose a
 * default key. Format, CellText and ToTsv turn the results into display and clipboard text.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace SqlManager;

/// Para kolumn z dwóch wyników o tej samej nazwie (case-insensitive) – PK/diff pracują na tych parach.
public sealed class CompareColumn(string caption, DataColumn left, DataColumn right)
{
    /// <summary>
    /// Set by MatchColumns to the left column's presentation name. Compare and SuggestKey look up
    /// key columns by this text, case-insensitively.
    /// </summary>
    public string Caption { get; } = caption;

    public DataColumn Left { get; } = left;

    public DataColumn Right { get; } = right;

    /// <summary>
    /// Set by Compare for columns named in CompareOptions.KeyColumns; it splits Columns into the
    /// key prefix and the content columns.
    /// </summary>
    public bool IsKey { get; internal set; }

    /// Ile wierszy (sparowanych) różni się w tej kolumnie.
    public int ChangedCount { get; internal set; }

    /// <summary>
    /// True only when both sides use a type from IsNumericType. bool is not included, even though
    /// IsIntegralOrDecimal treats bool as a number.
    /// </summary>
    public bool IsNumeric => ResultCompare.IsNumericType(Left.DataType) && ResultCompare.IsNumericType(Right.DataType);
}

/// <summary>
/// Result of MatchColumns. Common holds the pairs in left-table column order; OnlyLeft and
/// OnlyRight hold presentation names of unpaired columns.
/// </summary>
public sealed class ColumnMatch
{
    public List<CompareColumn> Common { get; } = [];
    public List<string> OnlyLeft { get; } = [];
    public List<string> OnlyRight { get; } = [];
}

/// <summary>
/// Both flags apply to key normalization in KeyPart and to value equality in ValuesEqual.
/// </summary>
public sealed class CompareOptions
{
    /// Kolumny klucza (nazwy po dopasowaniu). Puste → porównanie pozycyjne.
    public IReadOnlyList<string> KeyColumns { get; init; } = Array.Empty<string>();

    public bool IgnoreCase { get; init; }
    public bool IgnoreTrailingSpaces { get; init; }
}

public sealed class DiffRow
{
    /// <summary>
    /// Set by Add, together with the matching counter in CompareResult.
    /// </summary>
    public DiffStatus Status { get; internal set; }

    public DataRow? Left { get; internal init; }
    public DataRow? Right { get; internal init; }

    /// Numer wiersza 1-based (0 gdy strona nieobecna).
    public int LeftNo { get; internal init; }
    /// <summary>
    /// Same 1-based convention as LeftNo, with 0 when the right row is absent.
    /// </summary>
    public int RightNo { get; internal init; }

    /// Indeks kolumn **porównawczych** (result.Columns) różniących się od strony prawej.
    public bool[]? Changed { get; internal set; }

    /// Klucz występuje wielokrotnie – sparowanie wiersz↔wiersz jest domniemane.
    public bool DuplicateKey { get; internal init; }

    /// Pozycja w zestawie wyników.
    public int Order { get; internal init; }

    /// <summary>
    /// A null Changed array means no content column differed, so every index reads as unchanged.
    /// </summary>
    public bool IsChanged(int column) => Changed?[column] == true;

    /// <summary>
    /// Falls back to the right row when the left is missing. Add never creates a row with both
    /// sides null, so the null-forgiving access holds.
    /// </summary>
    public object? Value(CompareColumn c) => Left is not null ? Left[c.Left] : Right![c.Right];

    public object? LeftValue(CompareColumn c) => Left?[c.Left];

    public object? RightValue(CompareColumn c) => Right?[c.Right];
}

public sealed class CompareResult
{
    /// Wspólne kolumny; pierwsze [KeyCount] to klucz, reszta to zawartość.
    public required List<CompareColumn> Columns { get; init; }

    /// 0 - porównanie pozycyjne.
    public required int KeyCount { get; init; }

    /// <summary>
    /// Filled by Add in append order, so each DiffRow.Order equals its index here.
    /// </summary>
    public required List<DiffRow> Rows { get; init; }

    public required List<string> OnlyLeftColumns { get; init; }
    public required List<string> OnlyRightColumns { get; init; }

    /// <summary>
    /// Add increments exactly one of these four per row, so together they sum to Rows.Count.
    /// </summary>
    public int Unchanged { get; internal set; }
    public int Changed { get; internal set; }
    public int OnlyLeft { get; internal set; }
    public int OnlyRight { get; internal set; }

    /// Klucze występujące wielokrotnie po danej stronie (sparowane wtedy wg kolejności).
    public int DuplicateKeysLeft { get; internal set; }

    /// <summary>
    /// Counts distinct repeated keys, not rows.
    /// </summary>
    public int DuplicateKeysRight { get; internal set; }

    /// <summary>
    /// Capped at five entries across both sides. Left-side examples are added first, so right-side
    /// ones may be crowded out.
    /// </summary>
    public List<string> DuplicateExamples { get; } = [];

    public TimeSpan Elapsed { get; internal set; }

    /// Brak klucza – porównanie pozycyjne.
    public bool Positional => KeyCount == 0;

    /// <summary>
    /// Any value other than the first three statuses reads as OnlyRight.
    /// </summary>
    public int Count(DiffStatus s) => s switch
    {
        DiffStatus.Unchanged => Unchanged,
        DiffStatus.Changed => Changed,
        DiffStatus.OnlyLeft => OnlyLeft,
        _ => OnlyRight
    };
}

/// <summary>
/// Porównanie dwóch wyników wiersz po wierszu – pozycyjnie albo według kolumn klucza.
/// </summary>
public static class ResultCompare
{
    // ── Kolumny ───────────────────────────────────────────────────────────────

    private static bool IsInternal(DataColumn c) => c.ColumnName.StartsWith("__", StringComparison.Ordinal);

    /// Nazwa prezentacyjna: alias (Caption) zwykle lepszy do parowania niż surowa nazwa.
    public static string NameOf(DataColumn c)
        => string.IsNullOrEmpty(c.Caption) ? c.ColumnName : c.Caption;

    /// <summary>
    /// Pairs columns by presentation name, ignoring case. Columns whose name starts with "__" are
    /// skipped on both sides. Repeated names pair in order: with left A, A and right A, the first
    /// left A is paired and the second goes to OnlyLeft.
    /// </summary>
    public static ColumnMatch MatchColumns(DataTable left, DataTable right)
    {
        var m = new ColumnMatch();
        // A queue per name lets the k-th left column with a name take the k-th right column with
        // that name.
        var rightByName = new Dictionary<string, Queue<DataColumn>>(StringComparer.OrdinalIgnoreCase);
        foreach (DataColumn c in right.Columns)
        {
            if (IsInternal(c)) continue;
            if (!rightByName.TryGetValue(NameOf(c), out var q))
                rightByName[NameOf(c)] = q = new Queue<DataColumn>();
            q.Enqueue(c);
        }

        // Tracks paired right columns by reference, so unpaired ones can be listed in right-table
        // order below.
        var matchedRight = new HashSet<DataColumn>();
        foreach (DataColumn lc in left.Columns)
        {
            if (IsInternal(lc)) continue;
            if (rightByName.TryGetValue(NameOf(lc), out var q) && q.Count > 0)
            {
                var rc = q.Dequeue();
                matchedRight.Add(rc);
                m.Common.Add(new CompareColumn(NameOf(lc), lc, rc));
            }
            else
            {
                m.OnlyLeft.Add(NameOf(lc));
            }
        }
        foreach (DataColumn rc in right.Columns)
            if (!IsInternal(rc) && !matchedRight.Contains(rc))
                m.OnlyRight.Add(NameOf(rc));
        return m;
    }

    /// <summary>
    /// Kolumny klucza (nazwy prezentacyjne). Kandydaci w kolejności: grupy `*_GIDTyp/_GIDNumer/_GIDLp`
    /// (tylko gdy obecny `_GIDNumer`), samo `Id`, kolumny kończące się na `Id`/`ID`/`_id`, na końcu pierwsza
    /// wspólna kolumna. Pierwszy kandydat unikalny po obu stronach staje się kluczem; gdy żaden nie jest
    /// unikalny, zwracany jest pierwszy kandydat nazwowy (albo pusta lista).
    /// </summary>
    public static List<string> SuggestKey(DataTable left, DataTable right, ColumnMatch match)
    {
        var common = match.Common;
        var candidates = new List<List<CompareColumn>>();
        var usedGidPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in common)
        {
            var prefix = GidPrefix(c.Caption);
            // Builds each GID group once, triggered by whichever of its three columns appears
            // first. Members are always gathered in the order Typ, Numer, Lp.
            if (prefix is null || !usedGidPrefixes.Add(prefix)) continue;
            var group = new List<CompareColumn>();
            foreach (var suffix in new[] { "_GIDTyp", "_GIDNumer", "_GIDLp" })
            {
                var part = common.FirstOrDefault(x => x.Caption.Equals(prefix + suffix, StringComparison.OrdinalIgnoreCase));
                if (part is not null) group.Add(part);
            }
            // Grupa bez `_GIDNumer` nie identyfikuje wiersza.
            if (group.Any(x => x.Caption.EndsWith("_GIDNumer", StringComparison.OrdinalIgnoreCase)))
                candidates.Add(group);
        }
        // An exact "Id" column is tried before other id-like names.
        var idPart = common.FirstOrDefault(c => c.Caption.Equals("Id", StringComparison.OrdinalIgnoreCase));
        if (idPart is not null) candidates.Add([idPart]);
        // Single id-like columns are added in common-column order, each as its own candidate.
        foreach (var c in common)
            if (!c.Caption.Equals("Id", StringComparison.OrdinalIgnoreCase) && IsIdName(c.Caption))
                candidates.Add([c]);

        // Counts the name-based candidates before the first-column fallback is appended. The
        // fallback is only ever returned when it proves unique.
        var preferCount = candidates.Count;
        if (common.Count > 0) candidates.Add([common[0]]);

        // Default options make the uniqueness check case- and trailing-space-sensitive, which may
        // differ from the options later passed to Compare.
        var opts = new CompareOptions();
        foreach (var cand in candidates)
        {
            // A candidate must be unique on both sides. Null counts as a value, so two null keys
            // make it non-unique.
            if (!IsUnique(left, [.. cand.Select(c => c.Left)], opts)) continue;
            if (!IsUnique(right, [.. cand.Select(c => c.Right)], opts)) continue;
            return [.. cand.Select(c => c.Caption)];
        }
        // When nothing is unique, the first name-based candidate is still returned. Compare then
        // pairs its duplicates by occurrence order.
        return preferCount > 0 ? [.. candidates[0].Select(c => c.Caption)] : [];
    }

    /// Prefiks przed sufiksem GID (`X_GIDNumer` → `X`); null, gdy nazwa nie kończy się żadnym z trzech sufiksów.
    private static string? GidPrefix(string name)
    {
        // Checks _GIDNumer first. The length test requires a non-empty prefix, so a column named
        // exactly "_GIDNumer" yields null.
        foreach (var suffix in new[] { "_GIDNumer", "_GIDTyp", "_GIDLp" })
            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return name[..^suffix.Length];
        return null;
    }

    /// <summary>
    /// The "Id" and "ID" checks are case-sensitive: "KlientID" and "KlientId" qualify, but "Paid"
    /// does not. The "_id" check ignores case.
    /// </summary>
    private static bool IsIdName(string n) =>
        n.Length > 2 && (n.EndsWith("Id", StringComparison.Ordinal) || n.EndsWith("ID", StringComparison.Ordinal)
                      || n.EndsWith("_id", StringComparison.OrdinalIgnoreCase));

    /// Czy dany tuple kolumn jest unikalny w tabeli (wg tej samej normalizacji co porównanie PK).
    public static bool IsUnique(DataTable table, IReadOnlyList<DataColumn> cols, CompareOptions opts)
    {
        // An empty column list never counts as a key.
        if (cols.Count == 0) return false;
        var seen = new HashSet<string>(table.Rows.Count, StringComparer.Ordinal);
        var sb = new StringBuilder();
        foreach (DataRow row in table.Rows)
        {
            // Stops at the first repeated normalized key.
            if (!seen.Add(KeyOf(row, cols, opts, sb))) return false;
        }
        return true;
    }

    /// <summary>
    /// A single column returns its part as is. Multiple columns append a unit separator after each
    /// part, so ("a","bc") and ("ab","c") give different keys. sb is a scratch buffer reused by
    /// callers; ToString copies the text out before the next call clears it.
    /// </summary>
    private static string KeyOf(DataRow row, IReadOnlyList<DataColumn> cols, CompareOptions o, StringBuilder sb)
    {
        if (cols.Count == 1) return KeyPart(row[cols[0]], o);
        sb.Clear();
        foreach (var c in cols)
            sb.Append(KeyPart(row[c], o)).Append('\u001F');
        return sb.ToString();
    }

    /// <summary>
    /// Prefixes each value with a type tag, so string "5" becomes "s5" while int 5 becomes "n5".
    /// Null and DBNull map to "\0". bool goes through Convert.ToDecimal, so true keys as "n1", the
    /// same as integer 1. A double that converts exactly to decimal shares the "n" form with
    /// integers: 50.0 and 50L both give "n50". Otherwise it keeps round-trip text under "d".
    /// DateTime keys use Ticks only.
    /// </summary>
    internal static string KeyPart(object? v, CompareOptions o) => v switch
    {
        null or DBNull => "\0",
        string s when o.IgnoreCase => "s" + (o.IgnoreTrailingSpaces ? s.TrimEnd() : s).ToUpperInvariant(),
        string s => "s" + (o.IgnoreTrailingSpaces ? s.TrimEnd() : s),
        byte[] b => "b" + Convert.ToHexString(b),
        // Ta sama wartość liczbowa daje ten sam klucz niezależnie od typu (50.0 == 50L == 50m).
        double or float => TryDecimal(Convert.ToDouble(v, CultureInfo.InvariantCulture), out var dec)
            ? "n" + NormDecimal(dec)
            : "d" + Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture),
        DateTime dt => "t" + dt.Ticks.ToString(CultureInfo.InvariantCulture),
        _ when IsIntegralOrDecimal(v) => "n" + NormDecimal(Convert.ToDecimal(v, CultureInfo.InvariantCulture)),
        _ => "o" + Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// G29 drops trailing zeros, so 50.00m and 50m both give "50", and 1.50m gives "1.5".
    /// </summary>
    private static string NormDecimal(decimal d) => d.ToString("G29", CultureInfo.InvariantCulture);

    /// Konwersja double→decimal tylko wtedy, gdy jest dokładna (wraca do tej samej wartości double).
    private static bool TryDecimal(double d, out decimal value)
    {
        value = default;
        // NaN, infinities and values beyond the bound are rejected up front and take the "d"
        // branch in KeyPart.
        if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 7.9e27) return false;
        try
        {
            // The cast rounds to about 15 significant digits, so the round-trip check catches
            // inexact values. For example, 0.1+0.2 becomes 0.3m, which converts back to a
            // different double, so the method returns false.
            value = (decimal)d;
            return (double)value == d;
        }
        catch (OverflowException)
        {
            // Backstop in case the cast still overflows.
            return false;
        }
    }

    /// <summary>
    /// bool counts as integral here, so ValuesEqual treats true and 1 as equal.
    /// </summary>
    internal static bool IsIntegralOrDecimal(object? v) => v is int or long or short or byte or sbyte
        or ushort or uint or ulong or decimal or bool;

    /// <summary>
    /// bool is excluded here, unlike in IsIntegralOrDecimal.
    /// </summary>
    public static bool IsNumericType(Type t)
        => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(decimal)
        || t == typeof(double) || t == typeof(float) || t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong);

    // ── Wartość ───────────────────────────────────────────────────────────────

    private static bool IsNumber(object? v) => IsIntegralOrDecimal(v) || v is double or float;

    /// Równość wartości po normalizacji; NULL = NULL. Liczby różnych typów wartościowo, reszta wg postaci tekstowej.
    public static bool ValuesEqual(object? a, object? b, CompareOptions o)
    {
        var an = a is null or DBNull;
        var bn = b is null or DBNull;
        // Null and DBNull equal each other and never equal a non-null value.
        if (an || bn) return an && bn;

        if (a is string sa && b is string sb)
        {
            if (o.IgnoreTrailingSpaces)
            {
                sa = sa.TrimEnd();
                sb = sb.TrimEnd();
            }
            return string.Equals(sa, sb, o.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        // Byte arrays compare by content, not by reference.
        if (a is byte[] ba && b is byte[] bb) return ba.AsSpan().SequenceEqual(bb);

        // Ten sam typ → Equals.
        if (a.GetType() == b.GetType()) return a.Equals(b);

        // Different numeric types compare by value. int 50 and decimal 50.0m compare exactly as
        // decimals; when a double or float is involved, both sides become double.
        if (IsNumber(a) && IsNumber(b))
        {
            // Całkowite/decimal dokładnie jako decimal; gdy w grze jest double/float – jako double.
            if (IsIntegralOrDecimal(a) && IsIntegralOrDecimal(b))
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture) == Convert.ToDecimal(b, CultureInfo.InvariantCulture);
            return Convert.ToDouble(a, CultureInfo.InvariantCulture) == Convert.ToDouble(b, CultureInfo.InvariantCulture);
        }

        // DateTime vs DateTimeOffset – porównanie części DateTime.
        if (a is DateTime da && b is DateTimeOffset dob) return da == dob.DateTime;
        // The offset is ignored; only the DateTimeOffset's DateTime part is compared.
        if (a is DateTimeOffset doa && b is DateTime db) return doa.DateTime == db;

        // Fallback text comparison. Format uses the current culture, so the result can depend on
        // the machine's culture settings.
        return string.Equals(Format(a), Format(b), o.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// Porządek: liczby numerycznie (31<125), reszta kulturowo bez rozróżnienia wielkości liter; null najmniejszy.
    public static int CompareValues(object? a, object? b)
    {
        var an = a is null or DBNull;
        var bn = b is null or DBNull;
        // Null and DBNull sort before every other value.
        if (an || bn)
        {
            if (an && bn) return 0;
            return an ? -1 : 1;
        }
        // Numbers of any type order by value, so 31 sorts before 125 rather than after it as text.
        if (IsNumber(a) && IsNumber(b))
        {
            // int vs double: patrz ValuesEqual.
            if (IsIntegralOrDecimal(a) && IsIntegralOrDecimal(b))
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
        }
        if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
        // Same-type values use their own ordering when they implement IComparable; anything else
        // falls back to culture-aware, case-insensitive text.
        if (a.GetType() == b.GetType() && a is IComparable ca) return ca.CompareTo(b);
        return string.Compare(Format(a), Format(b), StringComparison.CurrentCultureIgnoreCase);
    }

    /// Postać tekstowa wartości (wyświetlanie, eksport i porównanie awaryjne).
    public static string Format(object? value) => value switch
    {
        null or DBNull => "NULL",
        byte[] b => "0x" + Convert.ToHexString(b, 0, Math.Min(b.Length, 64)) + (b.Length > 64 ? "..." : ""),
        DateTime dt => dt.TimeOfDay == TimeSpan.Zero && dt.Millisecond == 0 ? dt.ToString("yyyy-MM-dd") : dt.ToString("yyyy-MM-dd HH:mm:ss.fff"),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? ""
    };

    // ── Porównanie ────────────────────────────────────────────────────────────

    public static CompareResult Compare(DataTable left, DataTable right, CompareOptions options, CancellationToken token = default)
    {
        // The measured time covers column matching as well as row comparison.
        var sw = Stopwatch.StartNew();
        var match = MatchColumns(left, right);

        // Klucz wg kolejności z [options]; każda wspólna kolumna trafia do klucza co najwyżej raz.
        var keyCols = new List<CompareColumn>();
        // Names with no matching common column are skipped without error. A repeated name can only
        // take a further column with the same caption; otherwise it is dropped.
        foreach (var k in options.KeyColumns)
        {
            var c = match.Common.FirstOrDefault(x => !keyCols.Contains(x) && x.Caption.Equals(k, StringComparison.OrdinalIgnoreCase));
            if (c is not null) { c.IsKey = true; keyCols.Add(c); }
        }

        // Key columns come first in KeyColumns order, then content columns in left order. Add
        // relies on this prefix, using KeyCount to skip the keys.
        var columns = keyCols.Concat(match.Common.Where(c => !c.IsKey)).ToList();
        var res = new CompareResult { Columns = columns, KeyCount = keyCols.Count,
            Rows = new List<DiffRow>(Math.Max(left.Rows.Count, right.Rows.Count)),
            OnlyLeftColumns = match.OnlyLeft, OnlyRightColumns = match.OnlyRight };

        // With no usable key column, the comparison falls back to positional even if KeyColumns
        // was non-empty.
        if (keyCols.Count == 0) ComparePositional(left, right, res, options, token);
        else CompareKeyed(left, right, res, keyCols, options, token);

        res.Elapsed = sw.Elapsed;
        return res;
    }

    private static void ComparePositional(DataTable left, DataTable right, CompareResult res, CompareOptions o, CancellationToken token)
    {
        // Row i pairs with row i. With lc=3 and rc=5, rows 4 and 5 become OnlyRight with LeftNo 0.
        int lc = left.Rows.Count, rc = right.Rows.Count, n = Math.Max(lc, rc);
        for (int i = 0; i < n; i++)
        {
            // Checks for cancellation once every 4096 rows, including the first.
            if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            DataRow? l = i < lc ? left.Rows[i] : null, r = i < rc ? right.Rows[i] : null;
            Add(res, l, r, i < lc ? i + 1 : 0, i < rc ? i + 1 : 0, false, o);
        }
    }

    /// <summary>
    /// Groups right rows by normalized key, numbers each left row's occurrence of its key, pairs
    /// occurrences in order, then appends right rows left unpaired.
    /// </summary>
    private static void CompareKeyed(DataTable left, DataTable right, CompareResult res, List<CompareColumn> keyCols, CompareOptions o, CancellationToken token)
    {
        var lk = keyCols.Select(c => c.Left).ToList();
        var rk = keyCols.Select(c => c.Right).ToList();
        var sb = new StringBuilder();
        int lc = left.Rows.Count, rc = right.Rows.Count;

        // Grupy po stronie prawej w porządku pierwszego wystąpienia.
        var rightGroups = new Dictionary<string, List<int>>(rc, StringComparer.Ordinal);
        for (int j = 0; j < rc; j++)
        {
            if ((j & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            var key = KeyOf(right.Rows[j], rk, o, sb);
            if (!rightGroups.TryGetValue(key, out var grp)) rightGroups[key] = grp = new List<int>(1);
            grp.Add(j);
        }

        // Lewy przebieg: k-te wystąpienie klucza z lewej paruje się z k-tym wystąpieniem z prawej –
        // przy duplikatach nie ma naturalnego dopasowania 1:1, więc pozycyjność wewnątrz klucza jest najmniej myląca.
        var takenKeys = new string[lc];
        var keyIndex = new int[lc];
        var leftOcc = new Dictionary<string, int>(lc, StringComparer.Ordinal);
        for (int i = 0; i < lc; i++)
        {
            if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            var key = takenKeys[i] = KeyOf(left.Rows[i], lk, o, sb);
            // A key not seen yet leaves seen at 0.
            leftOcc.TryGetValue(key, out var seen);
            keyIndex[i] = seen;
            leftOcc[key] = seen + 1;
        }
        foreach (var (key, occ) in leftOcc)
            if (occ > 1)
            {
                res.DuplicateKeysLeft++;
                if (res.DuplicateExamples.Count < 5)
                    res.DuplicateExamples.Add($"{KeyText(left.Rows[Array.IndexOf(takenKeys, key)], lk)} (lewa \u00d7{occ})");
            }
        foreach (var (key, grp) in rightGroups)
            if (grp.Count > 1)
            {
                res.DuplicateKeysRight++;
                if (res.DuplicateExamples.Count < 5)
                    res.DuplicateExamples.Add($"{KeyText(right.Rows[grp[0]], rk)} (prawa \u00d7{grp.Count})");
            }

        var rightMatched = new bool[rc];
        for (int i = 0; i < lc; i++)
        {
            if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            var key = takenKeys[i];
            rightGroups.TryGetValue(key, out var grp);
            // The row is flagged when its key repeats on either side.
            bool dup = leftOcc[key] > 1 || (grp is { Count: > 1 });
            // Example: key K at left rows 2 and 5 and right row 7. Left row 2 (occurrence 0) pairs
            // with right row 7; left row 5 (occurrence 1) has no partner and becomes OnlyLeft.
            // Both are flagged as duplicates.
            if (grp is not null && keyIndex[i] < grp.Count)
            {
                int j = grp[keyIndex[i]];
                rightMatched[j] = true;
                Add(res, left.Rows[i], right.Rows[j], i + 1, j + 1, dup, o);
            }
            else
            {
                Add(res, left.Rows[i], null, i + 1, 0, dup, o);
            }
        }
        // Unpaired right rows are appended after all left-driven rows, in right-table order.
        for (int j = 0; j < rc; j++)
            if (!rightMatched[j])
            {
                var key = KeyOf(right.Rows[j], rk, o, sb);
                // Every right key was stored in rightGroups above, so the indexer cannot miss.
                bool dup = rightGroups[key].Count > 1 || leftOcc.TryGetValue(key, out var oc) && oc > 1;
                Add(res, null, right.Rows[j], 0, j + 1, dup, o);
            }
    }

    /// <summary>
    /// Joins the formatted key values with ", ", used only in DuplicateExamples.
    /// </summary>
    private static string KeyText(DataRow row, List<DataColumn> cols) =>
        string.Join(", ", cols.Select(c => Format(row[c])));

    private static void Add(CompareResult res, DataRow? l, DataRow? r, int ln, int rn, bool dup, CompareOptions o)
    {
        // Order is taken before the append, so it equals the row's index in Rows.
        var d = new DiffRow { Left = l, Right = r, LeftNo = ln, RightNo = rn, DuplicateKey = dup, Order = res.Rows.Count };
        if (l is null) { d.Status = DiffStatus.OnlyRight; res.OnlyRight++; }
        else if (r is null) { d.Status = DiffStatus.OnlyLeft; res.OnlyLeft++; }
        else
        {
            var cols = res.Columns;
            bool[]? changed = null;
            // Only content columns are compared. Key columns are never marked changed, even when
            // raw values differ in ways KeyPart normalizes away.
            for (int i = res.KeyCount; i < cols.Count; i++)
            {
                var c = cols[i];
                if (!ValuesEqual(l[c.Left], r[c.Right], o))
                {
                    // Allocated lazily and sized to all of Columns, so indexes line up with
                    // Columns and with DiffRow.IsChanged.
                    changed ??= new bool[cols.Count];
                    changed[i] = true;
                    // This per-column tally is stored on the CompareColumn objects that Compare
                    // built for this call.
                    c.ChangedCount++;
                }
            }
            d.Changed = changed;
            if (changed is null) { d.Status = DiffStatus.Unchanged; res.Unchanged++; }
            else { d.Status = DiffStatus.Changed; res.Changed++; }
        }
        res.Rows.Add(d);
    }

    // ── Prezentacja ───────────────────────────────────────────────────────────

    public static string StatusText(DiffStatus s) => s switch
    {
        DiffStatus.Unchanged => "Bez zmian",
        DiffStatus.Changed => "Zmieniony",
        DiffStatus.OnlyLeft => "Tylko po lewej",
        _ => "Tylko po prawej"
    };

    /// Tekst komórki: dla zmienionej pary "lewa → prawa".
    // Wartość dłuższa niż [maxLength] jest przycinana, a znaki nowej linii i tabulacji zamieniane na spacje.
    public static string CellText(DiffRow row, CompareColumn col, int index, int maxLength = int.MaxValue)
        => row.IsChanged(index)
            ? Clip(Format(row.LeftValue(col)), maxLength) + "  →  " + Clip(Format(row.RightValue(col)), maxLength)
            : Clip(Format(row.Value(col)), maxLength);

    private static string Clip(string s, int max)
    {
        // Truncates before replacing characters, so the bound applies to the original text. A
        // clipped result is max characters plus the ellipsis.
        if (s.Length > max) s = s[..max] + "…";
        // "\r\n" is replaced first so it becomes a single space: "a\r\nb" becomes "a b".
        return s.IndexOfAny(['\r', '\n', '\t']) < 0 ? s : s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
    }

    /// Eksport widocznych wierszy do schowka (TSV – wkleja się do Excela zachowując kolumny).
    public static string ToTsv(IEnumerable<DiffRow> rows, IReadOnlyList<CompareColumn> allColumns, IReadOnlyList<int> visibleColumns, bool positional)
    {
        var sb = new StringBuilder();
        sb.Append("Status");
        // In positional mode LeftNo and RightNo are equal or one is 0, so the larger of the two is
        // the row number.
        if (positional) sb.Append("\tWiersz");
        // Clipping with no length bound only removes tabs and newlines that would break the TSV
        // layout.
        foreach (int i in visibleColumns) sb.Append('\t').Append(Clip(allColumns[i].Caption, int.MaxValue));
        sb.AppendLine();
        foreach (var r in rows)
        {
            sb.Append(StatusText(r.Status));
            if (positional) sb.Append('\t').Append(Math.Max(r.LeftNo, r.RightNo));
            // Changed cells export as "left → right". Row text is not truncated, but tabs and
            // newlines are replaced with spaces.
            foreach (int i in visibleColumns) sb.Append('\t').Append(CellText(r, allColumns[i], i, int.MaxValue));
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
