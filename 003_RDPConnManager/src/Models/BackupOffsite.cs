using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// Ustawienia kopii poza siedzibą: miejsca docelowe, automatyczna
/// weryfikacja odtwarzalności i alarm.
/// </summary>

public sealed class BackupOffsiteSettings
{
    /// <summary>
    /// Verification defaults to on: weekly, Sunday at 04:00.
    /// </summary>
    public bool VerifyEnabled { get; set; } = true;

    /// <summary>0–23, godzina automatycznej weryfikacji odtwarzalności.</summary>
    public int VerifyHour { get; set; } = 4;

    /// <summary>Dzień tygodnia automatycznej weryfikacji.</summary>
    public DayOfWeek VerifyDay { get; set; } = DayOfWeek.Sunday;
    public List<BackupTarget> Targets { get; set; } = new();
    /// <summary>Domyślnie dwa dni.</summary>
    public int AlertAfterDays { get; set; } = 2;
    /// <summary>
    /// Only a flag and an audit trail are kept here; the recovery password itself is not held in
    /// this class.
    /// </summary>
    public bool HasRecoveryPassword { get; set; }
    public string? RecoveryPasswordSetAt { get; set; }
    public string? RecoveryPasswordSetBy { get; set; }

    /// <summary>
    /// Shallow clone, so every field except Targets is shared with the original. Targets is rebuilt
    /// so no secrets leak through the list.
    /// </summary>
    public BackupOffsiteSettings WithoutSecrets()
    {
        BackupOffsiteSettings copy = (BackupOffsiteSettings)MemberwiseClone();
        copy.Targets = Targets.Select(t => t.WithoutSecrets()).ToList();
        return copy;
    }
}

/// <summary>
/// Wynik pojedynczego przebiegu (kopia, wysyłka, test, weryfikacja).
/// </summary>
public sealed class BackupRunState
{
    public bool Ok { get; set; }
    /// <summary>
    /// Defaults to the UTC creation time in roundtrip "o" format, matching the other timestamps.
    /// </summary>
    public string At { get; set; } = DateTime.UtcNow.ToString("o");
    public string Message { get; set; } = "";
    public string? File { get; set; }
}

/// <summary>
/// Status miejsca docelowego przypisany po targetId — niezależny od
/// kolejności celów na liście.
/// </summary>
public sealed class BackupTargetState
{
    public string TargetId { get; set; } = "";
    public BackupRunState? LastUpload { get; set; }
    /// <summary>
    /// Kept apart from LastUpload so the last success survives later failed uploads.
    /// </summary>
    public string? LastSuccessAt { get; set; }
    public BackupRunState? LastTest { get; set; }
    /// <summary>Oczekująca autoryzacja.</summary>
    public string? AuthPending { get; set; }
}

public sealed class BackupOffsiteState
{
    public List<BackupTargetState> Targets { get; set; } = new();
    public BackupRunState? LastBackup { get; set; }
    public string? LastBackupSuccessAt { get; set; }
    public BackupRunState? LastVerify { get; set; }
    public string? LastVerifySuccessAt { get; set; }

    /// <summary>
    /// Get-or-create: an unknown id adds a new entry, so callers never receive null. Repeated calls
    /// reuse the first match.
    /// </summary>
    public BackupTargetState For(string targetId)
    {
        BackupTargetState? state = Targets.FirstOrDefault(t => t.TargetId == targetId);
        if (state is null)
        {
            state = new BackupTargetState { TargetId = targetId };
            Targets.Add(state);
        }
        return state;
    }
}

/// <summary>
/// Settings are not redacted on assignment; callers decide whether to pass WithoutSecrets().
/// </summary>
public sealed class BackupOffsiteStatus
{
    public BackupOffsiteSettings Settings { get; set; } = new();
    public BackupOffsiteState State { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Trwająca operacja albo null.
    /// </summary>
    public string? Busy { get; set; }
}

/// <summary>
/// Dane logowania Device Code do pokazania użytkownikowi.
/// </summary>
public sealed class BackupDeviceCode
{
    public string UserCode { get; set; } = "";
    public string VerificationUri { get; set; } = "";
    public int ExpiresInSeconds { get; set; }
    public string Message { get; set; } = "";
}
