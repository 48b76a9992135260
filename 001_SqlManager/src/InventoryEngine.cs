using System.Text;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Inwentaryzacja modyfikacji bazy ERP: obiekty spoza schematu CDN albo zmienione po utworzeniu,
/// wyzwalacze, indeksy, kolumny i tabele CDN nieznane dokumentacji, zadania SQL Agenta bazy – oraz
/// skrypty i raport Markdown dla okna inwentaryzacji.
/// </summary>
public static class Inventory
{
    public static string OriginText(InvOrigin o) => o switch
    {
        InvOrigin.Own => "własny",
        InvOrigin.LikelyOwn => "prawdopodobnie własny",
        InvOrigin.LikelyComarch => "prawdopodobnie producenta",
        InvOrigin.LikelyModified => "producenta, zmieniony",
        _ => "nieznane",
    };

    /// <summary>
    /// Poza schematem CDN – własny. W schemacie CDN: zmieniony ponad dobę po utworzeniu – zmieniony
    /// obiekt producenta, inaczej obiekt producenta; bez dat – nieznane.
    /// </summary>
    internal static InvOrigin Classify(string schema, DateTime? created, DateTime? modified) =>
        !schema.Equals("CDN", StringComparison.OrdinalIgnoreCase) ? InvOrigin.Own
        : created is null || modified is null ? InvOrigin.Unknown
        : modified.Value - created.Value > TimeSpan.FromDays(1) ? InvOrigin.LikelyModified
        : InvOrigin.LikelyComarch;

    public static async Task<InventoryResult> LoadAsync(string connectionString, string server, string database,
        IProgress<string> progress, CancellationToken ct)
    {
        var started = DateTime.Now;
        var r = new InventoryResult { Server = server, Database = database, DocsAvailable = XlDocumentation.IsAvailable };
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        progress.Report("Obiekty i wyzwalacze…");
        await ReadAsync(conn, r, "obiekty", @"SELECT o.object_id, SCHEMA_NAME(o.schema_id), o.name, RTRIM(o.type), o.create_date, o.modify_date, m.definition,
       OBJECT_SCHEMA_NAME(o.parent_object_id) + '.' + OBJECT_NAME(o.parent_object_id), t.is_disabled, t.is_instead_of_trigger
FROM sys.objects o LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id LEFT JOIN sys.triggers t ON t.object_id = o.object_id
WHERE o.is_ms_shipped = 0 AND o.type IN ('P','FN','IF','TF','V','TR') ORDER BY 2, 3", rd =>
        {
            var def = rd.IsDBNull(6) ? "" : rd.GetString(6);
            var o = new InvObject
            {
                ObjectId = rd.GetInt32(0), Schema = rd.GetString(1), Name = rd.GetString(2), TypeCode = rd.GetString(3),
                Kind = rd.GetString(3), Created = rd.GetDateTime(4), Modified = rd.GetDateTime(5),
                Parent = rd.IsDBNull(7) ? null : rd.GetString(7),
                Disabled = !rd.IsDBNull(8) && rd.GetBoolean(8), InsteadOf = !rd.IsDBNull(9) && rd.GetBoolean(9),
                Lines = def.Split('\n').Length, Chars = def.Length,
            };
            o.Origin = Classify(o.Schema, o.Created, o.Modified);
            r.Definitions[o.ObjectId] = def;
            (o.TypeCode == "TR" ? r.Triggers : r.Objects).Add(o);
        }, ct);

        progress.Report("Tabele, kolumny i indeksy…");
        await ReadAsync(conn, r, "tabele", @"SELECT t.name, t.create_date, SUM(CASE WHEN p.index_id < 2 THEN p.row_count ELSE 0 END), SUM(p.reserved_page_count) * 8 / 1024.0
FROM sys.tables t JOIN sys.dm_db_partition_stats p ON p.object_id = t.object_id
WHERE SCHEMA_NAME(t.schema_id) = 'CDN' GROUP BY t.name, t.create_date", rd =>
        {
            if (!r.DocsAvailable || XlDocumentation.HasTable(rd.GetString(0))) return;
            r.Tables.Add(new InvTable { Schema = "CDN", Name = rd.GetString(0), Created = rd.GetDateTime(1), Rows = rd.GetInt64(2),
                SizeMb = (double)rd.GetDecimal(3), Origin = InvOrigin.LikelyOwn, Reason = "brak w dokumentacji" });
        }, ct);
        var dbColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await ReadAsync(conn, r, "kolumny", @"SELECT t.name, c.name, TYPE_NAME(c.user_type_id), c.is_nullable, OBJECT_DEFINITION(c.default_object_id)
FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id WHERE SCHEMA_NAME(t.schema_id) = 'CDN'", rd =>
        {
            dbColumns.Add(rd.GetString(1));
            if (XlDocumentation.GetTableDoc(rd.GetString(0)) is not { } doc || doc.Columns.ContainsKey(rd.GetString(1))) return;
            r.Columns.Add(new InvColumn { Table = rd.GetString(0), Name = rd.GetString(1), Type = rd.GetString(2), Nullable = rd.GetBoolean(3),
                Default = rd.IsDBNull(4) ? null : rd.GetString(4), Origin = InvOrigin.LikelyOwn });
        }, ct);
        await ReadAsync(conn, r, "indeksy", @"SELECT t.name, i.name, i.type_desc, i.is_unique, i.filter_definition, i.is_disabled,
       STUFF((SELECT ', ' + c.name FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
              WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0 ORDER BY ic.key_ordinal FOR XML PATH('')), 1, 2, ''),
       ISNULL(STUFF((SELECT ', ' + c.name FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
              WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 1 FOR XML PATH('')), 1, 2, ''), ''),
       us.user_seeks + us.user_scans + us.user_lookups, us.user_updates
FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id
LEFT JOIN sys.dm_db_index_usage_stats us ON us.database_id = DB_ID() AND us.object_id = i.object_id AND us.index_id = i.index_id
WHERE SCHEMA_NAME(t.schema_id) = 'CDN' AND i.index_id > 0 AND i.is_primary_key = 0", rd =>
        {
            if (XlDocumentation.GetTableDoc(rd.GetString(0)) is not { } doc
                || doc.Indexes.Any(x => x.SqlName.Equals(rd.GetString(1), StringComparison.OrdinalIgnoreCase))) return;
            r.Indexes.Add(new InvIndex
            {
                Table = rd.GetString(0), Name = rd.GetString(1), Type = rd.GetString(2), Unique = rd.GetBoolean(3),
                Filter = rd.IsDBNull(4) ? null : rd.GetString(4), Disabled = rd.GetBoolean(5), Columns = rd.IsDBNull(6) ? "" : rd.GetString(6),
                Included = rd.GetString(7), Reads = rd.IsDBNull(8) ? null : rd.GetInt64(8), Writes = rd.IsDBNull(9) ? null : rd.GetInt64(9),
                Origin = InvOrigin.LikelyOwn, Reason = "brak w dokumentacji",
            });
        }, ct);

        if (r.DocsAvailable)
        {
            progress.Report("Zgodność kodu z dokumentacją…");
            var byPrefix = (await XlDocumentation.GetIndexAsync()).Where(e => e.Prefix.Length > 0)
                .GroupBy(e => e.Prefix.TrimEnd('_'), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(e => e.Name).ToList(), StringComparer.OrdinalIgnoreCase);
            foreach (var o in r.Objects.Concat(r.Triggers).Where(o => o.Origin != InvOrigin.LikelyComarch))
                r.Compat.AddRange(Compat(o, r.Definition(o.ObjectId) ?? "", byPrefix, dbColumns));
        }

        progress.Report("Zadania SQL Agenta…");
        await ReadAsync(conn, r, "zadania SQL Agenta", @"SELECT j.name, j.enabled, s.step_name, s.step_id, s.subsystem, s.database_name, s.command,
       CASE h.run_status WHEN 0 THEN N'błąd' WHEN 1 THEN N'sukces' WHEN 3 THEN N'przerwane' ELSE N'' END, msdb.dbo.agent_datetime(NULLIF(h.run_date, 0), h.run_time)
FROM msdb.dbo.sysjobs j JOIN msdb.dbo.sysjobsteps s ON s.job_id = j.job_id
OUTER APPLY (SELECT TOP 1 run_status, run_date, run_time FROM msdb.dbo.sysjobhistory x WHERE x.job_id = j.job_id AND x.step_id = 0 ORDER BY instance_id DESC) h
WHERE s.database_name = @db OR s.command LIKE '%' + @db + '%' ORDER BY j.name, s.step_id", rd =>
            r.Jobs.Add(new InvJob
            {
                Job = rd.GetString(0), Enabled = rd.GetByte(1) == 1, Step = rd.GetString(2), StepId = rd.GetInt32(3), Subsystem = rd.GetString(4),
                Database = rd.IsDBNull(5) ? null : rd.GetString(5), Command = rd.IsDBNull(6) ? "" : rd.GetString(6),
                LastOutcome = rd.GetString(7), LastRun = rd.IsDBNull(8) ? null : rd.GetDateTime(8),
            }), ct, ("@db", database));

        foreach (var g in r.Objects.Concat(r.Triggers).GroupBy(o => o.Schema, StringComparer.OrdinalIgnoreCase)
                     .Where(g => !g.Key.Equals("CDN", StringComparison.OrdinalIgnoreCase)))
            r.Schemas.Add(new InvSchema
            {
                Schema = g.Key,
                Procedures = g.Count(o => o.TypeCode == "P"), Functions = g.Count(o => o.TypeCode is "FN" or "IF" or "TF"),
                Views = g.Count(o => o.TypeCode == "V"), Triggers = g.Count(o => o.TypeCode == "TR"),
            });
        r.Elapsed = DateTime.Now - started;
        return r;
    }

    private static readonly System.Text.RegularExpressions.Regex Comments = new(@"--[^\n]*|/\*.*?\*/", System.Text.RegularExpressions.RegexOptions.Singleline);
    private static readonly System.Text.RegularExpressions.Regex ColumnToken = new(@"(?<![@#\w])(?<!\bAS\s+)(?<prefix>[A-Za-z]{2,4})_\w+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Odwołania kodu (bez komentarzy) do kolumn z prefiksem tabeli XL, których nie zna dokumentacja
    /// żadnej tabeli o tym prefiksie; pomijane zmienne (@x), tabele tymczasowe (#x) i aliasy (AS x).
    /// </summary>
    internal static IEnumerable<InvCompat> Compat(InvObject o, string definition, IReadOnlyDictionary<string, List<string>> tablesByPrefix,
        ISet<string> dbColumns)
    {
        // Comments are blanked, not removed, so line numbers stay those of the definition.
        var code = Comments.Replace(definition, m => new string('\n', m.Value.Count(c => c == '\n')));
        var lines = code.Split('\n');
        var found = new Dictionary<string, (int Line, string Text, int Count, List<string> Tables)>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < lines.Length; i++)
            foreach (System.Text.RegularExpressions.Match m in ColumnToken.Matches(lines[i]))
            {
                if (!tablesByPrefix.TryGetValue(m.Groups["prefix"].Value, out var tables)) continue;
                if (found.TryGetValue(m.Value, out var seen)) { found[m.Value] = seen with { Count = seen.Count + 1 }; continue; }
                if (tables.Any(t => XlDocumentation.GetTableDoc(t)?.Columns.ContainsKey(m.Value) == true)) continue;
                found[m.Value] = (i + 1, lines[i].Trim(), 1, tables);
            }
        return found.Select(f => new InvCompat
        {
            Object = o.FullName, Schema = o.Schema, Name = o.Name, Token = f.Key, Tables = string.Join(", ", f.Value.Tables),
            Line = f.Value.Line, LineText = f.Value.Text, Count = f.Value.Count, InDatabase = dbColumns.Contains(f.Key),
        });
    }

    // One part of the inventory; a failure (no permission, no msdb) is noted in Errors and the
    // remaining parts still load.
    private static async Task ReadAsync(SqlConnection conn, InventoryResult r, string part, string sql,
        Action<SqlDataReader> row, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        try
        {
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct)) row(rd);
        }
        catch (SqlException ex) { r.Errors.Add(part + ": " + ex.Message); }
    }

    public static string DefinitionScript(InventoryResult r, InvObject o) =>
        r.Definition(o.ObjectId) is { Length: > 0 } def
            ? $"USE {DbObject.Quote(r.Database)};{Environment.NewLine}GO{Environment.NewLine}{def.TrimEnd()}{Environment.NewLine}GO{Environment.NewLine}"
            : $"-- {o.FullName}: definicja niedostępna (zaszyfrowana albo brak VIEW DEFINITION){Environment.NewLine}";

    public static string IndexScript(InvIndex i) =>
        $"CREATE {(i.Unique ? "UNIQUE " : "")}{(i.Type.StartsWith("CLUSTERED", StringComparison.Ordinal) ? "CLUSTERED" : "NONCLUSTERED")} INDEX {DbObject.Quote(i.Name)}" +
        $" ON CDN.{DbObject.Quote(i.Table)} ({i.Columns})" +
        (i.Included.Length > 0 ? $" INCLUDE ({i.Included})" : "") +
        (i.Filter is { Length: > 0 } f ? " WHERE " + f : "") + ";" + Environment.NewLine;

    public static string ColumnScript(InvColumn c) =>
        $"ALTER TABLE CDN.{DbObject.Quote(c.Table)} ADD {DbObject.Quote(c.Name)} {c.Type} {c.NullableText}" +
        (c.Default is { Length: > 0 } d ? " DEFAULT " + d : "") + ";" + Environment.NewLine;

    public static string TableScript(InvTable t) =>
        $"SELECT TOP (100) * FROM {DbObject.Quote(t.Schema)}.{DbObject.Quote(t.Name)};{Environment.NewLine}";

    public static string CompatScript(InventoryResult r, InvCompat c, InvObject? o) =>
        $"-- {c.Object}, wiersz {c.Line}: {c.Token} ({c.StatusText}){Environment.NewLine}" +
        (o != null ? DefinitionScript(r, o) : "");

    public static string JobScript(InvJob j) =>
        $"-- Zadanie {j.Job}, krok {j.StepId} „{j.Step}” ({j.Subsystem}){Environment.NewLine}" +
        (j.Database is { Length: > 0 } db ? $"USE {DbObject.Quote(db)};{Environment.NewLine}" : "") + j.Command + Environment.NewLine;

    /// <summary>Raport inwentaryzacji w Markdown; bez <paramref name="all"/> pomija obiekty producenta.</summary>
    public static string Markdown(InventoryResult r, bool all)
    {
        var sb = new StringBuilder($"# Inwentaryzacja {r.Server} / {r.Database} ({r.Taken:yyyy-MM-dd HH:mm}){Environment.NewLine}");
        void Table<T>(string title, string header, IEnumerable<T> rows, Func<T, string> line)
        {
            var list = rows.ToList();
            sb.AppendLine().AppendLine($"## {title} ({list.Count})").AppendLine();
            if (list.Count == 0) return;
            sb.AppendLine(header).AppendLine(string.Concat(header.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(_ => "|---")) + "|");
            foreach (var x in list) sb.AppendLine(line(x).Replace(Environment.NewLine, " "));
        }
        bool Shown(InvOrigin o) => all || o != InvOrigin.LikelyComarch;
        Table("Obiekty", "| Obiekt | Typ | Zmieniony | Pochodzenie |", r.Objects.Where(o => Shown(o.Origin)),
            o => $"| {o.FullName} | {o.Kind} | {o.Modified:yyyy-MM-dd} | {o.OriginText} |");
        Table("Wyzwalacze", "| Wyzwalacz | Tabela | Stan | Pochodzenie |", r.Triggers.Where(o => Shown(o.Origin)),
            o => $"| {o.FullName} | {o.Parent} | {o.DisabledText} | {o.OriginText} |");
        Table("Indeksy", "| Indeks | Tabela | Kolumny | Użycie |", r.Indexes.Where(i => Shown(i.Origin)),
            i => $"| {i.Name} | {i.Table} | {i.Columns} | {i.UsageText} |");
        Table("Kolumny", "| Tabela | Kolumna | Typ |", r.Columns.Where(c => Shown(c.Origin)),
            c => $"| {c.Table} | {c.Name} | {c.Type} {c.NullableText} |");
        Table("Tabele", "| Tabela | Wiersze | MB |", r.Tables.Where(t => Shown(t.Origin)), t => $"| {t.Schema}.{t.Name} | {t.Rows} | {t.SizeMb:0.0} |");
        Table("Zadania SQL Agenta", "| Zadanie | Krok | Włączone | Ostatnio |", r.Jobs, j => $"| {j.Job} | {j.Step} | {j.EnabledText} | {j.LastOutcome} |");
        foreach (var e in r.Errors) sb.AppendLine().Append("> Nieodczytane: ").AppendLine(e);
        return sb.ToString();
    }
}
