/*
 * Holds display models for SQL Server Agent jobs, their steps, run history and schedules. Most
 * values are set once through init accessors when the objects are built, and computed properties
 * turn them into text for the UI. Outcome and duration text comes from AgentJobs.OutcomeText and
 * AgentJobs.Duration. A job counts as running whenever RunningSince has a value, and that drives
 * its state, duration and failure flags.
 */
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Skrót zadania Agenta SQL Server (msdb – bez definicji kroków).</summary>
public sealed class AgentJob
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Category { get; init; } = "";
    public string Owner { get; init; } = "";
    public bool Enabled { get; init; }
    public int StepCount { get; init; }
    public DateTime? Created { get; init; }
    public DateTime? Modified { get; init; }
    /// <summary>Ostatni wynik (run_status): 0=niepowodzenie, 1=sukces, 2=ponowienie, 3=anulowane.</summary>
    public int? LastOutcome { get; init; }
    public DateTime? LastRun { get; init; }
    public int? LastDurationSec { get; init; }
    /// <summary>Najbliższe zaplanowane uruchomienie.</summary>
    public DateTime? NextRun { get; init; }
    /// <summary>
    /// Unlike the other fields, this one has a setter, so schedule text can be filled in after the
    /// job object is created.
    /// </summary>
    public string Schedules { get; set; } = "";
    /// <summary>Początek bieżącego wykonania.</summary>
    public DateTime? RunningSince { get; init; }
    /// <summary>Numer aktualnie wykonywanego kroku.</summary>
    public int? CurrentStep { get; init; }
    /// <summary>Ostatnia treść błędu/informacji.</summary>
    public string LastMessage { get; init; } = "";
    /// <summary>Bazy danych kroków zadania.</summary>
    public string StepDatabases { get; init; } = "";

    /// <summary>Czy zadanie właśnie się wykonuje.</summary>
    public bool IsRunning => RunningSince != null;

    /// <summary>
    /// A running job is never reported as failed, even when its previous run_status was 0.
    /// </summary>
    public bool IsFailed => !IsRunning && LastOutcome == 0;
    public string EnabledText => Enabled ? "tak" : "nie";

    /// <summary>
    /// While running, this shows the current step when it is known, so step 3 gives "wykonuje się
    /// (krok 3)"; otherwise it falls back to the last outcome's text.
    /// </summary>
    public string StateText => IsRunning
        ? "wykonuje się" + (CurrentStep is { } s ? $" (krok {s})" : "")
        : AgentJobs.OutcomeText(LastOutcome);

    public string LastRunText => LastRun?.ToString("yyyy-MM-dd HH:mm") ?? "—";
    /// <summary>
    /// A disabled job shows "wyłączone" whatever NextRun holds.
    /// </summary>
    public string NextRunText => Enabled ? (NextRun?.ToString("yyyy-MM-dd HH:mm") ?? "—") : "wyłączone";
    /// <summary>
    /// For a running job, the elapsed time from RunningSince to local now is truncated to whole
    /// seconds, so 90.7 s becomes Duration(90), and a trailing ellipsis is added. The
    /// null-forgiving operator relies on IsRunning meaning RunningSince has a value.
    /// </summary>
    public string DurationText => IsRunning
        ? AgentJobs.Duration((int)(DateTime.Now - RunningSince!.Value).TotalSeconds) + " …"
        : (LastDurationSec is { } d ? AgentJobs.Duration(d) : "—");
    public bool IsDisabled => !Enabled;
}

/// <summary>Krok zadania Agenta (sysjobsteps).</summary>
public sealed class AgentStep
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Subsystem { get; init; } = "";
    public string Database { get; init; } = "";
    public string Command { get; init; } = "";
    /// <summary>Akcja przy sukcesie/niepowodzeniu kroku.</summary>
    public string OnSuccess { get; init; } = "";
    public string OnFail { get; init; } = "";

    /// <summary>Wynik ostatniego wykonania kroku.</summary>
    public int? LastOutcome { get; init; }
    public DateTime? LastRun { get; init; }
    public int? LastDurationSec { get; init; }

    public string LastRunText => LastRun?.ToString("yyyy-MM-dd HH:mm") ?? "—";
    /// <summary>
    /// Outcome, duration and failure are shown only once LastRun exists, so a never-run step with
    /// LastOutcome 0 shows "—" and is not flagged as failed.
    /// </summary>
    public string OutcomeText => LastRun is null ? "—" : AgentJobs.OutcomeText(LastOutcome);
    public string DurationText => LastRun is not null && LastDurationSec is { } d ? AgentJobs.Duration(d) : "—";
    public bool IsFailed => LastRun is not null && LastOutcome == 0;
    /// <summary>
    /// Subsystem names are compared without regard to case, so "tsql" also matches.
    /// </summary>
    public bool IsTsql => Subsystem.Equals("TSQL", StringComparison.OrdinalIgnoreCase);
    public string Label => $"{Id}. {Name}";
}

/// <summary>Wykonanie kroku z historii uruchomienia.</summary>
public sealed class AgentRunStep
{
    public long Instance { get; init; }
    public int StepId { get; init; }
    public string StepName { get; init; } = "";
    public int Status { get; init; }
    public DateTime Run { get; init; }
    public int DurationSec { get; init; }
    public int Severity { get; init; }
    public string Message { get; init; } = "";

    public string StatusText => AgentJobs.OutcomeText(Status);
    public string RunText => Run.ToString("yyyy-MM-dd HH:mm:ss");
    public string DurationText => AgentJobs.Duration(DurationSec);
    public bool IsFailed => Status == 0;
    /// <summary>
    /// Retry (2) and cancelled (3) are marked as warnings, and failure (0) has its own flag.
    /// </summary>
    public bool IsWarn => Status is 2 or 3;
    /// <summary>
    /// Messages longer than 300 characters keep their first 300 and gain "…", so a 301-character
    /// message shows 300 plus the ellipsis.
    /// </summary>
    public string MessageShort => Message.Length <= 300 ? Message : Message[..300] + "…";
}

/// <summary>Przegląd zadań Agenta na serwerze.</summary>
public sealed class AgentOverview
{
    public string Server { get; set; } = "";
    /// <summary>Stan usługi Agenta.</summary>
    public string? AgentStatus { get; set; }
    /// <summary>Express Edition nie ma SQL Server Agent.</summary>
    public bool IsExpress { get; set; }
    /// <summary>
    /// The list has no setter and is filled in place.
    /// </summary>
    public List<AgentJob> Jobs { get; } = new();
}

/// <summary>Jedno uruchomienie zadania.</summary>
public sealed class AgentRun
{
    /// <summary>Wiersz zbiorczy (step 0) – wynik całego zadania.</summary>
    public required AgentRunStep Outcome { get; init; }
    /// <summary>
    /// Every display property of a run comes from its step 0 summary row, so the run list shows the
    /// whole job's result and not any single step's.
    /// </summary>
    public string RunText => Outcome.RunText;
    public string StatusText => Outcome.StatusText;
    public string DurationText => Outcome.DurationText;
    public bool IsFailed => Outcome.IsFailed;
    public bool IsWarn => Outcome.IsWarn;
    public string MessageShort => Outcome.MessageShort;
    /// <summary>Kroki tego uruchomienia.</summary>
    public List<AgentRunStep> Steps { get; } = new();
}

/// <summary>Harmonogram zadania (sysschedules).</summary>
public sealed class AgentSchedule
{
    public string Name { get; init; } = "";
    public bool Enabled { get; init; }
    public DateTime? NextRun { get; init; }
    public string Description { get; init; } = "";

    public string EnabledText => Enabled ? "tak" : "nie";
    public string NextRunText => NextRun?.ToString("yyyy-MM-dd HH:mm") ?? "—";
    public bool IsDisabled => !Enabled;
}

/// <summary>Szczegóły zadania: definicja kroków i historia uruchomień.</summary>
public sealed class AgentJobDetails
{
    public List<AgentStep> Steps { get; } = new();
    public List<AgentRun> Runs { get; } = new();
    public List<AgentSchedule> Schedules { get; } = new();
}
