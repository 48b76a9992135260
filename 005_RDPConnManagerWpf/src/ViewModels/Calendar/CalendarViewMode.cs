namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// <summary>The calendar's views; <see cref="CalendarPeriods"/> gives each its range, step, title and stored name.</summary>
public enum CalendarViewMode
{
    Day,
    Week,
    TwoWeeks,
    Month,
    Agenda,
}
