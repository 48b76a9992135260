namespace RDPConnManager.Models;

public static partial class CalendarAccess
{
    /// <summary>
    /// Inactive users see nothing. A personal calendar is seen by its owner and by the manager of a
    /// team the owner belongs to; a shared one by admins, or by everyone or the listed groups; a
    /// team calendar by admins and the team. Automatic calendars are built per user and always seen.
    /// </summary>
    public static bool CanSee(
        CalendarInfo calendar,
        AppUser user,
        IReadOnlyCollection<string> userGroupIds,
        CalendarTeamView? teams)
        => user.IsActive && calendar.Kind switch
        {
            CalendarKinds.Personal => calendar.OwnerUserId == user.Id
                || (teams is not null && calendar.OwnerUserId is { } owner && teams.ManagedUserIds.Contains(owner)),
            CalendarKinds.Shared => user.Role == UserRole.Admin || calendar.Everyone
                || calendar.GroupIds.Any(userGroupIds.Contains),
            CalendarKinds.Team => user.Role == UserRole.Admin
                || (teams is not null && calendar.OwnerUserId is { } team && teams.TeamIds.Contains(team)),
            _ => calendar.IsAutomatic,
        };
}
