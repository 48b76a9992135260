/*
 * Provisioning vocabulary: tunnel location, station access mode, session state strings and
 * inventory enums. Each inventory enum has 0 for its unknown or none case, so a default value
 * means nothing is known or skipped.
 */
namespace RDPConnManager.Models;

public enum TunnelLocation
{
    Server = 0,
    Gateway = 1,
}

/// <summary>
/// Unattended is 0, so a default station access mode does not ask for consent.
/// </summary>
public enum StationAccessMode
{
    Unattended = 0,
    Consent = 1,
}

public static class StationSessionStates
{
    public const string Waiting = "waiting";
    public const string Accepted = "accepted";
    public const string Declined = "declined";
    public const string Timeout = "timeout";
    public const string Busy = "busy";
    public const string Failed = "failed";
    /// <summary>
    /// NoUser is the only hyphenated state, "no-user"; the other states are single lowercase words.
    /// </summary>
    public const string NoUser = "no-user";
    public const string Ended = "ended";
}

public enum InventoryDiskLevel
{
    Unknown = 0,
    Ok = 1,
    Warning = 2,
    Critical = 3,
}

/// <summary>
/// Each nonzero member names one reason an inventory step was skipped; None at 0 means it was not
/// skipped.
/// </summary>
public enum InventorySkip
{
    None = 0,
    NotApplicable = 1,
    ConnectCode = 2,
    ClientPassword = 3,
    Broker = 4,
    CredentialWithheld = 5,
    TunnelOtp = 6,
    TunnelDown = 7,
}

/// <summary>
/// OsSupportState uses the same numbers as InventoryDiskLevel for Unknown, Ok and Warning, but its
/// value 3 is Expired where InventoryDiskLevel has Critical.
/// </summary>
public enum OsSupportState
{
    Unknown = 0,
    Ok = 1,
    Warning = 2,
    Expired = 3,
}
