/*
 * Reads deadlock reports recorded by the system_health Extended Events session and turns each into
 * a DeadlockReport made of processes, resources and owner/waiter entries. The report can then be
 * rendered as Polish narrative, tuning hints, clipboard text or an .xdl document. LoadAsync
 * fetches raw event XML from the session's event files and falls back to its ring buffer only when
 * the files yield nothing. SplitEvents cuts the ring buffer into single events. Every event goes
 * through Parse, which uses Attr, CleanSql and ShortProc to normalise values. Story, Advice and
 * Describe work only on the parsed report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Historia zakleszczeń (Menedżer SQL, zakładka „Zakleszczenia”): odczyt zdarzeń gotowych <c>xml_deadlock_report</c> (<c>system_health</c>, pliki <c>.xel</c> albo pierścień) i opisanie ich słowami — kto z kim, na jakim zasobie, kogo wycofano.</summary>
public static class DeadlockHistory
{
    /// <summary>
    /// Command timeout in seconds, shared by both queries below.
    /// </summary>
    const int Timeout = 180;

    /// <summary>
    /// Returns one row per deadlock event from every file matching the system_health*.xel pattern;
    /// each row is a whole event element, whose timestamp attribute Parse reads.
    /// </summary>
    const string FileSql = @"SELECT CAST(event_data AS nvarchar(max))
FROM sys.fn_xe_file_target_read_file(N'system_health*.xel', NULL, NULL, NULL)
WHERE object_name = N'xml_deadlock_report';";

    /// <summary>
    /// Returns the whole ring_buffer target as one XML string, holding events of every kind, so
    /// SplitEvents must pick out the deadlock ones.
    /// </summary>
    const string RingSql = @"SELECT CAST(t.target_data AS nvarchar(max))
FROM sys.dm_xe_session_targets t
JOIN sys.dm_xe_sessions s ON s.address = t.event_session_address
WHERE s.name = N'system_health' AND t.target_name = N'ring_buffer';";

    /// <summary>Wczytuje zdarzenia deadlock (od <paramref name="since"/>; null = wszystko gotowe). Najpierw pliki, gdy brak — pierścień (bez daty).</summary>
    public static async Task<DeadlockLoad> LoadAsync(string connectionString, DateTime? since, CancellationToken ct)
    {
        var load = new DeadlockLoad();
        await using var conn = CdnConnections.Open(connectionString);
        ct.ThrowIfCancellationRequested();
        List<string> xmls;
        // filtr daty stosujemy po sparsowaniu zdarzeń
        xmls = [];
        // The file reader is disposed before the ring query runs on the same connection, since a
        // SqlConnection allows only one open reader unless MARS is enabled.
        await using (var cmd = new SqlCommand(FileSql, conn) { CommandTimeout = Timeout })
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                if (!reader.IsDBNull(0))
                    xmls.Add(reader.GetString(0));
        // The ring is used only when the files return no events at all; if the files return even
        // one, ring events are never merged in.
        if (xmls.Count == 0)
        {
            // brak plików (np. system_health w pierścieniu) → bufor
            await using var cmd = new SqlCommand(RingSql, conn) { CommandTimeout = Timeout };
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                if (!reader.IsDBNull(0))
                    SplitEvents(reader.GetString(0), xmls);
        }
        // Each candidate is parsed on its own; malformed XML, or XML without a deadlock element,
        // is skipped instead of failing the load, while any other exception still propagates.
        foreach (var x in xmls)
        {
            DeadlockReport? r;
            try { r = Parse(x); } catch (System.Xml.XmlException) { continue; }
            if (r is null)
                continue;
            // Reports whose timestamp could not be read carry DateTime.MinValue, so any since
            // filter drops them; with since null they are kept and sort last.
            if (since is { } from && r.Time < from)
                continue;
            load.Reports.Add(r);
        }
        // The comparison is reversed (b against a), so the newest reports come first.
        load.Reports.Sort((a, b) => b.Time.CompareTo(a.Time));
        return load;
    }

    /// <summary>Czy błąd wynika z braku uprawnień do odczytu (np. VIEW SERVER STATE).</summary>
    public static bool IsPermission(SqlException ex) =>
        ex.Errors.Cast<SqlError>().Any(e => e.Number is 229 or 262 or 297 or 300 or 916);

    /// <summary>Dzieli zawartość pierścienia (wszystkie zdarzenia sesji w jednym XML) na zdarzenia <c>xml_deadlock_report</c>.</summary>
    static void SplitEvents(string ringXml, List<string> output)
    {
        XElement ring;
        // A ring payload that is not valid XML adds nothing, which leaves the load empty.
        try { ring = XElement.Parse(ringXml); } catch (System.Xml.XmlException) { return; }
        // Each matching event is serialised unformatted, so Parse gets a standalone event that
        // still carries its own timestamp attribute.
        foreach (var e in ring.Descendants("event"))
            if ((string?)e.Attribute("name") == "xml_deadlock_report")
                output.Add(e.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>Rozbiera <c>&lt;deadlock&gt;</c> (bezpośrednio albo zagnieżdżony w zdarzeniu) na procesy, zasoby i krawędzie oczekiwania.</summary>
    public static DeadlockReport? Parse(string xml)
    {
        // Malformed input throws XmlException here; LoadAsync catches it, but direct callers must
        // handle it themselves.
        var doc = XElement.Parse(xml);
        // Accepts either a bare deadlock root or a wrapping event; a bare root has no timestamp
        // attribute, so Time becomes DateTime.MinValue.
        var dl = doc.Name.LocalName == "deadlock" ? doc : doc.Descendants("deadlock").FirstOrDefault();
        if (dl is null)
            return null;
        // The timestamp is taken as UTC unless it carries an offset, then shown in local time:
        // 10:00 with no offset becomes 12:00 on a machine at UTC+2.
        var when = DateTime.TryParse((string?)doc.Attribute("timestamp"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime()
            : DateTime.MinValue;
        // Xml keeps only the deadlock element without its event wrapper, which is what ToXdl later
        // wraps.
        var report = new DeadlockReport { Time = when, Xml = dl.ToString() };

        // Victims may come from a victim-list, from a single victim attribute, or from both; the
        // HashSet merges them, so a process named twice is still flagged once.
        var victimIds = dl.Element("victim-list")?.Elements("victimProcess").Select(v => (string?)v.Attribute("id"))
            .OfType<string>().ToHashSet() ?? [];
        if ((string?)dl.Attribute("victim") is { } one)
            victimIds.Add(one);

        foreach (var p in dl.Element("process-list")?.Elements("process") ?? [])
        {
            // Missing attributes become empty strings through Attr, and failed numeric parses
            // become 0. The isolation level loses a trailing number in parentheses, so "read
            // committed (2)" becomes "read committed".
            var proc = new DlProcess
            {
                Id = Attr(p, "id"),
                Spid = int.TryParse(Attr(p, "spid"), out var spid) ? spid : 0,
                Host = Attr(p, "hostname"),
                App = Attr(p, "clientapp"),
                Login = Attr(p, "loginname"),
                Database = Attr(p, "currentdbname"),
                Isolation = Regex.Replace(Attr(p, "isolationlevel"), @"\s*\(\d+\)$", ""),
                WaitResource = Attr(p, "waitresource").Trim(),
                LockMode = Attr(p, "lockMode"),
                WaitTimeMs = long.TryParse(Attr(p, "waittime"), out var w) ? w : 0,
                TranName = Attr(p, "transactionname"),
                TranStarted = DateTime.TryParse(Attr(p, "lasttranstarted"), out var tr)
                    ? tr : null,
                LastBatch = DateTime.TryParse(Attr(p, "lastbatchstarted"), out var b)
                    ? b : null,
                LogUsed = long.TryParse(Attr(p, "logused"), out var lu) ? lu : 0,
                InputBuf = CleanSql(p.Element("inputbuf")?.Value ?? ""),
                IsVictim = victimIds.Contains(Attr(p, "id")),
            };
            // Frames keep document order; names are shortened by ShortProc, and a missing or
            // non-numeric line becomes 0.
            foreach (var f in p.Element("executionStack")?.Elements("frame") ?? [])
                proc.Frames.Add(new DlFrame(ShortProc(Attr(f, "procname")),
                    int.TryParse(Attr(f, "line"), out var ln) ? ln : 0));
            report.Processes.Add(proc);
        }
        // Letters follow process-list order: the first 26 processes get A to Z, and after that the
        // label is the 1-based position, so index 26 gets "27".
        for (var i = 0; i < report.Processes.Count; i++)
            report.Processes[i].Letter = i < 26 ? ((char)('A' + i)).ToString() : (i + 1).ToString();

        // Every child of resource-list is taken whatever its element name, and that name becomes
        // Kind, which Advice tests against keylock, objectlock and exchangeEvent.
        foreach (var r in dl.Element("resource-list")?.Elements() ?? [])
        {
            var objFull = Attr(r, "objectname");
            var db = "";
            var shortName = objFull;
            // A name with three or more dot-separated parts is read database-first, so
            // "Db.dbo.Orders" gives database "Db" and object "dbo.Orders"; shorter names stay
            // whole and take their database from dbname.
            var parts = objFull.Split('.');
            if (parts.Length >= 3)
            {
                db = parts[0];
                shortName = string.Join(".", parts.Skip(1));
            }
            // Detail is filled only for page, RID, metadata and application locks; a ridlock with
            // fileid 1, pageid 200 and rid 3 gives "1:200:3".
            var res = new DlResource
            {
                Kind = r.Name.LocalName,
                Object = shortName,
                Database = db.Length > 0 ? db : Attr(r, "dbname"),
                Index = Attr(r, "indexname"),
                Mode = Attr(r, "mode"),
                Detail = r.Name.LocalName switch
                {
                    "pagelock" => Attr(r, "fileid") + ":" + Attr(r, "pageid"),   // identyfikacja strony = plik:strona
                    "ridlock" => $"{Attr(r, "fileid")}:{Attr(r, "pageid")}:{Attr(r, "rid")}",
                    "metadatalock" => Attr(r, "subresource"),
                    "applock" => Attr(r, "resource"),
                    _ => "",
                },
            };
            // Owner and waiter ids are process ids, which Story matches against DlProcess.Id to
            // tell who held and who waited for each resource.
            foreach (var o in r.Element("owner-list")?.Elements("owner") ?? [])
                res.Owners.Add((Attr(o, "id"), Attr(o, "mode")));
            foreach (var wt in r.Element("waiter-list")?.Elements("waiter") ?? [])
                res.Waiters.Add((Attr(wt, "id"), Attr(wt, "mode"), Attr(wt, "requestType")));
            report.Resources.Add(res);
        }
        return report;
    }

    /// <summary>
    /// An absent attribute becomes an empty string, so callers never see null.
    /// </summary>
    static string Attr(XElement e, string name) => (string?)e.Attribute(name) ?? "";

    /// <summary>
    /// Example: "  SELECT a", "      FROM T", "      WHERE x = 1" keeps "SELECT a" with no leading
    /// spaces and removes six spaces from each of the other lines.
    /// </summary>
    static string CleanSql(string s)
    {
        // bufor zdarzenia z serwera może mieć stały margines wcięcia oraz puste linie na początku i końcu
        var lines = s.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).ToList();
        // Leading blanks must go first so that the real first SQL line receives the special
        // first-line trimming.
        while (lines.Count > 0 && lines[0].Trim().Length == 0)
            lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            lines.RemoveAt(lines.Count - 1);
        if (lines.Count == 0)
            return "";
        // Minimalne wcięcie (bez pierwszej linii) usuwamy ze wszystkich — zostanie widoczna struktura SQL
        var indents = lines.Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Length - l.TrimStart().Length).ToList();
        // With a single line there are no indents, so cut stays 0.
        var cut = indents.Count > 0 ? indents.Min() : 0;
        // Inner blank lines have length 0 after TrimEnd, so when cut is above 0 they go to
        // TrimStart and stay empty instead of failing the range.
        var txt = string.Join("\r\n", lines.Select((l, i) => i == 0 ? l.TrimStart() : l.Length >= cut ? l[cut..] : l.TrimStart()));
        // A buffer whose whole text is "unknown", in any letter case, counts as no SQL, and
        // Describe then omits it.
        return txt.Equals("unknown", StringComparison.OrdinalIgnoreCase) ? "" : txt;
    }

    static string ShortProc(string name)
    {
        var parts = name.Split('.');
        // Only three-part names are shortened, by dropping the first part, so "Db.dbo.MyProc"
        // becomes "dbo.MyProc"; names starting with mssqlsystemresource, and any other part count,
        // stay unchanged.
        return parts.Length == 3 && !parts[0].Equals("mssqlsystemresource", StringComparison.OrdinalIgnoreCase)
            ? parts[1] + "." + parts[2]
            : name;
    }

    /// <summary>Tryb z raportu deadlock → opis po polsku.</summary>
    public static string ModeText(string mode) => mode switch
    {
        "S" => "S (współdzielona – odczyt)",
        "X" => "X (wyłączna – zapis)",
        "U" => "U (do aktualizacji)",
        "IS" => "IS (zamiar odczytu)",
        "IX" => "IX (zamiar zapisu)",
        "SIX" => "SIX (odczyt z zamiarem zapisu)",
        "IU" => "IU (zamiar aktualizacji)",
        "SIU" => "SIU",
        "UIX" => "UIX",
        "Sch-S" => "Sch-S (stabilność schematu)",
        "Sch-M" => "Sch-M (zmiana schematu)",
        "BU" => "BU (ładowanie masowe)",
        "" => "(tryb nieznany)",
        _ => mode.StartsWith("Range", StringComparison.Ordinal) ? mode + " (zakres klucza – izolacja serializable)" : mode,
    };

    /// <summary>
    /// Opis tabeli z dokumentacji — kontekst zasobu w narracji.
    /// null, gdy to nie tabela użytkownika / brak dokumentacji.
    /// </summary>
    public static string? TableDescription(string obj)
    {
        // Only schema.table names in one of the three listed schemas qualify; anything else
        // returns null, including an empty Object, which splits into one part.
        var parts = obj.Split('.');
        if (parts.Length != 2)
            return null;
        if (!parts[0].Equals("CDN", StringComparison.OrdinalIgnoreCase) && !parts[0].Equals("WMS", StringComparison.OrdinalIgnoreCase)
            && !parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase))
            return null;
        // Any exception from the documentation lookup means no description, so the narration never
        // fails because of it.
        try
        {
            if (!XlDocumentation.IsAvailable)
                return null;
            var d = XlDocumentation.GetTableDoc(parts[1])?.Description;
            // Blank descriptions count as missing; other descriptions are trimmed.
            return string.IsNullOrWhiteSpace(d) ? null : d.Trim();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>„Etykieta” (typ + obiekt) i, gdy tabela znana z dokumentacji, „ – „opis”” — jednolity sposób wstawiania
    /// opisu w narracji.</summary>
    static string WithDescription(DlResource r)
    {
        // Resources with no object name skip the lookup and show only their Label.
        var desc = r.Object.Length > 0 ? TableDescription(r.Object) : null;
        return desc is null ? r.Label : r.Label + " – „" + desc + "”";
    }

    /// <summary>
    /// Narracja po polsku: dla każdego procesu co trzymał i czego się domagał, a na końcu wskazanie ofiary.
    /// </summary>
    public static List<string> Story(DeadlockReport rep)
    {
        var lines = new List<string>();
        // The dictionary is keyed by id with ordinal comparison; two processes sharing an id would
        // make ToDictionary throw.
        var byId = rep.Processes.ToDictionary(p => p.Id, StringComparer.Ordinal);
        // Owners or waiters whose id is not in the process list are named generically rather than
        // dropped.
        string who(string id) => byId.TryGetValue(id, out var p) ? "proces " + p.Letter : "inny proces";

        foreach (var p in rep.Processes)
        {
            // Held and awaited locks come from scanning every resource for owner or waiter entries
            // with this process's id, each paired with that entry's mode.
            var owns = rep.Resources.SelectMany(r => r.Owners.Where(o => o.Item1 == p.Id).Select(o => (r, o.Item2))).ToList();
            var waits = rep.Resources.SelectMany(r => r.Waiters.Where(w => w.Item1 == p.Id).Select(w => (r, w.Item2))).ToList();
            var sb = new StringBuilder();
            sb.Append($"Proces {p.Letter}{(p.IsVictim ? " (ofiara)" : "")} – {p.Who}");
            if (p.Spid > 0)
                sb.Append($", SPID {p.Spid}");
            sb.Append(": ");
            // A process with no owner entries still gets a sentence saying it held no locks
            // described in the report.
            if (owns.Count > 0)
                sb.Append("trzymał ").Append(string.Join(" oraz ", owns.Select(o =>
                    "blokadę " + o.Item2 + " na " + WithDescription(o.Item1))));
            else
                sb.Append("nie trzymał blokad opisanych w raporcie");
            if (waits.Count > 0)
                sb.Append(" i czekał na ").Append(string.Join(" oraz ", waits.Select(w =>
                {
                    // Holders leave out the waiting process itself, so only the other holders are
                    // named, and Distinct collapses repeats.
                    var holders = w.Item1.Owners.Where(o => o.Item1 != p.Id).Select(o => who(o.Item1)).Distinct().ToList();
                    return "blokadę " + w.Item2 + " na " + WithDescription(w.Item1)
                        + (holders.Count > 0 ? " (trzymaną przez: " + string.Join(", ", holders) + ")" : "");
                })));
            sb.Append('.');
            lines.Add(sb.ToString());
        }
        // The closing sentence names every victim by letter, or says the report names none.
        var victims = rep.Victims.ToList();
        lines.Add(victims.Count > 0
            ? "Żaden z procesów nie mógł ruszyć dalej, więc SQL Server przerwał " + string.Join(", ", victims.Select(v => "proces " + v.Letter))
              + " jako ofiarę – jego transakcja została wycofana, a program dostał błąd 1205 (w XL zwykle komunikat o zakleszczeniu i ponowienie operacji)."
            : "Raport nie wskazuje ofiary.");
        return lines;
    }

    /// <summary>
    /// Heurystyki: co zwykle usuwa taki deadlock w systemie XL (bez zgadywania SQL-a konkretnego wyzwalacza).
    /// </summary>
    public static List<string> Advice(DeadlockReport rep)
    {
        // Six independent checks each add at most one hint, in the fixed order below, so the list
        // holds from zero to six entries.
        var a = new List<string>();
        // Serializable is detected either from a process's isolation level or from any
        // Range-prefixed resource mode.
        if (rep.Processes.Any(p => p.Isolation.StartsWith("serializable", StringComparison.OrdinalIgnoreCase)) ||
            rep.Resources.Any(r => r.Mode.StartsWith("Range", StringComparison.Ordinal)))
            a.Add("Izolacja SERIALIZABLE (blokady zakresu klucza) – sprawdź, czy kod naprawdę jej potrzebuje; READ COMMITTED zwykle wystarcza.");
        if (rep.Resources.Any(r => r.Kind == "objectlock"))
            a.Add("Blokada całej tabeli – często skutek eskalacji przy masowych zmianach albo zapytania bez dobrego indeksu (skanowanie tabeli). Zmiany dziel na mniejsze porcje.");
        if (rep.Resources.Any(r => r.Kind == "exchangeEvent"))
            a.Add("Zakleszczenie wewnątrz zapytania równoległego – pomaga indeks ograniczający odczyt albo OPTION (MAXDOP 1) dla tego zapytania.");
        if (rep.Processes.Any(p => p.XlOperator is not null))
            a.Add("Procesy ERP XL pracują w REPEATABLE READ – długie transakcje (otwarte okna dokumentów, wydruki w transakcji) zwiększają ryzyko. Własne wyzwalacze i procedury na tabelach XL powinny być krótkie i sięgać do tabel w tej samej kolejności co XL.");
        // This check fires whenever at least two resources carry at least two object names that
        // differ ignoring case; an empty name counts as one of them.
        if (rep.Resources.Count >= 2 &&
            rep.Resources.Select(r => r.Object).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2)
            a.Add("Procesy blokują te same tabele w odwrotnej kolejności – ujednolicenie kolejności zmian (np. najpierw nagłówek, potem pozycje) usuwa ten typ zakleszczeń.");
        // Both conditions are required: a process waiting on a KEY resource, and at least one
        // keylock resource in X mode.
        if (rep.Processes.Any(p => p.WaitResource.StartsWith("KEY", StringComparison.OrdinalIgnoreCase)) &&
            rep.Resources.Any(r => r.Kind == "keylock" && r.Mode == "X"))
            a.Add("Spór o klucze indeksu – sprawdź plan zapytań procesów (brakujący indeks powoduje czytanie większej liczby wierszy i więcej blokad).");
        return a;
    }

    /// <summary>Kopiowanie do schowka: narracja + procesy i ich SQL.</summary>
    public static string Describe(DeadlockReport rep)
    {
        // The platform newline is used here, while CleanSql joins SQL lines with CRLF.
        var nl = Environment.NewLine;
        var sb = new StringBuilder();
        sb.Append($"Zakleszczenie {rep.TimeText}").Append(nl).Append(nl);
        // The narrative comes first as bullet lines, followed by one block per process in letter
        // order.
        foreach (var l in Story(rep))
            sb.Append("• ").Append(l).Append(nl);
        foreach (var p in rep.Processes)
        {
            sb.Append(nl).Append($"--- Proces {p.Letter}{(p.IsVictim ? " (ofiara)" : "")} ---").Append(nl);
            sb.Append($"SPID {p.Spid}, {p.Who}, baza {p.Database}, izolacja {p.Isolation}, tryb oczekiwania {p.LockMode}, zasób {p.WaitResource}").Append(nl);
            if (p.Procedures.Any())
                sb.Append("Procedury: ").Append(string.Join(" → ", p.Procedures)).Append(nl);
            // SQL text that is empty, including text emptied by CleanSql, adds no line.
            if (p.InputBuf.Length > 0)
                sb.Append(p.InputBuf).Append(nl);
        }
        return sb.ToString();
    }

    /// <summary>Cały element <c>deadlock</c> w postaci <c>.xdl</c> (do zapisu i otwarcia w SSMS).</summary>
    public static string ToXdl(DeadlockReport rep) => $"<deadlock-list>{Environment.NewLine}{rep.Xml}{Environment.NewLine}</deadlock-list>";
}
