/*
 * Collects one point-in-time health snapshot of a SQL Server instance by running a series of DMV
 * and msdb queries over a single connection to master, then grades the collected values into a
 * list of issues. LoadAsync runs each query inside a local Section wrapper, so a failing query
 * adds a message to the snapshot's Errors and the later sections still run; only cancellation
 * stops the sequence. Sections fill the shared HealthSnapshot in a fixed order, and the database
 * list must be loaded before log usage and backup dates are attached to it. The previous snapshot
 * is used only to turn the cumulative batch counter into a rate, and Evaluate runs last over
 * everything gathered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Zbiera punktowe migawki zdrowia instancji SQL Server z widoków DMV, bez przechowywania historii
/// (liczniki narastające liczone są od startu usługi). Tempo zapytań wylicza się z różnicy względem poprzedniej migawki.
/// </summary>
public static class ServerHealth
{
    /// <summary>
    /// Command timeout in seconds, applied by Reader to every query.
    /// </summary>
    private const int Timeout = 30;

    /// <summary>Oczekiwania nieistotne dla oceny – bezczynne wątki systemowe i kolejki; pomijane w zestawieniu.</summary>
    private const string BenignWaits =
        "N'BROKER_EVENTHANDLER', N'BROKER_RECEIVE_WAITFOR', N'BROKER_TASK_STOP', N'BROKER_TO_FLUSH', N'BROKER_TRANSMITTER',\r\n"
        + "N'CHECKPOINT_QUEUE', N'CHKPT', N'CLR_AUTO_EVENT', N'CLR_MANUAL_EVENT', N'CLR_SEMAPHORE', N'DBMIRROR_DBM_EVENT',\r\n"
        + "N'DBMIRROR_EVENTS_QUEUE', N'DBMIRROR_WORKER_QUEUE', N'DBMIRRORING_CMD', N'DIRTY_PAGE_POLL', N'DISPATCHER_QUEUE_SEMAPHORE',\r\n"
        + "N'EXECSYNC', N'FSAGENT', N'FT_IFTS_SCHEDULER_IDLE_WAIT', N'FT_IFTSHC_MUTEX', N'KSOURCE_WAKEUP', N'LAZYWRITER_SLEEP',\r\n"
        + "N'LOGMGR_QUEUE', N'MEMORY_ALLOCATION_EXT', N'ONDEMAND_TASK_QUEUE', N'PARALLEL_REDO_DRAIN_WORKER', N'PARALLEL_REDO_LOG_CACHE',\r\n"
        + "N'PARALLEL_REDO_TRAN_LIST', N'PARALLEL_REDO_WORKER_SYNC', N'PARALLEL_REDO_WORKER_WAIT_WORK', N'PREEMPTIVE_XE_GETTARGETSTATE',\r\n"
        + "N'QDS_ASYNC_QUEUE', N'QDS_CLEANUP_STALE_QUERIES_TASK_MAIN_LOOP_SLEEP', N'QDS_PERSIST_TASK_MAIN_LOOP_SLEEP', N'QDS_SHUTDOWN_QUEUE',\r\n"
        + "N'REDO_THREAD_PENDING_WORK', N'REQUEST_FOR_DEADLOCK_SEARCH', N'RESOURCE_QUEUE', N'SERVER_IDLE_CHECK', N'SNI_HTTP_ACCEPT',\r\n"
        + "N'SOS_WORK_DISPATCHER', N'SP_SERVER_DIAGNOSTICS_SLEEP', N'SQLTRACE_BUFFER_FLUSH', N'SQLTRACE_INCREMENTAL_FLUSH_SLEEP',\r\n"
        + "N'SQLTRACE_WAIT_ENTRIES', N'VDI_CLIENT_OTHER', N'WAIT_FOR_RESULTS', N'WAITFOR', N'WAITFOR_TASKSHUTDOWN', N'WAIT_XTP_RECOVERY',\r\n"
        + "N'WAIT_XTP_HOST_WAIT', N'WAIT_XTP_OFFLINE_CKPT_NEW_LOG', N'WAIT_XTP_CKPT_CLOSE', N'XE_DISPATCHER_JOIN', N'XE_DISPATCHER_WAIT',\r\n"
        + "N'XE_TIMER_EVENT', N'SOS_SCHEDULER_YIELD_IDLE', N'BACKUPIO', N'BACKUPBUFFER', N'BACKUPTHREAD'";

    /// <summary>
    /// Returns the filled snapshot even when some sections failed, so callers read Errors to know
    /// which parts are missing. Opening the connection happens outside any Section, so a connection
    /// failure propagates as an exception. Passing a previous snapshot of the same server enables
    /// BatchPerSec, and null skips the rate calculation.
    /// </summary>
    public static async Task<HealthSnapshot> LoadAsync(string connectionString, HealthSnapshot? previous, CancellationToken ct)
    {
        // Forces master as the database whatever catalog the given string names, since the queries
        // read server-wide views and msdb; the application name labels these sessions on the
        // server.
        var csb = new SqlConnectionStringBuilder(connectionString)
        {
            ApplicationName = "SQLens – pulpit zdrowia",
            InitialCatalog = "master",
        };
        // All sections write into this one instance, and Evaluate reads it once they are done.
        var s = new HealthSnapshot();

        // One connection serves every section, so each reader must be disposed before the next
        // query starts; a connection holds only one open reader unless multiple active result sets
        // are enabled.
        await using var conn = new SqlConnection(csb.ConnectionString);
        await conn.OpenAsync(ct);

        // Runs one block and turns any failure other than cancellation into a "name: message"
        // entry in Errors. OperationCanceledException is rethrown so the whole load stops when ct
        // is cancelled.
        async Task Section(string name, Func<Task> body)
        {
            try { await body(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { s.Errors.Add($"{name}: {ex.Message}"); }
        }

        await Section("Informacje o serwerze", async () =>
        {
            // Single-row query: columns 6 to 8 are converted from kB to MB in SQL, and column 9 is
            // the configured max server memory in MB, which Evaluate compares with the unlimited
            // value.
            await using var r = await Reader(conn, "SELECT @@SERVERNAME, CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')), CONVERT(nvarchar(128), SERVERPROPERTY('ProductLevel')),\r\n" +
                       "       CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), i.sqlserver_start_time, i.cpu_count, i.physical_memory_kb / 1024,\r\n" +
                       "       i.committed_kb / 1024, i.committed_target_kb / 1024,\r\n" +
                       "       (SELECT CONVERT(bigint, value_in_use) FROM sys.configurations WHERE name = N'max server memory (MB)')\r\n" +
                       "FROM sys.dm_os_sys_info i;", ct);
            if (await r.ReadAsync(ct))
            {
                s.Server = Str(r, 0);
                // The major number before the first dot picks the name, e.g. version 16.0.4135.4
                // with level RTM gives "SQL Server 2022 RTM (16.0.4135.4)".
                s.Version = $"{VersionName(Str(r, 1))} {Str(r, 2)} ({Str(r, 1)})";
                s.Edition = Str(r, 3);
                // A null start time stays null, so Evaluate skips the recent-restart notice.
                s.StartTime = r.IsDBNull(4) ? null : r.GetDateTime(4);
                s.CpuCount = Convert.ToInt32(r.GetValue(5));
                s.PhysicalMemoryMb = Convert.ToInt64(r.GetValue(6));
                s.CommittedMb = Convert.ToInt64(r.GetValue(7));
                s.TargetMb = Convert.ToInt64(r.GetValue(8));
                // A missing configuration row becomes 0, which never triggers the unlimited-memory
                // warning.
                s.MaxServerMemoryMb = r.IsDBNull(9) ? 0 : Convert.ToInt64(r.GetValue(9));
            }
        });

        // Zużycie procesora w czasie – ostatnie 60 pomiarów z bufora pierścieniowego monitora harmonogramu (zeruje się po restarcie usługi)
        await Section("Procesor", async () =>
        {
            // Each ring-buffer timestamp is in milliseconds on the same tick clock as ms_ticks, so
            // its age is subtracted from GETDATE() to get wall-clock time; rows come newest first
            // so TOP keeps the latest samples.
            await using var r = await Reader(conn, "DECLARE @now bigint = (SELECT ms_ticks FROM sys.dm_os_sys_info);\r\n" +
                       "SELECT TOP (60) DATEADD(ms, -1 * (@now - x.[timestamp]), GETDATE()),\r\n" +
                       "       x.rec.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int'),\r\n" +
                       "       x.rec.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int')\r\n" +
                       "FROM (SELECT [timestamp], CONVERT(xml, record) AS rec FROM sys.dm_os_ring_buffers\r\n" +
                       "      WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%') x\r\n" +
                       "ORDER BY x.[timestamp] DESC;", ct);
            var points = new List<CpuPoint>();
            while (await r.ReadAsync(ct))
            {
                // A missing SQL utilization counts as 0, and a missing idle value is taken as
                // whatever SQL did not use, which makes the share of other processes 0.
                int sql = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                int idle = r.IsDBNull(2) ? (100 - sql) : r.GetInt32(2);
                // Other processes get 100 − idle − sql, clamped at 0; for example sql 40 and idle
                // 50 give 10.
                points.Add(new CpuPoint(r.GetDateTime(0), sql, Math.Max(0, 100 - idle - sql)));
            }
            // The query returned newest first; reversing leaves Cpu in chronological order.
            points.Reverse();
            s.Cpu.AddRange(points);
        });

        // Liczniki wydajności na żywo: PLE, oczekujące przydziały pamięci, tempo zapytań z różnicy liczników narastających
        await Section("Liczniki wydajności", async () =>
        {
            // LIKE on object_name matches the counter object whatever instance prefix it carries,
            // and RTRIM removes the padding of the fixed-width counter_name so it equals the
            // switch cases.
            await using var r = await Reader(conn, "SELECT RTRIM(counter_name), cntr_value FROM sys.dm_os_performance_counters\r\n"
                + "WHERE (object_name LIKE N'%Buffer Manager%' AND counter_name = N'Page life expectancy')\r\n"
                + "   OR (object_name LIKE N'%Memory Manager%' AND counter_name = N'Memory Grants Pending')\r\n"
                + "   OR (object_name LIKE N'%SQL Statistics%' AND counter_name = N'Batch Requests/sec');", ct);
            while (await r.ReadAsync(ct))
            {
                // Each row is matched by counter name; a counter not returned leaves its property
                // as it was, and Evaluate skips checks on unset values.
                long v = Convert.ToInt64(r.GetValue(1));
                switch (Str(r, 0))
                {
                    case "Page life expectancy": s.PageLifeExpectancy = v; break;
                    case "Memory Grants Pending": s.MemoryGrantsPending = v; break;
                    case "Batch Requests/sec": s.BatchRequestsTotal = v; break;
                }
            }
            // Batch Requests/sec is a cumulative count since startup, so the rate is the
            // difference of two snapshots over their elapsed seconds: 1,000 more batches in 10 s
            // gives 100 per second. A lower count than before (service restart) or no elapsed time
            // leaves the rate uncomputed.
            if (previous?.BatchRequestsTotal is { } before && s.BatchRequestsTotal is { } now && now >= before)
            {
                double sec = (s.Taken - previous.Taken).TotalSeconds;
                if (sec > 0) s.BatchPerSec = (now - before) / sec;
            }
        });

        await Section("Sesje i blokady", async () =>
        {
            // Counts user sessions, user requests other than this connection's own, and blocked
            // requests; the last column is the longest blocked wait in seconds, 0 when nothing is
            // blocked.
            await using var r = await Reader(conn, "SELECT (SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 1),\r\n" +
                       "       (SELECT COUNT(*) FROM sys.dm_exec_requests r JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id\r\n" +
                       "        WHERE s.is_user_process = 1 AND r.session_id <> @@SPID),\r\n" +
                       "       (SELECT COUNT(*) FROM sys.dm_exec_requests WHERE blocking_session_id <> 0),\r\n" +
                       "       (SELECT ISNULL(MAX(wait_time), 0) / 1000.0 FROM sys.dm_exec_requests WHERE blocking_session_id <> 0);", ct);
            if (await r.ReadAsync(ct))
            {
                s.UserSessions = Convert.ToInt32(r.GetValue(0));
                s.ActiveRequests = Convert.ToInt32(r.GetValue(1));
                s.BlockedSessions = Convert.ToInt32(r.GetValue(2));
                s.MaxBlockedWaitSec = Convert.ToDouble(r.GetValue(3));
            }
        });

        // Transakcje otwarte ponad 5 minut (trzymają blokady, nie pozwalają zwolnić logu)
        await Section("Długie transakcje", async () =>
        {
            // Returns at most 20 user transactions, oldest first; OUTER APPLY takes one database
            // of a transaction that spans several, or an empty name when none is recorded. Age is
            // whole seconds divided by 60, so 7.5 means seven and a half minutes.
            await using var r = await Reader(conn, "SELECT TOP (20) st.session_id, es.login_name, ISNULL(es.host_name, N''), ISNULL(es.program_name, N''),\r\n" +
                       "       ISNULL(DB_NAME(dt.database_id), N''), at.transaction_begin_time, DATEDIFF(second, at.transaction_begin_time, GETDATE()) / 60.0\r\n" +
                       "FROM sys.dm_tran_active_transactions at\r\n" +
                       "JOIN sys.dm_tran_session_transactions st ON st.transaction_id = at.transaction_id\r\n" +
                       "JOIN sys.dm_exec_sessions es ON es.session_id = st.session_id AND es.is_user_process = 1\r\n" +
                       "OUTER APPLY (SELECT TOP (1) database_id FROM sys.dm_tran_database_transactions d WHERE d.transaction_id = at.transaction_id) dt\r\n" +
                       "WHERE at.transaction_begin_time < DATEADD(minute, -5, GETDATE())\r\n" +
                       "ORDER BY at.transaction_begin_time;", ct);
            while (await r.ReadAsync(ct))
                s.LongTransactions.Add(new LongTran(Convert.ToInt32(r.GetValue(0)), Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), r.GetDateTime(5), Convert.ToDouble(r.GetValue(6))));
        });

        await Section("Oczekiwania", async () =>
        {
            // BenignWaits is spliced into the NOT IN list, so it must stay a comma-separated list
            // of quoted literals. The percentage is each wait's share of all waits left after
            // filtering, not only of the ten returned.
            await using var r = await Reader(conn, "WITH w AS (\r\n    SELECT wait_type, wait_time_ms, waiting_tasks_count FROM sys.dm_os_wait_stats\r\n    WHERE wait_time_ms > 0 AND wait_type NOT IN ("
                + BenignWaits + ")\r\n      AND wait_type NOT LIKE N'SLEEP%' AND wait_type NOT LIKE N'PREEMPTIVE_OS_%' AND wait_type NOT LIKE N'%QUEUE%'\r\n"
                + "      AND wait_type NOT LIKE N'HADR_%' AND wait_type NOT LIKE N'XE_%' AND wait_type NOT LIKE N'PWAIT_%')\r\n"
                + "SELECT TOP (10) wait_type, wait_time_ms / 1000.0, 100.0 * wait_time_ms / SUM(wait_time_ms) OVER (), waiting_tasks_count\r\n"
                + "FROM w ORDER BY wait_time_ms DESC;", ct);
            while (await r.ReadAsync(ct))
            {
                string type = Str(r, 0);
                s.Waits.Add(new WaitInfo(type, Convert.ToDouble(r.GetValue(1)), Convert.ToDouble(r.GetValue(2)), Convert.ToInt64(r.GetValue(3)), WaitMeaning(type)));
            }
        });

        await Section("Bazy danych", async () =>
        {
            // Sizes come from sys.master_files in 8 KB pages, summed per database by file type (0
            // data, 1 log) and converted to MB: 1,280 pages × 8 / 1024 = 10 MB. tempdb (id 2) and
            // database snapshots are left out, and the LEFT JOIN keeps a database with no file
            // rows at 0 MB.
            await using var r = await Reader(conn, "SELECT d.name, d.state_desc, d.recovery_model_desc, d.log_reuse_wait_desc,\r\n" +
                       "       SUM(CASE WHEN mf.type = 0 THEN CONVERT(bigint, mf.size) ELSE 0 END) * 8 / 1024.0,\r\n" +
                       "       SUM(CASE WHEN mf.type = 1 THEN CONVERT(bigint, mf.size) ELSE 0 END) * 8 / 1024.0\r\n" +
                       "FROM sys.databases d\r\nLEFT JOIN sys.master_files mf ON mf.database_id = d.database_id\r\n" +
                       "WHERE d.database_id <> 2 AND d.source_database_id IS NULL\r\n" +
                       "GROUP BY d.name, d.state_desc, d.recovery_model_desc, d.log_reuse_wait_desc\r\nORDER BY d.name;", ct);
            while (await r.ReadAsync(ct))
                s.Databases.Add(new DbHealth { Name = Str(r, 0), State = Str(r, 1), Recovery = Str(r, 2), LogReuseWait = Str(r, 3), DataMb = Convert.ToDouble(r.GetValue(4)), LogMb = Convert.ToDouble(r.GetValue(5)) });
        });

        await Section("Wykorzystanie logów", async () =>
        {
            // Must run after the database section, because it only fills LogUsedPct on entries
            // already in Databases, matched by exact name; column 2 is the percentage of log space
            // used. Rows for tempdb find no entry and are ignored.
            await using var r = await Reader(conn, "DBCC SQLPERF(LOGSPACE) WITH NO_INFOMSGS;", ct);
            while (await r.ReadAsync(ct))
            {
                string name = Str(r, 0);
                var db = s.Databases.FirstOrDefault(d => d.Name == name);
                if (db != null) db.LogUsedPct = Convert.ToDouble(r.GetValue(2));
            }
        });

        await Section("Kopie zapasowe (msdb)", async () =>
        {
            await using var r = await Reader(conn, "SELECT database_name,\r\n" +
                       "       MAX(CASE WHEN type = 'D' THEN backup_finish_date END),\r\n" +
                       "       MAX(CASE WHEN type = 'I' THEN backup_finish_date END),\r\n" +
                       "       MAX(CASE WHEN type = 'L' THEN backup_finish_date END)\r\nFROM msdb.dbo.backupset\r\n" +
                       "WHERE is_copy_only = 0 OR type = 'D'\r\nGROUP BY database_name;", ct);
            while (await r.ReadAsync(ct))
            {
                // Matched case-insensitively, unlike the log section; history for a database not
                // in the list is ignored.
                var db = s.Databases.FirstOrDefault(d => d.Name.Equals(Str(r, 0), StringComparison.OrdinalIgnoreCase));
                if (db != null)
                {
                    db.LastFull = r.IsDBNull(1) ? null : r.GetDateTime(1);
                    db.LastDiff = r.IsDBNull(2) ? null : r.GetDateTime(2);
                    db.LastLog = r.IsDBNull(3) ? null : r.GetDateTime(3);
                }
            }
        });

        await Section("Dyski", async () =>
        {
            // DISTINCT leaves one row per volume holding any database file, however many files it
            // holds; byte counts are divided by 2^30 to give GB.
            await using var r = await Reader(conn, "SELECT DISTINCT vs.volume_mount_point, ISNULL(vs.logical_volume_name, N''),\r\n" +
                       "       vs.total_bytes / 1073741824.0, vs.available_bytes / 1073741824.0\r\n" +
                       "FROM sys.master_files mf\r\nCROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) vs;", ct);
            while (await r.ReadAsync(ct))
                s.Disks.Add(new DiskHealth { Volume = Str(r, 0), Label = Str(r, 1), TotalGb = Convert.ToDouble(r.GetValue(2)), FreeGb = Convert.ToDouble(r.GetValue(3)) });
        });

        await Section("SQL Server Agent", async () =>
        {
            // The status reader is closed before the job query on the same connection; no matching
            // service row leaves AgentStatus unset, so Evaluate skips the status check.
            await using (var r = await Reader(conn, "SELECT TOP (1) status_desc FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server Agent%';", ct))
                if (await r.ReadAsync(ct)) s.AgentStatus = Str(r, 0);
            // Job outcome rows (step 0) with failed status, newest first, capped at 500. The
            // filter on the integer yyyymmdd run_date only works by whole days, so it reaches back
            // to yesterday's midnight and the exact 24-hour cutoff is applied below.
            await using var jobs = await Reader(conn, "SELECT TOP (500) jb.name, msdb.dbo.agent_datetime(h.run_date, h.run_time), ISNULL(h.message, N'')\r\n" +
                           "FROM msdb.dbo.sysjobhistory h\r\nJOIN msdb.dbo.sysjobs jb ON jb.job_id = h.job_id\r\n" +
                           "WHERE h.step_id = 0 AND h.run_status = 0\r\n" +
                           "  AND h.run_date >= CONVERT(int, CONVERT(char(8), DATEADD(day, -1, GETDATE()), 112))\r\nORDER BY h.run_date DESC, h.run_time DESC;", ct);
            while (await jobs.ReadAsync(ct))
            {
                var when = jobs.GetDateTime(1);
                // Keeps only failures within the last 24 hours of local time: loading at 09:00, a
                // run at 08:00 yesterday is dropped.
                if (when >= DateTime.Now.AddDays(-1)) s.FailedJobs.Add(new JobFailure(Str(jobs, 0), when, Str(jobs, 2)));
            }
        });

        // Evaluate runs even when sections failed, so it has to treat unset values as unknown.
        Evaluate(s);
        return s;
    }

    /// <summary>
    /// Every query gets the same Timeout; the caller owns the returned reader and must dispose it
    /// before the next query on this connection.
    /// </summary>
    private static async Task<SqlDataReader> Reader(SqlConnection conn, string sql, CancellationToken ct)
    {
        var cmd = new SqlCommand(sql, conn) { CommandTimeout = Timeout };
        return await cmd.ExecuteReaderAsync(ct);
    }

    /// <summary>
    /// NULL becomes an empty string and any other type goes through Convert.ToString, so numeric
    /// columns can be read as text.
    /// </summary>
    private static string Str(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? "";

    /// <summary>
    /// Only the part before the first dot is looked up; an unknown or empty version yields plain
    /// "SQL Server", and "15.0.2000.5" yields "SQL Server 2019".
    /// </summary>
    private static string VersionName(string version) => version.Split('.')[0] switch
    {
        "17" => "SQL Server 2025",
        "16" => "SQL Server 2022",
        "15" => "SQL Server 2019",
        "14" => "SQL Server 2017",
        "13" => "SQL Server 2016",
        "12" => "SQL Server 2014",
        "11" => "SQL Server 2012",
        "10" => "SQL Server 2008",
        _ => "SQL Server",
    };

    /// <summary>
    /// Appends issues to s.Issues category by category, then reorders them by level, highest first;
    /// it also writes Level and Remarks into each database entry.
    /// </summary>
    private static void Evaluate(HealthSnapshot s)
    {
        var issues = s.Issues;

        // procesor
        if (s.CpuAvg10 is { } cpu)
        {
            // An average of 85 % or more is critical, from 65 % a warning; below that nothing is
            // added.
            if (cpu >= 85) issues.Add(new HealthIssue(HealthLevel.Crit, "Procesor", $"Średnie obciążenie procesora w ostatnich 10 min: {cpu:0} %", "Sprawdź „Najwolniejsze zapytania” i monitor sesji"));
            else if (cpu >= 65) issues.Add(new HealthIssue(HealthLevel.Warn, "Procesor", $"Podwyższone obciążenie procesora w ostatnich 10 min: {cpu:0} %", null));
        }

        // pamięć
        if (s.PageLifeExpectancy is { } ple && ple < 300) issues.Add(new HealthIssue(HealthLevel.Warn, "Pamięć", $"Page life expectancy: {ple:N0} s (poniżej 300 s) – strony szybko wypadają z bufora", "Za mało pamięci dla SQL Server albo zapytania czytające całe tabele"));
        // Any pending grant, even one, is critical.
        if (s.MemoryGrantsPending is { } grants && grants > 0) issues.Add(new HealthIssue(HealthLevel.Crit, "Pamięć", $"Zapytania czekające na przydział pamięci: {s.MemoryGrantsPending}", null));
        // 2147483647 (int.MaxValue) is the value this warning treats as unset; a 0 from a missing
        // row or an unknown physical memory size never triggers it.
        if (s.MaxServerMemoryMb >= 2147483647 && s.PhysicalMemoryMb > 0)
            issues.Add(new HealthIssue(HealthLevel.Warn, "Pamięć", "„max server memory” nie jest ustawione – SQL Server może zabrać całą pamięć systemu", $"Typowo: pamięć fizyczna ({s.PhysicalMemoryMb / 1024.0:N0} GB) minus 2–4 GB dla Windows"));

        // blokady
        if (s.BlockedSessions > 0)
            issues.Add(new HealthIssue(s.MaxBlockedWaitSec >= 30 ? HealthLevel.Crit : HealthLevel.Warn, "Blokady", $"Zablokowane sesje: {s.BlockedSessions}, najdłuższe oczekiwanie {s.MaxBlockedWaitSec:N0} s", "Szczegóły i KILL: Narzędzia › Monitor sesji i blokad"));

        // długie transakcje
        foreach (var t in s.LongTransactions.Take(5))
            issues.Add(new HealthIssue(t.Minutes >= 30 ? HealthLevel.Crit : HealthLevel.Warn, "Transakcje", $"Otwarta transakcja od {t.Minutes:N0} min – SPID {t.Spid}, {t.Login}, {t.Host}, {t.Program} ({t.Database})", "Długa transakcja trzyma blokady i nie pozwala zwolnić logu"));

        // bazy
        foreach (var d in s.Databases)
        {
            // Remarks for one database; level ends as the most severe level passed to Note.
            var notes = new List<string>();
            var level = HealthLevel.Ok;
            // Relies on HealthLevel values being ordered by severity, as every comparison with
            // Warn and Crit in this method does.
            void Note(HealthLevel n, string text) { notes.Add(text); if (n > level) level = n; }

            // Any state other than ONLINE is critical except OFFLINE, which is a warning; these
            // databases skip the backup and log checks.
            if (d.State != "ONLINE") Note(d.State == "OFFLINE" ? HealthLevel.Warn : HealthLevel.Crit, "stan " + d.State);
            else
            {
                // model is exempt only from backup-age checks; log backup and log usage are still
                // graded.
                if (!d.Name.Equals("model", StringComparison.OrdinalIgnoreCase))
                {
                    // latest is the newer of the full and differential dates, with nulls ignored.
                    // Full 10 days ago plus a differential 2 hours ago gives no remark; without
                    // the differential it is critical; a full 3 days ago alone gives a warning.
                    var latest = new[] { d.LastFull, d.LastDiff }.Max();
                    if (d.LastFull is null) Note(HealthLevel.Crit, "brak pełnej kopii");
                    else if (d.LastFull < DateTime.Now.AddDays(-7) && latest < DateTime.Now.AddDays(-1)) Note(HealthLevel.Crit, $"pełna kopia sprzed {(int)(DateTime.Now - d.LastFull.Value).TotalDays} dni");
                    else if (latest < DateTime.Now.AddHours(-26)) Note(HealthLevel.Warn, "brak kopii z ostatniej doby");
                }
                // Full or bulk-logged databases with at least one full backup need a log backup
                // within 24 hours; with no full backup yet this check does not apply.
                if (d.Recovery is "FULL" or "BULK_LOGGED" && d.LastFull is not null && (d.LastLog is null || d.LastLog < DateTime.Now.AddHours(-24)))
                    Note(HealthLevel.Crit, "model FULL bez kopii logu z ostatniej doby – log będzie rósł");
                // Log usage is graded only for logs of at least 256 MB, so small, nearly full logs
                // raise no remark; the log reuse wait reason is shown alongside.
                if (d.LogUsedPct is { } used && d.LogMb >= 256)
                {
                    if (used >= 90) Note(HealthLevel.Crit, $"log zajęty w {used:0} % ({d.LogReuseWait})");
                    else if (used >= 75) Note(HealthLevel.Warn, $"log zajęty w {used:0} % ({d.LogReuseWait})");
                }
            }
            // Level and Remarks are overwritten on each evaluation, with remarks joined in the
            // order the checks ran.
            d.Level = level;
            d.Remarks = notes.Count == 0 ? "" : string.Join("; ", notes);
        }
        // bazy z uwagami – do 4 osobno, więcej jednym zbiorczym wpisem na poziom
        foreach (var grp in s.Databases.Where(d => d.Level >= HealthLevel.Warn).GroupBy(d => d.Level).OrderByDescending(g => g.Key))
        {
            // Levels are processed critical first; up to four databases get one issue each, more
            // are merged into one issue naming the first eight alphabetically, e.g. 11 databases
            // list eight names plus a count of 3 others.
            var list = grp.OrderBy(d => d.Name).ToList();
            if (list.Count <= 4)
                foreach (var d in list)
                    issues.Add(new HealthIssue(grp.Key, "Bazy danych", d.Name + ": " + d.Remarks, null));
            else
                issues.Add(new HealthIssue(grp.Key, "Bazy danych",
                    $"{list.Count} baz {(grp.Key == HealthLevel.Crit ? "z krytycznymi uwagami" : "do sprawdzenia")}: {string.Join(", ", list.Take(8).Select(d => d.Name))}{(list.Count > 8 ? $" i {list.Count - 8} innych" : "")}",
                    "Najczęściej: brak aktualnej kopii zapasowej. Szczegóły dla każdej bazy – zakładka „Bazy danych” niżej."));
        }

        // dyski
        foreach (var d in s.Disks.Where(d => d.Level >= HealthLevel.Warn))
            issues.Add(new HealthIssue(d.Level, "Dyski", $"Wolumin {d.Volume} {d.Label}: {d.FreeText}", "Pliki baz i logów rosną – zabraknie miejsca, baza się zatrzyma"));

        // zadania agenta – powtarzające się błędy to jedno wystąpienie na zadanie (szczegóły na zakładce)
        var failedJobs = s.FailedJobs.GroupBy(f => f.Job).ToList();
        // Failures are grouped by job name; rows arrived newest first and grouping keeps that
        // order, so First() is the latest failure. Up to three jobs get one warning each, four or
        // more share one summary naming the first six, and no failures add nothing.
        if (failedJobs.Count <= 3)
            foreach (var g in failedJobs)
                issues.Add(new HealthIssue(HealthLevel.Warn, "SQL Agent", $"Zadanie „{g.Key}” zakończyło się błędem ({g.Count()}× w ciągu doby, ostatnio {g.First().When:HH:mm})", Short(g.First().Message)));
        else
            issues.Add(new HealthIssue(HealthLevel.Warn, "SQL Agent",
                $"{failedJobs.Count} zadań zakończonych błędem w ciągu doby: {string.Join(", ", failedJobs.Take(6).Select(g => g.Key))}{(failedJobs.Count > 6 ? "…" : "")}",
                "Szczegóły i komunikaty – zakładka „Zadania z błędem”."));
        // Any status other than Running, compared case-insensitively, is a warning; an unset
        // status is skipped.
        if (s.AgentStatus is { } agent && !agent.Equals("Running", StringComparison.OrdinalIgnoreCase))
            issues.Add(new HealthIssue(HealthLevel.Warn, "SQL Agent", "Usługa SQL Server Agent: " + agent + " – zaplanowane kopie i zadania się nie wykonują", null));

        // serwer dopiero co wystartował
        if (s.StartTime is { } started && started > DateTime.Now.AddHours(-24))
            issues.Add(new HealthIssue(HealthLevel.Info, "Serwer", $"Serwer uruchomiony {DbHealth.Ago(started)} – statystyki oczekiwań i indeksów są jeszcze krótkie", null));

        // OrderByDescending is stable, so issues of the same level keep the category order in
        // which they were added.
        var sorted = issues.OrderByDescending(x => x.Level).ToList();
        issues.Clear();
        issues.AddRange(sorted);
    }

    /// <summary>
    /// Messages longer than 300 characters are cut to 300 with an ellipsis appended.
    /// </summary>
    private static string Short(string s) => s.Length <= 300 ? s : s[..300] + "…";

    /// <summary>Podpowiedź, co dana grupa oczekiwań zwykle oznacza (pusty tekst dla pozostałych).</summary>
    private static string WaitMeaning(string type) =>
        type switch
        {
            var t when t.StartsWith("PAGEIOLATCH") => "Odczyt stron z dysku – za mało pamięci albo zapytania czytające dużo danych",
            var t when t.StartsWith("LCK_") => "Blokady – sesje czekają na siebie nawzajem (długie transakcje, brak indeksów)",
            "CXPACKET" or "CXCONSUMER" or "CXSYNC_PORT" or "CXSYNC_CONSUMER" => "Równoległość zapytań – często duże skany; sprawdź MAXDOP i cost threshold",
            "SOS_SCHEDULER_YIELD" => "Obciążenie procesora – zapytania długo liczą",
            "WRITELOG" => "Zapis dziennika transakcji – wolny dysk logu albo wiele drobnych transakcji",
            "ASYNC_NETWORK_IO" => "Klient wolno odbiera wyniki (duże wyniki, aplikacja czyta wiersz po wierszu)",
            "RESOURCE_SEMAPHORE" => "Czekanie na pamięć dla zapytań (sortowania, hashe)",
            "THREADPOOL" => "Brak wolnych wątków – bardzo wiele równoczesnych zapytań lub blokady",
            var t when t.StartsWith("PAGELATCH") => "Rywalizacja o strony w pamięci (często tempdb)",
            "IO_COMPLETION" => "Operacje dyskowe (sortowania na dysku, odczyty pomocnicze)",
            "OLEDB" => "Zapytania przez serwery połączone (linked server) lub DBCC",
            "MSQL_XP" => "Procedury rozszerzone (xp_…)",
            var t when t.StartsWith("LATCH_") => "Wewnętrzna rywalizacja o struktury pamięci",
            _ => "",
        };
}
