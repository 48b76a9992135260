/*
 * Defines the inputs and results of a search for a value across database tables and columns. Parse
 * turns the typed text into a DataSearchValue of one kind. For dates it also derives an
 * Excel-style day number and a one-day range of timestamp seconds. DataSearchTable and
 * DataSearchColumn describe what can be searched, with column types rebuilt in SQL notation. Hit
 * classes pair each matched column's count with the predicate that found it and format them for
 * display.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>
/// The kind that Parse assigns to a search value. It decides which column families Describe reports
/// as searched.
/// </summary>
public enum DataSearchKind { Integer, Decimal, Date, Guid, Text }
public enum DataSearchMode { Values, Columns, Exact, Contains, StartsWith }   // Wartości / Nazwy kolumn; dopasowanie tekstu

/// <summary>Opcje wyszukiwania: tryb (wartości czy nazwy kolumn), NumbersInText and XlDates dla wartości liczbowych.</summary>
public sealed class DataSearchOptions
{
    public DataSearchMode Mode { get; init; } = DataSearchMode.Values;
    /// <summary>Dla liczb: szukaj także w kolumnach tekstowych.</summary>
    public bool NumbersInText { get; init; }
    /// <summary>Dla dat: szukaj także w postaci liczbowej Excela (numer dnia i sekundy XL timestamp).</summary>
    public bool XlDates { get; init; } = true;
    /// <summary>Przeszukuj także kolumny typu (max).</summary>
    public bool IncludeMax { get; init; }
}

/// <summary>Zawężenie: schemat (podciąg albo dokładnie) i tabele.</summary>
public sealed class DataSearchTableFilter
{
    public string Schema { get; init; } = "";
    public bool SchemaExact { get; init; }
    public string Tables { get; init; } = "";
}

/// <summary>Kolumna: nazwa, typ, MaxLength w bajtach (-1 = max), precyzja i skala.</summary>
public sealed record DataSearchColumn(string Name, string Type, int MaxLength, byte Precision, byte Scale)
{
    /// <summary>
    /// A MaxLength of -1 marks a (max) column; TypeText then prints "max" instead of a length.
    /// </summary>
    public bool IsMax => MaxLength == -1;

    /// <summary>Typ w zapisie SQL, np. nvarchar(max).</summary>
    public string TypeText => Type switch
    {
        "nvarchar" or "nchar" => $"{Type}({(IsMax ? "max" : (MaxLength / 2).ToString(CultureInfo.InvariantCulture))})",
        "varchar" or "char" or "varbinary" or "binary" => $"{Type}({(IsMax ? "max" : MaxLength.ToString(CultureInfo.InvariantCulture))})",
        "decimal" or "numeric" => $"{Type}({Precision},{Scale})",
        _ => Type,
    };
}

public sealed class DataSearchTable
{
    public string Database { get; init; } = "";
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public long Rows { get; init; }
    public List<DataSearchColumn> Columns { get; } = [];
}

/// <summary>Warunek dla kolumny: z parametrem i z wartością dosłowną.</summary>
public sealed record DataSearchPredicate(DataSearchColumn Column, string ParamSql, string LiteralSql, string? Note = null);

public sealed class DataSearchColumnHit
{
    public string Column { get; init; } = "";
    public string TypeText { get; init; } = "";
    public long Count { get; init; }
    public DataSearchPredicate Predicate { get; init; } = null!;
    /// <summary>
    /// Appends the predicate's note as a trailing SQL line comment, so the condition can still be
    /// pasted into a query.
    /// </summary>
    public string Condition => Predicate.LiteralSql + (Predicate.Note != null ? "  -- " + Predicate.Note : "");
}

public sealed class DataSearchTableHit
{
    public string Database { get; init; } = "";
    public string Schema { get; init; } = "";
    public string Table { get; init; } = "";
    public long Rows { get; init; }
    public long Hits { get; init; }
    public long ElapsedMs { get; init; }
    public List<DataSearchColumnHit> Columns { get; init; } = [];
    public string TableDisplay => Schema + "." + Table;
    /// <summary>
    /// A single column shows only its name. Several columns show their counts with Polish digit
    /// grouping, for example "A (1 234), B (5)".
    /// </summary>
    public string ColumnsText => Columns.Count == 1
        ? Columns[0].Column
        : string.Join(", ", Columns.Select(c => c.Column + " (" + c.Count.ToString("N0", CultureInfo.GetCultureInfo("pl-PL")) + ")"));
}

/// <summary>Szukana wartość z rozpoznanym typem.</summary>
public sealed class DataSearchValue
{
    /// <summary>
    /// Every setter is a private init, so instances come only from Parse.
    /// </summary>
    public DataSearchKind Kind { get; private init; }
    public long? Integer { get; private init; }
    public decimal? Decimal { get; private init; }
    public DateTime? Date { get; private init; }
    public Guid? Guid { get; private init; }
    public string Raw { get; private init; } = "";

    /// <summary>Data jako numer dnia Excela.</summary>
    public int XlDays => Date is { } d ? (int)(d - XlTypes.DateBase).TotalDays : 0;

    /// <summary>Data jako zakres sekund XL timestamp od północy do 23:59:59.</summary>
    public (int Lo, int Hi)? XlTimestampRange => Date is not { } d ? null
        : ((d - XlTypes.TimestampBase).TotalSeconds) is var s
          && (s < 0 || s + 86399 > 2147483647)
            ? null
            : ((int)s, (int)(s + 86399));

    private static readonly Regex IntRx = new(@"^[+-]?\d+$", RegexOptions.CultureInvariant);
    private static readonly Regex DecRx = new(@"^[+-]?\d+[.,]\d+$", RegexOptions.CultureInvariant);
    private static readonly string[] DateFormats =
        ["yyyy-MM-dd", "yyyy-M-d", "dd.MM.yyyy", "d.M.yyyy", "yyyy.MM.dd"];

    /// <summary>Rozpoznaje typ po postaci. Wartość w cudzysłowie lub apostrofach to zawsze tekst. <paramref name="kindOverride"/>: 1 liczba, 2 tekst, 3 data, inne – automatycznie.</summary>
    public static DataSearchValue? Parse(string? input, int kindOverride, out string? error)
    {
        error = null;
        var s = (input ?? "").Trim();
        // A lone quote character is not quoted, because both ends must be the same quote and the
        // length must be at least 2.
        var quoted = s.Length >= 2
                     && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\''));
        // Quotes win over any override: '123' becomes the text 123. The check for emptiness runs
        // after stripping, so '' gives the error.
        if (quoted || kindOverride == 2)
        {
            if (quoted) s = s[1..^1];
            if (s.Length == 0) { error = "Podaj szukaną wartość."; return null; }
            return new DataSearchValue { Raw = s, Kind = DataSearchKind.Text }; // nawet "123"
        }

        if (s.Length == 0) { error = "Podaj szukaną wartość."; return null; }

        if (kindOverride == 1)
        {
            // Forced numbers skip the leading-zero rule below, so 007 becomes the integer 7. An
            // integer also fills Decimal with the same number.
            if (TryInteger(s, out var i)) return new DataSearchValue { Raw = s, Kind = DataSearchKind.Integer, Integer = i, Decimal = i };
            if (TryDecimal(s, out var x)) return new DataSearchValue { Raw = s, Kind = DataSearchKind.Decimal, Decimal = x };
            error = "To nie jest liczba."; return null;
        }
        if (kindOverride == 3)
        {
            if (TryDate(s, out var dt)) return new DataSearchValue { Raw = s, Kind = DataSearchKind.Date, Date = dt };
            error = "To nie jest data (RRRR-MM-DD lub DD.MM.RRRR)."; return null;
        }

        // Digits that overflow long, such as 20 nines, fail TryInteger and fall back to text
        // rather than decimal.
        if (IntRx.IsMatch(s))
        {
            // "007" zostaje tekstem (zera wiodące)
            var digits = s.TrimStart('+', '-');
            // Only a zero followed by more digits counts as a leading zero: 0 and -0 stay
            // integers, while 007 and -01 stay text.
            if (!(digits.Length > 1 && digits[0] == '0') && TryInteger(s, out var i))
                return new DataSearchValue { Raw = s, Kind = DataSearchKind.Integer, Integer = i, Decimal = i };
            return new DataSearchValue { Raw = s, Kind = DataSearchKind.Text };
        }
        // Both 12.5 and 12,5 match, and TryDecimal turns the comma into a point. Grouped forms
        // such as 1.000,5 do not match.
        if (DecRx.IsMatch(s) && TryDecimal(s, out var d))
            return new DataSearchValue { Raw = s, Kind = DataSearchKind.Decimal, Decimal = d };
        if (TryDate(s, out var date))
            return new DataSearchValue { Raw = s, Kind = DataSearchKind.Date, Date = date };
        // The length check keeps short hex-like strings from being treated as GUIDs. It is tried
        // after dates, so it never shadows them.
        if (s.Length >= 32 && System.Guid.TryParse(s, out var guid))
            return new DataSearchValue { Raw = s, Kind = DataSearchKind.Guid, Guid = guid };
        return new DataSearchValue { Raw = s, Kind = DataSearchKind.Text };
    }

    private static bool TryInteger(string s, out long v) =>
        long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v);
    private static bool TryDecimal(string s, out decimal v) =>
        decimal.TryParse(s.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                         CultureInfo.InvariantCulture, out v);
    /// <summary>
    /// Only exact date-only formats are accepted, so the parsed value is at midnight. Years outside
    /// 1753–9999, the SQL Server datetime range, are rejected.
    /// </summary>
    private static bool TryDate(string s, out DateTime v) =>
        DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out v)
        && v.Year is >= 1753 and <= 9999; // SQL server datetime

    /// <summary>Opis pod polem: typ wartości i przeszukiwane kolumny.</summary>
    public string Describe(bool numbersInText) => Kind switch
    {
        DataSearchKind.Integer => "liczba całkowita: kolumny liczbowe" + (numbersInText ? " i tekstowe" : ""),
        DataSearchKind.Decimal => "liczba dziesiętna: kolumny decimal/numeric/money" + (numbersInText ? " i tekstowe" : ""),
        DataSearchKind.Date => $"data {Date:yyyy-MM-dd}: kolumny date/datetime" +
                           $" (+ daty XL: {XlDays}" +
                           (XlTimestampRange is { } r ? $", TS {r.Lo}…{r.Hi})" : ")"),
        DataSearchKind.Guid => "GUID: kolumny uniqueidentifier i tekstowe",
        _ => "tekst: kolumny char/varchar/nchar/nvarchar",
    };

    /// <summary>Typ wartości do wyświetlenia.</summary>
    public string KindText => Kind switch
    {
        DataSearchKind.Integer => "liczba całkowita",
        DataSearchKind.Decimal => "liczba dziesiętna",
        DataSearchKind.Date => "data",
        DataSearchKind.Guid => "GUID",
        _ => "tekst",
    };
}
