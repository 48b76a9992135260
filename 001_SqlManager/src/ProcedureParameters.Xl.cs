/*
 * Interprets metadata of XL procedure parameters. EvaluateParDefault turns a default-value spec
 * into text: a braced date function becomes a day count from XlTypes.DateBase, using
 * EvaluateDateFunction to find month, year, quarter or week boundaries around a given day.
 * ContextKindOf classifies a parameter's context role from its name, kind and @PAR description.
 * ContextHelp maps those roles to Polish help text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlManager;

public static partial class ProcedureParameters
{
    /// <summary>Wartość domyślna parametru XL: funkcja daty {fn(arg)} zamieniona na liczbę dni od XlTypes.DateBase; inne wyrażenia w klamrach → null; pozostałe wartości bez zmian.</summary>
    public static string? EvaluateParDefault(XlPar par, System.DateTime today)
    {
        string spec = par.DefaultValue.Trim();
        // A blank spec means the parameter has no default.
        if (spec.Length == 0) return null;
        // Matches forms like {today()} or {first('m')}: a word, parentheses and an optional word
        // argument that may be quoted, with free spacing.
        var fx = Regex.Match(spec, @"^\{\s*(?<fn>\w+)\s*\(\s*'?(?<arg>\w*)'?\s*\)\s*\}$");
        if (fx.Success)
        {
            // The day count is returned as invariant text; an unknown function gives null.
            if (EvaluateDateFunction(fx.Groups["fn"].Value, fx.Groups["arg"].Value, today.Date) is System.DateTime date)
                return (date - XlTypes.DateBase).Days.ToString(CultureInfo.InvariantCulture);
            return null;
        }
        // Braced text that does not match the function pattern also gives no default.
        if (spec.StartsWith('{')) return null;        // inne wyrażenia w klamrach ‑ nieobsługiwane
        return spec;                                  // wartość stała
    }

    private static System.DateTime? EvaluateDateFunction(string fn, string arg, System.DateTime today)
    {
        string f = fn.ToLowerInvariant();
        // These names all mean the given day itself; the caller passes today.Date, so there is no
        // time part.
        if (f == "today" || f == "dateclwtoday" || f == "dateclw" || f == "now") return today;
        // Any other name must contain first or last; if it contains both, first wins.
        bool first = f.Contains("first"), last = f.Contains("last");
        if (!first && !last) return null;
        switch (arg.ToLowerInvariant())
        {
            // The argument picks the period: empty or m for month, r or y for year, k or q for
            // quarter, t or w for week. Unknown letters give null.
            case "" or "m":
                var monthStart = new System.DateTime(today.Year, today.Month, 1);
                // The month end is the next month's start minus one day, so months of 28 to 31
                // days need no table.
                return first ? monthStart : monthStart.AddMonths(1).AddDays(-1);
            case "r" or "y":
                return first ? new System.DateTime(today.Year, 1, 1) : new System.DateTime(today.Year, 12, 31);
            case "k" or "q":
                // The quarter's first month is (month - 1) / 3 * 3 + 1; month 8 gives 7.
                var quarterStart = new System.DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
                return first ? quarterStart : quarterStart.AddMonths(3).AddDays(-1);
            case "t" or "w":
                // Shifts DayOfWeek so Monday is 0 and Sunday is 6, so weeks run Monday to Sunday.
                int daysSinceMonday = ((int)today.DayOfWeek + 6) % 7;
                var weekStart = today.AddDays(-daysSinceMonday);
                return first ? weekStart : weekStart.AddDays(6);
        }
        return null;
    }

    /// <summary>Znaczenie kontekstowe parametru procedury XL (po nazwie i typie: @GUID, @FiltrSql, @GIDTyp, @GIDNumer).</summary>
    public static XlContextKind ContextKindOf(ProcParam p, XlPar par = null)
    {
        string name = p.BareName;
        // This check runs before the @PAR test, so a selection GUID is recognised even when the
        // parameter is described as visible. It matches GUID, optionally prefixed by CDN_, Zaz,
        // Rpt or Wkr, for integer or string parameters.
        if (p.Kind != SqlParamKind.Table
            && Regex.IsMatch(name, @"^(CDN_|Zaz|Rpt|Wkr)?GUID$", RegexOptions.IgnoreCase)
            && (p.Kind == SqlParamKind.Integer || p.Kind == SqlParamKind.String))
            return XlContextKind.SelectionGuid;
        // parametr opisany w bloku @PAR jako widoczny (typ inny niż ukryty) wpisuje użytkownik ‑ nie wymaga kontekstu
        if (par != null && par.Type != XlParType.Hidden) return XlContextKind.None;
        // Filter names are Filtr, FiltrSql or FiltrApp, optionally prefixed by CDN_, and apply
        // only to string parameters.
        if (p.Kind == SqlParamKind.String && Regex.IsMatch(name, @"^(CDN_)?Filtr(Sql|App)?$|^filtrSQL$|^Filtrapp$", RegexOptions.IgnoreCase))
            return XlContextKind.Filter;
        // This is a suffix match, so any name ending in GIDTyp or ObiTyp counts.
        if (p.Kind == SqlParamKind.Integer && Regex.IsMatch(name, @"GIDTyp$|^GidTyp$|ObiTyp$", RegexOptions.IgnoreCase))
            return XlContextKind.GidTyp;
        if (p.Kind == SqlParamKind.Integer && Regex.IsMatch(name, @"GIDNumer$|ObiNumer$", RegexOptions.IgnoreCase))
            return XlContextKind.GidNumer;
        return XlContextKind.None;
    }

    /// <summary>
    /// None gives empty text. For SelectionGuid, the table named depends on which selection flag
    /// info has; if both or neither are set, or info is null, both tables are named.
    /// </summary>
    public static string ContextHelp(XlContextKind kind, XlProcInfo info) => kind switch
    {
        XlContextKind.SelectionGuid => "Klucz paczki zaznaczeń. Przy uruchomieniu z listy XL zapisuje zaznaczone rekordy do "
            + (info?.UsesWkrSelection == true && !info.UsesRptSelection ? "cdn.WkrZaznaczenia2 (WkZ2_GUID – wykresy / procedury SW)"
            : info?.UsesRptSelection == true && !info.UsesWkrSelection ? "cdn.RptZaznaczenia2 (RpZ2_GUID – wydruki)"
            : "cdn.RptZaznaczenia2 (wydruki) lub cdn.WkrZaznaczenia2 (wykresy / procedury SW)")
            + " i przekazuje tu klucz paczki. Do testu wybierz istniejącą paczkę z listy.",
        XlContextKind.Filter => "Warunek WHERE podstawiany przez XL dla zaznaczonych / otwartych rekordów, np. (TrN_GIDTyp=2033 AND TrN_GIDNumer=173914).",
        XlContextKind.GidTyp => "Typ GID bieżącego obiektu przekazywany przez XL (np. 2033 = FS, 960 = zamówienie).",
        XlContextKind.GidNumer => "Numer GID bieżącego obiektu przekazywany przez XL.",
        _ => ""
    };
}
