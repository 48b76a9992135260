namespace RDPConnManager.Models;

public enum CalendarFrequency
{
    None = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    Yearly = 4,
    /// <summary>A stored rule this client cannot expand; it is kept verbatim.</summary>
    Unsupported = 99,
}

/// <summary>
/// Participant kinds are lowercase strings, not numeric enum values.
/// </summary>
public static class CalendarParticipantKinds
{
    public const string User = "user";
    public const string Group = "group";
}
