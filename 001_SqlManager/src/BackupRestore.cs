/*
 * Builds a T-SQL script that puts rows saved in a backup back into their table, and reads the
 * table metadata that script needs. ReadTableInfoAsync asks the target database for column traits,
 * a lookup key, and trigger and foreign key counts. Generate takes that result, or null when no
 * server was reached, together with the saved DataTable. It writes a header and notes, then hands
 * off to AppendInsert or AppendUpdate; AppendUpdate falls back to AppendTempTableFallback when no
 * key can address the rows. Every value goes through Literal, and the script is left inside an
 * open transaction for the user to commit or roll back.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Generowanie skryptu przywracającego wiersze z kopii ("co program usunął,
/// SQL przywróci") oraz wczytanie metadanych tabeli z bazy potrzebne do
/// złożenia poprawnego INSERT/UPDATE.
/// </summary>
public static class BackupRestore
{
    /// <summary>
    /// Invariant culture keeps numbers and dates in the script independent of the machine's
    /// regional settings, so a decimal comma never reaches the SQL.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Wiersze INSERT / instrukcji wartości grupowane po tylu literałów.</summary>
    public const int InsertChunk = 1000;

    /// <summary>
    /// Bracket-quotes an identifier by doubling any closing bracket, e.g. a]b becomes [a]]b].
    /// </summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// The table text is used unchanged; only the database part is bracket-quoted and prefixed, and
    /// it is left off when no database is recorded.
    /// </summary>
    public static string FullName(RowBackup b) =>
        string.IsNullOrWhiteSpace(b.Database) ? b.Table : Quote(b.Database) + "." + b.Table;

    // -------------------------------------------------------------- metadane

    /// <summary>
    /// Odczytuje z bazy: czy tabela istnieje, jej kolumny (identity, wyliczane,
    /// rowversion) i klucz do odnalezienia wiersza (PK, a gdy go nie ma – pierwszy
    /// niefiltrowany indeks unikalny).
    /// </summary>
    public static async Task<RestoreTableInfo> ReadTableInfoAsync(string connectionString, RowBackup backup, CancellationToken ct = default)
    {
        // The catalog is switched to the backup's database so that OBJECT_ID and the sys catalog
        // views in ReadAsync resolve the table there.
        var csb = new SqlConnectionStringBuilder(connectionString);
        if (!string.IsNullOrWhiteSpace(backup.Database))
            csb.InitialCatalog = backup.Database;
        await using var cn = new SqlConnection(csb.ConnectionString);
        await cn.OpenAsync(ct);
        // generated_always_type istnieje od SQL 2016.
        try { return await ReadAsync(cn, backup.Table, true, ct); }
        catch (SqlException) { return await ReadAsync(cn, backup.Table, false, ct); }
    }

    /// <summary>Wersja synchroniczna.</summary>
    public static RestoreTableInfo? ReadTableInfo(string connectionString, RowBackup backup) =>
        ReadTableInfoAsync(connectionString, backup).GetAwaiter().GetResult();

    /// <summary>
    /// Runs one batch that returns five result sets in a fixed order: object id, columns, chosen
    /// index, key columns, and trigger and foreign key counts. The reader must advance through them
    /// in exactly that order.
    /// </summary>
    private static async Task<RestoreTableInfo> ReadAsync(SqlConnection cn, string table, bool withGenerated, CancellationToken ct)
    {
        // OBJECT_ID with type U yields NULL for anything that is not a user table, and then every
        // later query matches nothing. The index pick prefers a primary key, then a unique
        // constraint, then the lowest index_id, and skips disabled, hypothetical and filtered
        // indexes. key_ordinal > 0 drops included columns.
        string sql = @"DECLARE @id int = OBJECT_ID(@t, N'U');
SELECT @id;
SELECT c.name, TYPE_NAME(c.system_type_id), c.is_identity, c.is_computed, c.max_length, " +
(withGenerated ? "c.generated_always_type" : "0") + @"
FROM sys.columns c WHERE c.object_id = @id ORDER BY c.column_id;
DECLARE @ix int, @ixname sysname, @pk bit;
SELECT TOP (1) @ix = i.index_id, @ixname = i.name, @pk = i.is_primary_key
FROM sys.indexes i
WHERE i.object_id = @id AND i.is_disabled = 0 AND i.is_hypothetical = 0
  AND (i.is_primary_key = 1 OR (i.is_unique = 1 AND i.has_filter = 0))
ORDER BY i.is_primary_key DESC, i.is_unique_constraint DESC, i.index_id;
SELECT @ixname, @pk;
SELECT c.name FROM sys.index_columns ic
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE ic.object_id = @id AND ic.index_id = @ix AND ic.key_ordinal > 0 ORDER BY ic.key_ordinal;
SELECT (SELECT COUNT(*) FROM sys.triggers WHERE parent_id = @id AND is_disabled = 0),
       (SELECT COUNT(*) FROM sys.foreign_keys WHERE parent_object_id = @id OR referenced_object_id = @id);";

        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
        cmd.Parameters.Add(new SqlParameter("@t", SqlDbType.NVarChar, InsertChunk) { Value = table });
        await using var r = await cmd.ExecuteReaderAsync(ct);

        await r.ReadAsync(ct);
        // A NULL object id means the table is missing; the later result sets still arrive, only
        // empty.
        bool exists = !r.IsDBNull(0);

        await r.NextResultAsync(ct);
        var cols = new List<RestoreTableInfo.Column>();
        while (await r.ReadAsync(ct))
        {
            // TYPE_NAME of system_type_id gives the built-in base type, so rowversion columns
            // report as timestamp, which is what IsRowVersion tests. max_length is smallint, so it
            // is read with GetInt16, and -1 marks a max-length type.
            string type = r.IsDBNull(1) ? "" : r.GetString(1);
            cols.Add(new RestoreTableInfo.Column
            {
                Name = r.GetString(0),
                Type = type,
                IsIdentity = r.GetBoolean(2),
                IsComputed = r.GetBoolean(3),
                IsRowVersion = type.Equals("timestamp", StringComparison.OrdinalIgnoreCase),
                IsMax = r.GetInt16(4) == -1,
                IsGenerated = Convert.ToInt32(r.GetValue(5), Inv) != 0,
            });
        }

        await r.NextResultAsync(ct);
        string? keySource = null;
        // Assigning variables in a SELECT always yields one row, so an empty result is signalled
        // by a NULL index name rather than by a missing row.
        if (await r.ReadAsync(ct) && !r.IsDBNull(0))
            keySource = (!r.IsDBNull(1) && r.GetBoolean(1) ? "PRIMARY KEY " : "UNIQUE INDEX ") + r.GetString(0);

        await r.NextResultAsync(ct);
        var keys = new List<string>();
        while (await r.ReadAsync(ct)) keys.Add(r.GetString(0));

        await r.NextResultAsync(ct);
        int triggers = 0, fks = 0;
        // Trigger count covers only enabled triggers; the foreign key count includes keys both
        // declared on this table and pointing to it.
        if (await r.ReadAsync(ct)) { triggers = r.GetInt32(0); fks = r.GetInt32(1); }

        return new RestoreTableInfo
        {
            Exists = exists,
            Columns = cols,
            KeyColumns = keys,
            KeySource = keys.Count > 0 ? keySource : null,
            EnabledTriggers = triggers,
            ForeignKeys = fks,
        };
    }

    // -------------------------------------------------------------- skrypt

    public static string Generate(RowBackup backup, DataTable rows, RestoreTableInfo? info)
    {
        var sb = new StringBuilder();
        string crlf = Environment.NewLine;
        string full = FullName(backup);
        // Only UPDATE backups are restored with UPDATE statements; any other statement kind is
        // restored by inserting the saved rows.
        bool isUpdate = backup.Statement.Equals("UPDATE", StringComparison.OrdinalIgnoreCase);
        var cols = rows.Columns.Cast<DataColumn>().ToList();
        // Maps each saved column, by its display name, to its metadata entry; the entry is null
        // when info is null, and Generate treats null as the column being absent from the current
        // table.
        var colInfo = cols.ToDictionary(c => c, c => info?.Find(Name(c)));

        // ---------------- nagłówek
        sb.Append("-- ===================================================================").Append(crlf);
        sb.Append("-- SKRYPT PRZYWRACANIA WIERSZY Z KOPII (SQLens)").Append(crlf);
        sb.Append("-- Kopia z:     ").Append(backup.Time.ToString("yyyy-MM-dd HH:mm:ss", Inv)).Append(crlf);
        sb.Append("-- Serwer:      ").Append(OneLine(backup.Server)).Append(string.IsNullOrWhiteSpace(backup.Profile) ? "" : "  (połączenie: " + OneLine(backup.Profile) + ")").Append(crlf);
        sb.Append("-- Baza:        ").Append(OneLine(backup.Database)).Append(crlf);
        sb.Append("-- Tabela:      ").Append(OneLine(backup.Table)).Append(crlf);
        sb.Append("-- Instrukcja:  ").Append(backup.Statement).Append(backup.Line > 0 ? $" (wiersz {backup.Line} w edytorze)" : "").Append(crlf);
        sb.Append("-- Wiersze:     ").Append(rows.Rows.Count.ToString(Inv)).Append(crlf);
        if (!backup.Complete)
            sb.Append("-- !!! KOPIA NIEPEŁNA: osiągnięto limit ").Append(BackupStore.MaxRowsPerBackup.ToString("N0", Inv))
              .Append(" wierszy – instrukcja zmieniła więcej wierszy,").Append(crlf)
              .Append("-- !!! skrypt przywraca tylko wiersze zapisane w kopii.").Append(crlf);
        sb.Append("-- Oryginalna instrukcja:").Append(crlf);
        foreach (string line in backup.Sql.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            sb.Append("--   ").Append(line.Replace("*/", "* /")).Append(crlf);
        sb.Append("-- ===================================================================").Append(crlf);

        // ---------------- uwagi o tabeli
        var notes = new List<string>();
        if (info == null)
            notes.Add("Brak połączenia z serwerem – nie odczytano metadanych tabeli (klucz, identity, kolumny wyliczane, rowversion). Skrypt jest ograniczony – połącz się z serwerem i wygeneruj go ponownie.");
        else
        {
            if (!info.Exists)
                notes.Add($"Tabela {backup.Table} NIE ISTNIEJE w bazie {backup.Database} – utwórz ją przed wykonaniem skryptu.");
            if (info.EnabledTriggers > 0)
                notes.Add($"Tabela ma włączone wyzwalacze ({info.EnabledTriggers}) – zostaną uruchomione przez przywracanie.");
            // The foreign key ordering advice is printed only for inserts, since updates do not
            // add parent or child rows.
            if (info.ForeignKeys > 0 && !isUpdate)
                notes.Add("Tabela uczestniczy w kluczach obcych – przy przywracaniu kilku tabel zachowaj kolejność (najpierw tabele nadrzędne).");
            var gone = cols.Where(c => colInfo[c] == null).Select(Name).ToList();
            // Absent columns are listed only when the table exists; otherwise every column would
            // be listed.
            if (info.Exists && gone.Count > 0)
                notes.Add("Kolumny z kopii nieobecne obecnie w tabeli (pominięte): " + string.Join(", ", gone));
        }
        foreach (string n in notes)
            sb.Append("-- UWAGA: ").Append(n).Append(crlf);
        if (notes.Count > 0) sb.Append(crlf);

        if (!string.IsNullOrWhiteSpace(backup.Database))
        {
            // GO ends a batch, so the counter variable is declared after it, in the same batch as
            // the restore statements that update it.
            sb.Append("USE ").Append(Quote(backup.Database)).Append(';').Append(crlf);
            sb.Append("GO").Append(crlf).Append(crlf);
        }
        // With XACT_ABORT ON a runtime error aborts and rolls back the whole transaction instead
        // of leaving part of the rows restored.
        sb.Append("SET XACT_ABORT ON;").Append(crlf);
        sb.Append("SET NOCOUNT ON;").Append(crlf);
        sb.Append("BEGIN TRANSACTION;").Append(crlf);
        sb.Append("DECLARE @przywrocono int = 0;").Append(crlf).Append(crlf);

        if (rows.Rows.Count == 0)
        {
            sb.Append("-- Kopia nie zawiera wierszy – nie ma czego przywracać.").Append(crlf);
        }
        else if (isUpdate)
        {
            AppendUpdate(sb, backup, rows, info, colInfo, Name, full);
        }
        else
        {
            AppendInsert(sb, backup, rows, info, colInfo, Name, full);
        }

        sb.Append(crlf);
        // The final message lets the user compare the number of rows actually touched with the
        // number held in the backup before committing.
        sb.Append($"PRINT N'Przywrócono wierszy: ' + CAST(@przywrocono AS nvarchar(20)) + N' (w kopii: {rows.Rows.Count.ToString(Inv)})';").Append(crlf);
        sb.Append(crlf);
        sb.Append("-- Sprawdź wynik i wykonaj:").Append(crlf);
        sb.Append("-- COMMIT TRANSACTION;").Append(crlf);
        sb.Append("-- (albo ROLLBACK TRANSACTION;)").Append(crlf);
        return sb.ToString();
    }

    /// <summary>
    /// Emits one UPDATE per saved row that sets the restorable columns back to their saved values
    /// and finds the row by the table's key. If no usable key exists, it delegates to
    /// AppendTempTableFallback.
    /// </summary>
    private static void AppendUpdate(StringBuilder sb, RowBackup backup, DataTable rows,
        RestoreTableInfo? info, Dictionary<DataColumn, RestoreTableInfo.Column?> colInfo,
        Func<DataColumn, string> nameOf, string full)
    {
        string crlf = Environment.NewLine;
        var keyCols = new List<DataColumn>();
        // Key matching is all or nothing: if any key column is missing from the backup, the list
        // is cleared so that a partial key never selects rows.
        if (info is { Exists: true, KeyColumns.Count: > 0 })
            foreach (string k in info.KeyColumns)
            {
                var c = rows.Columns.Cast<DataColumn>().FirstOrDefault(c => nameOf(c).Equals(k, StringComparison.OrdinalIgnoreCase));
                if (c == null) { keyCols.Clear(); break; }
                keyCols.Add(c);
            }

        if (keyCols.Count == 0)
        {
            // The reason chain follows the order of failure: no metadata, missing table, no key in
            // the table, then key columns absent from the backup.
            string reason = info == null ? "brak metadanych tabeli (brak połączenia z serwerem)"
                : !info.Exists ? "tabela nie istnieje"
                : info.KeyColumns.Count == 0 ? "tabela nie ma klucza głównego ani unikalnego indeksu bez filtra"
                : "kopia nie zawiera kolumn klucza (" + string.Join(", ", info.KeyColumns) + ")";

            AppendTempTableFallback(sb, backup, rows, info, colInfo, nameOf, full, reason);
            return;
        }

        // Only columns the metadata marks writable and not identity, and that are not key columns,
        // are set; columns with no metadata entry are left out here.
        var vals = rows.Columns.Cast<DataColumn>()
            .Where(c => colInfo[c] is { Writable: true, IsIdentity: false } && !keyCols.Contains(c))
            .ToList();

        // info is non-null here because keyCols can only be filled when info exists with key
        // columns.
        sb.Append("-- Klucz: ").Append(info!.KeySource).Append(" (")
          .Append(string.Join(", ", keyCols.Select(c => Quote(nameOf(c))))).Append(')').Append(crlf);
        sb.Append("-- Jeśli oryginalna instrukcja zmieniała kolumny klucza, takich wierszy nie da się odnaleźć (sprawdź licznik na końcu).").Append(crlf);

        if (vals.Count == 0)
        {
            sb.Append("-- Brak kolumn, które można przywrócić (wszystkie są kluczem, identity, wyliczane lub rowversion).").Append(crlf);
            return;
        }
        // Lists the writable-false or identity columns that are not part of the key; columns
        // missing from the table are already reported in the notes.
        var skipped = rows.Columns.Cast<DataColumn>()
            .Where(c => (colInfo[c] is { Writable: false } or { IsIdentity: true }) && !keyCols.Contains(c))
            .Select(nameOf).ToList();
        if (skipped.Count > 0)
            sb.Append("-- Pominięte kolumny (identity / wyliczane / rowversion): ").Append(string.Join(", ", skipped)).Append(crlf);

        sb.Append(crlf);
        foreach (DataRow row in rows.Rows)
        {
            sb.Append("UPDATE ").Append(full).Append(" SET ");
            for (int i = 0; i < vals.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Quote(nameOf(vals[i]))).Append(" = ").Append(Literal(row[vals[i]], TypeFor(vals[i], colInfo[vals[i]])));
            }
            sb.Append(" WHERE ");
            AppendKeyCondition(sb, row, keyCols, colInfo, nameOf);

            // @@ROWCOUNT is read right after each UPDATE, because any later statement would reset
            // it.
            sb.Append("; SET @przywrocono += @@ROWCOUNT;").Append(crlf);
        }
    }

    /// <summary>Warunek dopasowania wiersza po kluczu (NULL → IS NULL).</summary>
    private static void AppendKeyCondition(StringBuilder sb, DataRow row, List<DataColumn> keyCols,
        Dictionary<DataColumn, RestoreTableInfo.Column?> colInfo, Func<DataColumn, string> nameOf)
    {
        // NULL keys are written as IS NULL because an = NULL comparison never matches. For
        // example, a key (A, B) with A = 5 and B NULL gives [A] = 5 AND [B] IS NULL.
        for (int i = 0; i < keyCols.Count; i++)
        {
            if (i > 0) sb.Append(" AND ");
            object v = row[keyCols[i]];
            sb.Append(Quote(nameOf(keyCols[i])));
            if (v is DBNull)
                sb.Append(" IS NULL");
            else
                sb.Append(" = ").Append(Literal(v, TypeFor(keyCols[i], colInfo[keyCols[i]])));
        }
    }

    /// <summary>
    /// Emits chunked multi-row INSERT statements, preceded by a commented collision check on the
    /// key and wrapped in IDENTITY_INSERT when an identity column is inserted.
    /// </summary>
    private static void AppendInsert(StringBuilder sb, RowBackup backup, DataTable rows,
        RestoreTableInfo? info, Dictionary<DataColumn, RestoreTableInfo.Column?> colInfo,
        Func<DataColumn, string> nameOf, string full)
    {
        string crlf = Environment.NewLine;
        // Without metadata, or when the table is missing, every saved column is inserted;
        // otherwise only columns the metadata marks writable are.
        var insertCols = rows.Columns.Cast<DataColumn>()
            .Where(c => info is not { Exists: true } || colInfo[c] is { Writable: true })
            .ToList();

        if (info is { Exists: true })
        {
            var gone = rows.Columns.Cast<DataColumn>().Where(c => colInfo[c] is { Writable: false }).Select(nameOf).ToList();
            if (gone.Count > 0)
                sb.Append("-- Pominięte kolumny (wyliczane / rowversion / GENERATED ALWAYS): ").Append(string.Join(", ", gone)).Append(crlf);
        }

        if (insertCols.Count == 0)
        {
            sb.Append("-- Brak kolumn do wstawienia.").Append(crlf);
            return;
        }

        // Identity columns stay in the insert list so the original identity values come back,
        // which requires IDENTITY_INSERT ON.
        bool identity = insertCols.Any(c => colInfo[c]?.IsIdentity == true);

        // Kontrola kolizji kluczy przed INSERT-em
        var keys = info?.KeyColumns
            .Select(k => rows.Columns.Cast<DataColumn>().FirstOrDefault(c => nameOf(c).Equals(k, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The check is written only when every key column of the table is present in the backup.
        if (keys is { Count: > 0 } && keys.All(c => c != null))
        {
            var keyCols = keys.Cast<DataColumn>().ToList();
            // The probe is capped at 1000 keys for a single-column key and 100 rows for a
            // composite key. With 5000 rows and a one-column key, only the first 1000 keys are
            // listed and the header says so.
            var probe = rows.Rows.Cast<DataRow>().Take(keyCols.Count == 1 ? InsertChunk : 100).ToList();
            sb.Append("-- Kontrola przed wstawieniem – wiersze o tych kluczach nie powinny już istnieć (oczekiwany wynik: 0)");
            if (probe.Count < rows.Rows.Count) sb.Append($", pierwsze {probe.Count} z {rows.Rows.Count} kluczy");
            sb.Append(':').Append(crlf);
            // The whole check is written as one commented line; OneLine flattens any line breaks
            // inside literals so the query cannot spill out of the comment.
            sb.Append("-- SELECT COUNT(*) AS [istniejace] FROM ").Append(full).Append(" WHERE ");
            if (keyCols.Count == 1)
            {
                // NULL values are dropped from the IN list, since IN never matches NULL.
                var vals = probe.Select(r => r[keyCols[0]]).Where(v => v is not DBNull).ToList();
                sb.Append(Quote(nameOf(keyCols[0]))).Append(" IN (")
                  .Append(string.Join(", ", vals.Select(v => Literal(v, TypeFor(keyCols[0], colInfo[keyCols[0]]))).Select(OneLine))).Append(");");
            }
            else
            {
                sb.Append(string.Join(" OR ", probe.Select(r =>
                {
                    var cond = new StringBuilder("(");
                    AppendKeyCondition(cond, r, keyCols, colInfo, nameOf);
                    return OneLine(cond.Append(')').ToString());
                }))).Append(';');
            }
            sb.Append(crlf).Append(crlf);
        }
        else if (info is { Exists: true })
        {
            sb.Append("-- Tabela nie ma klucza głównego ani unikalnego indeksu – sprawdź ręcznie, czy wiersze nie zostały już przywrócone.").Append(crlf).Append(crlf);
        }

        // Without metadata the identity handling is unknown, so the IDENTITY_INSERT lines are only
        // emitted as commented hints.
        if (info == null)
            sb.Append("-- Jeśli tabela ma kolumnę IDENTITY, odkomentuj SET IDENTITY_INSERT; kolumny wyliczane i rowversion usuń z listy.").Append(crlf)
              .Append("-- SET IDENTITY_INSERT ").Append(full).Append(" ON;").Append(crlf);
        else if (identity)
            sb.Append("SET IDENTITY_INSERT ").Append(full).Append(" ON;").Append(crlf);

        string colList = string.Join(", ", insertCols.Select(c => Quote(nameOf(c))));
        string[] types = insertCols.Select(c => TypeFor(c, colInfo[c])).ToArray();

        int n = 0;
        foreach (DataRow row in rows.Rows)
        {
            // SQL Server accepts at most 1000 rows in one VALUES list, so a new INSERT starts
            // every InsertChunk rows. For example, 2500 rows give three statements of 1000, 1000
            // and 500 rows, each followed by a counter update.
            if (n % InsertChunk == 0)
            {
                if (n > 0)
                    sb.Append(';').Append(crlf).Append("SET @przywrocono += @@ROWCOUNT;").Append(crlf);
                sb.Append(crlf).Append("INSERT INTO ").Append(full).Append(" (").Append(colList).Append(") VALUES").Append(crlf)
                  .Append("  (");
            }
            else
            {
                sb.Append(',').Append(crlf).Append("  (");
            }
            for (int i = 0; i < insertCols.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Literal(row[insertCols[i]], types[i]));
            }
            sb.Append(')');
            n++;
        }
        // Closes the last chunk; the loop only runs when Generate has rows to restore, so an
        // INSERT is always open here.
        sb.Append(';').Append(crlf).Append("SET @przywrocono += @@ROWCOUNT;").Append(crlf);

        if (info == null)
            sb.Append(crlf).Append("-- SET IDENTITY_INSERT ").Append(full).Append(" OFF;").Append(crlf);
        else if (identity)
            sb.Append(crlf).Append("SET IDENTITY_INSERT ").Append(full).Append(" OFF;").Append(crlf);
    }


    /// <summary>
    /// Awaryjna strategia, gdy skrypt nie może zaadresować wierszy po kluczu.
    /// Zamiast generować ryzykowne UPDATE-y (z NULL pominiętymi lub co gorsza złym warunkiem JOIN),
    /// wstawia poprawne dane kopii do tabeli tymczasowej, a użytkownikowi zostawia w komentarzu
    /// jedynie uzupełnienie warunku złączenia.
    /// </summary>
    private static void AppendTempTableFallback(StringBuilder sb, RowBackup backup, DataTable rows,
        RestoreTableInfo? info, Dictionary<DataColumn, RestoreTableInfo.Column?> colInfo,
        Func<DataColumn, string> nameOf, string full, string reason)
    {
        string crlf = Environment.NewLine;
        // The temp table name keeps only letters and digits from the backup id, so it is a plain
        // identifier that needs no quoting.
        string temp = "#kopia_" + new string(backup.Id.Where(char.IsLetterOrDigit).ToArray());

        sb.Append("-- UWAGA: brak klucza – ").Append(reason).Append('.').Append(crlf);
        sb.Append("-- Nie da się jednoznacznie wskazać wierszy do przywrócenia (zmienione kolumny mają już inne wartości),").Append(crlf);
        sb.Append("-- dlatego skrypt NIE zawiera gotowych instrukcji UPDATE. Wiersze z kopii są ładowane do tabeli tymczasowej " + temp + ";").Append(crlf);
        sb.Append("-- uzupełnij warunek złączenia w szablonie na końcu (kolumny, których instrukcja nie zmieniała i które jednoznacznie").Append(crlf);
        sb.Append("-- identyfikują wiersz) i dopiero wtedy go odkomentuj.").Append(crlf).Append(crlf);

        // Rowversion columns are left out because their values cannot be written back.
        var allCols = rows.Columns.Cast<DataColumn>().Where(c => colInfo[c]?.IsRowVersion != true).ToList();
        string allColList = string.Join(", ", allCols.Select(c => Quote(nameOf(c))));
        // The table's own shape is reused only when it exists and every saved column is found in
        // the current table.
        bool known = info is { Exists: true } && allCols.All(c => colInfo[c] != null);

        sb.Append($"IF OBJECT_ID(N'tempdb..{temp}') IS NOT NULL DROP TABLE {temp};").Append(crlf);
        if (known)
        {
            // SELECT INTO with WHERE 1 = 0 copies column definitions without rows. The UNION ALL
            // makes SQL Server drop the IDENTITY property, so saved identity values can be
            // inserted into the temp table without IDENTITY_INSERT.
            sb.Append("SELECT ").Append(allColList).Append(" INTO " + temp + " FROM ").Append(full).Append(" WHERE 1 = 0").Append(crlf)
              .Append("UNION ALL SELECT ").Append(allColList).Append(" FROM ").Append(full).Append(" WHERE 1 = 0;").Append(crlf);
        }
        else
        {
            // Without usable metadata the columns are typed from their .NET types via SqlTypeFor
            // and all allow NULL.
            sb.Append("CREATE TABLE " + temp + " (").Append(crlf);
            sb.Append(string.Join("," + crlf, allCols.Select(c => "  " + Quote(nameOf(c)) + " " +
                SqlTypeFor(c.DataType) + " NULL")));
            sb.Append(crlf).Append(");").Append(crlf);
        }

        string[] types = allCols.Select(c => TypeFor(c, colInfo[c])).ToArray();
        // Uses the same 1000-row chunking as AppendInsert, but does not add to the restored-row
        // counter, since nothing in the target table changes here.
        int n = 0;
        foreach (DataRow row in rows.Rows)
        {
            if (n % InsertChunk == 0)
            {
                if (n > 0) sb.Append(';').Append(crlf);
                sb.Append(crlf).Append("INSERT INTO " + temp + " (").Append(allColList).Append(") VALUES").Append(crlf).Append("  (");
            }
            else sb.Append(',').Append(crlf).Append("  (");

            for (int i = 0; i < allCols.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Literal(row[allCols[i]], types[i]));
            }
            sb.Append(')');
            n++;
        }
        sb.Append(';').Append(crlf).Append(crlf);

        // Szablon dla użytkownika (ogólne prowadzenie złączenia)
        var settable = allCols.Where(c => colInfo[c] is null or { Writable: true, IsIdentity: false }).ToList();
        sb.Append($"SELECT * FROM " + temp + ";").Append(crlf).Append(crlf);
        sb.Append("-- Szablon (uzupełnij warunek ON):").Append(crlf);
        sb.Append("-- UPDATE t SET").Append(crlf);
        for (int i = 0; i < settable.Count; i++)
            sb.Append("--     ").Append("t.").Append(Quote(nameOf(settable[i]))).Append(" = k.").Append(Quote(nameOf(settable[i]))).Append(i < settable.Count - 1 ? "," : "").Append(crlf);
        sb.Append("-- FROM ").Append(full).Append(" AS t").Append(crlf);
        sb.Append("-- JOIN " + temp + " AS k ON /* np. */ t.[kolumna] = k.[kolumna];").Append(crlf);
        sb.Append("-- SET @przywrocono += @@ROWCOUNT;").Append(crlf);
    }

    /// <summary>Typ SQL kolumny na podstawie typu ADO.NET.</summary>
    private static string SqlTypeFor(Type t)
    {
        // Maps .NET column types to SQL types wide enough to hold any value of that type; for
        // example, decimal becomes decimal(38, 10). Any unlisted type falls back to nvarchar(max).
        if (t == typeof(int)) return "int";
        if (t == typeof(long)) return "bigint";
        if (t == typeof(short)) return "smallint";
        if (t == typeof(byte)) return "tinyint";
        if (t == typeof(decimal)) return "decimal(38, 10)";
        if (t == typeof(double)) return "float";
        if (t == typeof(float)) return "real";
        if (t == typeof(DateTime)) return "datetime2(7)";
        if (t == typeof(DateTimeOffset)) return "datetimeoffset(7)";
        if (t == typeof(TimeSpan)) return "time(7)";
        if (t == typeof(Guid)) return "uniqueidentifier";
        if (t == typeof(bool)) return "bit";
        if (t == typeof(byte[])) return "varbinary(max)";
        if (t == typeof(object)) return "sql_variant";
        return "nvarchar(max)";
    }

    // -------------------------------------------------------------- literały

    private static string? TypeFor(DataColumn c, RestoreTableInfo.Column? ci)
    {
        // Table metadata wins. Without it, only object-typed columns get a type, sql_variant;
        // everything else returns null, which makes Literal use its default formats.
        if (ci != null) return ci.Type;
        return c.DataType == typeof(object) ? "sql_variant" : null;
    }

    /// <summary>
    /// Nazwa kolumny: Caption, a gdy jest pusty – ColumnName.
    /// </summary>
    internal static string Name(DataColumn c) =>
        string.IsNullOrEmpty(c.Caption) ? c.ColumnName : c.Caption;

    /// <summary>
    /// Replaces each line break character with a space, so CR LF becomes two spaces.
    /// </summary>
    private static string OneLine(string s) => s.Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Wartość z DataTable jako literał T-SQL. <paramref name="sqlType"/>
    /// (z metadanych tabeli) rozstrzyga zapis wartości sql_variant i dat.
    /// </summary>
    public static string Literal(object? v, string? sqlType = null)
    {
        // For sql_variant the inner value is rendered without a type and then cast, so the stored
        // variant keeps its base type.
        string? t = sqlType?.ToLowerInvariant();
        if (t == "sql_variant" && v is not null and not DBNull)
            return "CAST(" + Literal(v) + " AS sql_variant)";
        return v switch
        {
            null or DBNull => "NULL",
            string s => "N'" + s.Replace("'", "''") + "'",
            char c => "N'" + (c == '\'' ? "''" : c.ToString()) + "'",
            bool b => b ? "1" : "0",
            byte[] bytes => "0x" + Convert.ToHexString(bytes),
            Guid g => "'" + g.ToString("D") + "'",
            decimal d => d.ToString(Inv),
            double d => FloatLiteral(d.ToString("R", Inv)),
            float f => FloatLiteral(f.ToString("R", Inv)),
            DateTime dt => t switch
            {
                "date" => "'" + dt.ToString("yyyy-MM-dd", Inv) + "'",
                "datetime" => "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv) + "'",
                "smalldatetime" => "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss", Inv) + "'",
                "datetime2" or "datetimeoffset" => "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", Inv) + "'",
                // brak metadanych – jawne datetime2(7)
                _ => "CAST('" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", Inv) + "' AS datetime2(7))",
            },
            DateTimeOffset dto => "'" + dto.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", Inv) + "'",
            TimeSpan ts => ts.TotalHours >= 0 && ts.TotalHours < 24
                ? "'" + ts.ToString(@"hh\:mm\:ss\.fffffff", Inv) + "'"
                : "N'" + ts.ToString("c", Inv) + "'",   // ujemny/poza dobą – jako tekst
            DateOnly dat => "'" + dat.ToString("yyyy-MM-dd", Inv) + "'",
            TimeOnly tim => "'" + tim.ToString("HH:mm:ss.fffffff", Inv) + "'",
            sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToString(v, Inv)!,
            _ => "N'" + ((v as IFormattable)?.ToString(null, Inv) ?? v.ToString() ?? "").Replace("'", "''") + "'",
        };
    }

    // SQL Server nie ma literałów NaN/Infinity – zamiast nich NULL z komentarzem.
    private static string FloatLiteral(string r) =>
        r == "NaN" || r == "Infinity" || r == "-Infinity" ? $"NULL /* {r} */" : (r.Contains('E') ? r : r + "E0");
}
