namespace RDPConnManager.Models;

/// <summary>
/// A call's server policy: the off switch, the
/// participant cap, and whether video and the SFU
/// may be used.
/// </summary>
public sealed class CallSettings
{
    /// <summary>
    /// The fewest participants at which the SFU is used.
    /// </summary>
    public const int SfuMinParticipants = 3;

    /// <summary>
    /// The intended range for MaxParticipants is 2 through 16.
    /// </summary>
    public const int MinParticipantsLimit = 2;
    public const int MaxParticipantsLimit = 16;
    public const int DefaultMaxParticipants = 5;

    /// <summary>
    /// The off switch for every new call.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The cap is 5 when none is set.
    /// </summary>
    public int MaxParticipants { get; set; } =
        DefaultMaxParticipants;

    public bool Video { get; set; } = true;

    /// <summary>
    /// The SFU only applies from three participants upward.
    /// </summary>
    public bool Sfu { get; set; } = true;
}
