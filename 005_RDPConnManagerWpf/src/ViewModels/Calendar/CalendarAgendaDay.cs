/*
 * Holds the display data for an agenda list. Each row wraps one CalendarOccurrence with its time,
 * title, details, colour and a now flag, all passed in already formatted, and each day groups its
 * rows under a title and subtitle. IsRecurring and HasReminders are read from the occurrence's
 * event each time they are accessed, not stored.
 */
using System.Windows.Media;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

public sealed class CalendarAgendaRow
{
    public CalendarAgendaRow(RDPConnManager.Models.CalendarOccurrence occurrence, string time, string title, string details,
        Brush color, bool isNow)
    {
        Occurrence = occurrence;
        Time = time;
        Title = title;
        Details = details;
        Color = color;
        IsNow = isNow;
    }

    public RDPConnManager.Models.CalendarOccurrence Occurrence { get; }
    public string Time { get; }
    public string Title { get; }
    public string Details { get; }
    public Brush Color { get; }
    public bool IsNow { get; }
    public bool IsRecurring => Occurrence.Event.IsRecurring;
    public bool HasReminders => Occurrence.Event.Reminders.Count > 0;
}

public sealed record CalendarAgendaDay(DateTime Date, string Title, string Subtitle, bool IsToday, IReadOnlyList<CalendarAgendaRow> Rows);
