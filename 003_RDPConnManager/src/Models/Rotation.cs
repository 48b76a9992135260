/*
 * Credential rotation enums for the outcome, target system, trigger and SSH mode. Each enum's
 * first member is 0, so a default value is None, Manual or Chpasswd.
 */
namespace RDPConnManager.Models;

/// <summary>
/// Restored and RestoreFailed come after Failed as values 3 and 4, and Skipped is last at 5.
/// </summary>
public enum RotationResult
{
    None = 0,
    Ok = 1,
    Failed = 2,
    Restored = 3,
    RestoreFailed = 4,
    Skipped = 5,
}

public enum RotationSystem
{
    None = 0,
    ActiveDirectory = 1,
    WindowsLocal = 2,
    Ssh = 3,
    SqlServer = 4,
    PostgreSql = 5,
}

public enum RotationTrigger
{
    Manual = 0,
    Schedule = 1,
    AfterUse = 2,
}

public enum SshRotationMode
{
    Chpasswd = 0,
    Passwd = 1,
    Custom = 2,
}
