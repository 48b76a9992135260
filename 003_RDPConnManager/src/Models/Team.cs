/*
 * Holds a team's manager, member and group ID lists, calendar and audit fields, and the size
 * limits used to validate them. Normalize cleans the fields in place and returns an error-key
 * string, or null when valid. Includes and AllUserIds count the manager alongside the members.
 * Clone copies the ID lists so they can be changed independently.
 */
namespace RDPConnManager.Models;

public sealed class Team
{
    public const int MaxNameLength = 100;
    public const int MaxDescriptionLength = 1000;
    public const int MaxMembers = 1000;
    public const int MaxGroups = 200;
    public const int MaxTeams = 200;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? ManagerUserId { get; set; }
    public List<string> MemberIds { get; set; } = [];
    public List<string> GroupIds { get; set; } = [];
    public bool HasCalendar { get; set; }
    public string? CalendarId { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    public bool Includes(string userId)
        => ManagerUserId == userId || MemberIds.Contains(userId);

    public IEnumerable<string> AllUserIds()
    {
        // With no manager, only the distinct members are returned. Otherwise the manager is
        // appended before the ordinal deduplication, so a manager who is also listed as a member
        // appears once.
        if (string.IsNullOrEmpty(ManagerUserId)) return MemberIds.Distinct(StringComparer.Ordinal);
        return MemberIds.Append(ManagerUserId).Distinct(StringComparer.Ordinal);
    }

    public string? Normalize()
    {
        Name = (Name ?? "").Trim();
        Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
        ManagerUserId = string.IsNullOrWhiteSpace(ManagerUserId) ? null : ManagerUserId.Trim();
        MemberIds = Clean(MemberIds, MaxMembers);
        GroupIds = Clean(GroupIds, MaxGroups);
        // The checks run after the trims, so a whitespace-only name fails as required. The ID
        // lists are cut to their limits silently rather than reported.
        if (Name.Length == 0) return "teams.errors.nameRequired";
        if (Name.Length > MaxNameLength) return "teams.errors.nameTooLong";
        if (Description?.Length > MaxDescriptionLength) return "teams.errors.descriptionTooLong";
        return null;
    }

    /// <summary>
    /// Drops blank IDs, trims the rest, removes exact duplicates and keeps the first max. For
    /// example, [" a", "a", " "] becomes ["a"], and a null list gives an empty one.
    /// </summary>
    private static List<string> Clean(List<string> ids, int max)
        => (ids ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(max)
            .ToList();

    public Team Clone() => new()
    {
        Id = Id,
        Name = Name,
        Description = Description,
        ManagerUserId = ManagerUserId,
        MemberIds = [.. MemberIds],
        GroupIds = [.. GroupIds],
        HasCalendar = HasCalendar,
        CalendarId = CalendarId,
        CreatedAt = CreatedAt,
        CreatedBy = CreatedBy,
        UpdatedAt = UpdatedAt,
        UpdatedBy = UpdatedBy,
    };
}
