/*
 * Captures SQL activity on a SQL Server by creating a server-scoped Extended Events session with a
 * ring buffer target, then polling that buffer and turning its XML into XeEvent objects.
 * StartAsync is the only way to get an instance: it drops stale sessions with the same prefix,
 * then creates and starts a new one and sets Running. Repeated ReadNewAsync calls keep the last
 * event_sequence and the server's dropped count between calls, so each call returns only newer
 * events and adds any gaps to Lost. StopAsync, DisposeAsync and StopNow drop the session once,
 * guarded by Running.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Podsłuch aktywności w bazie przez SQL Server Extended Events (sesja na serwerze, sys.dm_xe_* po SQL).
/// </summary>
public sealed class XeCapture : IAsyncDisposable
{
    /// <summary>
    /// The same text is repeated as a literal LIKE pattern in CleanupOrphansAsync, so changing one
    /// requires changing the other.
    /// </summary>
    public const string SessionPrefix = "SQLens_Podsluch_";
    /// <summary>
    /// Seconds per command, used by ExecAsync and both query commands.
    /// </summary>
    private const int CommandTimeout = 30;

    private readonly string _connectionString;
    /// <summary>
    /// Highest event_sequence already returned; 0 means nothing read yet, which also turns off gap
    /// counting on the first read.
    /// </summary>
    private long _lastSeq;
    /// <summary>
    /// Last cumulative droppedCount reported by the ring buffer, kept so only its increase is added
    /// to Lost.
    /// </summary>
    private long _droppedByServer;

    public string SessionName { get; }
    public bool Running { get; private set; }
    public DateTime Started { get; private set; }
    /// <summary>Zdarzenia utracone (ring buffer przepełniony) albo „okno czasu” — nie widzimy ich.</summary>
    public long Lost { get; private set; }

    private XeCapture(string connectionString)
    {
        // Every instance operation opens a fresh connection with these settings, against master
        // because event sessions are server-scoped.
        _connectionString = new SqlConnectionStringBuilder(connectionString)
        {
            ApplicationName = "SQLens – podsłuch",
            InitialCatalog = "master",
            Pooling = false
        }.ConnectionString;
        // The prefix plus the first 8 hex characters of a new GUID, so the name matches the
        // pattern that CleanupOrphansAsync drops.
        SessionName = SessionPrefix + Guid.NewGuid().ToString("N")[..8];
    }

    /// <summary>Klienty połączone z serwerem (kandydaci do podsłuchu) — posortowane: wybrana baza w górze.</summary>
    public static async Task<List<XeClient>> ListClientsAsync(string connectionString, string? database, CancellationToken ct)
    {
        // Keeps the caller's catalog and pooling and only replaces the application name, which
        // starts with SQLens and so is filtered out by the query's NOT LIKE.
        var cs = new SqlConnectionStringBuilder(connectionString) { ApplicationName = "SQLens – podsłuch" }.ConnectionString;
        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync(ct);
        // Groups user sessions by host, program and login. dbs is a comma-separated list of
        // distinct database names, with STUFF removing the leading ", ". in_db is 1 when any
        // session in the group is in @db, which puts those groups first.
        await using var cmd = new SqlCommand(
@"SELECT ISNULL(s.host_name, N'') AS host, ISNULL(s.program_name, N'') AS program, ISNULL(s.login_name, N'') AS login,
       COUNT(*) AS sessions,
       STUFF((SELECT DISTINCT N', ' + DB_NAME(x.database_id)
              FROM sys.dm_exec_sessions x
              WHERE x.is_user_process = 1 AND ISNULL(x.host_name, N'') = ISNULL(s.host_name, N'')
                AND ISNULL(x.program_name, N'') = ISNULL(s.program_name, N'') AND ISNULL(x.login_name, N'') = ISNULL(s.login_name, N'')
              FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, N'') AS dbs,
       MAX(CASE WHEN DB_NAME(s.database_id) = @db THEN 1 ELSE 0 END) AS in_db
FROM sys.dm_exec_sessions s
WHERE s.is_user_process = 1 AND s.session_id <> @@SPID
  AND ISNULL(s.program_name, N'') NOT LIKE N'SQLens%'
GROUP BY s.host_name, s.program_name, s.login_name
ORDER BY in_db DESC, COUNT(*) DESC, s.host_name;", conn) { CommandTimeout = CommandTimeout };
        // A null database becomes DBNull, so "= @db" is never true, in_db is 0 everywhere, and
        // ordering falls back to session count.
        cmd.Parameters.AddWithValue("@db", (object?)database ?? DBNull.Value);
        var list = new List<XeClient>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            list.Add(new XeClient(r.GetString(0).Trim(), r.GetString(1).Trim(), r.GetString(2).Trim(),
                r.GetInt32(3), r.IsDBNull(4) ? "" : r.GetString(4)));
        return list;
    }

    /// <summary>Tworzy i włącza sesję zdarzeń. Rzuca InvalidOperationException z opisem.</summary>
    public static async Task<XeCapture> StartAsync(string connectionString, XeCaptureOptions options, CancellationToken ct)
    {
        var cap = new XeCapture(connectionString);
        await using var conn = new SqlConnection(cap._connectionString);
        await conn.OpenAsync(ct);
        // Runs on the same connection before the create and swallows its own errors, so it never
        // blocks a start.
        await CleanupOrphansAsync(conn, ct);
        try
        {
            await ExecAsync(conn, cap.CreateSql(options), ct);
            await ExecAsync(conn, $"ALTER EVENT SESSION {Quote(cap.SessionName)} ON SERVER STATE = START;", ct);
        }
        catch (SqlException ex)
        {
            // Drops whatever was partly created; DropSql checks existence, so this also works when
            // CREATE itself failed. A failing drop is ignored so the original error is the one
            // reported.
            try { await ExecAsync(conn, cap.DropSql(), CancellationToken.None); } catch (SqlException) { }
            throw new InvalidOperationException(FriendlyError(ex), ex);
        }
        // Set only after the session has started; the stop methods do nothing while it is false.
        cap.Running = true;
        // Local time, whereas ring buffer timestamps are UTC and get shifted in ReadNewAsync.
        cap.Started = DateTime.Now;
        return cap;
    }

    public async Task StopAsync()
    {
        if (!Running) return;
        // Cleared before the drop, so a repeated Stop or Dispose is a no-op even if the drop
        // fails. A session left behind is only removed by a later CleanupOrphansAsync once it is
        // more than 12 hours old.
        Running = false;
        try
        {
            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            await ExecAsync(conn, DropSql(), CancellationToken.None);
        }
        catch (SqlException) { /* best effort — sesję i tak posprząta CleanupOrphans */ }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Szybki stop przy zamykaniu appki (synchronicznie, najlepiej-jak-się-da) — bez tego sesja zostawałaby na serwerze do restartowania SQL Servera czy czyszczenia osieroconych sesji.</summary>
    public void StopNow()
    {
        if (!Running) return;
        Running = false;
        try
        {
            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            // A shorter 10-second timeout keeps shutdown bounded.
            using var cmd = new SqlCommand(DropSql(), conn) { CommandTimeout = 10 };
            cmd.ExecuteNonQuery();
        }
        catch (SqlException) { /* best effort */ }
        catch (InvalidOperationException) { }
    }

    /// <summary>Usuwa z serwera stare sesje tej appki (domknięta appka, crash). Aktywne młodsze niż 12 h (ktoś inny może podsłuchiwać) — nietykane.</summary>
    private static async Task CleanupOrphansAsync(SqlConnection conn, CancellationToken ct)
    {
        try
        {
            // Concatenates one DROP per matching session into @sql. A session matches if it is
            // defined but not running (no dm_xe_sessions row) or was created more than 12 hours
            // ago, compared in UTC. If nothing matches, @sql stays empty and nothing executes.
            await ExecAsync(conn,
@"DECLARE @sql nvarchar(max) = N'';
SELECT @sql += N'DROP EVENT SESSION ' + QUOTENAME(es.name) + N' ON SERVER; '
FROM sys.server_event_sessions es
LEFT JOIN sys.dm_xe_sessions xs ON xs.name = es.name
WHERE es.name LIKE N'SQLens_Podsluch_%' AND (xs.address IS NULL OR xs.create_time < DATEADD(hour, -12, GETUTCDATE()));
IF @sql <> N'' EXEC (@sql);", ct);
        }
        catch (SqlException) { /* best effort */ }
    }

    private string CreateSql(XeCaptureOptions o)
    {
        // Filters are added only for non-empty options, and the SQLens exclusion is always added,
        // so pred is never empty and WHERE () stays valid.
        var preds = new List<string>();
        // Values go in as N'...' literals with apostrophes doubled by Esc, since the predicate is
        // part of the DDL text.
        if (!string.IsNullOrEmpty(o.Host)) preds.Add($"sqlserver.client_hostname = N'{Esc(o.Host)}'");
        if (!string.IsNullOrEmpty(o.Program)) preds.Add($"sqlserver.client_app_name = N'{Esc(o.Program)}'");
        if (!string.IsNullOrEmpty(o.Login)) preds.Add($"sqlserver.username = N'{Esc(o.Login)}'");
        if (!string.IsNullOrEmpty(o.Database)) preds.Add($"sqlserver.database_name = N'{Esc(o.Database)}'");
        preds.Add("NOT sqlserver.like_i_sql_unicode_string(sqlserver.client_app_name, N'SQLens%')");
        var pred = string.Join(" AND ", preds);
        var sb = new StringBuilder();
        sb.AppendLine($"CREATE EVENT SESSION {Quote(SessionName)} ON SERVER");
        // Attached to every event. event_sequence drives ordering and gap counting in
        // ReadNewAsync, while session_id and database_name are read back as columns.
        var action = "ACTION (sqlserver.client_hostname, sqlserver.client_app_name, sqlserver.username, sqlserver.session_id, sqlserver.database_name, package0.event_sequence)";
        sb.AppendLine($"ADD EVENT sqlserver.sql_batch_completed ({action} WHERE ({pred})),");
        sb.AppendLine($"ADD EVENT sqlserver.rpc_completed ({action} WHERE ({pred})),");
        if (o.Statements)
            sb.AppendLine($"ADD EVENT sqlserver.sp_statement_completed (SET collect_object_name = 1, collect_statement = 1 {action} WHERE ({pred})),");
        // Always last, so it has no trailing comma; only errors of severity 11 or higher are
        // captured.
        sb.AppendLine($"ADD EVENT sqlserver.error_reported ({action} WHERE (severity >= 11 AND {pred}))");
        // Holds at most 10000 events or 8192 KB; older events are evicted and show up as sequence
        // gaps.
        sb.AppendLine("ADD TARGET package0.ring_buffer (SET max_events_limit = 10000, max_memory = 8192)");
        // ALLOW_SINGLE_EVENT_LOSS lets the server discard events under pressure, and these are
        // counted in droppedCount. With a dispatch latency of 1 second, events appear in the
        // buffer about a second after they happen.
        sb.AppendLine("WITH (MAX_DISPATCH_LATENCY = 1 SECONDS, STARTUP_STATE = OFF, EVENT_RETENTION_MODE = ALLOW_SINGLE_EVENT_LOSS, TRACK_CAUSALITY = OFF);");
        return sb.ToString();
    }

    /// <summary>
    /// The existence check makes the drop repeatable; the name is escaped as a literal and
    /// bracket-quoted as an identifier.
    /// </summary>
    private string DropSql() => $"IF EXISTS (SELECT 1 FROM sys.server_event_sessions WHERE name = N'{Esc(SessionName)}') DROP EVENT SESSION {Quote(SessionName)} ON SERVER;";

    /// <summary>Nowe zdarzenia od ostatniego odczytu (monotoniczne event_sequence z akcji — nic nie traci w warstwie odczytu).</summary>
    public async Task<List<XeEvent>> ReadNewAsync(CancellationToken ct)
    {
        var events = new List<XeEvent>();
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        // Reads the target XML once into @x and shreds only events whose sequence is above @last,
        // since the buffer returns everything it holds. If the session is gone, @x is NULL, no
        // rows come back, and the second SELECT yields NULL.
        const string sql =
@"DECLARE @x xml = (SELECT TOP (1) CAST(t.target_data AS xml)
                  FROM sys.dm_xe_session_targets t
                  JOIN sys.dm_xe_sessions s ON s.address = t.event_session_address
                  WHERE s.name = @name AND t.target_name = N'ring_buffer');
SELECT e.x.value('(action[@name=""event_sequence""]/value)[1]', 'bigint') AS seq,
       e.x.value('@timestamp', 'datetime2(3)') AS ts,
       e.x.value('@name', 'nvarchar(60)') AS ev,
       e.x.value('(data[@name=""object_name""]/value)[1]', 'nvarchar(400)') AS obj,
       e.x.value('(data[@name=""object_type""]/text)[1]', 'nvarchar(60)') AS objtype,
       e.x.value('(data[@name=""nest_level""]/value)[1]', 'int') AS nest,
       e.x.value('(data[@name=""duration""]/value)[1]', 'bigint') AS duration,
       e.x.value('(data[@name=""cpu_time""]/value)[1]', 'bigint') AS cpu,
       e.x.value('(data[@name=""logical_reads""]/value)[1]', 'bigint') AS reads,
       e.x.value('(data[@name=""writes""]/value)[1]', 'bigint') AS writes,
       e.x.value('(data[@name=""row_count""]/value)[1]', 'bigint') AS row_count,
       COALESCE(e.x.value('(data[@name=""batch_text""]/value)[1]', 'nvarchar(max)'),
                e.x.value('(data[@name=""statement""]/value)[1]', 'nvarchar(max)'),
                e.x.value('(data[@name=""message""]/value)[1]', 'nvarchar(max)')) AS txt,
       e.x.value('(data[@name=""error_number""]/value)[1]', 'int') AS err,
       e.x.value('(data[@name=""severity""]/value)[1]', 'int') AS sev,
       e.x.value('(action[@name=""session_id""]/value)[1]', 'int') AS spid,
       e.x.value('(action[@name=""database_name""]/value)[1]', 'nvarchar(256)') AS db
FROM @x.nodes('RingBufferTarget/event[(action[@name=""event_sequence""]/value)[1] > sql:variable(""@last"")]') e(x);
SELECT @x.value('(RingBufferTarget/@droppedCount)[1]', 'bigint');";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeout };
        cmd.Parameters.AddWithValue("@name", SessionName);
        cmd.Parameters.AddWithValue("@last", _lastSeq);
        // The current local offset is added to every UTC timestamp in this batch.
        var offset = DateTimeOffset.Now.Offset;   // dm_xe_* trzyma czas w UTC
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // Rows without an event_sequence cannot be ordered and are skipped.
                if (r.IsDBNull(0)) continue;
                var name = Str(2) ?? "";
                events.Add(new XeEvent
                {
                    Seq = r.GetInt64(0),
                    Time = r.IsDBNull(1) ? DateTime.Now : r.GetDateTime(1) + offset,
                    Kind = name switch { "sql_batch_completed" => XeKind.Batch, "rpc_completed" => XeKind.Rpc, "sp_statement_completed" => XeKind.Statement, _ => XeKind.Error },
                    ObjectName = Str(3),
                    ObjectType = Str(4),
                    NestLevel = Int(5) ?? 0,
                    DurationUs = Math.Max(0, Long(6)),
                    CpuUs = Long(7),
                    Reads = Long(8),
                    Writes = Long(9),
                    RowCount = Long(10),
                    Text = (Str(11) ?? "").Trim(),
                    ErrorNumber = Int(12),
                    Severity = Int(13),
                    SessionId = Int(14) ?? 0,
                    Database = Str(15) ?? ""
                });
            }
            // droppedCount is cumulative, so only its growth counts: for example, from 5 to 12
            // adds 7 to Lost and stores 12.
            if (await r.NextResultAsync(ct) && await r.ReadAsync(ct) && !r.IsDBNull(0))
            {
                var dropped = r.GetInt64(0);
                if (dropped > _droppedByServer)
                {
                    Lost += dropped - _droppedByServer;
                    _droppedByServer = dropped;
                }
            }

            // These local helpers capture r and may be declared after their use.
            string? Str(int i) => r.IsDBNull(i) ? null : r.GetString(i);
            long Long(int i) => r.IsDBNull(i) ? 0 : r.GetInt64(i);
            int? Int(int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
        }

        // Sorted ascending because gap detection below needs increasing sequences.
        events.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        foreach (var e in events)
        {
            // For example, with _lastSeq at 100 and the next event at 104, Lost grows by 3 because
            // 101–103 were evicted before being read.
            if (_lastSeq > 0 && e.Seq > _lastSeq + 1) Lost += e.Seq - _lastSeq - 1;   // „okno czasu” w ring buffer
            _lastSeq = e.Seq;
        }
        return events;
    }

    private static async Task ExecAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeout };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Doubles closing brackets, so a]b becomes [a]]b].
    /// </summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
    private static string Esc(string s) => s.Replace("'", "''");

    /// <summary>
    /// Two groups of server error numbers get a fuller message (a permission hint with GRANT
    /// statements, or a rejected session definition), followed by the server text; any other error
    /// passes the server message through unchanged.
    /// </summary>
    public static string FriendlyError(SqlException ex) => ex.Number switch
    {
        229 or 262 or 297 or 300 or 15247 =>
            "Brak uprawnień do podsłuchu. Potrzebne są uprawnienia serwera ALTER ANY EVENT SESSION oraz VIEW SERVER STATE (np. rola sysadmin). Poproś administratora o:\n\nGRANT ALTER ANY EVENT SESSION TO [login];\nGRANT VIEW SERVER STATE TO [login];\n\nSzczegóły serwera: " + ex.Message,
        25602 or 25623 or 25706 =>
            "Serwer nie przyjął definicji sesji Extended Events (starsza wersja SQL Server albo Azure SQL Database?).\n\n" + ex.Message,
        _ => ex.Message
    };
}
