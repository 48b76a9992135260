/*
 * Runs each backup plan not woven into the script as its own copy query before the script, then
 * stores the copied rows in the backup store. BackupRowsAsync reads each plan's result into a
 * DataTable on a worker thread and hands it to SaveBackupAsync, which trims the table to the row
 * limit, builds the metadata and saves it. A failed read stops the loop and returns false. A save
 * that fails with an I/O or access error is only logged.
 */
using System.IO;
using System.Data;
using Microsoft.Data.SqlClient;

namespace SqlManager;

// Kopia zmienianych wierszy przed UPDATE / DELETE / TRUNCATE: osobne zapytania kopii przed skryptem
// (kopie „wplecione” w skrypt wracają jako jego wyniki) i zapis każdej kopii w magazynie kopii.
public partial class SqlensView
{
    private const int BackupRowLimit = 100_000;

    /// <summary>
    /// Wykonuje kopie, których nie wpleciono w skrypt. Nieudana kopia zwraca false – skrypt nie
    /// jest wtedy wykonywany; lista zawiera identyfikatory zapisanych kopii.
    /// </summary>
    private async Task<(bool Ok, List<string>? Ids)> BackupRowsAsync(SqlConnection conn, SqlAnalysis analysis,
        HashSet<BackupPlan> inline, int timeout, string database, CancellationToken token)
    {
        List<string>? ids = null;
        foreach (var plan in analysis.Backups.Where(b => !inline.Contains(b)))
        {
            // A plan with a skip reason or no query is reported and passed over without failing
            // the run.
            if (plan.SkipReason != null || string.IsNullOrWhiteSpace(plan.Sql))
            {
                AddMessage($"-- Kopia zapasowa pominięta: {plan.Statement} {plan.Target} (linia {plan.Line}) – {plan.SkipReason ?? "brak zapytania kopii"}");
                continue;
            }
            try
            {
                var table = await Task.Run(() =>
                {
                    using var cmd = new SqlCommand(plan.Sql, conn) { CommandTimeout = timeout };
                    // Cancel can throw InvalidOperationException once the command has ended, so it
                    // is swallowed to keep the token callback from throwing.
                    using var reg = token.Register(() => { try { cmd.Cancel(); } catch (InvalidOperationException) { } });
                    using var reader = cmd.ExecuteReader();
                    var t = new DataTable(plan.Target);
                    t.Load(reader);
                    return t;
                }, token);
                // The id list is created only on the first saved copy, so it stays null when
                // nothing was saved.
                if (await SaveBackupAsync(plan, table, conn, database) is { } id) (ids ??= []).Add(id);
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException or IOException or OperationCanceledException)
            {
                AddMessage($"-- Kopia zapasowa NIEUDANA: {plan.Statement} {plan.Target} (linia {plan.Line}): {ex.Message}");
                // Returns the ids saved so far, so copies made before the failure are still
                // reported.
                return (false, ids);
            }
        }
        return (true, ids);
    }

    /// <summary>Zapis kopii (najwyżej <see cref="BackupRowLimit"/> wierszy; więcej – kopia niepełna); identyfikator albo null.</summary>
    private async Task<string?> SaveBackupAsync(BackupPlan plan, DataTable rows, SqlConnection conn, string database)
    {
        // Example: 100,050 rows give complete = false, and the last 50 rows are removed so that
        // 100,000 are saved.
        bool complete = rows.Rows.Count <= BackupRowLimit;
        while (rows.Rows.Count > BackupRowLimit) rows.Rows.RemoveAt(rows.Rows.Count - 1);
        var meta = new RowBackup
        {
            Server = conn.DataSource, Database = database, Table = plan.Table ?? plan.Target, Profile = _profile?.Name ?? "",
            Line = plan.Line, Statement = plan.Statement, Sql = plan.StatementSql, Complete = complete,
        };
        try
        {
            var saved = await Task.Run(() => BackupStore.Save(meta, rows));
            AddMessage($"-- Kopia zapasowa: {plan.Statement} {plan.Target} (linia {plan.Line}) – {saved.Rows:N0} wierszy"
                       + (complete ? "" : $" (NIEPEŁNA – limit {BackupRowLimit:N0})"));
            return saved.Id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Returning null lets the caller continue with the next plan, without an id for this
            // one.
            AddMessage($"-- Nie zapisano kopii zapasowej {plan.Target}: {ex.Message}");
            return null;
        }
    }
}
