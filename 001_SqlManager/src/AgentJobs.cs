/*
 * Reads SQL Server Agent jobs from msdb and builds T-SQL to start, stop, enable or disable a job.
 * LoadAsync uses one connection to record the server, edition and agent status, read one row per
 * job, then fetch every schedule at once through LoadSchedulesAsync and attach enabled schedule
 * descriptions to each job. LoadDetailsAsync does the same for one job: its steps, its history
 * grouped into runs with the newest first, and its schedules. The *Sql builders make statements
 * that ExecuteAsync runs on a fresh connection. FromAgent, DurationSeconds and DescribeSchedule
 * turn msdb's packed integer dates, times and schedule fields into DateTime values or text.
 */
namespace SqlManager;

using System.Text;
using Microsoft.Data.SqlClient;

public static class AgentJobs
{
    /// <summary>
    /// Applied as CommandTimeout to every SqlCommand in the class, including schedule reads and
    /// one-off statements.
    /// </summary>
    private const int Timeout = 60; // seconds; msdb queries are tiny, a long wait is a stuck connection

    // One row per job. LEFT JOINs from sysjobs keep jobs without a category, history, activity or schedule.
    // STRING_AGG would be tidier but needs SQL Server 2017, hence FOR XML PATH.
    private const string JobsSql = """
        WITH lastrun AS (
            SELECT h.job_id, h.run_status, h.run_date, h.run_time, h.run_duration, h.message,
                   ROW_NUMBER() OVER (PARTITION BY h.job_id ORDER BY h.instance_id DESC) AS rn
            FROM msdb.dbo.sysjobhistory h WHERE h.step_id = 0),
        act AS (
            SELECT a.job_id, a.start_execution_date, a.stop_execution_date, a.next_scheduled_run_date, a.last_executed_step_id
            FROM msdb.dbo.sysjobactivity a
            WHERE a.session_id = (SELECT TOP (1) s.session_id FROM msdb.dbo.syssessions s ORDER BY s.agent_start_date DESC)),
        nextrun AS (
            SELECT js.job_id, MIN(CASE WHEN js.next_run_date > 0 THEN js.next_run_date * CAST(1000000 AS bigint) + js.next_run_time END) AS nr
            FROM msdb.dbo.sysjobschedules js
            JOIN msdb.dbo.sysschedules s ON s.schedule_id = js.schedule_id AND s.enabled = 1
            GROUP BY js.job_id)
        SELECT j.job_id, j.name, j.enabled, ISNULL(j.description, N''), ISNULL(c.name, N''), ISNULL(SUSER_SNAME(j.owner_sid), N''),
               (SELECT COUNT(*) FROM msdb.dbo.sysjobsteps st WHERE st.job_id = j.job_id),
               ISNULL(STUFF((SELECT DISTINCT N', ' + st.database_name FROM msdb.dbo.sysjobsteps st
                             WHERE st.job_id = j.job_id AND st.database_name IS NOT NULL FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, N''), N''),
               j.date_created, j.date_modified,
               lr.run_status, lr.run_date, lr.run_time, lr.run_duration, ISNULL(lr.message, N''),
               act.start_execution_date, act.stop_execution_date, act.next_scheduled_run_date, act.last_executed_step_id,
               nr.nr
        FROM msdb.dbo.sysjobs j
        LEFT JOIN msdb.dbo.syscategories c ON c.category_id = j.category_id
        LEFT JOIN lastrun lr ON lr.job_id = j.job_id AND lr.rn = 1
        LEFT JOIN act ON act.job_id = j.job_id
        LEFT JOIN nextrun nr ON nr.job_id = j.job_id
        ORDER BY j.name;
        """;

    /// <summary>
    /// LoadSchedulesAsync fills {0} through string.Format, with either nothing or a job_id filter,
    /// so the text must hold no other braces.
    /// </summary>
    private const string SchedulesSql = """
        SELECT js.job_id, s.name, s.enabled, s.freq_type, s.freq_interval, s.freq_subday_type, s.freq_subday_interval,
               s.freq_relative_interval, s.freq_recurrence_factor, s.active_start_date, s.active_end_date,
               s.active_start_time, s.active_end_time, js.next_run_date, js.next_run_time
        FROM msdb.dbo.sysjobschedules js
        JOIN msdb.dbo.sysschedules s ON s.schedule_id = js.schedule_id
        {0}
        ORDER BY s.name;
        """;

    /// <summary>
    /// If the edition or status probe fails, that value is left unset and the job list still loads.
    /// The jobs query's SqlExceptions become an InvalidOperationException only when they carry one
    /// of the listed error numbers. All other exceptions propagate unchanged.
    /// </summary>
    public static async Task<AgentOverview> LoadAsync(string connectionString, CancellationToken ct)
    {
        var overview = new AgentOverview();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);
        overview.Server = conn.DataSource;

        // EngineEdition 4 is Express, which has no SQL Server Agent.
        try
        {
            await using var detect = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int);", conn) { CommandTimeout = Timeout };
            var edition = await detect.ExecuteScalarAsync(ct);
            // The result is kept only to choose the message in the error handler further down.
            overview.IsExpress = Convert.ToInt32(edition) == 4;
        }
        catch (SqlException) { }
        try
        {
            // A failed query leaves AgentStatus unset. No matching row, or a value that is not a
            // string, yields null through the as cast.
            await using var status = new SqlCommand("SELECT TOP (1) status_desc FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server Agent%';", conn) { CommandTimeout = Timeout };
            overview.AgentStatus = await status.ExecuteScalarAsync(ct) as string;
        }
        catch (SqlException) { }

        try
        {
            await using var cmd = new SqlCommand(JobsSql, conn) { CommandTimeout = Timeout };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // Local helper that captures the reader, so it is only valid inside this block while r
            // is open.
            DateTime? DateOrNull(int i) => r.IsDBNull(i) ? null : r.GetDateTime(i);
            while (await r.ReadAsync(ct))
            {
                var activityStart = DateOrNull(15);
                var stopExecution = DateOrNull(16);
                // The activity row comes from the newest agent session, so a start time with no
                // stop time means the job is running now.
                bool busy = activityStart.HasValue && !stopExecution.HasValue;
                // CurrentStep below is this value plus one, with null counted as 0, so a running
                // job with no executed step reports step 1.
                var currentStep = r.IsDBNull(18) ? (int?)null : r.GetInt32(18);
                var nextRun = DateOrNull(17);
                // Without a next run in sysjobactivity, fall back to the earliest enabled schedule.
                if (!r.IsDBNull(19))
                {
                    // Runs only when the activity next-run time is null. The packed value is
                    // date*1000000 + time, so D*1000000 + 93000 splits back into D and 93000, that
                    // is 09:30:00.
                    nextRun ??= FromAgent((int)(r.GetInt64(19) / 1000000), (int)(r.GetInt64(19) % 1000000));
                }

                // Convert.ToInt32 accepts whatever integer type the enabled column has. A category
                // starting with "[Uncategorized" is blanked. RunningSince and CurrentStep are set
                // only while the job is busy.
                overview.Jobs.Add(new AgentJob
                {
                    Id = r.GetGuid(0),
                    Name = r.GetString(1),
                    Enabled = Convert.ToInt32(r.GetValue(2)) == 1,
                    Description = r.GetString(3),
                    Category = r.GetString(4).StartsWith("[Uncategorized", StringComparison.OrdinalIgnoreCase) ? "" : r.GetString(4),
                    Owner = r.GetString(5),
                    StepCount = r.GetInt32(6),
                    StepDatabases = r.GetString(7),
                    Created = DateOrNull(8),
                    Modified = DateOrNull(9),
                    LastOutcome = r.IsDBNull(10) ? null : r.GetInt32(10),
                    LastRun = r.IsDBNull(11) ? null : FromAgent(r.GetInt32(11), r.GetInt32(12)),
                    LastDurationSec = r.IsDBNull(13) ? null : DurationSeconds(r.GetInt32(13)),
                    LastMessage = r.GetString(14),
                    NextRun = nextRun,
                    RunningSince = busy ? activityStart : null,
                    CurrentStep = busy ? (currentStep ?? 0) + 1 : null,
                });
            }

            // Passing null reads the schedules of all jobs in one query, keyed by job id.
            var schedules = await LoadSchedulesAsync(conn, null, ct);
            foreach (var job in overview.Jobs)
            {
                // A job with no schedule rows keeps AgentJob's default Schedules value.
                if (schedules.TryGetValue(job.Id, out var list))
                {
                    // Enabled schedule descriptions are joined with "; ". If every schedule of the
                    // job is disabled, one fixed note replaces the empty list.
                    job.Schedules = string.Join("; ", list.Where(s => s.Enabled).Select(s => s.Description).DefaultIfEmpty(list.Count > 0 ? "harmonogramy wyłączone" : ""));
                }
            }
        }
        catch (SqlException ex) when (ex.Errors.Cast<SqlError>().Any(e => e.Number is 208 or 229 or 297 or 300 or 916 or 4060))
        {
            // The original SqlException is kept as InnerException, and its message is appended in
            // the non-Express case.
            throw new InvalidOperationException(overview.IsExpress
                ? "SQL Server w edycji Express nie ma usługi SQL Server Agent – zadania harmonogramu nie są dostępne."
                : "Brak dostępu do zadań SQL Server Agent w bazie msdb. Potrzebna jest rola SQLAgentReaderRole (podgląd) albo " +
                  "SQLAgentOperatorRole (uruchamianie) w msdb, ewentualnie sysadmin.\n\n" + ex.Message, ex);
        }
        return overview;
    }

    /// <summary>
    /// Makes three reads in order on one connection: step definitions, then history rows, then this
    /// job's schedules. The first two readers are disposed in their using blocks before the next
    /// command runs. Unlike LoadAsync, SqlExceptions here are not translated.
    /// </summary>
    public static async Task<AgentJobDetails> LoadDetailsAsync(string connectionString, Guid job, CancellationToken ct = default)
    {
        var d = new AgentJobDetails();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        const string stepSql = """
            SELECT step_id, step_name, subsystem, ISNULL(database_name, N''), ISNULL(command, N''),
                   on_success_action, on_success_step_id, on_fail_action, on_fail_step_id,
                   last_run_outcome, last_run_date, last_run_time, last_run_duration
            FROM msdb.dbo.sysjobsteps WHERE job_id = @id ORDER BY step_id;
            """;
        await using (var cmd = new SqlCommand(stepSql, conn) { CommandTimeout = Timeout })
        {
            cmd.Parameters.AddWithValue("@id", job);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // NULL becomes 0. A missing last_run_date therefore leaves LastRun null through the >
            // 0 check, and a missing target step shows as step 0 in the action text.
            int StepInt(int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
            while (await r.ReadAsync(ct))
            {
                d.Steps.Add(new AgentStep
                {
                    Id = StepInt(0),
                    Name = r.GetString(1),
                    Subsystem = r.GetString(2),
                    Database = r.GetString(3),
                    Command = r.GetString(4),
                    OnSuccess = StepAction(StepInt(5), StepInt(6)),
                    OnFail = StepAction(StepInt(7), StepInt(8)),
                    LastOutcome = StepInt(9),
                    LastRun = StepInt(10) > 0 ? FromAgent(StepInt(10), StepInt(11)) : null,
                    LastDurationSec = DurationSeconds(StepInt(12)),
                });
            }
        }

        // The last 51 step_id = 0 rows and every history row from the oldest of them on, oldest first.
        // A run's step rows come before its step_id = 0 row, so they are grouped per run below.
        var raw = new List<AgentRunStep>();
        // @from is the smallest instance_id among the newest 51 outcome rows. If the job has no
        // outcome rows, @from is NULL and ISNULL lets every history row through.
        const string histSql = """
            DECLARE @from int = (SELECT MIN(instance_id) FROM (SELECT TOP (51) instance_id FROM msdb.dbo.sysjobhistory
                                 WHERE job_id = @id AND step_id = 0 ORDER BY instance_id DESC) x);
            SELECT instance_id, step_id, ISNULL(step_name, N''), run_status, run_date, run_time, run_duration, ISNULL(message, N''), sql_severity
            FROM msdb.dbo.sysjobhistory
            WHERE job_id = @id AND instance_id >= ISNULL(@from, 0)
            ORDER BY instance_id;
            """;
        await using (var cmd = new SqlCommand(histSql, conn) { CommandTimeout = Timeout })
        {
            cmd.Parameters.AddWithValue("@id", job);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            int HistoryInt(int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
            while (await r.ReadAsync(ct))
            {
                // An unusable date becomes DateTime.MinValue, so Run always holds a value. The
                // message is trimmed.
                raw.Add(new AgentRunStep
                {
                    Instance = HistoryInt(0),
                    StepId = HistoryInt(1),
                    StepName = r.GetString(2),
                    Status = HistoryInt(3),
                    Run = FromAgent(HistoryInt(4), HistoryInt(5)) ?? DateTime.MinValue,
                    DurationSec = DurationSeconds(HistoryInt(6)),
                    Message = r.GetString(7).Trim(),
                    Severity = HistoryInt(8),
                });
            }
        }

        // current collects step rows until a step_id = 0 row closes them into a run. Example: rows
        // s1, s2, 0, s1, 0, s1 give run A (s1, s2), run B (s1), and a trailing s1 that becomes the
        // in-progress run.
        var current = new List<AgentRunStep>();
        bool headerIsFirst = true;
        foreach (var s in raw)
        {
            if (s.StepId == 0)
            {
                // With more than 50 runs the oldest step_id = 0 row only marks where the range starts;
                // its steps lie before it, so that run is dropped.
                if (headerIsFirst && raw.Count(x => x.StepId == 0) > 50)
                {
                    current.Clear();
                    headerIsFirst = false;
                    continue;
                }
                headerIsFirst = false;
                var run = new AgentRun { Outcome = s };
                run.Steps.AddRange(current);
                current.Clear();
                d.Runs.Add(run);
            }
            else
            {
                current.Add(s);
            }
        }
        // Step rows after the last outcome row have no outcome yet. They get a made-up outcome
        // with Status 4, which OutcomeText shows as in progress, timed at their first step.
        if (current.Count > 0)
        {
            d.Runs.Add(new AgentRun { Outcome = new AgentRunStep { StepName = "(w toku)", Status = 4, Run = current[0].Run, Message = "Uruchomienie w toku – wynik zadania pojawi się po zakończeniu." } }.WithSteps(current));
        }
        // Runs were built oldest first; reversing puts the newest run, including any in-progress
        // one, at index 0.
        d.Runs.Reverse();

        // Filtered to this job, so the dictionary holds at most one key.
        var sched = await LoadSchedulesAsync(conn, job, ct);
        if (sched.TryGetValue(job, out var list))
        {
            d.Schedules.AddRange(list);
        }

        return d;
    }
    /// <summary>
    /// Adds the steps to the run and returns the same instance, so it can follow an object
    /// initializer, as in the in-progress run above.
    /// </summary>
    private static AgentRun WithSteps(this AgentRun run, IEnumerable<AgentRunStep> steps) { run.Steps.AddRange(steps); return run; }

    /// <summary>
    /// Start the job, optionally from <paramref name="fromStep"/> – SSMS's Start Job at Step.
    /// </summary>
    public static string StartSql(AgentJob job, AgentStep? fromStep)
        => $"EXEC msdb.dbo.sp_start_job @job_name = {Lit(job.Name)}" + (fromStep != null ? $", @step_name = {Lit(fromStep.Name)}" : "") + ";";

    /// <summary>Stop the running job with sp_stop_job.</summary>
    public static string StopSql(AgentJob job) => $"EXEC msdb.dbo.sp_stop_job @job_name = {Lit(job.Name)};";

    /// <summary>sp_update_job's @enabled: 1 enables, 0 disables.</summary>
    public static string EnableSql(AgentJob job, bool enabled)
        => $"EXEC msdb.dbo.sp_update_job @job_name = {Lit(job.Name)}, @enabled = {(enabled ? 1 : 0)};";

    /// <summary>
    /// Run a one-off statement (start, stop, enable) on its own connection.
    /// </summary>
    public static async Task ExecuteAsync(string connectionString, string sql, CancellationToken ct = default)
    {
        // Each call opens its own connection and does not rely on a loader's connection. Any row
        // result is discarded, and errors surface as exceptions.
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = Timeout };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Wraps text as an N'' Unicode literal and doubles each single quote, so a'b becomes N'a''b'.
    /// </summary>
    private static string Lit(string s) => "N'" + s.Replace("'", "''") + "'";

    /// <summary>Read-only step definition as a script: a comment header, then the step's command (T-SQL as is).</summary>
    public static string StepScript(AgentJob job, AgentStep s)
    {
        var sb = new StringBuilder();
        sb.Append($"-- Zadanie SQL Agent: {job.Name}, krok {s.Id}: {s.Name} ({s.Subsystem})").Append("\r\n");
        // A T-SQL step with a database gets a USE batch, with ] doubled so the bracketed name
        // stays whole. Other subsystems have their command placed inside a block comment.
        if (s.IsTsql && s.Database.Length > 0)
        {
            sb.Append($"USE [{s.Database.Replace("]", "]]")}];\r\nGO\r\n\r\n");
        }
        else if (!s.IsTsql)
        {
            sb.Append("-- Krok nie jest skryptem T-SQL – poniżej polecenie w postaci zapisanej w zadaniu.\r\n/*\r\n");
        }
        // CRLF is first collapsed to LF, so existing pairs are not doubled, then every LF becomes
        // CRLF. Trailing whitespace is removed.
        sb.Append(s.Command.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd());
        if (!s.IsTsql) { sb.Append("\r\n*/"); }
        return sb.Append("\r\n").ToString();
    }

    /// <summary>
    /// Codes 0 to 5 map to fixed words, null means never run, and any other code is shown as its
    /// number.
    /// </summary>
    public static string OutcomeText(int? outcome) => outcome switch
    {
        0 => "błąd", 1 => "sukces", 2 => "ponowienie", 3 => "anulowano", 4 => "w toku", 5 => "nieznany", null => "nie uruchamiano", _ => outcome.ToString()!,
    };

    /// <summary>msdb packs dates as yyyyMMdd and times as HHmmss in integers.</summary>
    public static DateTime? FromAgent(int date, int time)
    {
        // A date of 0 or less means unset. Digits are split by division, so time 143005 gives 14,
        // 30, 5. An impossible part such as month 13 makes DateTime throw, and the result becomes
        // null.
        if (date <= 0) { return null; }
        try { return new DateTime(date / 10000, date / 100 % 100, date % 100, time / 10000, time / 100 % 100, time % 100); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// For example, 13005 gives 1*3600 + 30*60 + 5 = 5405 seconds.
    /// </summary>
    public static int DurationSeconds(int hhmmss) => hhmmss / 10000 * 3600 + hhmmss / 100 % 100 * 60 + hhmmss % 100;

    /// <summary>
    /// For example, 5405 gives "1 h 30 min", 125 gives "2 min 05 s", and 59 gives "59 s". Seconds
    /// are dropped once an hour is reached.
    /// </summary>
    public static string Duration(int sec) => sec >= 3600 ? $"{sec / 3600} h {sec / 60 % 60:00} min" : sec >= 60 ? $"{sec / 60} min {sec % 60:00} s" : $"{sec} s";

    /// <summary>
    /// The step number is used only by action 4. Unknown action codes are shown as their number.
    /// </summary>
    private static string StepAction(int action, int step) => action switch
    {
        1 => "zakończ sukcesem",
        2 => "zakończ błędem",
        3 => "przejdź do następnego kroku",
        4 => $"przejdź do kroku {step}",
        _ => action.ToString(),
    };

    /// <summary>
    /// Shows hours and minutes only, so 143005 gives "14:30".
    /// </summary>
    private static string Time(int hhmmss) => $"{hhmmss / 10000:00}:{hhmmss / 100 % 100:00}";

    /// <summary>
    /// Index 0 is Sunday. In weekly masks bit i picks DayShort[i]; in relative monthly schedules,
    /// interval 1 to 7 picks DayNames[interval - 1].
    /// </summary>
    private static readonly string[] DayNames = ["niedziela", "poniedziałek", "wtorek", "środa", "czwartek", "piątek", "sobota"];
    private static readonly string[] DayShort = ["nd", "pn", "wt", "śr", "cz", "pt", "sb"];

    /// <summary>
    /// A human description of an sysschedules pattern – close to what SSMS shows under a schedule.
    /// freq_type: 1 one time, 4 daily, 8 weekly, 16 monthly, 32 monthly relative, 64 agent start, 128 CPU idle;
    /// freq_subday_type (2 seconds, 4 minutes, 8 hours); freq_relative_interval = which occurrence; weekdays are a bit mask (Sunday = 1).
    /// </summary>
    public static string DescribeSchedule(int freqType, int interval, int subdayType, int subdayInterval, int relative, int recurrence, int startDate, int endDate, int startTime, int endTime)
    {
        // Types 1, 64 and 128 return at once. The other types build body and then append a
        // time-of-day part and an end-date part.
        string body;
        switch (freqType)
        {
            case 1:
                return $"jednorazowo {FromAgent(startDate, startTime):yyyy-MM-dd HH:mm}";
            case 64:
                return "przy starcie usługi SQL Server Agent";
            case 128:
                return "gdy procesor jest bezczynny";
            case 4:
                body = interval <= 1 ? "codziennie" : $"co {interval} dni";
                break;
            case 8:
                // Bit i of interval picks day i. For example, 62 = 2+4+8+16+32 sets bits 1 to 5,
                // Monday to Friday.
                var days = Enumerable.Range(0, 7).Where(i => (interval & (1 << i)) != 0).Select(i => DayShort[i]).ToList();
                // (index+6)%7 maps Sunday from 0 to 6 and Monday from 1 to 0, so Sunday sorts
                // last.
                days = days.OrderBy(d => (Array.IndexOf(DayShort, d) + 6) % 7).ToList(); // Monday first, as SSMS shows it
                // All seven days read as daily, exactly Monday to Friday reads as a range, and any
                // other set is listed.
                string which = days.Count == 7 ? "codziennie" : days.Count == 5 && (interval & 62) == 62 ? "pn–pt" : string.Join(", ", days);
                body = (recurrence <= 1 ? "co tydzień" : $"co {recurrence} tygodnie") + ": " + which;
                break;
            case 16:
                body = (recurrence <= 1 ? "co miesiąc" : $"co {recurrence} mies.") + $", dnia {interval}.";
                break;
            case 32:
                body = (recurrence <= 1 ? "co miesiąc" : $"co {recurrence} mies.") + ", " +
                       (relative switch { 1 => "pierwszy", 2 => "drugi", 4 => "trzeci", 8 => "czwarty", 16 => "ostatni", _ => "" }) + " " +
                       (interval switch { >= 1 and <= 7 => DayNames[interval - 1], 8 => "dzień", 9 => "dzień roboczy", 10 => "dzień weekendu", _ => "dzień" });
                break;
            default:
                body = $"typ {freqType}";
                break;
        }
        string? unit = subdayType switch { 2 => "s", 4 => "min", 8 => "h", _ => null };
        // With no subday unit the schedule runs once at startTime. Otherwise the hours part is
        // left out when the window runs from 00:00:00 to at least 23:59:00. For example, subday 4,
        // interval 15 and times 080000 to 170000 give " co 15 min w godz. 08:00–17:00".
        string subday = unit == null ? " o " + Time(startTime) : $" co {subdayInterval} {unit}" + (startTime == 0 && endTime >= 235900 ? "" : " w godz. " + Time(startTime) + "–" + Time(endTime));
        // An endDate of 0, or of 99991231 or later, adds nothing.
        string window = endDate > 0 && endDate < 99991231 ? $" (do {FromAgent(endDate, 0):yyyy-MM-dd})" : "";
        return body + subday + window;
    }

    private static async Task<Dictionary<Guid, List<AgentSchedule>>> LoadSchedulesAsync(SqlConnection conn, Guid? job, CancellationToken ct)
    {
        var map = new Dictionary<Guid, List<AgentSchedule>>();
        // Only the filter text is formatted in. The job id itself is passed as a parameter.
        string sql = string.Format(SchedulesSql, job != null ? "WHERE js.job_id = @id" : "");
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = Timeout };
        if (job != null) { cmd.Parameters.AddWithValue("@id", job.Value); }
        await using var r = await cmd.ExecuteReaderAsync(ct);
        int IntOrZero(int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
        while (await r.ReadAsync(ct))
        {
            var id = r.GetGuid(0);
            // A job's first row creates its list. Rows arrive ordered by schedule name, so each
            // list is in name order.
            if (!map.TryGetValue(id, out var list)) { map[id] = list = []; }
            list.Add(new AgentSchedule
            {
                Name = r.GetString(1),
                Enabled = IntOrZero(2) == 1,
                Description = DescribeSchedule(IntOrZero(3), IntOrZero(4), IntOrZero(5), IntOrZero(6), IntOrZero(7), IntOrZero(8), IntOrZero(9), IntOrZero(10), IntOrZero(11), IntOrZero(12)),
                NextRun = IntOrZero(13) > 0 ? FromAgent(IntOrZero(13), IntOrZero(14)) : null,
            });
        }
        return map;
    }
}
