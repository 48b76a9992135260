using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Calendar;

/// <summary>Eine fällige Erinnerung: Termin, Vorlauf in Minuten und zugehöriger Kalender.</summary>
public sealed record CalendarReminder(CalendarOccurrence Occurrence, int Minutes, CalendarInfo Calendar)
{
    /// <summary>
    /// Mirrors the meeting flag of the underlying event.
    /// </summary>
    public bool IsMeeting => Occurrence.Event.Meeting;
}
