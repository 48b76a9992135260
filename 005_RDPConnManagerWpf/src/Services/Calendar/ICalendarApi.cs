/*
 * Defines the calendar operations the client needs from the server, plus one adapter that forwards
 * each of them to ApiConnectionStore. Interface members with default bodies let other
 * implementations leave out newer operations. Counting and clearing then throw
 * NotSupportedException, while active meetings and the id-filtered event query return empty lists.
 * GetCalendars(includePeople) falls back to the parameterless overload. ApiCalendarApi implements
 * every one of these defaults itself, so with this adapter each call goes to the store.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Calendar;

/// <summary>Kalender-Zugriff auf die Server-API.</summary>
public interface ICalendarApi
{
    string? ServerVersion { get; }
    string? BaseUrl { get; }
    CalendarConfig GetCalendarConfig();
    List<CalendarInfo> GetCalendars();
    List<CalendarEvent> GetCalendarEvents(DateTime fromUtc, DateTime toUtc);
    CalendarEvent SaveCalendarEvent(CalendarEvent ev);
    void DeleteCalendarEvent(string eventId);
    CalendarInfo SaveCalendar(CalendarInfo calendar);
    void DeleteCalendar(string calendarId);
    CalendarFeedLink CreateCalendarFeed();
    void RevokeCalendarFeed();
    List<AccessGroup> GetGroups();
    List<AppUser> GetUsers();
    List<SessionInfo> GetConnectionLog(DateTime fromUtc, DateTime toUtc, string? userId);
    /// <summary>
    /// Callers must expect NotSupportedException from implementations that keep these defaults.
    /// </summary>
    CalendarEventCount CountCalendarEvents(string calendarId) => throw new NotSupportedException();
    CalendarEventCount ClearCalendar(string calendarId) => throw new NotSupportedException();
    List<CalendarMeetingState> GetActiveMeetings() => [];
    /// <summary>
    /// The fallback ignores includePeople.
    /// </summary>
    List<CalendarInfo> GetCalendars(bool includePeople) => GetCalendars();
    /// <summary>
    /// The default ignores the range and the ids and returns no events, unlike the two-argument
    /// overload.
    /// </summary>
    List<CalendarEvent> GetCalendarEvents(DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<string> calendarIds) => [];
}

/// <summary>Produktiver Adapter: Wire-Format und Fehlerbehandlung bleiben im ApiConnectionStore.</summary>
public sealed class ApiCalendarApi(ApiConnectionStore api) : ICalendarApi
{
    /// <summary>
    /// Null while the store holds no LastInfo.
    /// </summary>
    public string? ServerVersion => api.LastInfo?.Version;
    public string? BaseUrl => api.Url;
    public CalendarConfig GetCalendarConfig() => api.GetCalendarConfig();
    public List<CalendarInfo> GetCalendars() => api.GetCalendars();
    /// <summary>
    /// Passes null as the calendar-id filter, whereas the three-argument overload passes the
    /// caller's ids through.
    /// </summary>
    public List<CalendarEvent> GetCalendarEvents(DateTime fromUtc, DateTime toUtc) => api.GetCalendarEvents(fromUtc, toUtc, null);
    public CalendarEvent SaveCalendarEvent(CalendarEvent ev) => api.SaveCalendarEvent(ev);
    public void DeleteCalendarEvent(string eventId) => api.DeleteCalendarEvent(eventId);
    public CalendarInfo SaveCalendar(CalendarInfo calendar) => api.SaveCalendar(calendar);
    public void DeleteCalendar(string calendarId) => api.DeleteCalendar(calendarId);
    public CalendarFeedLink CreateCalendarFeed() => api.CreateCalendarFeed();
    public void RevokeCalendarFeed() => api.RevokeCalendarFeed();
    public List<AccessGroup> GetGroups() => api.GetGroups();
    public List<AppUser> GetUsers() => api.GetUsers();
    public List<SessionInfo> GetConnectionLog(DateTime fromUtc, DateTime toUtc, string? userId) =>
        api.GetConnectionLog(fromUtc, toUtc, userId);
    public CalendarEventCount CountCalendarEvents(string calendarId) => api.CountCalendarEvents(calendarId);
    public CalendarEventCount ClearCalendar(string calendarId) => api.ClearCalendar(calendarId);
    public List<CalendarMeetingState> GetActiveMeetings() => api.GetActiveMeetings();
    public List<CalendarInfo> GetCalendars(bool includePeople) => api.GetCalendars(includePeople);
    public List<CalendarEvent> GetCalendarEvents(DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<string> calendarIds) =>
        api.GetCalendarEvents(fromUtc, toUtc, calendarIds);
}
