/*
 * Turns text typed into a form into a T-SQL literal for one procedure parameter, checking it
 * against the parameter's kind and declared SQL type, and returns either the literal or a Polish
 * error message. Literal switches on ProcParam.Kind. It uses TryParseNumber for decimals,
 * TryParseIsoDate for date kinds, and Quote for strings. QuoteName escapes identifiers for other
 * code that builds scripts. ToXlDate and ToXlTimestamp turn a DateTime into a count of days or
 * seconds from the XlTypes base values.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlManager;

public static partial class ProcedureParameters
{
    /// <summary>
    /// Doubles each single quote and adds the N prefix so the text becomes a Unicode string
    /// literal; O'Neil gives N'O''Neil'.
    /// </summary>
    public static string Quote(string s) => "N'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// Doubles each closing bracket so the name stays one identifier; a]b gives [a]]b].
    /// </summary>
    public static string QuoteName(string s) => "[" + s.Replace("]", "]]") + "]";

    /// <summary>
    /// Konwertuje wartość wpisaną w formularzu na literał T‑SQL.
    /// Zwraca (literal, null) gdy poprawna, lub (null, komunikat o błędzie).
    /// Walidacja: typ, zakres (tinyint/int/smallint/bigint, decimal precision),
    /// poprawność daty/czasu lub GUID.
    /// </summary>
    public static (string literal, string error) Literal(ProcParam p, string value)
    {
        // A null value means the NULL literal, not an error; an empty string is handled separately
        // by each kind below.
        if (value is null) return ("NULL", null);
        string raw = value.Trim();
        var inv = CultureInfo.InvariantCulture;
        switch (p.Kind)
        {
            case SqlParamKind.Bit:
                // Matching is done on the trimmed, lower-cased text, so " TRUE " and "Tak" both
                // give 1.
                return raw.ToLowerInvariant() switch
                {
                    "1" or "true" or "tak" => ("1", null),
                    "0" or "false" or "nie" => ("0", null),
                    "" => (null, "podaj 0 lub 1"),
                    _ => (null, "bit: 0 lub 1")
                };
            case SqlParamKind.Integer:
                if (raw.Length == 0) return (null, "podaj liczbę całkowitą");
                // Spaces and non-breaking spaces are removed first so grouped input like "1 000"
                // parses; only a leading sign is allowed, so "1.5" or "1,000" fail here.
                if (!long.TryParse(raw.Replace(" ", "").Replace("\u00A0", ""), NumberStyles.AllowLeadingSign, inv, out long li))
                    return (null, "nieprawidłowa liczba całkowita");
                // The range comes from the declared system type name; any other integer type, such
                // as bigint, is limited only by the long range that TryParse already enforces.
                var (lo, hi) = p.SystemTypeName.ToLowerInvariant() switch
                {
                    "tinyint" => (0L, 255L),
                    "smallint" => (-32768L, 32767L),
                    "int" => (-2147483648L, 2147483647L),
                    _ => (long.MinValue, long.MaxValue)
                };
                // For example, 300 for a tinyint parameter fails here with the range 0…255 in the
                // message.
                if (li < lo || li > hi) return (null, $"poza zakresem {p.SystemTypeName} ({lo}…{hi})");
                return (li.ToString(inv), null);
            case SqlParamKind.Decimal:
                if (raw.Length == 0) return (null, "podaj liczbę");
                if (!TryParseNumber(raw, out var d)) return (null, "nieprawidłowa liczba");
                // Only the integer part is checked, and its digit count must fit precision minus
                // scale. For decimal(5,2) and 1234.5, the part 1234 has 4 digits against a limit
                // of 3, so it is rejected. Leading zeros are trimmed, so 0.5 counts as zero
                // digits.
                if (p.SystemTypeName.ToLowerInvariant() is "decimal" or "numeric" && p.Precision > 0
                    && System.Math.Truncate(System.Math.Abs(d)).ToString(inv).TrimStart('0').Length > p.Precision - p.Scale)
                    return (null, "za duża liczba dla " + p.TypeText);
                return (d.ToString(inv), null);
            case SqlParamKind.Float:
                if (raw.Length == 0) return (null, "podaj liczbę");
                if (!double.TryParse(raw.Replace(" ", "").Replace(',', '.'), NumberStyles.Float, inv, out double fd) || double.IsNaN(fd) || double.IsInfinity(fd))
                    return (null, "nieprawidłowa liczba");
                // The "R" round-trip format keeps full double precision in the literal text.
                return (fd.ToString("R", inv), null);
            case SqlParamKind.Date:
                if (!TryParseIsoDate(raw, out var dt)) return (null, "nieprawidłowa data");
                // Only the date part is written, so any time that was entered is dropped.
                return ("'" + dt.ToString("yyyy-MM-dd", inv) + "'", null);
            case SqlParamKind.DateTime:
            case SqlParamKind.DateTimeOffset:
                if (!TryParseIsoDate(raw, out var dtv)) return (null, "nieprawidłowa data/godzina");
                // Whole seconds are written with no fraction. Otherwise datetime gets three
                // fractional digits and the other types get seven, so half a second becomes .500
                // for datetime and .5000000 for the others.
                string fmt = dtv.Ticks % System.TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-ddTHH:mm:ss"
                    : p.SystemTypeName.Equals("datetime", System.StringComparison.OrdinalIgnoreCase) ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss.fffffff";
                return ("'" + dtv.ToString(fmt, inv) + "'", null);
            case SqlParamKind.Time:
                // Accepts one- or two-digit hours and up to seven fractional digits. Negative
                // values, and values of a day or more, are rejected, so the result fits a
                // time-of-day column.
                if (!System.TimeSpan.TryParseExact(raw, new[] { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss", @"hh\:mm\:ss\.FFFFFFF" }, inv, out var ts) || ts < System.TimeSpan.Zero || ts >= System.TimeSpan.FromDays(1))
                    return (null, "nieprawidłowa godzina (HH:mm[:ss])");
                return ("'" + ts.ToString(ts.Ticks % System.TimeSpan.TicksPerSecond == 0 ? @"hh\:mm\:ss" : @"hh\:mm\:ss\.fffffff", inv) + "'", null);
            case SqlParamKind.Guid:
                if (!System.Guid.TryParse(raw, out var g)) return (null, "nieprawidłowy GUID");
                // The GUID is always written in the hyphenated 36-character form, in upper case
                // and quoted.
                return ("'" + g.ToString("D").ToUpperInvariant() + "'", null);
            case SqlParamKind.Binary:
                // Accepts 0x followed by whole hex byte pairs, including bare 0x. The text is
                // returned unquoted, because it already is a binary literal.
                if (Regex.IsMatch(raw, @"^0x([0-9a-fA-F]{2})*$")) return (raw, null);
                return (null, "wartość binarna w postaci 0x…");
            case SqlParamKind.Table:
                return (null, "parametr tablicowy (TVP) – nieobsługiwany w formularzu");
            case SqlParamKind.String:
                // The length check and the quoting both use the untrimmed value, so leading and
                // trailing spaces are kept. A CharLength of 0 or less skips the check.
                if (p.CharLength > 0 && value.Length > p.CharLength)
                    return (null, $"tekst dłuższy niż {p.CharLength} znaków");
                return (Quote(value), null);
            default: // Xml i pozostałe traktowane jak tekst
                return (Quote(value), null);
        }
    }

    /// <summary>
    /// A comma or a dot can be the decimal separator. When both occur, commas are dropped as
    /// grouping, so "1,234.5" gives 1234.5. With only a comma, "1,5" gives 1.5. Exponents are
    /// allowed.
    /// </summary>
    public static bool TryParseNumber(string text, out decimal value)
    {
        string t = text.Trim().Replace(" ", "").Replace("\u00A0", "");
        // separator dziesiętny: przecinek lub kropka; grupowanie usuwamy
        if (t.Contains(',') && t.Contains('.')) t = t.Replace(",", "");
        else t = t.Replace(',', '.');
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value);
    }

    public static bool TryParseIsoDate(string text, out System.DateTime value)
    {
        // Exact ISO-like formats are tried first on the trimmed text; the F specifiers make the
        // fraction optional.
        string[] formats = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyyMMdd" };
        if (System.DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            return true;
        // Falls back to parsing with the Polish culture, so day-first local forms are also
        // accepted.
        return System.DateTime.TryParse(text, CultureInfo.GetCultureInfo("pl-PL"), DateTimeStyles.None, out value);
    }

    /// <summary>Data → liczba dni od XlTypes.DateBase (bez części czasowej).</summary>
    public static int ToXlDate(System.DateTime d) => (d.Date - XlTypes.DateBase).Days;

    /// <summary>Data i godzina → liczba sekund od XlTypes.TimestampBase.</summary>
    public static long ToXlTimestamp(System.DateTime d) => (long)(d - XlTypes.TimestampBase).TotalSeconds;
}
