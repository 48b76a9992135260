/*
 * Finds XL objects in a SQL Server database and builds a read-only X-Ray of one of them: header
 * facts, related documents and a set of table sections. FindAsync turns user input into candidate
 * (type, number, name) entries by one of three paths: a "type:number" pair checked for existence,
 * a bare GID number looked up in the TraNag, ZamNag and MagNag headers, or document-number text
 * matched by its digit groups plus a LIKE filter. LoadAsync takes one chosen pair and classifies
 * it as "Tra", "Zam", "Mag" or "Obj". That kind picks the SQL from FactsSql, LinksSql and
 * Sections, and every query runs on one open connection through QueryAsync with the object bound
 * to @t and @n. A failed fact, link or section query is caught as SqlException and kept as a
 * message in the result, while an unknown type or a missing object throws; ScriptFor turns a
 * section back into a standalone script with the parameters written in.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// X-Ray obiektu XL: wyszukiwanie po GID, numerze GID lub numerze dokumentu.
/// Czyta tylko SELECT-y po istotnych tabelach (fakty, powiązane dokumenty, sekcje)
/// i pokazuje je w zakładkach.
/// </summary>
public static class XlXRay
{
    /// <summary>
    /// Timeout in seconds, applied to every SqlCommand created here.
    /// </summary>
    private const int CommandTimeout = 60;
    /// <summary>
    /// Row cap per section table in QueryAsync; reading stops at this count and the table is marked
    /// "truncated".
    /// </summary>
    public const int MaxRows = 5000;

    // ---------------------------------------------------------------- wyszukiwanie
    /// <summary>Szuka obiektu po GID, numerze GID lub numerze dokumentu – zapytania sparametryzowane.</summary>
    public static async Task<List<XRayCandidate>> FindAsync(
        string connectionString, string input, CancellationToken ct)
    {
        // Whitespace-only input ends here with an empty list, before any connection is opened.
        input = input.Trim();
        var result = new List<XRayCandidate>();
        if (input.Length == 0) return result;

        // One connection serves the existence check, the name lookup and the candidate query, and
        // it is disposed when the method returns.
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // 1) "typ:numer" – musi istnieć obiekt o takim GID
        var gidMatch = GidPattern.Match(input);
        // Path 1 covers input such as "14:7" or "14 7", giving gt = 14 and gn = 7. If either group
        // overflows int, the pair path is skipped and the input falls through to the number or
        // text paths.
        if (gidMatch.Success
            && int.TryParse(gidMatch.Groups[1].Value, out int gt)
            && int.TryParse(gidMatch.Groups[2].Value, out int gn))
        {
            // NameAsync returns null when the type is unknown or no row exists, so the list then
            // stays empty rather than listing an unverified GID.
            string? name = await NameAsync(conn, gt, gn, ct);
            if (name != null) result.Add(new XRayCandidate(gt, gn, name));
            // Path 1 returns even when nothing was found, so a well-formed pair is never retried
            // as a document number.
            return result;
        }

        // Both remaining paths share this command; its text is set only after the inner query is
        // wrapped in the name lookup.
        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = CommandTimeout };
        string sql;
        var numberMatch = NumberOnly.Match(input);
        // A digits-only input of up to 10 digits that fits in int is treated as a GID number.
        // "9999999999" fails TryParse, drops to the text path, is discarded there by the 9-digit
        // filter, and the method returns an empty list.
        if (numberMatch.Success && int.TryParse(numberMatch.Groups[1].Value, out int exact))
        {
            // 2) numer GID
            cmd.Parameters.AddWithValue("@n", exact);
            // UNION ALL across the three header tables can yield several candidates with the same
            // number but different types; each gets its own row.
            sql = """
                SELECT TrN_GIDTyp, TrN_GIDNumer FROM CDN.TraNag WHERE TrN_GIDNumer = @n
                UNION ALL SELECT ZaN_GIDTyp, ZaN_GIDNumer FROM CDN.ZamNag WHERE ZaN_GIDNumer = @n
                UNION ALL SELECT MaN_GIDTyp, MaN_GIDNumer FROM CDN.MagNag WHERE MaN_GIDNumer = @n;
                """;
        }
        else
        {
            // 3) tekst / numer dokumentu
            var numbers2 = Digits.Matches(input).Select(m => m.Value)
                .Where(v => v.Length <= 9).Select(int.Parse).Distinct().Take(12).ToList();
            // Text without any digit group of 9 or fewer digits cannot match a document number, so
            // no query is sent. The 9-digit limit also keeps int.Parse within int range (999999999
            // < 2147483647).
            if (numbers2.Count == 0) return result;
            // Numbers from 1990 to 2100 are also used as year filters; they stay in nums too,
            // since the code cannot tell a year from a document number.
            var years = numbers2.Where(i => i is >= 1990 and <= 2100).ToList();
            // Worked example: "FS-12/2023" gives numbers 12 and 2023, nums "12,2023", years
            // [2023], and yearTra " AND TrN_TrNRok IN (2023)". The inlined text holds only
            // integers produced by int.Parse joined by commas.
            string nums = string.Join(",", numbers2);
            string yearTra = years.Count > 0 ? $" AND TrN_TrNRok IN ({string.Join(",", years)})" : "";
            string yearZam = years.Count > 0 ? $" AND ZaN_ZamRok IN ({string.Join(",", years)})" : "";
            string yearMag = years.Count > 0 ? $" AND MaN_TrNRok IN ({string.Join(",", years)})" : "";
            // The whole trimmed input is matched as a substring of the formatted document name, so
            // "FS-12/2023" becomes the pattern %FS-12/2023% after its LIKE wildcards are escaped.
            cmd.Parameters.AddWithValue("@like", "%" + EscapeLike(input) + "%");
            // The number IN list narrows rows by indexed number columns first, and the LIKE on the
            // formatted name then drops numbers that only appear elsewhere in the text. Each table
            // contributes at most 50 rows.
            sql = $"""
            SELECT TOP (50) TrN_GIDTyp, TrN_GIDNumer FROM CDN.TraNag
            WHERE TrN_TrNNumer IN ({nums}){yearTra}
              AND CDN.NumerDokumentu(TrN_GIDTyp, TrN_SpiTyp, TrN_TrNTyp, TrN_TrNNumer, TrN_TrNRok, TrN_TrNSeria, TrN_TrNMiesiac) LIKE @like
            UNION ALL
            SELECT TOP (50) ZaN_GIDTyp, ZaN_GIDNumer FROM CDN.ZamNag
            WHERE ZaN_ZamNumer IN ({nums}){yearZam}
              AND CDN.NumerDokumentu(CDN.DokMapTypDokumentu(ZaN_GIDTyp, ZaN_ZamTyp, ZaN_Rodzaj), 0, 0, ZaN_ZamNumer, ZaN_ZamRok, ZaN_ZamSeria, ZaN_ZamMiesiac) LIKE @like
            UNION ALL
            SELECT TOP (50) MaN_GIDTyp, MaN_GIDNumer FROM CDN.MagNag
            WHERE MaN_TrNNumer IN ({nums}){yearMag}
              AND CDN.NazwaObiektu(MaN_GIDTyp, MaN_GIDNumer, 0, 2) LIKE @like;
            """;
        }

        // The inner query is trimmed of its trailing semicolon so it can sit in a derived table
        // aliased f(t, n). Each row gets its display name from CDN.NazwaObiektu, sorted by that
        // name (column 3).
        cmd.CommandText = $"""
            SELECT f.t, f.n, CDN.NazwaObiektu(f.t, f.n, 0, 2)
            FROM ({sql.TrimEnd().TrimEnd(';')}) f(t, n)
            ORDER BY 3;
            """;
        // The reader is scoped to the loop so it is closed before the list is sorted and returned.
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                // A NULL or blank name becomes "" and then falls into the GID fallback on the next
                // line.
                string name = r.IsDBNull(2) ? "" : r.GetValue(2)?.ToString()?.Trim() ?? "";
                // Names that are empty or wrapped in angle brackets are replaced by "GID
                // type:number", so every candidate has a readable label.
                if (IsMissingName(name))
                    name = $"GID {r.GetValue(0)}:{r.GetValue(1)}";
                result.Add(new XRayCandidate(Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1)), name));
            }
        // dokładne trafienia na górze
        return result.OrderByDescending(c => c.Name.Equals(input, StringComparison.OrdinalIgnoreCase))
                     .ThenByDescending(c => c.Numer).ToList();
    }

    /// <summary>
    /// Square brackets are escaped first; otherwise the brackets added for % and _ would be escaped
    /// again. Example: "a_b%" becomes "a[_]b[%]".
    /// </summary>
    private static string EscapeLike(string s)
        => s.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

    /// <summary>
    /// Treats null, whitespace and any text of the form "&lt;...&gt;" as no name; used by search,
    /// NameAsync and link filtering alike.
    /// </summary>
    private static bool IsMissingName(string? name)
        => string.IsNullOrWhiteSpace(name) || (name.StartsWith('<') && name.EndsWith('>'));

    /// <summary>
    /// Type may be negative and up to 6 digits; number up to 10 digits. The separator may be a
    /// colon, semicolon, comma or whitespace, with optional spaces around it.
    /// </summary>
    private static readonly Regex GidPattern = new(@"^\s*(-?\d{1,6})\s*[:;,\s]\s*(\d{1,10})\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a lone run of 1 to 10 digits with optional surrounding spaces; the value may still
    /// overflow int.
    /// </summary>
    private static readonly Regex NumberOnly = new(@"^\s*(\d{1,10})\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// Finds every digit run in free text; runs longer than 9 digits are dropped by the caller.
    /// </summary>
    private static readonly Regex Digits = new(@"\d+",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns null when XlTypes has no navigation query for the type or when that query finds no
    /// row. Otherwise it returns the object name, or the "GID type:number" fallback when the name
    /// is missing or its lookup fails.
    /// </summary>
    private static async Task<string?> NameAsync(SqlConnection conn, int typ, int numer, CancellationToken ct)
    {
        // The navigation query is reused as a row test, so existence follows whatever table and
        // key XlTypes maps the type to.
        string? nav = XlTypes.NavigateSql(typ, numer);
        if (nav == null) return null;                 // nieznany typ / nie istnieje
        // The trailing semicolon is trimmed because the query must sit inside EXISTS(...). An
        // error in this check is not caught here and reaches the caller.
        await using (var check = new SqlCommand(
                         "SELECT CASE WHEN EXISTS (" + nav.TrimEnd(';') + ") THEN 1 ELSE 0 END;", conn)
                     { CommandTimeout = CommandTimeout })
            if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) != 1) return null;

        // Only this name lookup is guarded; a SqlException from CDN.NazwaObiektu degrades to the
        // GID label instead of failing the search or the X-Ray.
        await using var cmd = new SqlCommand("SELECT CDN.NazwaObiektu(@t, @n, 0, 2);", conn)
        { CommandTimeout = CommandTimeout };
        cmd.Parameters.AddWithValue("@t", typ);
        cmd.Parameters.AddWithValue("@n", numer);
        try
        {
            var name = (await cmd.ExecuteScalarAsync(ct))?.ToString()?.Trim();
            return IsMissingName(name) ? $"GID {typ}:{numer}" : name;
        }
        catch (SqlException)
        {
            return $"GID {typ}:{numer}";
        }
    }

    // ---------------------------------------------------------------- rentgen
    public static bool Supports(int typ) => XlTypes.GetGid(typ) != null;

    /// <summary>Komplet X-Raya: fakty + linki + sekcje. Każde pytanie w try, awaria = komunikat zamiast wyjątku.</summary>
    public static async Task<XRayResult> LoadAsync(
        string connectionString, string database, int typ, int numer, CancellationToken ct)
    {
        // Start time for res.Elapsed, which covers opening the connection and every query.
        DateTime t0 = DateTime.UtcNow;
        // The connection is disposed in the finally block, which also runs on the throws below and
        // on cancellation.
        var conn = new SqlConnection(connectionString);
        try
        {
            await conn.OpenAsync(ct);
            // An unsupported type stops the X-Ray before any name or section query runs.
            var gid = XlTypes.GetGid(typ)
                ?? throw new InvalidOperationException($"Nieznany typ obiektu XL (GIDTyp {typ}).");
            // A missing object throws with the type code, number and table, so the caller sees why
            // nothing loaded.
            string name = await NameAsync(conn, typ, numer, ct)
                ?? throw new InvalidOperationException(
                    $"Nie znaleziono obiektu {gid.Code} o numerze GID {numer} w tabeli CDN.{gid.Table}.");

            // Type 960 is classed as "Zam" before the table check; other types are classed by
            // their table name, and anything else becomes "Obj", which has no facts and only the
            // generic links and sections.
            string kind = typ == 960 ? "Zam"
                : gid.Table.Equals("TraNag", StringComparison.OrdinalIgnoreCase) ? "Tra"
                : gid.Table.Equals("MagNag", StringComparison.OrdinalIgnoreCase) ? "Mag"
                : "Obj";

            // Sections and links are added to this object as they load, so a partial failure still
            // returns everything that did load.
            var res = new XRayResult
            {
                Typ = typ, Numer = numer, Name = name,
                TypeLabel = $"{gid.Code} – {gid.Name}", Kind = kind
            };

            // fakty
            string? facts = FactsSql(kind);
            // FactsSql returns null only for "Obj", and then the facts step is skipped entirely.
            if (facts != null)
                try
                {
                    // Only the first row is read. Each column becomes a (caption, text) fact, with
                    // the caption taken from the SQL alias that QueryAsync put into Caption.
                    var ft = await QueryAsync(conn, facts, typ, numer, database, ct);
                    if (ft.Rows.Count > 0)
                        foreach (DataColumn col in ft.Columns)
                        {
                            // Null, DBNull and empty values are dropped, so a column such as
                            // Waluta vanishes when NULLIF turned an empty currency into NULL.
                            // Dates show as yyyy-MM-dd and decimals or doubles use N2 under the
                            // current culture.
                            string? v = FormatFact(ft.Rows[0][col]);
                            if (!string.IsNullOrEmpty(v)) res.Facts.Add((col.Caption, v));
                        }
                }
                catch (SqlException) { /* fakty są kosmetyczne – błąd nagłówka i tak pokaże sekcja "Nagłówek" */ }

            // linki
            try
            {
                // Unlike facts, a links failure is kept in LinksError so the list can show why it
                // is empty.
                var t = await QueryAsync(conn, LinksSql(kind), typ, numer, database, ct);
                // Each row is (order, role, type, number, name); ToInt maps NULL to 0. Rows with
                // type 0, a number of 0 or less, the object itself, or a missing name are dropped.
                // Role "kor" becomes "Korekta" when the linked type is in CorrectionTypes, and
                // "Dokument korygowany" otherwise. Rows are then grouped per linked (type,
                // number). Example: a document found both as Rozliczenie (80) and Dokument
                // związany (91) yields one link with both roles, placed at order 80.
                foreach (var grp in t.Rows.Cast<DataRow>()
                             .Select(r => new
                             {
                                 O = Convert.ToInt32(r[0]),
                                 Role = r[1]?.ToString() ?? "",
                                 T = ToInt(r[2]),
                                 N = ToInt(r[3]),
                                 Name = r[4]?.ToString()?.Trim() ?? ""
                             })
                             .Where(l => l.T != 0 && l.N > 0 && (l.T != typ || l.N != numer) && !IsMissingName(l.Name))
                             .Select(l => l.Role == "kor"
                                 ? (l with { Role = CorrectionTypes.Contains(l.T) ? "Korekta" : "Dokument korygowany" })
                                 : l)
                             .GroupBy(l => (l.T, l.N))
                             .OrderBy(grp => grp.Min(l => l.O)).ThenBy(grp => grp.First().Name))
                    res.Links.Add(new XRayLink(grp.Key.T, grp.Key.N, grp.First().Name,
                        grp.OrderBy(l => l.O).Select(l => l.Role).Distinct().ToList()));
            }
            catch (SqlException ex) { res.LinksError = ex.Message; }

            // sekcje
            foreach (var s in Sections(kind, typ, numer))
            {
                // Cancellation is checked between sections; an OperationCanceledException is not
                // caught and ends the whole load.
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Sections run one after another on the shared connection, in the order
                    // Sections yields them.
                    res.Sections.Add(new XRaySectionResult { Section = s, Table = await QueryAsync(conn, s.Sql, typ, numer, database, ct) });
                }
                catch (SqlException ex)
                {
                    // A failing section is still listed, carrying the error text instead of a
                    // table, so the remaining sections keep loading.
                    res.Sections.Add(new XRaySectionResult { Section = s, Error = ex.Message });
                }
            }

            // Elapsed is set only on success; the throws above leave no result.
            res.Elapsed = DateTime.UtcNow - t0;
            return res;
        }
        finally { await conn.DisposeAsync(); }
    }

    // ---------------------------------------------------------------- pomocnicze
    private static int ToInt(object? v) => v is DBNull or null ? 0 : Convert.ToInt32(v);

    private static async Task<DataTable> QueryAsync(SqlConnection conn, string sql,
        int typ, int numer, string database, CancellationToken ct)
    {
        // The command and reader are disposed when the table is returned, before the shared
        // connection is used by the next query.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeout };
        cmd.Parameters.AddWithValue("@t", typ);
        cmd.Parameters.AddWithValue("@n", numer);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var t = new DataTable("Rentgen");
        for (int i = 0; i < r.FieldCount; i++)
        {
            Type type;
            // If the provider cannot report a column type, the column is typed as object so
            // loading still proceeds.
            try { type = r.GetFieldType(i) ?? typeof(object); }
            catch { type = typeof(object); }
            // Columns.Add needs unique names; the index keeps them unique even when the query
            // returns two columns with the same name.
            var c = t.Columns.Add("c" + i, type);
            string label = r.GetName(i);
            c.Caption = string.IsNullOrEmpty(label) ? "(Brak nazwy kolumny)" : label;
        }

        // One value buffer is reused for every row read.
        var array = new object[r.FieldCount];
        t.BeginLoadData();
        while (await r.ReadAsync(ct))
        {
            // The check runs after the next row is read, so truncation is flagged only when a
            // 5001st row exists; exactly 5000 rows load unflagged.
            if (t.Rows.Count >= MaxRows)
            {
                t.ExtendedProperties["truncated"] = true;
                break;
            }
            // Values are loaded with acceptChanges true, so the rows hold no pending changes.
            r.GetValues(array);
            t.LoadDataRow(array, true);
        }
        t.EndLoadData();
        // The database name is stored on the table so consumers can tell which database it came
        // from.
        t.ExtendedProperties["db"] = database;
        return t;
    }

    /// <summary>Format faktów: daty yyyy-MM-dd, liczby 2 miejsca.</summary>
    private static string? FormatFact(object? v) => v switch
    {
        null or DBNull => null,
        DateTime d => d.ToString("yyyy-MM-dd"),
        decimal m => m.ToString("N2"),
        double x => x.ToString("N2"),
        _ => v.ToString()?.Trim()
    };

    /// <summary>Sekcja → skrypt z parametrami wpisanymi na sztywno.</summary>
    public static string ScriptFor(XRaySection s, int typ, int numer, string documentName)
        => $"-- Rentgen: {documentName} (GID {typ}:{numer}) – {s.Title}\r\n" +
           $"DECLARE @t int = {typ}, @n int = {numer};\r\n\r\n{s.Sql.Trim()}\r\n";

    /// <summary>
    /// XL dates are stored as a day count added to '18001228'; a value of 1 gives 1800-12-29.
    /// Values of zero or less yield NULL, which FormatFact later drops from the facts.
    /// </summary>
    private static string D(string column) => $"CASE WHEN {column} > 0 THEN {string.Format(XlDate, column)} END";
    /// <summary>
    /// Format string whose {0} is the column expression, filled in by D.
    /// </summary>
    private const string XlDate = "CONVERT(date, DATEADD(day, {0}, '18001228'))";

    /// <summary>Najważniejsze fakty nagłówka pod rodzaj obiektu.</summary>
    private static string? FactsSql(string kind) => kind switch
    {
        "Tra" => $"""
            SELECT TOP (1)
                CASE n.TrN_Stan WHEN 0 THEN N'w edycji' WHEN 1 THEN N'w buforze' WHEN 2 THEN N'w buforze (po edycji)'
                    WHEN 3 THEN N'zatwierdzony, nierozliczony' WHEN 4 THEN N'po edycji płatności' WHEN 5 THEN N'zatwierdzony, rozliczony'
                    WHEN 6 THEN N'anulowany' ELSE CONVERT(nvarchar(10), n.TrN_Stan) END
                  + CASE WHEN n.TrN_Zaksiegowano = 1 THEN N', zaksięgowany' ELSE N'' END AS [Stan],
                k.Knt_Akronim AS [Kontrahent],
                {D("n.TrN_Data2")} AS [Data wystawienia],
                {D("n.TrN_Data3")} AS [Data sprzedaży / zakupu],
                ISNULL(mz.MAG_Kod, md.MAG_Kod) AS [Magazyn],
                n.TrN_NettoR + n.TrN_NettoP AS [Netto],
                p.Kwota AS [Płatności],
                p.Pozostaje AS [Pozostaje do rozliczenia],
                {D("p.Termin")} AS [Termin płatności],
                NULLIF(n.TrN_Waluta, '') AS [Waluta]
            FROM CDN.TraNag n
            LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer
            LEFT JOIN CDN.Magazyny mz ON mz.MAG_GIDNumer = n.TrN_MagZNumer
            LEFT JOIN CDN.Magazyny md ON md.MAG_GIDNumer = n.TrN_MagDNumer
            OUTER APPLY (SELECT SUM(TrP_Kwota) AS Kwota, SUM(TrP_Pozostaje) AS Pozostaje, MIN(TrP_Termin) AS Termin
                         FROM CDN.TraPlat WHERE TrP_GIDTyp = n.TrN_GIDTyp AND TrP_GIDNumer = n.TrN_GIDNumer) p
            WHERE n.TrN_GIDTyp = @t AND n.TrN_GIDNumer = @n;
            """,
        "Zam" => $"""
            SELECT TOP (1)
                CASE z.ZaN_ZamTyp WHEN 640 THEN N'oferta zakupu' WHEN 768 THEN N'oferta sprzedaży'
                    WHEN 1152 THEN N'zamówienie zakupu (ZZ)' WHEN 1280 THEN N'zamówienie sprzedaży (ZS)'
                    WHEN 2688 THEN N'zapytanie ofertowe – zakup' WHEN 2816 THEN N'zapytanie ofertowe – sprzedaż'
                    ELSE CONVERT(nvarchar(10), z.ZaN_ZamTyp) END AS [Rodzaj],
                CASE z.ZaN_Stan WHEN 0 THEN N'zapytanie' WHEN 1 THEN N'oferta' WHEN 2 THEN N'zamówienie' WHEN 3 THEN N'potwierdzone'
                    WHEN 4 THEN N'zaakceptowane' WHEN 5 THEN N'w realizacji' WHEN 19 THEN N'odrzucone' WHEN 21 THEN N'zrealizowane'
                    WHEN 35 THEN N'anulowane' ELSE CONVERT(nvarchar(10), z.ZaN_Stan) END AS [Stan],
                k.Knt_Akronim AS [Kontrahent],
                {D("z.ZaN_DataWystawienia")} AS [Data wystawienia],
                {D("z.ZaN_DataRealizacji")} AS [Data realizacji],
                m.MAG_Kod AS [Magazyn],
                (SELECT COUNT(*) FROM CDN.ZamElem WHERE ZaE_GIDTyp = z.ZaN_GIDTyp AND ZaE_GIDNumer = z.ZaN_GIDNumer) AS [Pozycje],
                (SELECT SUM(ZaP_Kwota) FROM CDN.ZamPlat WHERE ZaP_GIDTyp = z.ZaN_GIDTyp AND ZaP_GIDNumer = z.ZaN_GIDNumer) AS [Płatności],
                NULLIF(z.ZaN_Waluta, '') AS [Waluta]
            FROM CDN.ZamNag z
            LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = z.ZaN_KntTyp AND k.Knt_GIDNumer = z.ZaN_KntNumer
            LEFT JOIN CDN.Magazyny m ON m.MAG_GIDNumer = z.ZaN_MagNumer
            WHERE z.ZaN_GIDTyp = @t AND z.ZaN_GIDNumer = @n;
            """,
        "Mag" => """
            SELECT TOP (1)
                CASE n.MaN_Stan WHEN 0 THEN N'w edycji' WHEN 1 THEN N'w buforze' WHEN 2 THEN N'w buforze (po edycji)'
                    WHEN 5 THEN N'zatwierdzony' WHEN 6 THEN N'anulowany' ELSE CONVERT(nvarchar(10), n.MaN_Stan) END AS [Stan],
                k.Knt_Akronim AS [Kontrahent],
                m.MAG_Kod AS [Magazyn],
                (SELECT COUNT(*) FROM CDN.MagElem WHERE MaE_GIDTyp = n.MaN_GIDTyp AND MaE_GIDNumer = n.MaN_GIDNumer) AS [Pozycje]
            FROM CDN.MagNag n
            LEFT JOIN CDN.KntKarty k ON k.Knt_GIDTyp = n.MaN_KntTyp AND k.Knt_GIDNumer = n.MaN_KntNumer
            LEFT JOIN CDN.Magazyny m ON m.MAG_GIDNumer = n.MaN_MagDNumer
            WHERE n.MaN_GIDTyp = @t AND n.MaN_GIDNumer = @n;
            """,
        _ => null
    };

    /// <summary>Powiązane dokumenty (lista linków).</summary>
    private static string LinksSql(string kind)
    {
        // Each branch emits rows (o, Rola, Typ, Numer); the first SELECT's aliases name the
        // columns. UNION rather than UNION ALL merges rows that are exactly identical. "kor" marks
        // both correction directions and is relabeled in LoadAsync. The default branch is an empty
        // row with the right shape, so LinksCommon can be appended to any kind.
        string src = kind switch
        {
            "Tra" => """
                SELECT 10 AS o, N'Spinacz (dokument nadrzędny)' AS Rola, TrN_SpiTyp AS Typ, TrN_SpiNumer AS Numer FROM CDN.TraNag WHERE TrN_GIDTyp = @t AND TrN_GIDNumer = @n AND TrN_SpiNumer > 0
                UNION SELECT 11, N'Dokument spięty', TrN_GIDTyp, TrN_GIDNumer FROM CDN.TraNag WHERE TrN_SpiTyp = @t AND TrN_SpiNumer = @n
                UNION SELECT 20, N'kor', TrN_ZwrTyp, TrN_ZwrNumer FROM CDN.TraNag WHERE TrN_GIDTyp = @t AND TrN_GIDNumer = @n AND TrN_ZwrNumer > 0
                UNION SELECT 20, N'kor', TrN_GIDTyp, TrN_GIDNumer FROM CDN.TraNag WHERE TrN_ZwrTyp = @t AND TrN_ZwrNumer = @n
                UNION SELECT 30, N'Zamówienie', TrN_ZaNTyp, TrN_ZaNNumer FROM CDN.TraNag WHERE TrN_GIDTyp = @t AND TrN_GIDNumer = @n AND TrN_ZaNNumer > 0
                UNION SELECT 30, N'Zamówienie', TrS_ZlcTyp, TrS_ZlcNumer FROM CDN.TraSElem WHERE TrS_GIDTyp = @t AND TrS_GIDNumer = @n AND TrS_ZlcNumer > 0
                UNION SELECT 40, N'Dokument magazynowy', MaN_GIDTyp, MaN_GIDNumer FROM CDN.MagNag WHERE MaN_ZrdTyp = @t AND MaN_ZrdNumer = @n
                UNION SELECT 50, N'Źródło dostawy (partii)', d.Dst_TrnTyp, d.Dst_TrnNumer
                      FROM CDN.TraSElem s JOIN CDN.Dostawy d ON d.Dst_GIDNumer = s.TrS_DstNumer
                      WHERE s.TrS_GIDTyp = @t AND s.TrS_GIDNumer = @n AND s.TrS_DstNumer > 0
                """,
            "Zam" => """
                SELECT 10 AS o, N'Dokument źródłowy' AS Rola, ZaN_ZrdTyp AS Typ, ZaN_ZrdNumer AS Numer FROM CDN.ZamNag WHERE ZaN_GIDTyp = @t AND ZaN_GIDNumer = @n AND ZaN_ZrdNumer > 0
                UNION SELECT 11, N'Utworzony z tego dokumentu', ZaN_GIDTyp, ZaN_GIDNumer FROM CDN.ZamNag WHERE ZaN_ZrdTyp = @t AND ZaN_ZrdNumer = @n
                UNION SELECT 20, N'Dokument realizujący', TrS_GIDTyp, TrS_GIDNumer FROM CDN.TraSElem WHERE TrS_ZlcTyp = @t AND TrS_ZlcNumer = @n
                UNION SELECT 20, N'Dokument realizujący', TrN_GIDTyp, TrN_GIDNumer FROM CDN.TraNag WHERE TrN_ZaNTyp = @t AND TrN_ZaNNumer = @n
                UNION SELECT 30, N'Dokument magazynowy', MaN_GIDTyp, MaN_GIDNumer FROM CDN.MagNag WHERE MaN_ZaNTyp = @t AND MaN_ZaNNumer = @n
                UNION SELECT 40, N'Powiązane zamówienie (ZS ↔ ZZ)', ZZL_ZZGidTyp, ZZL_ZZGidNumer FROM CDN.ZamZamLinki WHERE ZZL_ZSGidTyp = @t AND ZZL_ZSGidNumer = @n
                UNION SELECT 40, N'Powiązane zamówienie (ZS ↔ ZZ)', ZZL_ZSGidTyp, ZZL_ZSGidNumer FROM CDN.ZamZamLinki WHERE ZZL_ZZGidTyp = @t AND ZZL_ZZGidNumer = @n
                UNION SELECT 50, N'Dokument płatności', ZaP_TrNTyp, ZaP_TrNNumer FROM CDN.ZamPlat WHERE ZaP_GIDTyp = @t AND ZaP_GIDNumer = @n AND ZaP_TrNNumer > 0
                """,
            "Mag" => """
                SELECT 10 AS o, N'Dokument źródłowy' AS Rola, MaN_ZrdTyp AS Typ, MaN_ZrdNumer AS Numer FROM CDN.MagNag WHERE MaN_GIDTyp = @t AND MaN_GIDNumer = @n AND MaN_ZrdNumer > 0
                UNION SELECT 20, N'Zamówienie', MaN_ZaNTyp, MaN_ZaNNumer FROM CDN.MagNag WHERE MaN_GIDTyp = @t AND MaN_GIDNumer = @n AND MaN_ZaNNumer > 0
                """,
            _ => "SELECT TOP (0) 0 AS o, N'' AS Rola, 0 AS Typ, 0 AS Numer"
        };
        // wspólna część dla wszystkich rodzajów (rozliczenia, dokumenty związane)
        return $"""
            SELECT TOP (500) r.o, r.Rola, r.Typ, r.Numer, CDN.NazwaObiektu(r.Typ, r.Numer, 0, 2) AS Dokument
            FROM (
            {src}
            {LinksCommon}
            ) r
            WHERE r.Numer > 0
            ORDER BY r.o;
            """;
    }

    /// <summary>
    /// Starts with UNION and must follow a branch from LinksSql. Settlements and related-document
    /// links are searched in both directions, for every kind.
    /// </summary>
    private const string LinksCommon = """
        UNION SELECT 80, N'Rozliczenie', R2_Dok2Typ, R2_Dok2Numer FROM CDN.Rozliczenia WHERE R2_Dok1Typ = @t AND R2_Dok1Numer = @n
        UNION SELECT 80, N'Rozliczenie', R2_Dok1Typ, R2_Dok1Numer FROM CDN.Rozliczenia WHERE R2_Dok2Typ = @t AND R2_Dok2Numer = @n
        UNION SELECT 90, N'Dokument źródłowy', DoZ_ZrdTyp, DoZ_ZrdNumer FROM CDN.DokZwiazane WHERE DoZ_DokTyp = @t AND DoZ_DokNumer = @n
        UNION SELECT 91, N'Dokument związany', DoZ_DokTyp, DoZ_DokNumer FROM CDN.DokZwiazane WHERE DoZ_ZrdTyp = @t AND DoZ_ZrdNumer = @n
        """;

    // Typy korekt dla roli "kor". Reszta = "Dokument korygowany".
    private static readonly HashSet<int> CorrectionTypes = new()
    {
        1529, 1497, 1498, 2041, 2044, 2009, 2042, 2043, 2047, 2045, 2013, 1836, 1624, 1625
    };

    /// <summary>Najważniejsze tabele pod rodzaj obiektu.</summary>
    private static IEnumerable<XRaySection> Sections(string kind, int typ, int numer)
    {
        // Lazily yields the section list per kind. Settlements, Attributes and Attachments are
        // shared static instances reused across kinds.
        switch (kind)
        {
            case "Tra":
                // Every section's SQL refers only to @t and @n, which QueryAsync binds and
                // ScriptFor declares.
                yield return new("Pozycje", "\uE8FD", "SELECT * FROM CDN.TraElem WHERE TrE_GIDTyp = @t AND TrE_GIDNumer = @n ORDER BY TrE_GIDLp;");
                yield return new("Subelementy (dostawy)", "\uE8A9", "SELECT * FROM CDN.TraSElem WHERE TrS_GIDTyp = @t AND TrS_GIDNumer = @n ORDER BY TrS_GIDLp, TrS_SubGIDLp;",
                    "Rozbicie pozycji na dostawy (partie), zlecenia, rezerwacje – tu są ilości rozliczane");
                yield return new("Tabela VAT", "\uE8EF", "SELECT * FROM CDN.TraVat WHERE TrV_GIDTyp = @t AND TrV_GIDNumer = @n ORDER BY TrV_GIDLp;");
                yield return new("Płatności", "\uE8C7", "SELECT * FROM CDN.TraPlat WHERE TrP_GIDTyp = @t AND TrP_GIDNumer = @n ORDER BY TrP_GIDLp;");
                // Settlements unions both sides of CDN.Rozliczenia, swapping Dok1 and Dok2 so the
                // other document always appears under "Rozliczony z". The currency amount comes
                // from the object's own side, and ORDER BY 2, 7 sorts by payment Lp, then
                // settlement date.
                yield return Settlements;
                yield return new("Opisy", "\uE70B", "SELECT TnO_TrnLp, TnO_Typ, TnO_Opis FROM CDN.TrNOpisy WHERE TnO_TrnTyp = @t AND TnO_TrnNumer = @n ORDER BY TnO_TrnLp, TnO_Typ;");
                yield return new("Dostawy utworzone", "\uE7B8", "SELECT * FROM CDN.Dostawy WHERE Dst_TrnTyp = @t AND Dst_TrnNumer = @n ORDER BY Dst_TrnLp, Dst_SubTrnLp;",
                    "Partie (dostawy) powstałe z tego dokumentu – dla dokumentów przychodowych");
                yield return Attributes;
                yield return Attachments;
                yield return new("Nagłówek – wszystkie pola", "\uE8A5", "SELECT * FROM CDN.TraNag WHERE TrN_GIDTyp = @t AND TrN_GIDNumer = @n;");
                break;
            case "Zam":
                yield return new("Pozycje", "\uE8FD", "SELECT * FROM CDN.ZamElem WHERE ZaE_GIDTyp = @t AND ZaE_GIDNumer = @n ORDER BY ZaE_GIDLp;");
                yield return new("Realizacja pozycji", "\uE9D5", """
                    SELECT e.ZaE_GIDLp AS [Lp], e.ZaE_TwrKod AS [Kod towaru], e.ZaE_TwrNazwa AS [Nazwa towaru], e.ZaE_Ilosc AS [Ilość],
                           ISNULL(r.Zrealizowano, 0) AS [Zrealizowano], e.ZaE_Ilosc - ISNULL(r.Zrealizowano, 0) AS [Pozostało]
                    FROM CDN.ZamElem e
                    OUTER APPLY (SELECT SUM(s.TrS_Ilosc) AS Zrealizowano FROM CDN.TraSElem s
                                 WHERE s.TrS_ZlcTyp = e.ZaE_GIDTyp AND s.TrS_ZlcNumer = e.ZaE_GIDNumer AND s.TrS_ZlcLp = e.ZaE_GIDLp
                                   AND s.TrS_Ilosc >= 0) r
                    WHERE e.ZaE_GIDTyp = @t AND e.ZaE_GIDNumer = @n
                    ORDER BY e.ZaE_GIDLp;
                    """, "Ilość zrealizowana wg subelementów dokumentów handlowych powiązanych z pozycją (ilości ≥ 0)");
                yield return new("Płatności", "\uE8C7", "SELECT * FROM CDN.ZamPlat WHERE ZaP_GIDTyp = @t AND ZaP_GIDNumer = @n ORDER BY ZaP_GIDLp;");
                yield return new("Rezerwacje", "\uE72E", "SELECT * FROM CDN.Rezerwacje WHERE Rez_ZrdTyp = @t AND Rez_ZrdNumer = @n ORDER BY Rez_ZrdLp;");
                yield return new("Opisy", "\uE70B", "SELECT ZnO_ZamLp, ZnO_Typ, ZnO_Opis FROM CDN.ZaNOpisy WHERE ZnO_ZamTyp = @t AND ZnO_ZamNumer = @n ORDER BY ZnO_ZamLp, ZnO_Typ;");
                yield return Attributes;
                yield return Attachments;
                yield return new("Nagłówek – wszystkie pola", "\uE8A5", "SELECT * FROM CDN.ZamNag WHERE ZaN_GIDTyp = @t AND ZaN_GIDNumer = @n;");
                break;
            case "Mag":
                yield return new("Pozycje", "\uE8FD", "SELECT * FROM CDN.MagElem WHERE MaE_GIDTyp = @t AND MaE_GIDNumer = @n ORDER BY MaE_GIDLp;");
                yield return Attributes;
                yield return Attachments;
                yield return new("Nagłówek – wszystkie pola", "\uE8A5", "SELECT * FROM CDN.MagNag WHERE MaN_GIDTyp = @t AND MaN_GIDNumer = @n;");
                break;
            default:
                // For "Obj", a card section is added only when XlTypes can navigate the type;
                // otherwise just the shared sections are yielded.
                if (XlTypes.NavigateSql(typ, numer) != null)
                {
                    var code = XlTypes.GetGid(typ);
                    // When the type has no type column, only the key is filtered, e.g. "SELECT *
                    // FROM CDN.<table> WHERE <key> = @n;".
                    string where = code?.TypColumn == null
                        ? ""
                        : code.TypColumn + " = @t AND ";
                    // code is non-null here because NavigateSql returned a query for this type.
                    yield return new($"Karta – CDN.{code!.Table}", "\uE8A5",
                        $"SELECT * FROM CDN.{code!.Table} WHERE {where}{code.KeyColumn} = @n;");
                }
                // The shared sections follow the card for every "Obj" type, whether or not a card
                // was yielded.
                yield return Settlements;
                yield return Attributes;
                yield return Attachments;
                break;
        }
    }

    /// <summary>
    /// The attribute-class name is LEFT JOINed, so an attribute whose class row is missing still
    /// appears, with a NULL name.
    /// </summary>
    private static readonly XRaySection Attributes = new("Atrybuty", "\uE8EC", """
        SELECT a.Atr_ObiLp AS [Lp obiektu], k.AtK_Nazwa AS [Atrybut], a.Atr_Wartosc AS [Wartość], a.Atr_AtkId, a.Atr_ObiSubLp
        FROM CDN.Atrybuty a
        LEFT JOIN CDN.AtrybutyKlasy k ON k.AtK_ID = a.Atr_AtkId
        WHERE a.Atr_ObiTyp = @t AND a.Atr_ObiNumer = @n
        ORDER BY a.Atr_ObiLp, a.Atr_ObiSubLp, k.AtK_Nazwa;
        """, "Lp obiektu 0 – atrybut nagłówka, inne – atrybuty pozycji");

    /// <summary>
    /// Only attachments that have a row in CDN.DaneBinarne appear, because of the inner join; the
    /// binary content itself is not selected.
    /// </summary>
    private static readonly XRaySection Attachments = new("Załączniki", "\uE723", """
        SELECT b.DAB_ID, b.DAB_Nazwa AS [Nazwa], b.DAB_Rozszerzenie AS [Rozszerzenie], b.DAB_Opis AS [Opis], o.DAO_ObiLp AS [Lp obiektu]
        FROM CDN.DaneObiekty o
        JOIN CDN.DaneBinarne b ON b.DAB_ID = o.DAO_DABId
        WHERE o.DAO_ObiTyp = @t AND o.DAO_ObiNumer = @n
        ORDER BY b.DAB_Nazwa;
        """);

    /// <summary>Wspólna sekcja „Rozliczenia” – obie strony rozrachunku.</summary>
    private static readonly XRaySection Settlements = new("Rozliczenia", "\uE8C7", """
        SELECT r.R2_ID, r.R2_Dok1Lp AS [Płatność (Lp)], CDN.NazwaObiektu(r.R2_Dok2Typ, r.R2_Dok2Numer, 0, 2) AS [Rozliczony z],
               r.R2_KwotaSys, r.R2_KwotaWal1, r.R2_Waluta1, r.R2_DataRozliczenia, r.R2_DataRozrachunku,
               r.R2_Dok2Typ AS Drugi_GIDTyp, r.R2_Dok2Numer AS Drugi_GIDNumer, r.R2_Dok2Lp AS Drugi_GIDLp
        FROM CDN.Rozliczenia r WHERE r.R2_Dok1Typ = @t AND r.R2_Dok1Numer = @n
        UNION ALL
        SELECT r.R2_ID, r.R2_Dok2Lp, CDN.NazwaObiektu(r.R2_Dok1Typ, r.R2_Dok1Numer, 0, 2),
               r.R2_KwotaSys, r.R2_KwotaWal2, r.R2_Waluta2, r.R2_DataRozliczenia, r.R2_DataRozrachunku,
               r.R2_Dok1Typ, r.R2_Dok1Numer, r.R2_Dok1Lp
        FROM CDN.Rozliczenia r WHERE r.R2_Dok2Typ = @t AND r.R2_Dok2Numer = @n
        ORDER BY 2, 7;
        """, "Rozrachunki płatności dokumentu z innymi dokumentami (np. KB, KMP, inne faktury)");
}
