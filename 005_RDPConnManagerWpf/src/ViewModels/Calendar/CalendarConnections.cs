/*
 * Turns RDP session records into read-only calendar occurrences in a fixed calendar marked as not
 * writable. ToOccurrences maps each session with a parseable start to one event whose id carries
 * SessionPrefix and converts its UTC bounds to the given zone. Summarize then replaces those
 * session events with one all-day entry per local day, holding a connection count and a total
 * time, and passes every other occurrence through unchanged. IsSession and IsSummary tell the two
 * kinds apart by id prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// Połączenia RDP jako wirtualne wydarzenia kalendarza — tylko do odczytu.
public static class CalendarConnections
{
    public const string SessionPrefix = "session:";
    public const string SummaryPrefix = "connsum:";

    public static bool IsSession(CalendarEvent ev) =>
        ev.Id.StartsWith(SessionPrefix, StringComparison.Ordinal);

    public static bool IsSummary(CalendarEvent ev) =>
        ev.Id.StartsWith(SummaryPrefix, StringComparison.Ordinal);

    public static CalendarInfo Calendar => new()
    {
        Id = "auto.connections",
        Kind = "auto.connections",
        Color = "#0EA5C6",
        Everyone = false,
        SortOrder = 2000,
        CanWrite = false,
    };

    /// <summary>
    /// Text without an offset is read as UTC and the result is forced to UTC kind. Unparseable text
    /// yields DateTime.MinValue, which callers treat as no value.
    /// </summary>
    private static DateTime Utc(string text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : DateTime.MinValue;

    public static List<CalendarOccurrence> ToOccurrences(
        IEnumerable<SessionInfo> sessions, TimeZoneInfo zone, DateTime utcNow, bool withUser)
    {
        var result = new List<CalendarOccurrence>();
        foreach (var session in sessions)
        {
            var start = Utc(session.StartedAt);
            if (start == DateTime.MinValue) continue;
            // A session counts as open only if it has no end and was last seen within StaleAfter.
            // An unparseable LastSeen gives MinValue, so the gap is huge and the session is not
            // open.
            var open = session.EndedAt is null && utcNow - Utc(session.LastSeen) < SessionInfo.StaleAfter;
            // End is the recorded end if there is one, otherwise now for an open session,
            // otherwise the last-seen time.
            var end = session.EndedAt is not null ? Utc(session.EndedAt) : open ? utcNow : Utc(session.LastSeen);
            // Keeps the duration non-negative. For example, an unparseable end becomes MinValue
            // and is moved up to start, giving a zero-length event.
            if (end < start) end = start;
            // Falls back to the login when the display name is blank.
            var user = string.IsNullOrWhiteSpace(session.UserName) ? session.UserLogin : session.UserName;
            var title = (withUser ? user + ": " : "") + session.NodeName
                + (string.IsNullOrWhiteSpace(session.ClientName) ? "" : " · " + session.ClientName);
            var lines = new List<string> { L.F("calendar.connections.host", ("host", session.Host ?? "")) };
            lines.Add(L.F("calendar.connections.duration",
                ("duration", SessionInfo.FormatDuration(end - start))));
            if (withUser)
                lines.Add(L.F("calendar.connections.user", ("who", session.UserLabel)));
            if (!string.IsNullOrWhiteSpace(session.Machine))
                lines.Add(L.F("calendar.connections.machine", ("machine", session.Machine),
                    ("mode", session.Mode)));
            // Status line: open, no end but stale (no signal), or ended.
            lines.Add(open ? L.T("calendar.connections.open")
                : session.EndedAt is null ? L.T("calendar.connections.noSignal")
                : L.T("calendar.connections.ended"));
            if (!string.IsNullOrWhiteSpace(session.Reason))
                lines.Add(L.F("calendar.connections.reason", ("reason", session.Reason)));
            if (!string.IsNullOrWhiteSpace(session.WorkNote))
                lines.Add(L.F("calendar.connections.workNote", ("note", session.WorkNote)));
            var localStart = CalendarTime.FromUtc(start, zone);
            var localEnd = CalendarTime.FromUtc(end, zone);
            var ev = new CalendarEvent
            {
                Id = SessionPrefix + session.Id,
                CalendarId = "auto.connections",
                Title = title,
                Description = string.Join("\n", lines),
                Start = CalendarTime.FormatLocal(localStart),
                End = CalendarTime.FormatLocal(localEnd),
                NodeId = session.NodeId,
                LeadName = user,
                ReadOnly = true,
                Version = 1,
                TimeZone = "Europe/Warsaw",
            };
            // The occurrence keeps the local bounds, the local start date as a key, and the
            // original UTC bounds.
            result.Add(new CalendarOccurrence(ev, localStart, localEnd,
                localStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), start, end));
        }
        return result;
    }

    /// Połączenia grupowane w jeden wpis dzienny z łącznym czasem.
    public static List<CalendarOccurrence> Summarize(
        IEnumerable<CalendarOccurrence> occurrences, TimeZoneInfo zone)
    {
        var normal = new List<CalendarOccurrence>();
        var days = new Dictionary<DateTime, (int Count, TimeSpan Time)>();
        foreach (var occurrence in occurrences)
        {
            if (!IsSession(occurrence.Event)) { normal.Add(occurrence); continue; }
            // Visits each local day the session touches, up to 32 days from its start date.
            for (var day = occurrence.Start.Date; day <= occurrence.End.Date && day <= occurrence.Start.Date.AddDays(31); day = day.AddDays(1))
            {
                // Clips the session to this day. For example, 22:00 to 01:30 gives the first day
                // 2h and the next day 1h30.
                var start = occurrence.Start > day ? occurrence.Start : day;
                var end = occurrence.End < day.AddDays(1) ? occurrence.End : day.AddDays(1);
                // Skips days with an empty slice, such as the next day of a session ending exactly
                // at midnight. A zero-length session is still kept on its start day so it is
                // counted.
                if (end <= start && (occurrence.End != occurrence.Start || day != occurrence.Start.Date)) continue;
                days.TryGetValue(day, out var current);
                // Pierwszy dzień liczy połączenie, każdy dzień dolicza swój fragment czasu.
                days[day] = (current.Count + (day == occurrence.Start.Date ? 1 : 0), current.Time
                    + (end > start ? end - start : TimeSpan.Zero));
            }
        }
        foreach (var (day, group) in days.OrderBy(e => e.Key))
        {
            // Drops days that only carry continuation time under a minute.
            if (group.Count == 0 && group.Time < TimeSpan.FromMinutes(1)) continue;
            var ev = new CalendarEvent
            {
                Id = SummaryPrefix + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CalendarId = "auto.connections",
                Title = L.N("calendar.connections.summary", group.Count,
                    ("time", SessionInfo.FormatDuration(group.Time))),
                AllDay = true,
                ReadOnly = true,
                Version = 1,
                Start = CalendarTime.FormatLocal(day),
                End = CalendarTime.FormatLocal(day.AddDays(1)),
            };
            // The UTC bounds come from converting the local midnights back through the zone.
            normal.Add(new CalendarOccurrence(ev, day, day.AddDays(1),
                day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CalendarTime.ToUtc(day, zone), CalendarTime.ToUtc(day.AddDays(1), zone)));
        }
        return normal;
    }
}
