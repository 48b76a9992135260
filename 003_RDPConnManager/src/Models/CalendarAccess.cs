/*
 * Decides calendar visibility and write access; the overloads without a team view pass null, so
 * only admins can then write team calendars.
 */
namespace RDPConnManager.Models;

/// <summary>Widoczność i uprawnienia do kalendarzy.</summary>
public static partial class CalendarAccess
{
    public static bool CanSee(
        CalendarInfo calendar,
        AppUser user,
        IReadOnlyCollection<string> userGroupIds)
        => CanSee(calendar, user, userGroupIds, null);

    public static bool CanWrite(CalendarInfo calendar, AppUser user)
        => CanWrite(calendar, user, null);

    /// <summary>
    /// Inactive users never write; personal needs ownership, shared needs Admin, team needs Admin
    /// or membership of the owning team, other kinds are refused.
    /// </summary>
    public static bool CanWrite(CalendarInfo calendar, AppUser user, CalendarTeamView? teams)
        => user.IsActive && calendar.Kind switch
        {
            CalendarKinds.Personal => calendar.OwnerUserId == user.Id,
            CalendarKinds.Shared => user.Role == UserRole.Admin,
            CalendarKinds.Team => user.Role == UserRole.Admin
                || (teams is not null && calendar.OwnerUserId is { } owner
                    && teams.TeamIds.Contains(owner)),
            _ => false,
        };
}
