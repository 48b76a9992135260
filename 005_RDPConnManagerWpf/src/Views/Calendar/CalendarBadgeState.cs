/*
 * Computes the titlebar badge from a calendar service. A null service or one that is not on yields
 * Hidden. Otherwise it keeps today's visible, unfinished occurrences and looks for a meeting that
 * is running or about to start. It then builds a tooltip from localized lines, plus an automation
 * name. CalendarTitleButton calls Of on every refresh and renders the record it returns.
 */
using System.Collections.Generic;
using System.Linq;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Views.Calendar;

/// <summary>The titlebar badge as a pure function of the service.</summary>
/// <param name="Day">The day of today's month.</param>
/// <param name="TodayLeft">Visible events today that have not ended yet.</param>
/// <param name="ToolTip">The hover card.</param>
public sealed record CalendarBadgeState(
    bool Visible, int Day, int TodayLeft, bool MeetingDot, string ToolTip, string AutomationName,
    IReadOnlyList<CalendarOccurrence> Today)
{
	/// <summary>
	/// Day 1 and an empty Today make a menu opened before the first refresh show "nothing today".
	/// </summary>
	public static readonly CalendarBadgeState Hidden = new(false, 1, 0, false, "", "", System.Array.Empty<CalendarOccurrence>());

	/// <summary>"Meeting now" / "starting within 15 min".</summary>
	public static readonly System.TimeSpan MeetingSoon = System.TimeSpan.FromMinutes(15);

	public static CalendarBadgeState Of(CalendarService service)
	{
		// The property pattern rejects both a null service and one whose IsOn is false.
		if (service is not { IsOn: true })
			return Hidden;
		System.DateTime now = service.UtcNow;
		System.DateTime today = service.LocalNow.Date;
		// Overlap with the local day uses local Start/End, while the "not ended" test uses UtcNow.
		// For example, 23:00 yesterday to 01:00 today is kept until it ends. All-day events sort
		// first, then by UTC start.
		List<CalendarOccurrence> todayEvents = service.Upcoming
			.Where(o => service.IsVisible(o.Event.CalendarId)
				&& o.Start < today.AddDays(1) && o.End > today && o.EndUtc > now)
			.OrderByDescending(o => o.AllDay).ThenBy(o => o.StartUtc)
			.ToList();
		var lines = new List<string> { L.T("calendar.main.tip") };
		CalendarMeetingState? active = service.ActiveMeetings.FirstOrDefault();
		CalendarOccurrence? soon = service.Upcoming
			.Where(o => o.Event.Meeting && !o.AllDay && service.IsVisible(o.Event.CalendarId)
				&& o.StartUtc >= now && o.StartUtc - now <= MeetingSoon)
			.OrderBy(o => o.StartUtc)
			.FirstOrDefault();
		// A running meeting outranks a soon one. Minutes round up with a floor of 1, so 90 seconds
		// away shows 2 and a start at exactly now shows 1.
		if (active != null)
			lines.Add(L.F("calendar.main.meetingNow", ("title", active.Title)));
		else if (soon != null)
			lines.Add(L.F("calendar.main.meetingSoon",
				("minutes", System.Math.Max(1, (int)System.Math.Ceiling((soon.StartUtc - now).TotalMinutes))),
				("title", soon.Event.Title)));
		// All-day events sort first, so this is the earliest timed event still running or ahead.
		CalendarOccurrence? next = todayEvents.FirstOrDefault(o => !o.AllDay);
		lines.Add(next == null ? L.T("calendar.main.nothingToday")
			: L.F("calendar.main.next", ("time", CalendarText.Time(next.Start)), ("title", next.Event.Title)));
		if (todayEvents.Count > 0)
			lines.Add(L.N("calendar.main.todayLeft", todayEvents.Count));
		string automation = L.T("calendar.main.name")
			+ (todayEvents.Count > 0 ? ", " + L.N("calendar.main.todayLeft", todayEvents.Count) : "");
		return new CalendarBadgeState(true, today.Day, todayEvents.Count,
			active != null || soon != null,
			string.Join("\n", lines), automation, todayEvents);
	}
}
