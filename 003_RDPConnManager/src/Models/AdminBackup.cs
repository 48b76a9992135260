/*
 * Backup and session vocabulary: enums with explicit values, plus static classes of string and
 * integer constants. Because these are const, their literals are compiled into each caller that
 * uses them.
 */
namespace RDPConnManager.Models;

public enum BackupLimit
{
    None = 0,
    Full = 1,
    Log = 2,
}

/// <summary>
/// Each constant's text is its own name, so Success is "Success".
/// </summary>
public static class BackupResult
{
    public const string Success = "Success";
    public const string Warning = "Warning";
    public const string Failed = "Failed";
    public const string Unavailable = "Unavailable";
}

public enum BackupState
{
    None = 0,
    Ok = 1,
    Stale = 2,
    Missing = 3,
    Failed = 4,
}

public enum BackupTargetKind
{
    Folder = 0,
    Sftp = 1,
    S3 = 2,
    OneDrive = 3,
}

public enum SessionAuthMethod
{
    Password = 0,
    Entra = 1,
    EntraMfa = 2,
    BreakGlass = 3,
}

public static class SessionSummary
{
    /// <summary>
    /// These limits are compile-time constants, so callers built against them keep the old numbers
    /// until they are rebuilt.
    /// </summary>
    public const int MaxSnapshots = 16;
    /// <summary>
    /// 614400 equals 600 × 1024.
    /// </summary>
    public const int MaxSnapshotBytes = 614400;
    public const int MaxDraftLength = 1200;
}
