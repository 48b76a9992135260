namespace SqlManager;

/// <summary>Jedna uwaga podsumowania: która obszar(y), co się dzieje, co z tym zrobić.</summary>
public sealed record HealthIssue(HealthLevel Level, string Area, string Text, string? Advice = null);

/// <summary>Punkt wykresu CPU: kiedy i ile zużył SQL, ile reszta maszyny.</summary>
public sealed record CpuPoint(DateTime Time, int SqlCpu, int OtherCpu);

/// <summary>Typ oczekiwania + co to znaczy.</summary>
public sealed record WaitInfo(string Type, double WaitSeconds, double Percent, long Tasks, string Meaning);

/// <summary>Stan jednej bazy.</summary>
public sealed class DbHealth
{
    public string Name { get; init; } = "";
    public string State { get; init; } = "";
    public string Recovery { get; init; } = "";
    /// <summary>Dlaczego log nie może być ucięty (LOG_BACKUP, ACTIVE_TRANSACTION…). „NOTHING" = wszystko w porządku.</summary>
    public string LogReuseWait { get; init; } = "";
    public double DataMb { get; init; }
    public double LogMb { get; init; }
    /// <summary>Z DBCC SQLPERF(LOGSPACE) — null, dopóki tam nie sięgnęliśmy.</summary>
    public double? LogUsedPct { get; set; }
    public DateTime? LastFull { get; set; }
    /// <summary>Backup różnicowy (DIFF). Null = nigdy nie było.</summary>
    public DateTime? LastDiff { get; set; }
    public DateTime? LastLog { get; set; }
    public HealthLevel Level { get; set; }
    /// <summary>Uwagi do tej bazy, po otwarciu pokaże je okno bazy.</summary>
    public string Remarks { get; set; } = "";

    /// <summary>
    /// Any level other than Crit or Warn falls through to "OK".
    /// </summary>
    public string LevelText => Level switch { HealthLevel.Crit => "Krytyczne", HealthLevel.Warn => "Uwaga", _ => "OK" };
    public bool IsWarn => Level == HealthLevel.Warn;
    public bool IsCrit => Level == HealthLevel.Crit;

    public string DataText => Size(DataMb);
    public string LogText => Size(LogMb);
    /// <summary>
    /// Stays empty until LogUsedPct is filled in, so the column does not show a misleading "0 %".
    /// </summary>
    public string LogUsedText => LogUsedPct is { } p ? $"{p:0} %" : "";
    public string LastFullText => Ago(LastFull);
    public string LastDiffText => Ago(LastDiff);
    /// <summary>
    /// Under SIMPLE recovery there are no log backups, so a missing LastLog is shown as a dash and
    /// never as "brak".
    /// </summary>
    public string LastLogText => Recovery == "SIMPLE" ? "— (SIMPLE)" : Ago(LastLog);

    /// <summary>
    /// Below 1024 MB it stays in whole MB. From 1024 up it switches to GB with one decimal, so 1536
    /// becomes "1.5 GB", formatted with the current culture.
    /// </summary>
    internal static string Size(double mb) => mb < 1024 ? $"{mb:N0} MB" : $"{mb / 1024:N1} GB";
    internal static string Ago(DateTime? d)
    {
        if (d is not { } t) return "brak";
        var span = DateTime.Now - t;
        // Clamped at 0 so a timestamp slightly in the future, such as from clock skew, shows "0
        // min temu" and never a negative count. Truncation is used throughout, so 90 minutes shows
        // "1 h temu" and 47 hours shows "1 dni temu".
        var rel = span.TotalHours < 1 ? $"{Math.Max(0, (int)span.TotalMinutes)} min temu"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h temu" : $"{(int)span.TotalDays} dni temu";
        return $"{t:yyyy-MM-dd HH:mm}  ({rel})";
    }
}

/// <summary>Stan jednego dysku (tam, gdzie mają pliki serwera).</summary>
public sealed class DiskHealth
{
    /// <summary>„C:\", „D:\"…</summary>
    public string Volume { get; init; } = "";
    /// <summary>Etykieta z Windowsa, gdy jest.</summary>
    public string Label { get; init; } = "";
    public double TotalGb { get; init; }
    public double FreeGb { get; init; }

    /// <summary>
    /// Returns 0 when the total is unknown or zero, which avoids dividing by zero but makes such a
    /// disk grade as critical in Level.
    /// </summary>
    public double FreePct => TotalGb > 0 ? FreeGb / TotalGb * 100 : 0;

    /// <summary>Poniżej 20 % — uwaga; poniżej 10 % — krytyczne.</summary>
    public HealthLevel Level => FreePct < 10 ? HealthLevel.Crit : FreePct < 20 ? HealthLevel.Warn : HealthLevel.Ok;

    /// <summary>
    /// Rounds the percentage to a whole number, so 9.6 % shows as "10 %" even though Level already
    /// grades it as critical.
    /// </summary>
    public string FreeText => $"{FreeGb:N1} GB z {TotalGb:N1} GB  ({FreePct:0} % wolne)";
}

/// <summary>Ostatnie fatalne przebiegi SQL Agenta (jedno wyjście z joba).</summary>
public sealed record JobFailure(string Job, DateTime When, string Message);

/// <summary>Transakcja otwarta tak długo, że pewnie o niej zapomniano (trzyma blokady i pęcznienie).</summary>
public sealed record LongTran(int Spid, string Login, string Host, string Program, string Database, DateTime Begin, double Minutes);

/// <summary>
/// Obraz stanu: co wróciło, będąc w zadanym czasie. Składany przez <see cref="ServerHealthPoller"/>
/// i podawany dalej do okna (serwer) i zakładki „Stan bazy".
/// </summary>
public sealed class HealthSnapshot
{
    /// <summary>
    /// Set once at construction, so it marks when assembly started, not when the last value
    /// arrived.
    /// </summary>
    public DateTime Taken { get; } = DateTime.Now;
    public string Server { get; set; } = "";
    public string Version { get; set; } = "";
    public string Edition { get; set; } = "";
    public DateTime? StartTime { get; set; }     // niezdolność do połączenia = pusty snapshot z wpisem w Errors
    public int CpuCount { get; set; }            // logiczne rdzenie, do skali wykresu

    // Pamięć: maszyna (ile fizycznie) / wybrane przez SQL / faktycznie zajęte / próg .NET.
    public long PhysicalMemoryMb { get; set; }
    public long CommittedMb { get; set; }
    public long TargetMb { get; set; }           // do czego SQL dąży
    public long MaxServerMemoryMb { get; set; }  // twardy limit (max server memory)
    /// <summary>Sekund, przez ile strona pobyła w buforze. Nisko (<300) = pamięć wypychana z cache, reszta odczytuje z dysku.</summary>
    public long? PageLifeExpectancy { get; set; }
    /// <summary>Zapytania czekające na pamięć na sort/hash. 0 normalnie; z czasem = obciążenie/źle policzone statystyki.</summary>
    public long? MemoryGrantsPending { get; set; }

    // Ruch i gościnność — do bieżącego ruchu (kliknięcie wiersza tabeli pokazuje sparkline tej serii).
    public long? BatchRequestsTotal { get; set; }   // narastająco od startu usługi; stamtąd bierzemy różnicę
    /// <summary>
    /// Derived from the difference in BatchRequestsTotal between two polls, so the first snapshot
    /// has no previous total to compare against.
    /// </summary>
    public double? BatchPerSec { get; set; }        // żądań/s między pobraniami; stabilizuje się po 2. pobraniu
    public int UserSessions { get; set; }
    public int ActiveRequests { get; set; }         // aktywne requesty użytkownika (mogą czekać w kolejce)
    public int BlockedSessions { get; set; }
    public double MaxBlockedWaitSec { get; set; }

    public List<CpuPoint> Cpu { get; } = [];
    /// <summary>CPU zużyty przez SQL w ostatniej próbce; null, dopóki nie ma żadnej próbki.</summary>
    public int? CpuNow => Cpu.Count > 0 ? Cpu[^1].SqlCpu : null;
    /// <summary>Średnie zużycie CPU (SQL + reszta maszyny) z ostatnich 10 próbek.</summary>
    public double? CpuAvg10 => Cpu.Count > 0 ? Cpu.TakeLast(10).Average(p => p.SqlCpu + p.OtherCpu) : null;
    public List<WaitInfo> Waits { get; } = [];
    public List<DbHealth> Databases { get; } = [];
    public List<DiskHealth> Disks { get; } = [];
    public string? AgentStatus { get; set; }
    public List<JobFailure> FailedJobs { get; } = [];
    public List<LongTran> LongTransactions { get; } = [];
    public List<HealthIssue> Issues { get; } = [];
    /// <summary>Nie udało się odczytać niektórych rzeczy — stan NIE jest wtedy pelny; kazdy panel mowi to po swojemu.</summary>
    public List<string> Errors { get; } = [];
}
