/*
 * Stores and reads tunnel telemetry samples and tunnel event logs, runs age-based cleanup over
 * several tables, and keeps feedback reports with their attachments and comments, all through
 * Dapper on a connection from Open(). Each method opens its own connection and disposes it when
 * the call ends. Writes that touch several rows or tables run in one transaction that is committed
 * last, so an exception before Commit leaves those writes uncommitted. Timestamps are written as
 * round-trip "o" strings, so time filters and ordering compare text. The snapshot helpers at the
 * end turn entities into JSON and back with the shared SnapshotOptions.
 */
using System.Text.Json;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

/// <summary>
/// Společné chování connection store nad relační databází přes Dapper.
/// </summary>
public abstract partial class DbConnectionStore : IConnectionStore
{
    // ---------- Statistiky tunelů (síťová telemetrie) ----------

    public List<TunnelHistoryPoint> GetTunnelHistory(string tunnelId, DateTime sinceUtc)
    {
        // At is compared as text against the round-trip string of sinceUtc, so the lower bound is
        // inclusive. The ordering follows time only while stored values use the same format.
        using var conn = Open();
        return conn.Query<(string At, long Received, long Sent, int Connections, int Failed, int? ConnectMs, int UpSeconds, int Starts)>(
                "SELECT At, Received, Sent, Connections, Failed, ConnectMs, UpSeconds, Starts FROM RcmTunnelStats WHERE TunnelId = @tunnelId AND At >= @since ORDER BY At",
                new { tunnelId, since = sinceUtc.ToString("o") })
            .Select(r => new TunnelHistoryPoint(r.At, r.Received, r.Sent, r.Connections, r.Failed, r.ConnectMs, r.UpSeconds, r.Starts))
            .ToList();
    }

    // ---------- Jednotná historie tunelů — graf + přehled spojení ----------

    public List<(string TunnelId, TunnelHistoryPoint Point)> GetAllTunnelHistory(DateTime sinceUtc, DateTime untilUtc)
    {
        // The window is half-open, [since, until), so back-to-back windows never return the same
        // sample twice. Rows from all tunnels come back in one list ordered by time, and the
        // caller must group them by TunnelId.
        using var conn = Open();
        // Jedno načtení pro všechny tunely v daném intervalu.
        return conn.Query<(string TunnelId, string At, long Received, long Sent, int Connections, int Failed, int? ConnectMs, int UpSeconds, int Starts)>(
                "SELECT TunnelId, At, Received, Sent, Connections, Failed, ConnectMs, UpSeconds, Starts FROM RcmTunnelStats WHERE At >= @since AND At < @until ORDER BY At",
                new { since = sinceUtc.ToString("o"), until = untilUtc.ToString("o") })
            .Select(r => (r.TunnelId, new TunnelHistoryPoint(r.At, r.Received, r.Sent, r.Connections, r.Failed, r.ConnectMs, r.UpSeconds, r.Starts)))
            .ToList();
    }

    // ---------- Historie tunelů ----------

    public void PurgeTunnelHistory(DateTime beforeUtc, IReadOnlyCollection<string> existingTunnels)
    {
        using var conn = Open();
        // Age cleanup runs first. Orphan removal then drops every remaining row whose tunnel is
        // missing from existingTunnels, whatever its age, so an empty collection clears the whole
        // table.
        conn.Execute("DELETE FROM RcmTunnelStats WHERE At < @before", new { before = beforeUtc.ToString("o") });
        // Osiřelé řady (tuněl už neexistuje) odstraňovat i bez ohledu na stáří.
        IEnumerable<string> all = conn.Query<string>("SELECT DISTINCT TunnelId FROM RcmTunnelStats");
        foreach (string orphan in all.Where(id => !existingTunnels.Contains(id)).ToList())
            conn.Execute("DELETE FROM RcmTunnelStats WHERE TunnelId = @id", new { id = orphan });
    }

    // ---------- Jednotná historie tunelů — log událostí ----------

    public void AddTunnelEvent(TunnelEvent e)
    {
        using var conn = Open();
        // Each event gets a new GUID id, and the event's Where value is written to the Location
        // column.
        conn.Execute(
            "INSERT INTO RcmTunnelEvents (Id, TunnelId, At, Kind, Message, UpSeconds, Location) VALUES (@id, @TunnelId, @At, @Kind, @Message, @UpSeconds, @Where)",
            new { id = Guid.NewGuid().ToString(), e.TunnelId, e.At, e.Kind, e.Message, e.UpSeconds, e.Where });
    }

    /// <summary>
    /// A null tunnelId drops the TunnelId filter and returns events for all tunnels. The parameter
    /// is still passed but is not referenced in the SQL.
    /// </summary>
    public List<TunnelEvent> GetTunnelEvents(DateTime sinceUtc, DateTime untilUtc, string? tunnelId = null)
    {
        using var conn = Open();
        return conn.Query<(string TunnelId, string At, string Kind, string? Message, int? UpSeconds, string? Location)>(
                "SELECT TunnelId, At, Kind, Message, UpSeconds, Location FROM RcmTunnelEvents WHERE At >= @since AND At < @until"
                + (tunnelId != null ? " AND TunnelId = @tunnelId" : "") + " ORDER BY At",
                new { since = sinceUtc.ToString("o"), until = untilUtc.ToString("o"), tunnelId })
            .Select(r => new TunnelEvent(r.TunnelId, r.At, r.Kind, r.Message, r.UpSeconds, r.Location))
            .ToList();
    }

    public void PurgeTunnelEvents(DateTime beforeUtc)
    {
        using var conn = Open();
        // Osiřelé události (tuněl smazán) se zde na rozdíl od vzorků nečistí.
        conn.Execute("DELETE FROM RcmTunnelEvents WHERE At < @before", new { before = beforeUtc.ToString("o") });
    }

    // ---------- Data tunelů — souhrn a mazání ----------

    public List<TunnelDataSummary> GetTunnelDataSummary()
    {
        using var conn = Open();
        // Counts each tunnel's rows and takes its earliest and latest At. The CAST makes the count
        // map to long whatever integer type the database returns.
        Dictionary<string, (string Id, long Count, string? First, string? Last)> stats = conn.Query<(string, long, string?, string?)>(
            "SELECT TunnelId, CAST(COUNT(*) AS bigint), MIN(At), MAX(At) FROM RcmTunnelStats GROUP BY TunnelId")
            .ToDictionary(r => r.Item1);
        Dictionary<string, (string Id, long Count, string? First, string? Last)> events = conn.Query<(string, long, string?, string?)>(
            "SELECT TunnelId, CAST(COUNT(*) AS bigint), MIN(At), MAX(At) FROM RcmTunnelEvents GROUP BY TunnelId")
            .ToDictionary(r => r.Item1);
        // The union of both key sets lists tunnels that have only samples or only events.
        return stats.Keys.Union(events.Keys)
            .Select(id =>
            {
                // A missing entry leaves the default tuple (0, null, null). For example, a tunnel
                // with 5 events and no samples becomes (id, 0, null, null, 5, first, last).
                stats.TryGetValue(id, out (string Id, long Count, string? First, string? Last) s);
                events.TryGetValue(id, out (string Id, long Count, string? First, string? Last) e);
                return new TunnelDataSummary(id, s.Count, s.First, s.Last, e.Count, e.First, e.Last);
            })
            .ToList();
    }

    /// <summary>
    /// A null tunnelId deletes every sample of every tunnel. The return value is the affected row
    /// count.
    /// </summary>
    public int DeleteTunnelStats(string? tunnelId)
    {
        using var conn = Open();
        return tunnelId == null
            ? conn.Execute("DELETE FROM RcmTunnelStats")
            : conn.Execute("DELETE FROM RcmTunnelStats WHERE TunnelId = @tunnelId", new { tunnelId });
    }

    /// <summary>
    /// Same contract as DeleteTunnelStats, applied to the event table.
    /// </summary>
    public int DeleteTunnelEvents(string? tunnelId)
    {
        using var conn = Open();
        return tunnelId == null
            ? conn.Execute("DELETE FROM RcmTunnelEvents")
            : conn.Execute("DELETE FROM RcmTunnelEvents WHERE TunnelId = @tunnelId", new { tunnelId });
    }

    /// <summary>Tabulka, čas vzniku položky a doplňující filtr (např. session = jen dokončené).</summary>
    private static (string Table, string TimeColumn, string Extra) CleanupTarget(string kind) => kind switch
    {
        "sessions" => ("RcmSessions", "StartedAt", " AND EndedAt IS NOT NULL"),
        "audit" => ("RcmAudit", "At", ""),
        "history" => ("RcmHistory", "ChangedAt", ""),
        "recordings" => ("RcmRecordings", "At", ""),
        "tunnel-stats" => ("RcmTunnelStats", "At", ""),
        "tunnel-events" => ("RcmTunnelEvents", "At", ""),
        _ => throw new ArgumentException(L.F("core.store.unknownDataKind", ("kind", kind)))
    };

    /// <summary>
    /// Table and column names come only from CleanupTarget's fixed switch, so an unknown kind
    /// throws before a connection is opened. The total and the oldest value ignore the extra
    /// filter. For sessions, the oldest value can belong to an unfinished session that older does
    /// not count.
    /// </summary>
    public CleanupPreview GetCleanupPreview(string kind, DateTime beforeUtc)
    {
        (string table, string time, string extra) = CleanupTarget(kind);
        using var conn = Open();
        long total = conn.ExecuteScalar<long>($"SELECT CAST(COUNT(*) AS bigint) FROM {table}");
        long older = conn.ExecuteScalar<long>(
            $"SELECT CAST(COUNT(*) AS bigint) FROM {table} WHERE {time} < @before{extra}", new { before = beforeUtc.ToString("o") });
        string? oldest = conn.ExecuteScalar<string?>($"SELECT MIN({time}) FROM {table}");
        return new CleanupPreview(kind, total, older, oldest);
    }

    public int DeleteOlderThan(string kind, DateTime beforeUtc)
    {
        // Recordings are refused here even though CleanupTarget knows them, so GetCleanupPreview
        // can still count recordings while this method never deletes them.
        if (kind == "recordings")
        {
            throw new ArgumentException(L.T("core.store.recordingsPurge"));
        }
        (string table, string time, string extra) = CleanupTarget(kind);
        using var conn = Open();
        // RememberAuditChainBase runs on the same connection with the same cutoff before the
        // DELETE, while the audit rows older than the cutoff still exist, so this order must stay.
        if (kind == "audit")
            RememberAuditChainBase(conn, beforeUtc.ToString("o"));
        return conn.Execute($"DELETE FROM {table} WHERE {time} < @before{extra}", new { before = beforeUtc.ToString("o") });
    }

    // ---------- Feedback ----------

    // FileCount/CommentCount přes dílčí dotazy; řazení podle UpdatedAt ?? CreatedAt.
    public List<FeedbackReport> GetFeedbackList(string? createdBy)
    {
        using var conn = Open();
        // A null createdBy returns every report.
        string where = createdBy == null ? "" : "WHERE r.CreatedBy = @createdBy";
        // The sort runs in memory, newest first, by ordinal comparison of the timestamp strings.
        // This matches time order because both values are set from DateTime.UtcNow.ToString("o")
        // in this class.
        return conn.Query<FeedbackReport>($"SELECT {FeedbackColumns}, {FeedbackCounts} FROM RcmFeedback r {where}", new { createdBy })
            .OrderByDescending(r => r.UpdatedAt ?? r.CreatedAt, StringComparer.Ordinal)
            .ToList();
    }

    public FeedbackReport? GetFeedback(string id)
    {
        using var conn = Open();
        // Returns null when no report has this id.
        return conn.QueryFirstOrDefault<FeedbackReport>(
            $"SELECT {FeedbackColumns}, {FeedbackCounts} FROM RcmFeedback r WHERE r.Id = @id", new { id });
    }

    public void AddFeedback(FeedbackReport report, IReadOnlyCollection<FeedbackUpload> files)
    {
        // Overwrites any CreatedAt, UpdatedAt and UpdatedBy the caller set, and mutates the passed
        // report object.
        report.CreatedAt = DateTime.UtcNow.ToString("o");
        report.UpdatedAt = report.CreatedAt;
        report.UpdatedBy = report.CreatedBy;
        // The cast is needed because InsertFeedbackFiles takes a DbConnection. It throws if Open
        // returns a connection of another type.
        using var conn = (System.Data.Common.DbConnection)Open();
        using var transaction = conn.BeginTransaction();
        conn.Execute(
            "INSERT INTO RcmFeedback (Id, Kind, Status, Title, Description, CreatedAt, CreatedBy, CreatedByName, AppVersion, Machine, SystemInfo, UpdatedAt, UpdatedBy) " +
            "VALUES (@Id, @Kind, @Status, @Title, @Description, @CreatedAt, @CreatedBy, @CreatedByName, @AppVersion, @Machine, @SystemInfo, @UpdatedAt, @UpdatedBy)",
            new { report.Id, Kind = (int)report.Kind, Status = (int)report.Status, report.Title, report.Description, report.CreatedAt, report.CreatedBy, report.CreatedByName,
                report.AppVersion, report.Machine, report.SystemInfo, report.UpdatedAt, report.UpdatedBy }, transaction);
        // The attachments take the report's CreatedBy and CreatedAt and share its transaction, so
        // the report and its files are committed together.
        InsertFeedbackFiles(conn, transaction, report.Id, report.CreatedBy, report.CreatedAt, files);
        transaction.Commit();
    }

    // Přidané přílohy k existujícímu feedback; každý upload jako samostatný zápis.
    public void AddFeedbackFiles(string feedbackId, string addedBy, IReadOnlyCollection<FeedbackUpload> files)
    {
        // One timestamp serves both the new files' AddedAt and the report's UpdatedAt.
        string at = DateTime.UtcNow.ToString("o");
        using var conn = (System.Data.Common.DbConnection)Open();
        using var transaction = conn.BeginTransaction();
        InsertFeedbackFiles(conn, transaction, feedbackId, addedBy, at, files);
        conn.Execute("UPDATE RcmFeedback SET UpdatedAt = @at, UpdatedBy = @addedBy WHERE Id = @feedbackId",
            new { at, addedBy, feedbackId }, transaction);
        transaction.Commit();
    }

    private static void InsertFeedbackFiles(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction,
        string feedbackId, string addedBy, string at, IEnumerable<FeedbackUpload> files)
    {
        // An empty collection inserts nothing. Each row gets a new GUID id, and Size is taken from
        // the byte length of Data.
        foreach (FeedbackUpload upload in files)
        {
            connection.Execute(
                "INSERT INTO RcmFeedbackFiles (Id, FeedbackId, FileName, Size, AddedAt, AddedBy, Data) VALUES (@Id, @feedbackId, @FileName, @Size, @at, @addedBy, @Data)",
                new { Id = Guid.NewGuid().ToString(), feedbackId, upload.FileName, Size = (long)upload.Data.Length, at, addedBy, upload.Data }, transaction);
        }
    }

    public List<FeedbackFile> GetFeedbackFiles(string feedbackId)
    {
        using var conn = Open();
        // Data is left out so that listing attachments does not load their contents. Rows are
        // ordered by time, then by file name.
        return conn.Query<FeedbackFile>(
            "SELECT Id, FeedbackId, FileName, Size, AddedAt, AddedBy FROM RcmFeedbackFiles WHERE FeedbackId = @feedbackId ORDER BY AddedAt, FileName",
            new { feedbackId }).ToList();
    }

    /// <summary>Metadata přílohy bez <c>Data</c>; <c>Data</c> se načítá zvlášť přes <see cref="GetFeedbackFileData"/>.</summary>
    public FeedbackFile? GetFeedbackFileInfo(string fileId)
    {
        using var conn = Open();
        // Returns null for an unknown file id.
        return conn.QueryFirstOrDefault<FeedbackFile>(
            "SELECT Id, FeedbackId, FileName, Size, AddedAt, AddedBy FROM RcmFeedbackFiles WHERE Id = @fileId",
            new { fileId });
    }

    public byte[]? GetFeedbackFileData(string fileId)
    {
        using var conn = Open();
        // Returns null when no attachment has this id.
        return conn.QueryFirstOrDefault<byte[]>("SELECT Data FROM RcmFeedbackFiles WHERE Id = @fileId", new { fileId });
    }

    public List<FeedbackComment> GetFeedbackComments(string feedbackId)
    {
        using var conn = Open();
        // Comments come back oldest first.
        return conn.Query<FeedbackComment>(
            "SELECT Id, FeedbackId, At, Author, AuthorName, Text, Status FROM RcmFeedbackComments WHERE FeedbackId = @feedbackId ORDER BY At",
            new { feedbackId }).ToList();
    }

    public void AddFeedbackComment(FeedbackComment comment)
    {
        // The timestamp is set here, overwriting any caller value. The same value then becomes the
        // report's UpdatedAt.
        comment.At = DateTime.UtcNow.ToString("o");
        using var conn = (System.Data.Common.DbConnection)Open();
        using var transaction = conn.BeginTransaction();
        conn.Execute(
            "INSERT INTO RcmFeedbackComments (Id, FeedbackId, At, Author, AuthorName, Text, Status) VALUES (@Id, @FeedbackId, @At, @Author, @AuthorName, @Text, @Status)",
            new { comment.Id, comment.FeedbackId, comment.At, comment.Author, comment.AuthorName, comment.Text, Status = (int?)comment.Status }, transaction);
        // A null comment status updates only UpdatedAt and UpdatedBy. A non-null status is also
        // copied onto the report, so a comment carrying a status changes the report's Status in
        // the same transaction.
        string statusSql = comment.Status == null ? "" : ", Status = @Status";
        conn.Execute($"UPDATE RcmFeedback SET UpdatedAt = @At, UpdatedBy = @Author{statusSql} WHERE Id = @FeedbackId",
            new { comment.At, comment.Author, comment.FeedbackId, Status = (int?)comment.Status }, transaction);
        transaction.Commit();
    }

    public void DeleteFeedback(string id)
    {
        using var conn = Open();
        // Attachments and comments are deleted before the report inside one transaction, so either
        // all three deletions are committed or none is.
        using var transaction = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmFeedbackFiles WHERE FeedbackId = @id", new { id }, transaction);
        conn.Execute("DELETE FROM RcmFeedbackComments WHERE FeedbackId = @id", new { id }, transaction);
        conn.Execute("DELETE FROM RcmFeedback WHERE Id = @id", new { id }, transaction);
        transaction.Commit();
    }

    // ---------- Sdílené internals ----------

    internal ClientItem? GetClientItem(string id)
    {
        using var conn = Open();
        // Returns null for an unknown id. SecretEnc is returned exactly as stored.
        return conn.QueryFirstOrDefault<ClientItem>(@"SELECT Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil,
        Description, SortOrder, Version, ModifiedAt, ModifiedBy FROM RcmClientItems WHERE Id = @id", new { id });
    }

    internal List<ClientItem> GetAllClientItems()
    {
        using var conn = Open();
        return conn.Query<ClientItem>(@"SELECT Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil,
        Description, SortOrder, Version, ModifiedAt, ModifiedBy FROM RcmClientItems").ToList();
    }

    internal List<(string UserId, string NodeId)> GetAllUserNodes()
    {
        using var conn = Open();
        return conn.Query<(string, string)>("SELECT UserId, NodeId FROM RcmUserNodes").ToList();
    }

    internal void AddConflictHistory(string entityType, string entityId, string clientId, string title, string dataJson, string actor, string? reason)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Actor is instance state that is swapped for this call. The finally block restores the
        // previous value even if AddHistory throws.
        string saved = Actor;
        Actor = actor;
        try
        {
            AddHistory(conn, tx, entityType, entityId, clientId, "conflict", reason, title, dataJson, false);
        }
        finally
        {
            Actor = saved;
        }
        // Commit runs only when AddHistory completes. On an exception the transaction is disposed
        // without being committed.
        tx.Commit();
    }

    /// <summary>
    /// Gives other types access to the private Snapshot serializer, so that they use the same JSON
    /// options.
    /// </summary>
    internal static string SnapshotOf(object entity) => Snapshot(entity);

    /// <summary>
    /// Reads with the same SnapshotOptions that Snapshot writes with. A JSON "null" yields default.
    /// </summary>
    internal static T? FromSnapshot<T>(string json) => JsonSerializer.Deserialize<T>(json, SnapshotOptions);

    /// <summary>
    /// Serializing with the runtime type includes the properties of the concrete entity rather than
    /// those of the object type, which has none.
    /// </summary>
    private static string Snapshot(object entity) => JsonSerializer.Serialize(entity, entity.GetType(), SnapshotOptions);
}
