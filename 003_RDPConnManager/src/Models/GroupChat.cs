using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>One member of a group chat: the account, its role, and how far it has read.</summary>
public sealed class GroupChatMember
{
    /// <summary>
    /// Dates here are kept as strings, so ordering against LastReadAt depends on the format the
    /// server writes.
    /// </summary>
    public string ChatId { get; set; } = "";
    public string UserId { get; set; } = "";
    public GroupChatRole Role { get; set; }
    public string JoinedAt { get; set; } = "";
    /// <summary>When the member last read the conversation — every message at or before it is read (a bookmark).</summary>
    public string? LastReadAt { get; set; }
    /// <summary>
    /// Null when no adder was recorded.
    /// </summary>
    public string? AddedBy { get; set; }
    /// <summary>The account login and display name — the server's headers (management responses only).</summary>
    public string Login { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Whether one of the account's clients is connected — the server's marker (management responses only).</summary>
    public bool Online { get; set; }
}

/// <summary>
/// One named conversation between accounts — owner, admins and members. Membership and roles live in
/// <see cref="Members"/>; the unread/last-message fields are computed for the caller and absent when
/// the list is the management view.
/// </summary>
public sealed class GroupChat
{
    /// <summary>The most a conversation holds, creator included — private chats, not a community.</summary>
    public const int MaxMembers = 100;
    public const int MaxName = 100;
    public const int MaxDescription = 500;

    /// <summary>
    /// A new conversation gets a fresh GUID string unless one is assigned; deserialized values
    /// replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string OwnerUserId { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string? CreatedBy { get; set; }
    public string? UpdatedAt { get; set; }
    public List<GroupChatMember> Members { get; set; } = new();
    /// <summary>The caller's role in this conversation.</summary>
    public GroupChatRole MyRole { get; set; }
    public string? LastBody { get; set; }
    public string? LastAt { get; set; }
    public string? LastFromName { get; set; }
    /// <summary>
    /// True when the caller sent the last message.
    /// </summary>
    public bool LastMine { get; set; }
    /// <summary>Messages newer than the caller's read bookmark, from any sender — its badge.</summary>
    public int Unread { get; set; }

    /// <summary>Whether the caller may manage this conversation (the owner or an admin) — the client computes it from <see cref="MyRole"/>.</summary>
    [JsonIgnore]
    public bool CanManage => MyRole is GroupChatRole.Admin or GroupChatRole.Owner;

    /// <summary>Checks a conversation's name and description — the server's rule (management endpoints); returns the message key of the first failure.</summary>
    public static string? Validate(string name, string? description)
    {
        // Returns at the first failing check, so a blank name hides any length problem in the
        // description; null means both pass.
        if (string.IsNullOrWhiteSpace(name)) return "server.chats.nameRequired";
        // Length is measured after trimming, so surrounding spaces never count: a 102-character
        // name with one space at each end passes at 100.
        if (name.Trim().Length > MaxName) return "server.chats.nameTooLong";
        // A null description is allowed and skips the check; only a present one is trimmed and
        // held to MaxDescription.
        if (description is not null && description.Trim().Length > MaxDescription) return "server.chats.descriptionTooLong";
        return null;
    }
}
