using System.Text;
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>
/// Analysis of what a postmortem trace showed: which tables were used
/// (writes first – they are the interesting part) and which stored procedures
/// were running and for how long. Sources:
/// <list type="bullet">
///   <item><description>RPC name column and <c>EXEC</c>/<c>EXECUTE</c> calls inside an ad-hoc batch,</description></item>
///   <item><description>table names typed into statement text (matched against the database object list).</description></item>
/// </list>
/// SQL is read in plain text, without a parser – on purpose: the collected statements mostly come from
/// applications, so readability is worth more than grammar edge cases. Except for comments and strings,
/// from which the reader is not supposed to read.
/// </summary>
public static class XeAnalysis
{
    /// <summary>An identifier: bracketed, quoted, or plain. <c>[dbo].[MyTable]</c> is the same thing as <c>dbo.MyTable</c>.</summary>
    private const string Ident = @"(?:\[[^\]]+\]|""[^""]+""|[A-Za-z_#@][\w#@$]*)";

    /// <summary>An object name with up to two qualifiers, as the named capture group <c>t</c>.</summary>
    private static readonly string TableRef =
        $@"(?<t>(?:{Ident}\s*\.\s*){{0,2}}{Ident})";

    /// <summary><c>INSERT [INTO] t</c>, <c>UPDATE t</c>, <c>DELETE [FROM] t</c>, <c>MERGE [INTO] t</c> – the target of a write.</summary>
    private static readonly Regex WriteRx = new(
        $@"(?<!\b(?:FOR|ON)\s+)\b(?<op>INSERT(?:\s+INTO)?|UPDATE|DELETE(?:\s+FROM)?|MERGE(?:\s+INTO)?)\s+(?:TOP\s*\(\s*\d+\s*\)\s*(?:(?:INTO|FROM)\s+)?)?{TableRef}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary><c>FROM t</c>, <c>JOIN t</c> – a read, with an optional alias that is not a keyword.</summary>
    private static readonly Regex ReadRx = new(
        $@"\b(?:FROM|JOIN)\s+{TableRef}(?:\s+(?:AS\s+)?(?<a>(?!(?:WITH|WHERE|JOIN|INNER|LEFT|RIGHT|FULL|CROSS|OUTER|ON|GROUP|ORDER|UNION|SET|OPTION|HAVING)\b)[A-Za-z_][\w]*))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary><c>EXEC[UTE] [ret =] proc</c> inside an ad-hoc batch. If the name starts with <c>@</c>, it is dynamic SQL – that is not called.</summary>
    private static readonly Regex ExecRx = new(
        $@"\bEXEC(?:UTE)?\s+(?:@\w+\s*=\s*)?(?<t>(?:{Ident}\s*\.\s*){{0,2}}{Ident})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Comments and string literals – so that text cannot yield false reads.</summary>
    private static readonly Regex CommentsAndStrings = new(
        @"--[^\r\n]*|/\*.*?\*/|N?'(?:[^']|'')*'",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Does the text contain INSERT/UPDATE/DELETE/MERGE in code, not in a comment or a string.</summary>
    public static bool IsWriteStatement(string sql)
    {
        // A cheap check on the raw text comes first, so most reads skip the Strip pass; the word
        // is checked again on the stripped code because it may have been only in a comment or a
        // string.
        if (sql.Length == 0 || !WriteWord.IsMatch(sql)) return false;
        var code = Strip(sql);
        return WriteWord.IsMatch(code) && WriteRx.IsMatch(code);
    }

    /// <summary>Comments replaced with spaces and literals with <c>''</c> so that text cannot lie.</summary>
    public static string Strip(string sql) =>
        CommentsAndStrings.Replace(sql, m => m.Value.StartsWith('-') || m.Value.StartsWith('/') ? " " : "''");

    /// <summary>
    /// This field is declared below IsWriteStatement, but static fields initialize in text order
    /// before any method runs, so the order is harmless.
    /// </summary>
    private static readonly Regex WriteWord = new(@"\b(?:INSERT|UPDATE|DELETE|MERGE)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>How one table was used in the capture.</summary>
    public sealed class TableUse
    {
        /// <summary>Full name (<c>schema.table</c>).</summary>
        public required string Name { get; init; }
        public int Writes { get; set; }
        public int Reads { get; set; }
        public int Inserts { get; set; }
        public int Updates { get; set; }
        public int Deletes { get; set; }
        /// <summary>Rows written, counted only for statements that modified this one table alone.</summary>
        public long RowsChanged { get; set; }
        public bool IsWritten => Writes > 0;
        /// <summary>Write operations as text – only those that actually occurred.</summary>
        public string Operations => string.Join(", ", new[] {
            Inserts > 0 ? $"INSERT ×{Inserts}" : null,
            Updates > 0 ? $"UPDATE ×{Updates}" : null,
            Deletes > 0 ? $"DELETE ×{Deletes}" : null }.Where(x => x != null));
        /// <summary>Description filled in by the caller.</summary>
        public string Description { get; set; } = "";
    }

    /// <summary>Table order: written (descending by number of writes) then read.</summary>
    public static List<TableUse> Tables(IEnumerable<XeEvent> events, IReadOnlyCollection<DbObject>? objects)
    {
        // Index by name and by full name – bracketed and plain forms are the same thing.
        Dictionary<string, string>? byName = null, byFull = null;
        if (objects != null)
        {
            // Only tables and objects of kind Other go into the index, so names of procedures or
            // views never resolve as tables.
            var summaries = objects.Where(o => o.Kind is DbObjectKind.Table or DbObjectKind.Other).ToList();
            byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            byFull = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in summaries)
            {
                // TryAdd keeps the first object for a duplicate name; later ones with the same
                // name in another schema are never found by bare name.
                byName.TryAdd(o.Name, o.DisplayName);
                byFull.TryAdd(o.DisplayName, o.DisplayName);
            }
        }

        var result = new Dictionary<string, TableUse>(StringComparer.OrdinalIgnoreCase);

        TableUse Use(string name)
        {
            if (!result.TryGetValue(name, out var u)) result[name] = u = new TableUse { Name = name };
            return u;
        }

        string? Name(string raw)
        {
            var parts = raw.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).Where(p => p.Length > 0).ToArray();
            // Temporary tables and table variables are never reported; they leave nothing behind
            // after the session.
            if (parts.Length == 0 || parts[^1].StartsWith('#') || parts[^1].StartsWith('@')) return null; // #temp, @variable
            var last = parts[^1];
            if (byName != null)
            {
                // With an object list, a qualified name is matched on its last two parts, so
                // db.schema.table resolves like schema.table. A bare name is matched on the name
                // alone, and the first object added under that name wins.
                if (parts.Length >= 2 && byFull!.TryGetValue(parts[^2] + "." + last, out var full)) return full;
                return parts.Length == 1 && byName.TryGetValue(last, out var one) ? one : null; // unknown table – ignore
            }
            // Without an object list only qualified names are kept; a bare name could be an alias
            // or a CTE and would inflate the table list.
            return parts.Length >= 2 ? parts[^2] + "." + last : null; // no object list – schema.table only
        }

        foreach (var e in events)
        {
            // Error events and noise are skipped, so a failed write never counts as a change.
            if (e.Kind == XeKind.Error || e.Text.Length == 0 || e.IsNoise) continue;
            // Statement text without comments and literals, otherwise "from the style guide" counts as a read.
            var t = Strip(e.Text);
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var reads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in ReadRx.Matches(t))
            {
                var name = Name(m.Groups["t"].Value);
                if (name == null) continue;
                reads.Add(name);
                // Aliases are only known from FROM/JOIN in the same statement text, so UPDATE by
                // alias resolves only when its FROM clause is also in that event.
                if (m.Groups["a"].Success) aliases[m.Groups["a"].Value] = name;
            }
            var writes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name → I/U/D
            foreach (Match m in WriteRx.Matches(t))
            {
                var raw = m.Groups["t"].Value;
                // `UPDATE u` and `FROM Users AS u` are the same table; the alias is resolved against the FROM clause.
                string? name = Name(raw) ?? (aliases.TryGetValue(raw.Trim('[', ']'), out var real) ? real : null);
                if (name == null) continue;
                var op = m.Groups["op"].Value.ToUpperInvariant();
                // MERGE counts as an insert. If one statement writes a table twice, the last
                // operation wins and the table still gets a single write.
                writes[name] = op.StartsWith("INS") || op.StartsWith("MER") ? "I" : op.StartsWith("UPD") ? "U" : "D";
                // A table that is both read and written in one statement counts only as a write,
                // so one UPDATE … FROM on the same table is not also a read.
                reads.Remove(name);
            }
            foreach (var (name, op) in writes)
            {
                var u = Use(name);
                u.Writes++;
                if (op == "I") u.Inserts++; else if (op == "U") u.Updates++; else u.Deletes++;
                // Rows are credited only when the statement wrote exactly one table; with two
                // targets the row count cannot be split, so neither gets it.
                if (writes.Count == 1) u.RowsChanged += e.RowCount;
            }
            foreach (var name in reads) Use(name).Reads++;
        }

        // Actual writes first – that is what someone looking for "who changed this" is here for.
        return result.Values.OrderByDescending(u => u.IsWritten).ThenByDescending(u => u.Writes).ThenByDescending(u => u.Reads)
                     .ThenBy(u => u.Name).ToList();
    }

    /// <summary>How one routine was used in the capture.</summary>
    public sealed class ObjectUse
    {
        public required string Name { get; init; }
        public string Kind { get; set; } = "";   // procedure / function / trigger
        public int Calls { get; set; }
        public int Statements { get; set; }
        public long DurationUs { get; set; }     // µs, same as XeEvent
        /// <summary>
        /// For example, 2500 µs reads as 2.5 ms.
        /// </summary>
        public double DurationMs => DurationUs / 1000.0;
        public long Reads { get; set; }
    }

    /// <summary>Routines used: RPC by name, statements inside them (procedure/function/trigger), and <c>EXEC</c> inside batches.</summary>
    public static List<ObjectUse> Objects(IEnumerable<XeEvent> events, bool hideNoise)
    {
        var result = new Dictionary<string, ObjectUse>(StringComparer.OrdinalIgnoreCase);
        ObjectUse Use(string name, string kind)
        {
            if (!result.TryGetValue(name, out var u)) result[name] = u = new ObjectUse { Name = name, Kind = kind };
            return u;
        }
        foreach (var e in events)
        {
            if (hideNoise && e.IsNoise) continue;
            switch (e.Kind)
            {
                case XeKind.Rpc:
                    // Only RPC events add to Calls and Reads; statements inside the routine add to
                    // Statements, so the two counts are never doubled.
                    if (!string.IsNullOrEmpty(e.ObjectName)) { var u = Use(e.ObjectName, "procedura"); u.Calls++; u.DurationUs += e.DurationUs; u.Reads += e.Reads; }
                    break;
                case XeKind.Statement:
                    // Statement inside a routine – which specific one executed. On its own it is not a call count.
                    if (!string.IsNullOrEmpty(e.ObjectName))
                    {
                        // The routine kind is taken from the display text of the event kind, so
                        // these strings must match the text KindText produces exactly; anything
                        // else falls back to procedure.
                        var kind = e.KindText switch { "w wyzwalaczu" => "wyzwalacz", "w funkcji" => "funkcja", _ => "procedura" };
                        var u = Use(e.ObjectName, kind);
                        u.Statements++;
                        // The duration of the statement is a component of the duration of the trigger; with the procedure –
                        // only under the trigger frame, otherwise it is doubled.
                        if (kind == "wyzwalacz") u.DurationUs += e.DurationUs;
                    }
                    break;
                case XeKind.Batch:
                    foreach (Match m in ExecRx.Matches(Strip(e.Text)))
                    {
                        var raw = m.Groups["t"].Value.Split('.').Select(p => p.Trim().Trim('[', ']')).ToArray();
                        var name = string.Join(".", raw);
                        // sp_executesql only runs dynamic text, so counting it would hide which
                        // code actually ran.
                        if (name.StartsWith('@') || name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) continue;
                        Use(name, "procedura").Calls++;
                    }
                    break;
            }
        }
        // Calls and statement counts are summed for the order, so a routine seen only through its
        // statements still ranks by activity.
        return result.Values.OrderByDescending(u => u.Calls + u.Statements).ThenBy(u => u.Name).ToList();
    }

    /// <summary>RPC names that are driver noise: <c>sp_cursorfetch</c> does not mean work done.</summary>
    private static readonly string[] NoiseRpc = ["sp_cursorfetch", "sp_cursorclose", "sp_cursoroption", "sp_unprepare", "sp_reset_connection", "sp_cursorunprepare"];

    /// <summary>
    /// Is the event driver noise: client <c>SET</c>/<c>@@TRANCOUNT</c> and cursor calls
    /// (connection setup, poll between pages, transaction closing statements). Not errors – those are always shown.
    /// </summary>
    public static bool IsNoise(XeEvent e)
    {
        if (e.Kind == XeKind.Error) return false;
        var text = e.Text.TrimStart();
        // Empty text is noise, except for errors, which the check above already returned as
        // visible.
        if (text.Length == 0) return true; // RPC without a parameter text – there is nothing to look at
        if (e.Kind == XeKind.Rpc && e.ObjectName is { } n &&
            NoiseRpc.Any(x => n.Equals(x, StringComparison.OrdinalIgnoreCase))) return true;
        // Cursor calls often travel without an ObjectName – the name shows in the text: sp_cursorfetch 0x…
        if (NoiseRpc.Any(x => text.Contains(x, StringComparison.OrdinalIgnoreCase)) && text.Length < 200) return true;
        // SET / SELECT @@… / IF @@TRANCOUNT > 0 COMMIT/ROLLBACK, possibly in a series – administrative text only:
        var body = Strip(text).Trim().TrimEnd(';');
        // Administrative text only when every statement in the body is SET, SELECT
        // @@TRANCOUNT/SPID/VERSION/OPTIONS, or an IF @@TRANCOUNT > 0 COMMIT/ROLLBACK; one real
        // statement in the series makes the whole event count as work.
        return Regex.IsMatch(body, @"^(?:SET\s+[\w@]+(?:\s+[\w@=,.\-']+)*\s*;?\s*)+$", RegexOptions.IgnoreCase) ||
               Regex.IsMatch(body, @"^(?:SELECT\s+@@(?:TRANCOUNT|SPID|VERSION|OPTIONS)\b[^;]*;?\s*)+$", RegexOptions.IgnoreCase) ||
               Regex.IsMatch(body, @"^IF\s+@@TRANCOUNT\s*>\s*0\s+(?:COMMIT|ROLLBACK)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>The whole capture as text. Not to restore the database: cannot be executed as it is.</summary>
    public static string Script(IEnumerable<XeEvent> events, string title)
    {
        var sb = new StringBuilder();
        sb.AppendLine("-- " + title);
        sb.AppendLine("-- Przebieg podsłuchu SQLens – skrypt tylko do przejrzenia, NIE wykonuj go w całości.");
        sb.AppendLine();
        foreach (var e in events)
        {
            // A batch has no routine of its own; any name on it would mislead the header.
            var name = e.ObjectName is { Length: > 0 } o && e.Kind != XeKind.Batch ? " · " + o : "";
            var perf = e.Kind == XeKind.Error
                ? $" · błąd {e.ErrorNumber}, poziom {e.Severity}"
                : $" · {e.DurationMs:0.###} ms · odczyty {e.Reads:N0} · wiersze {e.RowCount:N0}";
            sb.AppendLine($"-- [{e.TimeText}] {e.KindText}{name}{perf} · sesja {e.SessionId}");
            if (e.Kind == XeKind.Error)
                sb.AppendLine("-- " + e.Text.Replace("\n", "\n-- "));
            else
            {
                sb.AppendLine(e.Text);
                // GO after each event keeps statements apart, so a batch that fails to parse does
                // not swallow the next one.
                sb.AppendLine("GO");
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
