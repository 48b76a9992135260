/*
 * Enums for presence and call participant states, plus lowercase string constants for content
 * search hit kinds, history entities and history actions.
 */
namespace RDPConnManager.Models;

public enum PresenceStatus
{
    Available = 0,
    Away = 1,
    Busy = 2,
    DoNotDisturb = 3,
}

/// <summary>
/// Ringing is 0, so a default participant state is ringing.
/// </summary>
public enum CallParticipantState
{
    Ringing = 0,
    Joined = 1,
    Left = 2,
}

/// <summary>
/// ContentHitKind.Item and HistoryEntity.Item are both "item", so a comparison between these two
/// vocabularies treats them as equal.
/// </summary>
public static class ContentHitKind
{
    public const string Item = "item";
    public const string Attachment = "attachment";
    public const string History = "history";
    public const string Note = "note";
}

public static class HistoryEntity
{
    public const string Node = "node";
    public const string Item = "item";
    public const string Credential = "credential";
}

/// <summary>
/// Action strings are lowercase verbs, with Conflict as the one noun.
/// </summary>
public static class HistoryAction
{
    public const string Create = "create";
    public const string Update = "update";
    public const string Delete = "delete";
    public const string Restore = "restore";
    public const string Conflict = "conflict";
}
